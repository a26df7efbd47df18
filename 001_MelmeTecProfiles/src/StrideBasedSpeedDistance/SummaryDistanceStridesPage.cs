/*
 * Models stride-based speed and distance page 0x10, which carries the stride count and distance
 * accumulated since battery reset. Encode writes bytes 0–7, and Decode reads bytes 1–7 without
 * checking byte 0.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    [DisplayName("Distance and Strides Since Battery Reset")]
    public class SummaryDistanceStridesPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x10; }
        }

        private uint strideCount;
        [DisplayName("Stride Count")]
        public uint StrideCount
        {
            get { return strideCount; }
            set { Set(ref strideCount, value); }
        }

        private uint distance;
        [DisplayName("Distance")]
        public uint Distance
        {
            get { return distance; }
            set { Set(ref distance, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Only three bytes of the stride count are sent, so values above 0xFFFFFF lose their
            // top byte. For example, 0x01000005 goes out as 5.
            txBuffer[1] = StrideCount.GetByte0();
            txBuffer[2] = StrideCount.GetByte1();
            txBuffer[3] = strideCount.GetByte2();
            txBuffer[4] = Distance.GetByte0();
            txBuffer[5] = Distance.GetByte1();
            txBuffer[6] = Distance.GetByte2();
            txBuffer[7] = Distance.GetByte3();
        }

        public override void Decode(byte[] rxBuffer)
        {
            // The fourth byte is passed as 0, so a decoded stride count never exceeds 0xFFFFFF.
            StrideCount = BitManipulation.GetUint(rxBuffer[1], rxBuffer[2], rxBuffer[3], 0);
            Distance = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }
    }
}
