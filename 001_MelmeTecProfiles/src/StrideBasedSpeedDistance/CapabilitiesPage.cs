/*
 * Describes which measurements a sensor reports, as six flags packed into bits 0–5 of byte 1, with
 * bits 6–7 cleared and bytes 2–7 set to reserved ones. Encode writes the page number and the
 * flags. Decode reads back only the six flag bits and does not check the page number or the
 * reserved bytes. New instances start with latency, speed, distance and timestamp set and calorie
 * and cadence cleared, so a freshly built page advertises those four until Decode or a setter
 * changes them.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    [DisplayName("Capabilities")]
    public class CapabilitiesPage : DataPage
    {
        #region General Container Items

        [DisplayName("Data Page Number")] public override byte DataPageNumber => (byte)StrideBasedSpeedDistance.DefinedPages.Capabilities;
        #endregion

        #region Variable Items

        private bool calorieCapability;

        [DisplayName("Calorie Capability")]
        public bool CalorieCapability
        {
            get => calorieCapability;
            set => Set(ref calorieCapability, value);
        }

        private bool cadenceCapability;

        [DisplayName("Cadence Capability")]
        public bool CadenceCapability
        {
            get => cadenceCapability;
            set => Set(ref cadenceCapability, value);
        }

        private bool latencyCapability = true;

        [DisplayName("Latency Capability")]
        public bool LatencyCapability
        {
            get => latencyCapability;
            set => Set(ref latencyCapability, value);
        }


        private bool speedCapability = true;

        [DisplayName("Speed Capability")]
        public bool SpeedCapability
        {
            get => speedCapability;
            set => Set(ref speedCapability, value);
        }

        private bool distanceCapability = true;

        [DisplayName("Distance Capability")]
        public bool DistanceCapability
        {
            get => distanceCapability;
            set => Set(ref distanceCapability, value);
        }

        private bool timestampCapability = true;

        [DisplayName("Timestamp Capability")]
        public bool TimestampCapability
        {
            get => timestampCapability;
            set => Set(ref timestampCapability, value);
        }
        #endregion

        #region Base Overrides

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Bit order runs from timestamp at bit 0 up to calories at bit 5. Decode reads the
            // same positions, so changing one side alone would swap flags on a round trip.
            BitManipulation.SetBit(ref txBuffer[1], 0, TimestampCapability);
            BitManipulation.SetBit(ref txBuffer[1], 1, DistanceCapability);
            BitManipulation.SetBit(ref txBuffer[1], 2, SpeedCapability);
            BitManipulation.SetBit(ref txBuffer[1], 3, LatencyCapability);
            BitManipulation.SetBit(ref txBuffer[1], 4, CadenceCapability);
            BitManipulation.SetBit(ref txBuffer[1], 5, CalorieCapability);
            // Bits 6 and 7 carry no flag, so they are filled with ReservedZeroes rather than left
            // as whatever the caller's buffer held.
            BitManipulation.SetBits(ref txBuffer[1], 6, 7, ReservedZeroes);
            txBuffer[2] = ReservedOnes;
            txBuffer[3] = ReservedOnes;
            txBuffer[4] = ReservedOnes;
            txBuffer[5] = ReservedOnes;
            txBuffer[6] = ReservedOnes;
            txBuffer[7] = ReservedOnes;
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Only bits 0–5 are read; reserved bits 6–7 and bytes 2–7 are ignored, so a page with
            // unexpected reserved values still decodes.
            TimestampCapability = BitManipulation.GetBoolean(rxBuffer[1], 0);
            DistanceCapability = BitManipulation.GetBoolean(rxBuffer[1], 1);
            SpeedCapability = BitManipulation.GetBoolean(rxBuffer[1], 2);
            LatencyCapability = BitManipulation.GetBoolean(rxBuffer[1], 3);
            CadenceCapability = BitManipulation.GetBoolean(rxBuffer[1], 4);
            CalorieCapability = BitManipulation.GetBoolean(rxBuffer[1], 5);
        }
        #endregion

    }
}
