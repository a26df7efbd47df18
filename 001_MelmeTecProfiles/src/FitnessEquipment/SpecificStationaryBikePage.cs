/*
 * Models the stationary-bike page (number 0x15): cadence, power, state, lap flag and the two
 * vertical-distance capability bits, converted to and from a byte buffer. Encode sets bytes 1 to 3
 * to ReservedOnes and packs byte 7 with the climber page's layout, plus bit 1 for negative
 * vertical distance. Decode reads bytes 4 to 7 back with masks and shifts.
 */
namespace MelmeTec.Profiles.FitnessEquipment
{
    using System;
    using MelmeTec.Profiles.Components;
    using System.ComponentModel;
    using MelmeTec.Utils;

    public class SpecificStationaryBikePage : DataPage
    {
        public SpecificStationaryBikePage()
        {
            this.Capabilities = new FitnessEquipment.BikeCapabilities();
        }

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x15; }
        }

        private byte cadence = default(byte);
        /// <summary>
        /// Revolutions per minute in one byte, 0 to 255.
        /// </summary>
        [DisplayName("Instantaneous Cadence (RPM)")]
        public byte Cadence
        {
            get { return cadence; }
            set { Set(ref cadence, value, "Cadence"); }
        }

        private ushort power = default(ushort);
        /// <summary>
        /// Watts as a ushort: 300 W goes out as the two bytes of 300 in bytes 5 and 6.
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

        [DisplayName("Bike Capabilities")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public FitnessEquipment.BikeCapabilities Capabilities { get; internal set; }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = ReservedOnes;
            txBuffer[3] = ReservedOnes;
            txBuffer[4] = Cadence;
            txBuffer[5] = BitManipulation.GetByte0((uint)Power);
            txBuffer[6] = BitManipulation.GetByte1((uint)Power);
            // Masking with 7 keeps State to three bits, so the nibble write leaves the top bit for
            // the lap flag, which is set last.
            BitManipulation.SetHighNibble(ref txBuffer[7], (byte)((byte)State&7));
            BitManipulation.SetBit(ref txBuffer[7], 0, Capabilities.PositiveVerticalDistance);
            BitManipulation.SetBit(ref txBuffer[7], 1, Capabilities.NegativeVerticalDistance);
            BitManipulation.SetBit(ref txBuffer[7], 7, Lap);
        }

        public override void Decode(byte[] rxBuffer)
        {
            Cadence = rxBuffer[4];
            Power = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            State = (FitnessEquipment.FeState)((rxBuffer[7] & 0x70) >> 4);
            // Bits 0 and 1 are read separately: byte 7 = 0x23 gives both vertical-distance flags
            // true and state (0x23 & 0x70) >> 4 = 2 (Ready), with Lap false because 0x80 is clear.
            Capabilities.PositiveVerticalDistance = System.Convert.ToBoolean(rxBuffer[7] & 0x01);
            Capabilities.NegativeVerticalDistance = System.Convert.ToBoolean(rxBuffer[7] & 0x02);
            Lap = System.Convert.ToBoolean(rxBuffer[7] & 0x80);

        }


    }
}
