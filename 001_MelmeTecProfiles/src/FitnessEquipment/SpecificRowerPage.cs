/*
 * Holds rowing-machine data for page 0x16 (22), using the same byte layout as the Nordic page:
 * stroke count in byte 3, cadence in byte 4 and 16-bit power in 5–6. Byte 7 packs the
 * accumulated-strokes flag in bit 0, a three-bit state in bits 4–6 and the lap flag in bit 7.
 * Bytes 1 and 2 are reserved on output and ignored on input.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System;
using System.ComponentModel;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;
namespace MelmeTec.Profiles.FitnessEquipment
{
    public class SpecificRowerPage : DataPage
    {
        /// <summary>
        /// The stroke count fits in one byte, so this page can carry only values from 0 to 255.
        /// </summary>
        private byte strokeCount;
        private byte cadence;
        private UInt16 power;
        private Boolean lap;
        private FeState state;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 0x16; } }
        [DisplayName("Stroke Count")]
        public byte StrokeCount
        {
            get
            {
                return strokeCount;
            }
            set { Set(ref strokeCount, value); }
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
            DisplayName("Rower Capabilities")]
        public RowerCapabilities Capabilities
        {
            get; internal set;
        }

        public SpecificRowerPage() { Capabilities = new RowerCapabilities(); }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = StrokeCount;
            txBuffer[4] = Cadence;

            txBuffer[5] = BitManipulation.GetByte0(Power);
            txBuffer[6] = BitManipulation.GetByte1(Power);
            // Masking with 0x07 keeps the state within bits 4–6. Bit 7 is written from Lap only
            // after the nibble.
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)((byte)(State) & 0x07));
            BitManipulation.SetBit(ref txBuffer[7], 0, Capabilities.AccumulatedStrokes);
            BitManipulation.SetBit(ref txBuffer[7], 7, Lap);


        }

        public override void Decode(byte[] rxBuffer)
        {
            StrokeCount = rxBuffer[3];
            Cadence = rxBuffer[4];
            Power = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);

            // Example: byte 7 = 0x81 gives state 0, AccumulatedStrokes true and Lap true. A state
            // field of 7 (bits 0x70) decodes to 7 even if FeState names no such member, since the
            // cast does not check.
            State = (FeState)((rxBuffer[7] & 0x70) >> 4);
            Capabilities.AccumulatedStrokes = System.Convert.ToBoolean(rxBuffer[7] & 0x01);
            Lap = System.Convert.ToBoolean(rxBuffer[7] & 0x80);
        }
    }
}
