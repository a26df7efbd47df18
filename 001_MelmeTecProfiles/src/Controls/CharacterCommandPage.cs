using System;
using System.ComponentModel;
using System.Text;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Represents the MelmeTec Common DataPage 17 -- 0x11
    /// </summary>
    public class CharacterCommandPage : DataPage
    {
        #region Public Properties
        /// <summary>
        /// Datapage 17 -- 0x11
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 17;
            }
        }

        private ushort slaveSerialNumber;
        /// <summary>
        /// The 16-bit serial number of the intended Audio or Video ANT+ Master Controllable Device to receive the command.
        /// </summary>
        [DisplayName("Slave Serial Number")]
        public ushort SlaveSerialNumber
        {
            get
            {
                return this.slaveSerialNumber;
            }
            set
            {
                Set(ref slaveSerialNumber, value);
            }
        }

        private byte sequenceNumber;
        /// <summary>
        /// The sequence number is used to properly acknowledge reception of a command using the <see cref="ControllableDevice.CommandStatusPage"/>.
        /// </summary>
        [DisplayName("Sequence Number")]
        public byte SequenceNumber
        {
            get
            {
                return this.sequenceNumber;
            }
            set
            {
                Set(ref sequenceNumber, value);
            }
        }

        private char utf8Character;
        /// <summary>
        /// This field represents a UTF-8 character.
        /// </summary>
        [DisplayName("UTF-8 Character")]
        public char Utf8Character
        {
            get
            {
                return this.utf8Character;
            }
            set
            {
                Set(ref utf8Character, value);
            }
        }
        #endregion Public Properties
        #region Encode and Decode
        /// <summary>
        /// Encodes the values of this class into a byte array to be sent over ANT.
        /// </summary>
        /// <param name="txBuffer">The buffer to be acted on by this function. The values of this data page are stored in it</param>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = BitManipulation.GetByte0(SlaveSerialNumber);
            txBuffer[2] = BitManipulation.GetByte1(SlaveSerialNumber);
            txBuffer[3] = SequenceNumber;

            //Fill the trailing 4 bytes with zeroes.
            txBuffer[4] = ReservedZeroes;
            txBuffer[5] = ReservedZeroes;
            txBuffer[6] = ReservedZeroes;
            txBuffer[7] = ReservedZeroes;
            // A single char is UTF-16, so its encoding is 1 to 3 bytes and always fits in the 4
            // bytes from index 4; a lone surrogate is encoded as the replacement character.
            byte[] utfChar = System.Text.Encoding.UTF8.GetBytes(new char[] { Utf8Character });
            Array.Copy(utfChar, 0, txBuffer, 4, utfChar.Length);
        }

        /// <summary>
        /// Decodes the values stored in the byte array into the properties of this class.
        /// </summary>
        /// <param name="rxBuffer">The buffer to be acted on by this function. The values stored in it are given to the properties of this class</param>
        public override void Decode(byte[] rxBuffer)
        {
            SlaveSerialNumber = BitManipulation.GetUshort(rxBuffer[1], rxBuffer[2]);
            SequenceNumber = rxBuffer[3];
            // All 4 bytes are decoded and only the first character is kept, so the zero padding
            // after it is ignored. An all-zero field gives the NUL character.
            Utf8Character = System.Text.Encoding.UTF8.GetChars(rxBuffer, 4, 4)[0]; //First character
        }
        #endregion Encode and Decode
    }

}
