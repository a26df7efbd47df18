/*
 * Models the general settings page (number 0x11), which holds cycle length, incline, resistance
 * level, state and lap toggle, and converts it to and from a byte buffer. Encode fills bytes 1 and
 * 2 with ReservedOnes and resets byte 7 to ReservedZeroes before packing the state and lap bit
 * into it. Decode reads bytes 3 to 7 back. Unlike the other general pages, it has no Capabilities
 * object.
 */
namespace MelmeTec.Profiles.FitnessEquipment
{
    using MelmeTec.Profiles.Components;
    using System.ComponentModel;
    using MelmeTec.Utils;

    public class GeneralFeSettingsPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x11; }
        }

        private byte cycleLength = default(byte);
        /// <summary>
        /// Units of 0.01 m in one byte, so at most 2.55 m.
        /// </summary>
        [DisplayName("Cycle Length (0.01 m)")]
        public byte CycleLength
        {
            get { return cycleLength; }
            set { Set(ref cycleLength, value, "CycleLength"); }
        }

        private ushort incline = default(ushort);
        /// <summary>
        /// Units of 0.01 percent: a 5.5% incline is 550, split across bytes 4 and 5.
        /// </summary>
        [DisplayName("Incline Percentage (0.01%)")]
        public ushort Incline
        {
            get { return incline; }
            set { Set(ref incline, value, "Incline"); }
        }

        private byte resistanceLevel = default(byte);
        [DisplayName("Resistance Level")]
        public byte ResistanceLevel
        {
            get { return resistanceLevel; }
            set { Set(ref resistanceLevel, value, "ResistanceLevel"); }
        }

        private bool lapToggle = default(bool);
        [DisplayName("LapToggle")]
        public bool LapToggle
        {
            get { return lapToggle; }
            set { Set(ref lapToggle, value, "LapToggle"); }
        }

        private FitnessEquipment.FeState state = default(FitnessEquipment.FeState);
        [DisplayName("State")]
        public FitnessEquipment.FeState State
        {
            get { return state; }
            set { Set(ref state, value, "State"); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = ReservedOnes;
            txBuffer[3] = CycleLength;
            txBuffer[4] = BitManipulation.GetByte0((uint)Incline);
            txBuffer[5] = BitManipulation.GetByte1((uint)Incline);
            txBuffer[6] = ResistanceLevel;
            // Byte 7 starts from ReservedZeroes, so bits not written by the next two calls carry
            // that value instead of whatever the buffer held before.
            txBuffer[7] = ReservedZeroes;
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)State);
            BitManipulation.SetBit(ref txBuffer[7], 7, LapToggle);
        }

        /// <summary>
        /// Bytes 0 to 2, the page number and the two reserved bytes, are skipped.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            CycleLength = rxBuffer[3];
            Incline = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            ResistanceLevel = rxBuffer[6];
            State = (FitnessEquipment.FeState)BitManipulation.GetBits(rxBuffer[7], 4, 6);
            LapToggle = BitManipulation.GetBoolean(rxBuffer[7], 7);
        }
    }
}
