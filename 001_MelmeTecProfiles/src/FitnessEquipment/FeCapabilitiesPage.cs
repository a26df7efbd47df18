/*
 * Describes what the equipment supports as data page 0x36 (54): a 16-bit maximum resistance in
 * bytes 5–6 and three mode flags in bits 0–2 of byte 7. Encode writes the page number and reserved
 * bytes 1–4, then the resistance, then resets byte 7 before setting the flags. Decode reads the
 * same two bytes and three bits back.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System;
using System.ComponentModel;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;
namespace MelmeTec.Profiles.FitnessEquipment
{
    [DisplayName("FE Capabilities")]
    public class FeCapabilitiesPage : DataPage
    {
        private UInt16 maximumResistance;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 0x36; } }
        /// <summary>
        /// Created once in the constructor with a private setter, so Decode updates the flags on
        /// this same object.
        /// </summary>
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject,
            DisplayName("Fitness Equipment Capabilities")]
        public FeCapabilities FeCapabilities { get; private set; }
        [DisplayName("Maximum Resistance")]
        public ushort MaximumResistance
        {
            get
            {
                return maximumResistance;
            }
            set { Set(ref maximumResistance, value); }
        }

        public FeCapabilitiesPage() { FeCapabilities = new FitnessEquipment.FeCapabilities(); }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = DataPage.ReservedOnes;
            txBuffer[5] = BitManipulation.GetByte0(MaximumResistance);
            txBuffer[6] = BitManipulation.GetByte1(MaximumResistance);
            // Resetting byte 7 first means bits 3 to 7 hold the reserved value rather than
            // leftover buffer contents, because only bits 0 to 2 are set below.
            txBuffer[7] = DataPage.ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[7], 0, FeCapabilities.BasicResistanceModeSupported);
            BitManipulation.SetBit(ref txBuffer[7], 1, FeCapabilities.TargetPowerModeSupported);
            BitManipulation.SetBit(ref txBuffer[7], 2, FeCapabilities.SimulationModeSupported);
        }

        public override void Decode(byte[] rxBuffer)
        {
            MaximumResistance = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            FeCapabilities.BasicResistanceModeSupported = BitManipulation.GetBoolean(rxBuffer[7], 0);
            FeCapabilities.TargetPowerModeSupported = BitManipulation.GetBoolean(rxBuffer[7], 1);
            FeCapabilities.SimulationModeSupported = BitManipulation.GetBoolean(rxBuffer[7], 2);
        }
    }
}
