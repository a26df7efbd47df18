/*
 * Holds treadmill data for page 0x13 (19). Cadence is in byte 4, and negative and positive
 * vertical distance are single bytes in 5 and 6. Byte 7 packs two capability flags in bits 0–1, a
 * three-bit state in bits 4–6 and the lap flag in bit 7. Unlike the other specific pages it
 * carries no power value; bytes 1 to 3 are reserved, and Decode reads bytes 4 to 7 only.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System;
using System.ComponentModel;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;
namespace MelmeTec.Profiles.FitnessEquipment
{
    public class SpecificTreadmillPage : DataPage
    {
        private byte cadence;
        private byte negativeVerticalDistance;
        private byte positiveVerticalDistance;
        private Boolean lap;
        private FeState state;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 0x13; } }
        [DisplayName("Instantaneous Cadence (strides/min)")]
        public byte Cadence
        {
            get
            {
                return cadence;
            }
            set { Set(ref cadence, value); }
        }
        /// <summary>
        /// Stored unsigned. The direction comes from which property holds the value, not from the
        /// value itself.
        /// </summary>
        [DisplayName("Negative Vertical Distance (0.1m)")]
        public byte NegativeVerticalDistance
        {
            get
            {
                return negativeVerticalDistance;
            }
            set { Set(ref negativeVerticalDistance, value); }
        }
        [DisplayName("Positive Vertical Distance (0.1m)")]
        public byte PositiveVerticalDistance
        {
            get { return positiveVerticalDistance; }
            set { Set(ref positiveVerticalDistance, value); }
        }
        [DisplayName("Lap")]
        public bool Lap
        {
            get { return lap; }
            set { Set(ref lap, value); }
        }
        [DisplayName("State")]
        public FeState State
        {
            get { return state; }
            set { Set(ref state, value); }
        }

        [DisplayName("Treadmill Capabilities"),
            Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public TreadmillCapabilities Capabilities
        {
            get; internal set;
        }

        public SpecificTreadmillPage() { Capabilities = new TreadmillCapabilities(); }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = Cadence;
            txBuffer[5] = NegativeVerticalDistance;
            txBuffer[6] = PositiveVerticalDistance;
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)((byte)(State) & 0x07));
            // Bit 0 flags positive and bit 1 negative vertical distance, the reverse of their data
            // bytes 6 and 5. Decode uses the same bit assignment.
            BitManipulation.SetBit(ref txBuffer[7], 0, Capabilities.PositiveVerticalDistance);
            BitManipulation.SetBit(ref txBuffer[7], 1, Capabilities.NegativeVerticalDistance);
            BitManipulation.SetBit(ref txBuffer[7], 7, Lap);


        }

        public override void Decode(byte[] rxBuffer)
        {
            Cadence = rxBuffer[4];
            NegativeVerticalDistance = rxBuffer[5];
            PositiveVerticalDistance = rxBuffer[6];
            // Example: byte 7 = 0x12 gives state (0x12 & 0x70) >> 4 = 1, the
            // PositiveVerticalDistance flag false, the NegativeVerticalDistance flag true from
            // 0x02, and Lap false.
            State = (FeState)((rxBuffer[7] & 0x70) >> 4);
            Capabilities.PositiveVerticalDistance = System.Convert.ToBoolean(rxBuffer[7] & 0x01);
            Capabilities.NegativeVerticalDistance = System.Convert.ToBoolean(rxBuffer[7] & 0x02);
            Lap = System.Convert.ToBoolean(rxBuffer[7] & 0x80);
        }
    }
}
