/*
 * Converts one muscle oxygen data page between its property values and buffer bytes 0 to 7. Encode
 * writes the page number, event count, UTC flag, capability flags and interval. It then packs a
 * 12-bit concentration and two 10-bit percentages across bytes 4 to 7. Decode reverses the packing
 * into the same properties and reuses the Notifications and Capabilities objects the constructor
 * creates. Decode never reads byte 0.
 */
namespace MelmeTec.Profiles.MuscleOxygen
{
    using MelmeTec.Profiles.Components;
    using MelmeTec.Utils;

    [System.ComponentModel.DisplayName("Muscle Oxygen Data")]
    public class MuscleOxygenDataPage : DataPage
    {
        byte eventCount;

        /// <summary>
        /// Starting values are 2000 and 500, which in the units the display names give are 20.00
        /// g/dl and 50.0%.
        /// </summary>
        ushort totalHemoglobinConcentration = 2000;
        ushort previousSaturatedHemoglobinPercentage = 500;
        ushort currentSaturatedHemoglobinPercentage = 500;

        [System.ComponentModel.DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 0x01; }
        }

        [System.ComponentModel.DisplayName("Event Count")]
        public byte EventCount
        {
            get { return eventCount; }
            set { Set(ref eventCount, value); }
        }

        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.DisplayName("Notifications")]
        public MuscleOxygen.Notifications Notifications { get; internal set; }

        [System.ComponentModel.DisplayName("Capabilities")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public MuscleOxygen.Capabilities Capabilities { get; internal set; }

        [System.ComponentModel.DisplayName("Total Hemoglobin Concentration (0.01g/dl)")]
        public ushort TotalHemoglobinConcentration
        {
            get { return totalHemoglobinConcentration; }
            set { Set(ref totalHemoglobinConcentration, value); }
        }

        [System.ComponentModel.DisplayName("Previous Saturated Hemoglobin (0.1%)")]
        public ushort PreviousSaturatedHemoglobinPercentage
        {
            get { return previousSaturatedHemoglobinPercentage; }
            set { Set(ref previousSaturatedHemoglobinPercentage, value); }
        }

        [System.ComponentModel.DisplayName("Current Saturated Hemoglobin (0.1%)")]
        public ushort CurrentSaturatedHemoglobinPercentage
        {
            get { return currentSaturatedHemoglobinPercentage; }
            set { Set(ref currentSaturatedHemoglobinPercentage, value); }
        }

        public MuscleOxygenDataPage()
            : base()
        {
            // Both settings objects must exist before Encode or Decode, since those methods
            // dereference them without checks and Decode writes into them rather than replacing
            // them.
            Notifications = new MuscleOxygen.Notifications();
            Capabilities = new MuscleOxygen.Capabilities();
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = EventCount;

            // Byte 2 starts from ReservedZeroes, and then only bit 0 is replaced by the UTC flag.
            txBuffer[2] = ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[2], 0, Notifications.UtcTimeRequired);

            txBuffer[3] = ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[3], 0, Capabilities.AntFsSupported);
            // Bits 1 to 3 take the interval enum's byte value, so only values up to 7 fit.
            BitManipulation.SetBits(ref txBuffer[3], 1, 3, (byte)Capabilities.CurrentMeasurementInterval);

            // Total concentration is 12 bits: the low byte goes to byte 4, and the high byte's low
            // nibble goes to byte 5's low nibble. For example, 2000 (0x7D0) gives byte 4 = 0xD0
            // and 0x7 in byte 5.
            txBuffer[4] = BitManipulation.GetByte0((uint)TotalHemoglobinConcentration);
            BitManipulation.SetBits(ref txBuffer[5], 0, 3, BitManipulation.GetLowNibble(BitManipulation.GetByte1((uint)TotalHemoglobinConcentration)));

            // Previous saturation (10 bits) puts its low nibble in byte 5's high nibble, its next
            // four bits in byte 6 bits 0 to 3, and its top two bits in byte 6 bits 4 to 5. For 500
            // (0x1F4) these are 0x4, 0xF and 01.
            BitManipulation.SetBits(ref txBuffer[5], 4, 7, BitManipulation.GetLowNibble(BitManipulation.GetByte0((uint)PreviousSaturatedHemoglobinPercentage)));
            BitManipulation.SetBits(ref txBuffer[6], 0, 3, BitManipulation.GetHighNibble(BitManipulation.GetByte0((uint)PreviousSaturatedHemoglobinPercentage)));
            BitManipulation.SetBits(ref txBuffer[6], 4, 5, BitManipulation.GetBits(BitManipulation.GetByte1((uint)PreviousSaturatedHemoglobinPercentage), 0, 1));

            // Current saturation puts its two lowest bits in byte 6 bits 6 to 7, its bits 2 to 7
            // in byte 7 bits 0 to 5, and its top two bits in byte 7 bits 6 to 7. For 500 these are
            // 00, 0x3D and 01, so with the defaults bytes 5 to 7 become 0x47, 0x1F and 0x7D. These
            // ranges together cover every bit of bytes 5 to 7.
            BitManipulation.SetBits(ref txBuffer[6], 6, 7, BitManipulation.GetBits(BitManipulation.GetByte0((uint)CurrentSaturatedHemoglobinPercentage), 0, 1));
            BitManipulation.SetBits(ref txBuffer[7], 0, 5, BitManipulation.GetBits(BitManipulation.GetByte0((uint)CurrentSaturatedHemoglobinPercentage), 2, 7));
            BitManipulation.SetBits(ref txBuffer[7], 6, 7, BitManipulation.GetBits(BitManipulation.GetByte1((uint)CurrentSaturatedHemoglobinPercentage), 0, 1));
        }

        /// <summary>
        /// Reads each field from the same bit positions Encode writes, so decoding an encoded
        /// buffer gives back every value that fits its field.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            // Scratch bytes for rebuilding each percentage's low byte; both start at zero so that
            // only the bits set below are present.
            byte bitsLow = 0;
            byte bitsHigh = 0;

            EventCount = rxBuffer[1];
            Notifications.UtcTimeRequired = BitManipulation.GetBoolean(rxBuffer[2], 0);
            Capabilities.AntFsSupported = BitManipulation.GetBoolean(rxBuffer[3], 0);
            Capabilities.CurrentMeasurementInterval = (MuscleOxygen.MeasurementInterval)BitManipulation.GetBits(rxBuffer[3], 1, 3);

            // Rebuilt from byte 4 and the low nibble of byte 5, mirroring the layout Encode
            // writes.
            TotalHemoglobinConcentration = BitManipulation.GetUshort(rxBuffer[4], BitManipulation.GetLowNibble(rxBuffer[5]));

            // The previous percentage's low byte is reassembled with byte 5's high nibble as its
            // bits 0 to 3 and byte 6's low nibble as bits 4 to 7. Byte 6 bits 4 to 5 then supply
            // the top two bits.
            BitManipulation.SetBits(ref bitsLow, 0, 3, BitManipulation.GetBits(rxBuffer[5], 4, 7));
            BitManipulation.SetBits(ref bitsLow, 4, 7, BitManipulation.GetBits(rxBuffer[6], 0, 3));
            PreviousSaturatedHemoglobinPercentage = BitManipulation.GetUshort(bitsLow, (BitManipulation.GetBits(rxBuffer[6], 4, 5)));

            // bitsHigh gathers the current percentage's low byte, taking byte 6 bits 6 to 7 as its
            // bits 0 to 1 and byte 7 bits 0 to 5 as bits 2 to 7. Byte 7 bits 6 to 7 then give the
            // top two bits.
            BitManipulation.SetBits(ref bitsHigh, 0, 1, BitManipulation.GetBits(rxBuffer[6], 6, 7));
            BitManipulation.SetBits(ref bitsHigh, 2, 7, BitManipulation.GetBits(rxBuffer[7], 0, 5));
            CurrentSaturatedHemoglobinPercentage = BitManipulation.GetUshort(bitsHigh, BitManipulation.GetBits(rxBuffer[7], 6, 7));
        }
    }
}
