/*
 * Holds elliptical-trainer data for page 0x14 (20) and maps it onto an eight-byte buffer. Vertical
 * distance, stride count and cadence sit as single bytes in 2–4, and power is a 16-bit value in
 * 5–6. Byte 7 packs two capability flags, a three-bit state and a lap flag. Decode reads the
 * positions Encode writes and ignores bytes 0 and 1.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System;
using System.ComponentModel;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;
namespace MelmeTec.Profiles.FitnessEquipment
{
    public class SpecificEllipticalPage : DataPage
    {
        private byte positiveVerticalDistance;
        private byte strideCount;
        private byte cadence;
        private UInt16 power;
        private Boolean lap;
        private FeState state;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 0x14; } }
        [DisplayName("Positive Vertical Distance (0.1m)")]
        public byte PositiveVerticalDistance
        {
            get { return positiveVerticalDistance; }
            set { Set(ref positiveVerticalDistance, value); }
        }
        [DisplayName("Stride Count")]
        public byte StrideCount
        {
            get
            {
                return strideCount;
            }
            set { Set(ref strideCount, value); }
        }
        [DisplayName("Cadence")]
        public byte Cadence
        {
            get
            {
                return cadence;
            }
            set { Set(ref cadence, value); }
        }
        [DisplayName("Instantaneous Power (W)")]
        public ushort Power
        {
            get
            {
                return power;
            }
            set { Set(ref power, value); }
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

        /// <summary>
        /// The setter is internal, so code in the same assembly may replace this object. Decode
        /// writes into whichever instance is current at the time.
        /// </summary>
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject,
            DisplayName("Elliptical Capabilities")]
        public EllipticalCapabilities Capabilities
        {
            get; internal set;
        }

        public SpecificEllipticalPage() { Capabilities = new EllipticalCapabilities(); }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = PositiveVerticalDistance;
            txBuffer[3] = StrideCount;
            txBuffer[4] = Cadence;
            txBuffer[5] = BitManipulation.GetByte0(Power);
            txBuffer[6] = BitManipulation.GetByte1(Power);
            // The state is masked to three bits before it goes into the high nibble, which keeps
            // it within bits 4–6 that Decode reads with 0x70. Lap is written after the nibble
            // because the high nibble includes bit 7.
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)((byte)(State) & 0x07));
            BitManipulation.SetBit(ref txBuffer[7], 0, Capabilities.StrideCount);
            BitManipulation.SetBit(ref txBuffer[7], 1, Capabilities.VerticalDistance);
            BitManipulation.SetBit(ref txBuffer[7], 7, Lap);
        }

        public override void Decode(byte[] rxBuffer)
        {
            PositiveVerticalDistance = rxBuffer[2];
            StrideCount = rxBuffer[3];
            Cadence = rxBuffer[4];
            Power = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            // Worked example: byte 7 = 0xB3 gives state (0xB3 & 0x70) >> 4 = 3. Both capability
            // bits (0x01 and 0x02) are set, and Lap is true from 0x80. Bits 2 and 3 are ignored.
            State = (FeState)((rxBuffer[7] & 0x70) >> 4);
            Capabilities.StrideCount = System.Convert.ToBoolean(rxBuffer[7] & 0x01);
            Capabilities.VerticalDistance = System.Convert.ToBoolean(rxBuffer[7] & 0x02);
            Lap = System.Convert.ToBoolean(rxBuffer[7] & 0x80);
        }
    }
}
