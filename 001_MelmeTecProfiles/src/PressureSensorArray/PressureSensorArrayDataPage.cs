/*
 * Models the ANT+ pressure sensor array data page, which holds a Status and a ten-zone
 * SensorPressureProfile, and packs them into or out of bytes 0 to 7 of a buffer. Byte 1 holds five
 * status flags. Bytes 2 to 5 hold ten 3-bit pressure levels packed end to end, so zones 03 and 06
 * straddle byte boundaries. Encode fills reserved bits and bytes from the shared reserved
 * constants, while Decode writes only into the existing Status and PressureProfile objects.
 */
using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using static MelmeTec.Profiles.PressureSensorArray.PressureSensorArray;

namespace MelmeTec.Profiles.PressureSensorArray
{
    /// <summary>
    /// ANT+ pressure sensor array data page (0x01).
    /// 
    /// This class is incomplete, as it's new. It doesn't have everything implemented.
    /// </summary>
    [DisplayName("Pressure Sensor Array Data")]
    public class PressureSensorArrayDataPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            // Encode writes this to byte 0; Decode does not check it.
            get { return 0x01; }
        }

        [DisplayName("Status")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public Status Status { get; private set; }

        [DisplayName("Pressure Profile")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public SensorPressureProfile PressureProfile { get; private set; }

        public PressureSensorArrayDataPage()
        {
            // Both objects must exist before Encode or Decode runs, since those methods
            // dereference them with no null checks.
            PressureProfile = new SensorPressureProfile();
            Status = new Status();
        }

        /// <summary>
        /// Decode below reads back the same layout.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            // Indexes 0 to 7 directly, so a shorter buffer throws IndexOutOfRangeException.
            txBuffer[0] = DataPageNumber;

            BitManipulation.SetBit(ref txBuffer[1], 0, Status.SensorInitializationRequired);
            BitManipulation.SetBit(ref txBuffer[1], 1, Status.SensorExpired);
            // Only RightArray sets bit 2; every other orientation encodes as 0, which Decode reads
            // back as LeftArrayNa.
            if (Status.SensorOrientation == Orientation.RightArray)
            {
                BitManipulation.SetBit(ref txBuffer[1], 2, true);
            }
            else
            {
                BitManipulation.SetBit(ref txBuffer[1], 2, false);
            }
            BitManipulation.SetBit(ref txBuffer[1], 3, Status.RequestBatteryStatus);
            BitManipulation.SetBit(ref txBuffer[1], 4, Status.RequestFurtherError);
            BitManipulation.SetBits(ref txBuffer[1], 5, 7, ReservedZeroes);

            // Levels are packed from bit 0 of byte 2 upward: zone 01 at bits 0-2, zone 02 at 3-5,
            // and the low two bits of zone 03 at 6-7.
            BitManipulation.SetBits(ref txBuffer[2], 0, 2, (byte) PressureProfile.Position01);
            BitManipulation.SetBits(ref txBuffer[2], 3, 5, (byte) PressureProfile.Position02);
            BitManipulation.SetBits(ref txBuffer[2], 6, 7, (byte) PressureProfile.Position03);

            // The third bit of zone 03 goes to bit 0 of byte 3, and the lowest bit of zone 06 goes
            // to bit 7.
            BitManipulation.SetBit(ref txBuffer[3], 0, BitManipulation.GetBoolean((byte) PressureProfile.Position03, 2));
            BitManipulation.SetBits(ref txBuffer[3], 1, 3, (byte) PressureProfile.Position04);
            BitManipulation.SetBits(ref txBuffer[3], 4, 6, (byte) PressureProfile.Position05);
            BitManipulation.SetBit(ref txBuffer[3], 7, BitManipulation.GetBoolean((byte) PressureProfile.Position06, 0));

            // The remaining bits 1-2 of zone 06 land in bits 0-1 of byte 4, so zone 06 spans bytes
            // 3 and 4.
            BitManipulation.SetBits(ref txBuffer[4], 0, 1, BitManipulation.GetBits((byte) PressureProfile.Position06, 1, 2));
            BitManipulation.SetBits(ref txBuffer[4], 2, 4, (byte) PressureProfile.Position07);
            BitManipulation.SetBits(ref txBuffer[4], 5, 7, (byte) PressureProfile.Position08);

            // Zones 09 and 10 fill bits 0-5 of byte 5; bits 6-7 and bytes 6 and 7 are reserved.
            BitManipulation.SetBits(ref txBuffer[5], 0, 2, (byte) PressureProfile.Position09);
            BitManipulation.SetBits(ref txBuffer[5], 3, 5, (byte) PressureProfile.Position10);
            BitManipulation.SetBits(ref txBuffer[5], 6, 7, ReservedZeroes);

            txBuffer[6] = ReservedOnes;
            txBuffer[7] = ReservedOnes;
        }

        /// <summary>
        /// Status and PressureProfile have private setters, so the decoded values are written
        /// into the existing objects; reserved bits are not read back.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            Status.SensorInitializationRequired = BitManipulation.GetBoolean(rxBuffer[1], 0);
            Status.SensorExpired = BitManipulation.GetBoolean(rxBuffer[1], 1);
            Status.SensorOrientation = BitManipulation.GetBoolean(rxBuffer[1], 2) ? Orientation.RightArray : Orientation.LeftArrayNa;
            Status.RequestBatteryStatus = BitManipulation.GetBoolean(rxBuffer[1], 3);
            Status.RequestFurtherError = BitManipulation.GetBoolean(rxBuffer[1], 4);

            // Zones 03 and 06 are put back together from their two parts.
            PressureProfile.Position01 = (PressureProfileLevel) BitManipulation.GetBits(rxBuffer[2], 0, 2);
            PressureProfile.Position02 = (PressureProfileLevel) BitManipulation.GetBits(rxBuffer[2], 3, 5);
            // Zone 03 takes its low two bits from bits 6-7 of byte 2, and bit 0 of byte 3 shifted
            // left by 2 becomes its top bit; for example, 0b01 with 1 gives 0b101 (5).
            PressureProfile.Position03 = (PressureProfileLevel) (BitManipulation.GetBits(rxBuffer[2], 6, 7) | (BitManipulation.GetBits(rxBuffer[3], 0, 0) << 2));
            PressureProfile.Position04 = (PressureProfileLevel) BitManipulation.GetBits(rxBuffer[3], 1, 3);
            PressureProfile.Position05 = (PressureProfileLevel) BitManipulation.GetBits(rxBuffer[3], 4, 6);
            // Zone 06 takes its low bit from bit 7 of byte 3, and bits 0-1 of byte 4 are shifted
            // left by 1 above it; for example, 1 with 0b10 gives 0b101 (5).
            PressureProfile.Position06 = (PressureProfileLevel) (BitManipulation.GetBits(rxBuffer[3], 7, 7) | (BitManipulation.GetBits(rxBuffer[4], 0, 1) << 1));
            PressureProfile.Position07 = (PressureProfileLevel) BitManipulation.GetBits(rxBuffer[4], 2, 4);
            PressureProfile.Position08 = (PressureProfileLevel) BitManipulation.GetBits(rxBuffer[4], 5, 7);
            PressureProfile.Position09 = (PressureProfileLevel) BitManipulation.GetBits(rxBuffer[5], 0, 2);
            PressureProfile.Position10 = (PressureProfileLevel) BitManipulation.GetBits(rxBuffer[5], 3, 5);
        }
    }
}
