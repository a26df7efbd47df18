/*
 * Carries elapsed time, distance, instantaneous speed, stride count and update latency in one
 * 8-byte page. Encode splits each scaled integer into byte fields and Decode multiplies them back
 * together. Speed uses the same 12-bit split across byte 4's low nibble and byte 5 as
 * BaseDataPage, while distance takes the place cadence has there.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    [DisplayName("Default Data Page")]
    public class DefaultDataPage : DataPage
    {
        #region General Container Items
        [DisplayName("Data Page Number")] public override byte DataPageNumber => (byte)StrideBasedSpeedDistance.DefinedPages.DefaultData;

        #endregion

        #region Variable Items

        private ushort time;
        [DisplayName("Time (1/200 s)")]
        // ReSharper disable once ConvertToAutoProperty
        public ushort Time
        {
            get => time;
            set => Set(ref time, value);
        }

        private ushort distance;

        [DisplayName("Distance (1/16 m)")]
        public ushort Distance
        {
            get => distance;
            set => Set(ref distance, value);
        }

        private ushort instantaneousSpeed;

        [DisplayName("Instantaneous Speed (1/256 m/s)")]
        public ushort InstantaneousSpeed
        {
            get => instantaneousSpeed;
            set => Set(ref instantaneousSpeed, value);
        }

        private byte strideCount;

        [DisplayName("Stride Count")]
        public byte StrideCount
        {
            get => strideCount;
            set => Set(ref strideCount, value);
        }
        private byte updateLatency;

        [DisplayName("Update Latency (1/32 s)")]
        public byte UpdateLatency
        {
            get => updateLatency;
            set => Set(ref updateLatency, value);
        }

        #endregion

        #region Base Overrides

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Byte 1 holds the 1/200 s remainder and byte 2 holds whole seconds: Time 450 gives 50
            // and 2, decoded as 50 + 2*200 = 450. Byte 2 only reaches 255, so Time above 51199
            // does not round-trip.
            txBuffer[1] = (byte)(Time % 200);
            txBuffer[2] = (byte)(Time / 200);
            // Distance is a 12-bit value in 1/16 m: 1234 gives byte 3 = 77 and a high nibble of 2,
            // decoded as 2 + 77*16 = 1234.
            txBuffer[3] = (byte)(Distance / 16);
            // ReSharper disable once PossibleLossOfFraction
            BitManipulation.SetHighNibble(ref txBuffer[4], (byte)(Distance % 16));
            BitManipulation.SetLowNibble(ref txBuffer[4], (byte)(InstantaneousSpeed / 256));
            txBuffer[5] = (byte)(InstantaneousSpeed % 256);
            // Stride count and latency are copied as raw bytes with no scaling, so their full
            // 0–255 range round-trips.
            txBuffer[6] = StrideCount;
            txBuffer[7] = UpdateLatency;
        }

        public override void Decode(byte[] rxBuffer)
        {
            Time = (ushort)(rxBuffer[1] + rxBuffer[2]*200);
            Distance = (ushort)(BitManipulation.GetHighNibble(rxBuffer[4]) + rxBuffer[3]*16);
            InstantaneousSpeed = (ushort)(rxBuffer[5] + BitManipulation.GetLowNibble(rxBuffer[4])*256);
            StrideCount = rxBuffer[6];
            UpdateLatency = rxBuffer[7];
        }

        #endregion
    }
}
