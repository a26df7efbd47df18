/*
 * Holds Nordic-skier data for page 0x18 (24). Stride count and cadence are single bytes in 3 and
 * 4, and power is a 16-bit value in 5–6. Byte 7 packs one capability flag in bit 0, a three-bit
 * state in bits 4–6 and the lap flag in bit 7. Bytes 1 and 2 are written as reserved, and Decode
 * reads only bytes 3 to 7.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System;
using System.ComponentModel;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;

namespace MelmeTec.Profiles.FitnessEquipment
{ public class SpecificNordicPage : DataPage
    {
        private byte strideCount;
        private byte cadence;
        private UInt16 power;
        private Boolean lap;
        private FeState state;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 0x18; } }
        [DisplayName("Stride Count")]
        public byte StrideCount
        {
            get
            {
                return strideCount;
            }
            set { Set(ref strideCount, value); }
        }
        [DisplayName("Instantaneous Cadence (strokes/min)")]
        public byte Cadence
        {
            get
            {
                return cadence;
            }
            set { Set(ref cadence, value); }
        }
        [DisplayName("Instantaneous Power (W)")]
        public UInt16 Power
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

        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject,
            DisplayName("Nordic Capabilities")]
        public NordicCapabilities Capabilities
        {
            get;internal set;
        }

        public SpecificNordicPage()
        {
            Capabilities = new NordicCapabilities();
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = StrideCount;
            txBuffer[4] = Cadence;

            txBuffer[5] = BitManipulation.GetByte0(Power);
            txBuffer[6] = BitManipulation.GetByte1(Power);
            // The state is cut to three bits so it stays within bits 4 to 6, which Decode reads
            // with 0x70. Lap is set afterwards so bit 7 ends up holding the lap flag.
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)((byte)(State) & 0x07));
            BitManipulation.SetBit(ref txBuffer[7], 0, Capabilities.AccumulatedStrokes);
            BitManipulation.SetBit(ref txBuffer[7], 7, Lap);

        }

        /// <summary>
        /// Byte 0 is not checked. The buffer must already be known to hold page 0x18 and must have
        /// at least eight bytes.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            StrideCount = rxBuffer[3];
            Cadence = rxBuffer[4];

            Power = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);

            // Example: byte 7 = 0x21 gives state (0x21 & 0x70) >> 4 = 2, AccumulatedStrokes true
            // from bit 0, and Lap false since bit 7 is clear. Convert.ToBoolean treats any nonzero
            // masked result as true.
            State = (FeState)((rxBuffer[7] & 0x70) >> 4);
            Capabilities.AccumulatedStrokes = System.Convert.ToBoolean(rxBuffer[7] & 0x01);
            Lap = System.Convert.ToBoolean(rxBuffer[7] & 0x80);
        }
    }
}
