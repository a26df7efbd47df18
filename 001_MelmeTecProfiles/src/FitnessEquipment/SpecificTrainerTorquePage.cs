/*
 * Maps the trainer torque fields to and from an 8-byte page buffer, with each 16-bit value stored
 * little-endian. Encode writes all eight bytes. Decode reads bytes 1 to 7, leaves byte 0
 * unchecked, and raises a change notification for each property through Set.
 */
namespace MelmeTec.Profiles.FitnessEquipment
{
    using MelmeTec.Profiles.Components;
    using System.ComponentModel;
    using MelmeTec.Utils;

    /// <summary>
    /// The trainer torque page (0x1A) carries the event count, wheel ticks, wheel period and
    /// accumulated torque; all four counters roll over.
    /// </summary>
    public class SpecificTrainerTorquePage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x1A; }
        }

        private byte eventCount;
        [DisplayName("Update Event Count")]
        public byte EventCount
        {
            get { return eventCount; }
            set { Set(ref eventCount, value, "EventCount"); }
        }

        private byte wheelTicks;
        [DisplayName("Wheel Ticks")]
        public byte WheelTicks
        {
            get { return wheelTicks; }
            set { Set(ref wheelTicks, value, "WheelTicks"); }
        }

        private ushort wheelPeriod;
        [DisplayName("Wheel Period (1/2048 s)")]
        public ushort WheelPeriod
        {
            get { return wheelPeriod; }
            set { Set(ref wheelPeriod, value, "WheelPeriod"); }
        }

        private ushort accumulatedTorque;
        [DisplayName("Accumulated Torque (1/32 Nm)")]
        public ushort AccumulatedTorque
        {
            get { return accumulatedTorque; }
            set { Set(ref accumulatedTorque, value, "AccumulatedTorque"); }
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

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = EventCount;
            txBuffer[2] = WheelTicks;
            // The wheel period is in 1/2048 s, so a period of 1 s, 2048 (0x0800), goes out as 0x00
            // in byte 3 and 0x08 in byte 4.
            txBuffer[3] = BitManipulation.GetByte0((uint)WheelPeriod);
            txBuffer[4] = BitManipulation.GetByte1((uint)WheelPeriod);
            txBuffer[5] = BitManipulation.GetByte0((uint)AccumulatedTorque);
            txBuffer[6] = BitManipulation.GetByte1((uint)AccumulatedTorque);
            // Byte 7 is cleared first so that bits 0-3 go out as 0.
            txBuffer[7] = ReservedZeroes;
            // Masking State to three bits keeps it in bits 4-6 and writes 0 into bit 7, so the lap
            // toggle has to be set afterwards.
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)((byte)State & 7));
            BitManipulation.SetBit(ref txBuffer[7], 7, LapToggle);
        }

        public override void Decode(byte[] rxBuffer)
        {
            EventCount = rxBuffer[1];
            WheelTicks = rxBuffer[2];
            WheelPeriod = BitManipulation.GetUshort(rxBuffer[3], rxBuffer[4]);
            // Accumulated torque counts in 1/32 Nm, so a raw 64 reads as 2 Nm; the raw value is
            // stored unscaled.
            AccumulatedTorque = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            // Bits 4-6 give a value from 0 to 7; bits 0-3 of byte 7 are ignored.
            State = (FitnessEquipment.FeState)BitManipulation.GetBits(rxBuffer[7], 4, 6);
            LapToggle = BitManipulation.GetBoolean(rxBuffer[7], 7);
        }
    }
}
