using System.ComponentModel;
using System.Linq;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;
namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Represents the MelmeTec Common DataPage 16 -- 0x10
    /// </summary>
    [DisplayName("Audio/Video Command")]
    public class AudioVideoCommandPage : DataPage
    {
        #region Public Properties
        /// <summary>
        /// Datapage 16 -- 0x10
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 16;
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
        /// The Sequence Number is used to properly acknowledge reception of a command using the <see cref="ControllableDevice.CommandStatusPage"/>.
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

        private byte commandData;
        /// <summary>
        /// If applicable to the command being sent, the data associated with the command. If not applicable, this field is reserved.
        /// </summary>
        [DisplayName("Command Data")]
        public byte CommandData
        {
            get
            {
                return this.commandData;
            }
            set
            {
                Set(ref commandData, value);
            }
        }

        private AudioVideoCommandIdentifier commandIdentifier;
        /// <summary>
        /// Which ANT+ profile the command originates from. Refer to the ANT+ Audio and Video Message Protocol spec for details.
        /// </summary>
        [DisplayName("Command  Identifier")]
        public AudioVideoCommandIdentifier CommandIdentifier
        {
            get
            {
                return commandIdentifier;
            }
            set
            {
                Set(ref commandIdentifier, value);
            }
        }

        private AudioVideoCommand commandNumber;
        /// <summary>
        /// Indicates the specific command being sent to the ANT+ Master Controllable Device.
        /// </summary>
        [DisplayName("Command Number")]
        public AudioVideoCommand CommandNumber
        {
            get
            {
                return commandNumber;
            }
            set
            {
                Set(ref commandNumber, value);
            }
        }

        private bool applySynchronization;
        /// <summary>
        /// If this bit is set, apply the command, if it is cleared, hold the command until the next <see cref="ControllableDevice.AudioUpdateDataPage"/>. This applies only to Play, Pause, TrackTimePlusMinus.
        /// </summary>
        [DisplayName("Apply Synchronization")]
        public bool ApplySynchronization
        {
            get
            {
                return applySynchronization;
            }
            set
            {
                Set(ref applySynchronization, value);
            }
        }
        #endregion Public Properties

        /// <summary>
        /// Constructs a new instance of the AudioVideoCommandPage class.
        /// </summary>
        public AudioVideoCommandPage() { }

        #region Encode and Decode
        /// <summary>
        /// Encodes the values of this class into a byte array to be sent over ANT.
        /// </summary>
        /// <param name="txBuffer">The buffer to be acted on by this function. The values of this data page are stored in it</param>
        public override void Encode(byte[] txBuffer)
        {
            // Layout: bytes 1-2 hold the target serial low byte first, byte 3 the sequence number,
            // and byte 7 the identifier bit plus a 7-bit command number.
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = BitManipulation.GetByte0(SlaveSerialNumber);
            txBuffer[2] = BitManipulation.GetByte1(SlaveSerialNumber);
            txBuffer[3] = SequenceNumber;
            // Byte 4 starts as reserved ones; only bit 0 carries data, and it is inverted, so a
            // cleared bit means apply synchronization.
            txBuffer[4] = ReservedOnes;
            BitManipulation.SetBit(ref txBuffer[4], 0, !ApplySynchronization);
            txBuffer[5] = ReservedOnes;
            txBuffer[6] = CommandData;
            // Byte 7 is not cleared before its bits are set, so every one of its 8 bits is
            // written: bit 7 for video and bits 0-6 for the command.
            BitManipulation.SetBit(ref txBuffer[7], 7, CommandIdentifier == AudioVideoCommandIdentifier.Video);
            // Command numbers above 127 do not fit in the 7-bit field.
            BitManipulation.SetBits(ref txBuffer[7], 0, 6, (byte)CommandNumber);
        }

        /// <summary>
        /// Decodes the values stored in the byte array into the properties of this class.
        /// </summary>
        /// <param name="rxBuffer">The buffer to be acted on by this function. The values stored in it are given to the properties of this class</param>
        public override void Decode(byte[] rxBuffer)
        {
            // Byte 5 is reserved and ignored when decoding.
            SlaveSerialNumber = BitManipulation.GetUshort(rxBuffer[1], rxBuffer[2]);
            SequenceNumber = rxBuffer[3];
            ApplySynchronization = !BitManipulation.GetBoolean(rxBuffer[4], 0);
            CommandData = rxBuffer[6];
            // Only bit 7 selects the identifier; any page with it cleared is treated as audio.
            if (BitManipulation.GetBoolean(rxBuffer[7], 7))
            {
                CommandIdentifier = AudioVideoCommandIdentifier.Video;
            }
            else
            {
                CommandIdentifier = AudioVideoCommandIdentifier.Audio;
            }
            CommandNumber = (AudioVideoCommand)BitManipulation.GetBits(rxBuffer[7], 0, 6);
        }
        #endregion Encode and Decode
    }
}
