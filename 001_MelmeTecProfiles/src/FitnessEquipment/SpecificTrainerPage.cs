/*
 * Maps the trainer fields to and from an 8-byte page buffer. Encode writes all eight bytes,
 * zeroing bytes 6 and 7 before packing the nibble and bit fields into them. Decode reads bytes 1
 * to 7 and does not check the page number in byte 0. Each setter goes through Set, so a decode
 * raises a change notification for every property. The status and flag objects are created once in
 * the constructor, and Decode updates their fields in place.
 */
namespace MelmeTec.Profiles.FitnessEquipment
{
    using MelmeTec.Profiles.Components;
    using System.ComponentModel;
    using MelmeTec.Utils;

    /// <summary>
    /// The trainer page (0x19) carries the event count, cadence, accumulated and instantaneous
    /// power, and the trainer status and flag bits.
    /// </summary>
    public class SpecificTrainerPage : DataPage
    {
        /// <summary>
        /// Creates the status and flag objects up front so Encode and Decode can read and write
        /// their fields directly.
        /// </summary>
        public SpecificTrainerPage()
        {
            this.TrainerStatus = new FitnessEquipment.TrainerStatus();
            this.TrainerFlags = new FitnessEquipment.TrainerFlags();
        }

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x19; }
        }

        private byte eventCount;
        [DisplayName("Update Event Count")]
        public byte EventCount
        {
            get { return eventCount; }
            set { Set(ref eventCount, value, "EventCount"); }
        }

        private byte instantaneousCadence;
        [DisplayName("Instantaneous Cadence (RPM)")]
        public byte InstantaneousCadence
        {
            get { return instantaneousCadence; }
            set { Set(ref instantaneousCadence, value, "InstantaneousCadence"); }
        }

        private ushort accumulatedPower;
        [DisplayName("Accumulated Power (W)")]
        public ushort AccumulatedPower
        {
            get { return accumulatedPower; }
            set { Set(ref accumulatedPower, value, "AccumulatedPower"); }
        }

        private ushort instantaneousPower;
        [DisplayName("Instantaneous Power (W)")]
        public ushort InstantaneousPower
        {
            get { return instantaneousPower; }
            set { Set(ref instantaneousPower, value, "InstantaneousPower"); }
        }

        private bool lapToggle;
        [DisplayName("Lap Toggle")]
        public bool LapToggle
        {
            get { return lapToggle; }
            set { Set(ref lapToggle, value, "LapToggle"); }
        }

        private FitnessEquipment.FeState state;
        [DisplayName("State")]
        public FitnessEquipment.FeState State
        {
            get { return state; }
            set { Set(ref state, value, "State"); }
        }

        [DisplayName("Trainer Status")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public FitnessEquipment.TrainerStatus TrainerStatus { get; internal set; }

        [DisplayName("Trainer Flags")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public FitnessEquipment.TrainerFlags TrainerFlags { get; internal set; }

        /// <summary>
        /// Instantaneous power is 12 bits: the low byte goes in byte 5 and the top nibble in the low
        /// half of byte 6, under the trainer status bits.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = EventCount;
            txBuffer[2] = InstantaneousCadence;
            // Accumulated power is sent little-endian over bytes 3 and 4, so it rolls over after
            // 65535 W.
            txBuffer[3] = BitManipulation.GetByte0((uint)AccumulatedPower);
            txBuffer[4] = BitManipulation.GetByte1((uint)AccumulatedPower);
            txBuffer[5] = BitManipulation.GetByte0((uint)InstantaneousPower);
            // Clearing byte 6 first means bit 7 and every bit whose flag is false go out as 0,
            // whatever the buffer held before.
            txBuffer[6] = ReservedZeroes;
            // Only bits 8-11 of the power survive. For example, 1000 W (0x3E8) gives 0xE8 in byte
            // 5 and 3 in the low nibble, while 4100 W (0x1004) would go out as 4.
            BitManipulation.SetLowNibble(ref txBuffer[6], BitManipulation.GetByte1((uint)InstantaneousPower));
            BitManipulation.SetBit(ref txBuffer[6], 4, TrainerStatus.BicyclePowerCalibration);
            BitManipulation.SetBit(ref txBuffer[6], 5, TrainerStatus.TrainerResistanceCalibration);
            BitManipulation.SetBit(ref txBuffer[6], 6, TrainerStatus.UserConfiguration);
            txBuffer[7] = ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[7], 0, TrainerFlags.MaximumPowerLimit);
            BitManipulation.SetBit(ref txBuffer[7], 1, TrainerFlags.MinimumPowerLimit);
            // State is masked to three bits, so SetHighNibble fills bits 4-6 and writes 0 into bit
            // 7. The lap toggle must therefore be set after this step or it would be cleared. Bits
            // 2 and 3 stay 0.
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)((byte)State & 7));
            BitManipulation.SetBit(ref txBuffer[7], 7, LapToggle);
        }

        public override void Decode(byte[] rxBuffer)
        {
            EventCount = rxBuffer[1];
            InstantaneousCadence = rxBuffer[2];
            AccumulatedPower = BitManipulation.GetUshort(rxBuffer[3], rxBuffer[4]);
            // Joins byte 5 with the low nibble of byte 6 into the 12-bit power, 0 to 4095; the
            // status bits in the high nibble are dropped.
            InstantaneousPower = BitManipulation.GetUshort(rxBuffer[5], BitManipulation.GetLowNibble(rxBuffer[6]));
            TrainerStatus.BicyclePowerCalibration = BitManipulation.GetBoolean(rxBuffer[6], 4);
            TrainerStatus.TrainerResistanceCalibration = BitManipulation.GetBoolean(rxBuffer[6], 5);
            TrainerStatus.UserConfiguration = BitManipulation.GetBoolean(rxBuffer[6], 6);
            TrainerFlags.MaximumPowerLimit = BitManipulation.GetBoolean(rxBuffer[7], 0);
            TrainerFlags.MinimumPowerLimit = BitManipulation.GetBoolean(rxBuffer[7], 1);
            // Bits 4-6 give a value from 0 to 7; a value with no matching FeState member is kept
            // as a plain number by the cast.
            State = (FitnessEquipment.FeState)BitManipulation.GetBits(rxBuffer[7], 4, 6);
            LapToggle = BitManipulation.GetBoolean(rxBuffer[7], 7);
        }
    }
}
