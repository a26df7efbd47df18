/*
 * Converts data page 19, a display identifier and a four-byte hash value, to and from an 8-byte
 * buffer. Byte 1 is written as ReservedOnes, and Decode ignores it.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System.ComponentModel;

namespace MelmeTec.Profiles.PressureSensorArray
{
    [DisplayName("Validate Hash Value")]
    public class ValidateHashValuePage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 19; } }

        /// <summary>
        /// This starts at 1234, so a page built without setting it encodes that identifier.
        /// </summary>
        ushort displayIdentifier = 1234;
        /// <summary>
        /// Bytes 2-3
        /// </summary>
        [DisplayName("Display Identifier")]
        public ushort DisplayIdentifier
        {
            get { return displayIdentifier; }
            set { Set(ref displayIdentifier, value); }
        }

        uint hashValue = 0;
        /// <summary>
        /// Bytes 4-7
        /// </summary>
        [DisplayName("Hash Value")]
        public uint HashValue
        {
            get { return hashValue; }
            set { Set(ref hashValue, value); }
        }
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = BitManipulation.GetByte0(displayIdentifier);
            txBuffer[3] = BitManipulation.GetByte1(displayIdentifier);
            // The hash goes out as bytes 0 through 3 at buffer positions 4 to 7, and Decode hands
            // them to GetUint in the same order.
            txBuffer[4] = hashValue.GetByte0();
            txBuffer[5] = hashValue.GetByte1();
            txBuffer[6] = hashValue.GetByte2();
            txBuffer[7] = hashValue.GetByte3();
        }
        public override void Decode(byte[] rxBuffer)
        {
            // A buffer shorter than 8 elements throws IndexOutOfRangeException before HashValue is
            // assigned, though DisplayIdentifier may already have been updated.
            DisplayIdentifier = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
            HashValue = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }
    }
}
