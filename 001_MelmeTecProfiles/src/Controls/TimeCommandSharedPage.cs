using System.ComponentModel;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Represents the Time command shared page type.
    /// </summary>
    public class TimeCommandSharedPage : SharedDataPage
    {
        /// <summary>
        /// The ANT defined unique data page number for this type, specific to shared data pages defined by the ANT+ Common Interoperability Platform.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 21; } }
        
        private Controls.TimeQualifier timeQualifier;
        /// <summary>
        /// A <see cref="Controls.TimeQualifier"/> indicating what zero means when sent in the Current Timestamp field.
        /// </summary>
        [DisplayName("Time Qualifier")]
        public Controls.TimeQualifier TimeQualifier { get { return timeQualifier; } set { Set(ref timeQualifier, value); } }

        private Types.Timestamp currentTimestamp;
        /// <summary>
        /// A <see cref="Types.Timestamp"/> indicating the current time in seconds since either system start or UTC midnight 00:00 1 January 1990.
        /// </summary>
        [DisplayName("Current Timestamp (s)")]
        public Types.Timestamp CurrentTimestamp { get { return currentTimestamp; } set { Set(ref currentTimestamp, value); } }

        /// <summary>
        /// Creates an instance of Time Command Shared Page.
        /// </summary>
        public TimeCommandSharedPage()
        {
            // Defaults to the current time, so a page that is encoded without setting
            // CurrentTimestamp still carries a meaningful value.
            currentTimestamp = Types.Timestamp.Now();
        }

        /// <summary>
        /// Encodes a Time Command Shared Page into into the specified buffer.
        /// </summary>
        /// <param name="txBuffer">The buffer to encode into.</param>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = SharedAddress;
            txBuffer[1] = DataPageNumber;
            txBuffer[2] = ReservedZeroes;
            txBuffer[3] = ReservedZeroes;

            // Byte 3 is zeroed first and then only bits 0 and 1 are overwritten, so the qualifier
            // never disturbs the reserved upper bits. A qualifier value above 3 would not fit in
            // these two bits.
            Utils.BitManipulation.SetBits(ref txBuffer[3], 0, 1, (byte)TimeQualifier);
            // The 32-bit timestamp goes out least significant byte first in bytes 4 to 7. For
            // example, 0x12345678 is sent as 78 56 34 12.
            txBuffer[4] = Utils.BitManipulation.GetByte0(CurrentTimestamp.Value);
            txBuffer[5] = Utils.BitManipulation.GetByte1(CurrentTimestamp.Value);
            txBuffer[6] = Utils.BitManipulation.GetByte2(CurrentTimestamp.Value);
            txBuffer[7] = Utils.BitManipulation.GetByte3(CurrentTimestamp.Value);
        }
        
        /// <summary>
        /// Decodes a Time Command Shared Page from the specified buffer.
        /// </summary>
        /// <param name="rxBuffer">The buffer to decode from.</param>
        public override void Decode(byte[] rxBuffer)
        {
            SharedAddress = rxBuffer[0];
            // Only bits 0 and 1 of byte 3 are read, and the rest of that byte is ignored. Byte 2
            // and the page number are not checked here.
            TimeQualifier = (Controls.TimeQualifier)Utils.BitManipulation.GetBits(rxBuffer[3], 0, 1);
            CurrentTimestamp = new Types.Timestamp(Utils.BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]));
        }
    }
}
