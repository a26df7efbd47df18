/*
 * Models the metabolic data page (number 0x12) as bindable properties and converts it to and from
 * a byte buffer. Encode writes the page number, a reserved byte, two 16-bit values, a calorie
 * byte, and then packs the accumulated-calories flag, the state and the lap toggle into byte 7.
 * Decode reads the same positions back into the properties. The Capabilities object is created in
 * the constructor because both methods reach into it without a null check, and its internal setter
 * lets other code in the assembly replace it.
 */
namespace MelmeTec.Profiles.FitnessEquipment
{
    using MelmeTec.Profiles.Components;
    using System.ComponentModel;
    using MelmeTec.Utils;

    public class GeneralFeMetabolicPage : DataPage
    {
        public GeneralFeMetabolicPage()
        {
            this.Capabilities = new FitnessEquipment.MetabolicCapabilities();
        }

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x12; }
        }

        private ushort metabolicEquivalents;
        /// <summary>
        /// Units of 0.01 MET, as labelled: 12.5 METs is held as 1250, well inside the ushort range
        /// of 0 to 65535.
        /// </summary>
        [DisplayName("Metabolic Equivalents  (0.01 METs)")]
        public ushort MetabolicEquivalents
        {
            get { return metabolicEquivalents; }
            set { Set(ref metabolicEquivalents, value, "MetabolicEquivalents"); }
        }

        private ushort caloricBurnRate;
        /// <summary>
        /// Units of 0.1 Cal/hr: 450 Cal/hr is stored as 4500.
        /// </summary>
        [DisplayName("Caloric Burn Rate (0.1 Cal/hr)")]
        public ushort CaloricBurnRate
        {
            get { return caloricBurnRate; }
            set { Set(ref caloricBurnRate, value, "CaloricBurnRate"); }
        }

        private byte calories;
        /// <summary>
        /// One byte, so it holds 0 to 255 kcal; a larger running total has to wrap before it is
        /// stored here.
        /// </summary>
        [DisplayName("Calories (kcal)")]
        public byte Calories
        {
            get { return calories; }
            set { Set(ref calories, value, "Calories"); }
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

        [DisplayName("Capabilities")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public FitnessEquipment.MetabolicCapabilities Capabilities { get; internal set; }

        /// <summary>
        /// Needs a buffer of at least eight bytes. GetByte0 and GetByte1 split each ushort into
        /// bytes 2–3 and 4–5, and Decode rejoins them with GetUshort taking the bytes in that same
        /// order.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = BitManipulation.GetByte0((uint)MetabolicEquivalents);
            txBuffer[3] = BitManipulation.GetByte1((uint)MetabolicEquivalents);
            txBuffer[4] = BitManipulation.GetByte0((uint)CaloricBurnRate);
            txBuffer[5] = BitManipulation.GetByte1((uint)CaloricBurnRate);
            txBuffer[6] = Calories;
            // Byte 7 holds three fields: bit 0 for accumulated calories, the high nibble for
            // State, and bit 7 for the lap toggle; the lap bit is written after the nibble because
            // both lie in the upper half.
            BitManipulation.SetBit(ref txBuffer[7], 0, Capabilities.AccumulatedCalories);
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)State);
            BitManipulation.SetBit(ref txBuffer[7], 7, LapToggle);
        }

        /// <summary>
        /// Reads bytes 2 to 7 only; byte 0, the page number, and the reserved byte 1 are not
        /// checked here.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {

            MetabolicEquivalents = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
            CaloricBurnRate = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            Calories = rxBuffer[6];
            Capabilities.AccumulatedCalories = BitManipulation.GetBoolean(rxBuffer[7], 0);
            // State is taken from bits 4 to 6, kept apart from bit 7, which carries the lap toggle
            // read on the next line.
            State = (FitnessEquipment.FeState)BitManipulation.GetBits(rxBuffer[7], 4, 6);
            LapToggle = BitManipulation.GetBoolean(rxBuffer[7], 7);
        }
    }
}
