/*
 * Converts data page 17, a command ID plus a four-byte timestamp, to and from an 8-byte buffer.
 * Encode reads the backing fields directly, while Decode assigns through the properties.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using MelmeTec.Types;
using System.ComponentModel;

namespace MelmeTec.Profiles.PressureSensorArray
{
    [DisplayName("Initialization Command Page")]
    public class InitializationCommandPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 17; } }

        PressureSensorArray.CommandID commandID;
        /// <summary>
        /// Byte 1
        /// </summary>
        [DisplayName("Command ID")]
        public PressureSensorArray.CommandID CommandID
        {
            get { return commandID; }
            set { Set(ref commandID, value); }
        }

        /// <summary>
        /// This is evaluated at construction, so the encoded timestamp is the one captured then
        /// unless the property is set later.
        /// </summary>
        Timestamp currentTimestamp = Timestamp.Now();
        /// <summary>
        /// Bytes 4-7
        /// </summary>
        [DisplayName("Current Timestamp (s)")]
        public Timestamp CurrentTimestamp
        {
            get { return currentTimestamp; }
            set { Set(ref currentTimestamp, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // The enum is narrowed to one byte. Bytes 2 and 3 are filled with ReservedOnes, and
            // Decode skips them.
            txBuffer[1] = (byte)commandID;
            txBuffer[2] = ReservedOnes;
            txBuffer[3] = ReservedOnes;
            txBuffer[4] = currentTimestamp.Value.GetByte0();
            txBuffer[5] = currentTimestamp.Value.GetByte1();
            txBuffer[6] = currentTimestamp.Value.GetByte2();
            txBuffer[7] = currentTimestamp.Value.GetByte3();
        }
        public override void Decode(byte[] rxBuffer)
        {
            // The cast does no range check, so a byte with no matching CommandID member is stored
            // as its raw number.
            CommandID = (PressureSensorArray.CommandID)rxBuffer[1];
            CurrentTimestamp = new Timestamp(BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]));
        }
    }
}
