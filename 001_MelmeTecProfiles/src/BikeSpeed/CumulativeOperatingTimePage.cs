/*
 * Represents data page 1 of the bike speed profile. It carries a 24-bit operating time count, in
 * 2-second units, in bytes 1 to 3. Bytes 4 to 7 keep the event time and revolution count written
 * by DefaultDataPage.
 */
using System;
using System.ComponentModel;
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;


namespace MelmeTec.Profiles.BikeSpeed
{
    /// <summary>
    /// Provides access to values in the cumulative operating time data page.
    /// </summary>
    [DisplayName("Cumulative Operating Time")]
    public class CumulativeOperatingTimePage : DefaultDataPage
    {

        private uint cumulativeOperatingTime;

        /// <inheritdoc />
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 1;
            }
        }
        /// <summary>
        /// Total operating time since initial startup, in units of 2 seconds. Maximum value is 0xFFFFFF.
        /// </summary>
        [DisplayName("Cumulative Operating Time (2 s interval)")]
        public uint CumulativeOperatingTime
        {
            get
            {
                return cumulativeOperatingTime;
            }
            set
            {
                // The count is 24 bits wide. 0xFFFFFF units of 2 s is 33,554,430 s, about 388
                // days, and larger values throw instead of wrapping.
                if (value > 0xFFFFFF)
                    throw new ArgumentOutOfRangeException("Operating time exceeds maximum");
                Set(ref cumulativeOperatingTime, value);
            }
        }

        /// <inheritdoc />
        public override void Encode(byte[] txBuffer)
        {
            // Base runs first so it fills bytes 4 to 7. The lines after it then overwrite bytes 0
            // to 3, which base had set to page 0 and reserved bytes.
            base.Encode(txBuffer);
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = CumulativeOperatingTime.GetByte0();
            txBuffer[2] = CumulativeOperatingTime.GetByte1();
            txBuffer[3] = CumulativeOperatingTime.GetByte2();
        }
        /// <inheritdoc />
        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            // The fourth byte is passed as 0, so the decoded value is at most 0xFFFFFF and the
            // setter's range check cannot throw.
            CumulativeOperatingTime = rxBuffer[1].GetUint(rxBuffer[2], rxBuffer[3], 0);
        }
    }
}
