/*
 * Holds the fields of data page 1 and maps them onto an eight-byte buffer. Encode writes the page
 * number to byte 0, two calibration flags into bits 6 and 7 of byte 1, temperature into byte 3,
 * and the zero offset and spindown time as two-byte values in bytes 4–5 and 6–7. Decode reads the
 * same positions back into the properties.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System;
using System.ComponentModel;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;

namespace MelmeTec.Profiles.FitnessEquipment
{
    [DisplayName("Calibration")]
    public class CalibrationPage : DataPage
    {
        private UInt16 spindownTime;
        private UInt16 zeroOffset;
        private byte temperature;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 1; } }
        /// <summary>
        /// Created once in the constructor and not replaceable from outside, so Decode updates this
        /// same instance in place and anything already bound to it sees the new flags.
        /// </summary>
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject,
            DisplayName("Calibration Request/Response Bit Field")]
        public CalibrationRequestResponse CalibrationRequestResponse { get; private set; }
        [DisplayName("Temperature (0.5°C)")]
        public byte Temperature
        {
            get { return temperature; }
            set { Set(ref temperature, value); }
        }
        [DisplayName("Zero Offset")]
        public ushort ZeroOffset
        {
            get
            {
                return zeroOffset;
            }
            set { Set(ref zeroOffset, value); }
        }
        [DisplayName("Spindown Time (ms)")]
        public ushort SpindownTime
        {
            get
            {
                return spindownTime;
            }
            set { Set(ref spindownTime, value); }
        }

        public CalibrationPage() { CalibrationRequestResponse = new CalibrationRequestResponse(); }

        /// <summary>
        /// The buffer needs at least eight bytes; a shorter one throws IndexOutOfRangeException at
        /// the first missing index.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Byte 1 is reset before the two flag bits are set, so its other bits come from the
            // reserved value and not from whatever the buffer held before.
            txBuffer[1] = DataPage.ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[1], 6, CalibrationRequestResponse.ZeroOffsetCalibration);
            BitManipulation.SetBit(ref txBuffer[1], 7, CalibrationRequestResponse.SpindownCalibration);
            txBuffer[2] = DataPage.ReservedZeroes;
            txBuffer[3] = Temperature;
            txBuffer[4] = BitManipulation.GetByte0(ZeroOffset);
            txBuffer[5] = BitManipulation.GetByte1(ZeroOffset);
            txBuffer[6] = BitManipulation.GetByte0(SpindownTime);
            txBuffer[7] = BitManipulation.GetByte1(SpindownTime);
        }

        /// <summary>
        /// Byte 0 is never checked, so the caller must already know the buffer holds page 1. Bits
        /// 0–5 of byte 1 and all of byte 2 are ignored.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            CalibrationRequestResponse.ZeroOffsetCalibration = BitManipulation.GetBoolean(rxBuffer[1], 6);
            CalibrationRequestResponse.SpindownCalibration = BitManipulation.GetBoolean(rxBuffer[1], 7);
            Temperature = rxBuffer[3];
            ZeroOffset = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            SpindownTime = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
