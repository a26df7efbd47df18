/*
 * Models the climber-specific page (number 0x17): stride count, cadence, power, state, lap flag
 * and the accumulated-strides capability, with Encode and Decode mapping them to and from a byte
 * buffer. Decode unpacks byte 7 with explicit masks and shifts instead of GetBits. Encode masks
 * the state to three bits before writing it as the high nibble and then sets bit 0 and bit 7.
 */
namespace MelmeTec.Profiles.FitnessEquipment
{
    using System;
    using MelmeTec.Profiles.Components;
    using MelmeTec.Utils;
    using System.ComponentModel;

    public class SpecificClimberPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x17; }
        }

        private byte cycles = default(byte);
        /// <summary>
        /// One byte, 0 to 255 strides.
        /// </summary>
        [DisplayName("Cycles (Strides)")]
        public byte Cycles
        {
            get { return cycles; }
            set { Set(ref cycles, value, "Cycles"); }
        }

        private byte cadence = default(byte);
        [DisplayName("Instantaneous Cadence (strokes/min)")]
        public byte Cadence
        {
            get { return cadence; }
            set { Set(ref cadence, value, "Cadence"); }
        }

        private ushort power = default(ushort);
        /// <summary>
        /// Watts as a ushort, split across bytes 5 and 6 by Encode and rejoined in the same order
        /// by Decode.
        /// </summary>
        [DisplayName("Instantaneous Power (W)")]
        public ushort Power
        {
            get { return power; }
            set { Set(ref power, value, "Power"); }
        }

        private bool lap = default(bool);
        [DisplayName("Lap")]
        public bool Lap
        {
            get { return lap; }
            set { Set(ref lap, value, "Lap"); }
        }

        private FitnessEquipment.FeState state = default(FitnessEquipment.FeState);
        [DisplayName("State")]
        public FitnessEquipment.FeState State
        {
            get { return state; }
            set { Set(ref state, value, "State"); }
        }

        [DisplayName("Climber Capabilities")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public FitnessEquipment.ClimberCapabilities Capabilities { get; internal set; }

        /// <summary>
        /// Capabilities has to exist before Encode or Decode runs, since both use its
        /// AccumulatedStrides flag directly.
        /// </summary>
        public SpecificClimberPage()
        {
            this.Capabilities = new FitnessEquipment.ClimberCapabilities();
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = ReservedOnes;
            txBuffer[3] = Cycles;
            txBuffer[4] = Cadence;
            txBuffer[5] = BitManipulation.GetByte0((uint)Power);
            txBuffer[6] = BitManipulation.GetByte1((uint)Power);
            // Masking with 7 keeps State to three bits, so the nibble write leaves the top bit for
            // the lap flag set two lines later; InUse (3) becomes 0x30 in byte 7 when the other
            // bits are clear.
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)((byte)State & 7));
            BitManipulation.SetBit(ref txBuffer[7], 0, Capabilities.AccumulatedStrides);
            BitManipulation.SetBit(ref txBuffer[7], 7, Lap);
        }

        public override void Decode(byte[] rxBuffer)
        {
            Cycles = rxBuffer[3];
            Cadence = rxBuffer[4];
            Power = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            // For example, byte 7 = 0xB1 gives (0xB1 & 0x70) >> 4 = 3 (InUse); bit 0 is set, so
            // AccumulatedStrides is true; and 0x80 is set, so Lap is true.
            State = (FitnessEquipment.FeState)((rxBuffer[7] & 0x70) >> 4);
            Capabilities.AccumulatedStrides = System.Convert.ToBoolean(rxBuffer[7] & 0x01);
            Lap = System.Convert.ToBoolean(rxBuffer[7] & 0x80);
        }
    }
}
