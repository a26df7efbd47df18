/*
 * Page 0 of the cadence broadcast. It carries the event time and the cumulative revolution count
 * that BaseBikeCadenceSensor writes into it, placed in bytes 4–7 of the 8-byte payload, with bytes
 * 1–3 set to the reserved value. Decode reads the same two positions back.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.BikeCadence
{
    [DisplayName("Default Data")]
    public class DefaultDataPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            // Subclasses override this, and Encode writes whatever value the override returns.
            get { return 0; }
        }

        private ushort bikeCadenceEventTime;
        [DisplayName("Bike Cadence Event Time")]
        public ushort BikeCadenceEventTime
        {
            get { return bikeCadenceEventTime; }
            set { Set(ref bikeCadenceEventTime, value, "BikeCadenceEventTime"); }
        }

        private ushort cumulativeCadenceRevolutionCount;
        [DisplayName("Cumulative Cadence Revolution Count")]
        public ushort CumulativeCadenceRevolutionCount
        {
            get { return cumulativeCadenceRevolutionCount; }
            set { Set(ref cumulativeCadenceRevolutionCount, value, "CumulativeCadenceRevolutionCount"); }
        }

        /// <summary>
        /// Needs a buffer of at least 8 bytes; each 16-bit value puts GetByte0 at the lower index
        /// and GetByte1 at the next.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = BitManipulation.GetByte0(BikeCadenceEventTime);
            txBuffer[5] = BitManipulation.GetByte1(BikeCadenceEventTime);
            txBuffer[6] = BitManipulation.GetByte0(CumulativeCadenceRevolutionCount);
            txBuffer[7] = BitManipulation.GetByte1(CumulativeCadenceRevolutionCount);
        }

        /// <summary>
        /// Ignores bytes 0–3 and needs at least 8 bytes to read from.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            BikeCadenceEventTime = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            CumulativeCadenceRevolutionCount = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
