/*
 * Holds the fields of data page 2, sent while calibration is under way, and maps them onto an
 * eight-byte buffer. It keeps page 1's places for the status flags in byte 1, temperature in byte
 * 3 and a two-byte value in bytes 6–7. It adds two 2-bit condition fields in byte 2 and a target
 * speed in bytes 4–5. Decode reads exactly the positions Encode writes.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System;
using System.ComponentModel;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;
namespace MelmeTec.Profiles.FitnessEquipment
{
    [DisplayName("Calibration in Progress")]
    public class CalibrationProgressPage : DataPage
    {
        /// <summary>
        /// Backs the SpindownTime property, which reads and writes it directly.
        /// </summary>
        private UInt16 targetSpindownTime;
        private UInt16 targetSpeed;
        private byte temperature;
        private TemperatureCondition temperatureCondition;
        private SpeedCondition speedCondition;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 2; } }
        /// <summary>
        /// Set only by the constructor, so Decode changes the flags on this one object rather than
        /// creating a new one.
        /// </summary>
        [DisplayName("Calibration Status Bit Field"),
            Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public CalibrationRequestResponse CalibrationStatus { get; private set; }
        [DisplayName("Calibration Condition")]
        public TemperatureCondition TemperatureCondition
        {
            get { return temperatureCondition; }
            set { Set(ref temperatureCondition, value); }
        }
        [DisplayName("Speed Condition")]
        public SpeedCondition SpeedCondition
        {
            get { return speedCondition; }
            set { Set(ref speedCondition, value); }
        }
        [DisplayName("Temperature (0.5°C)")]
        public byte Temperature
        {
            get { return temperature; }
            set { Set(ref temperature, value); }
        }
        [DisplayName("Target Speed (0.001 m/s)")]
        public ushort TargetSpeed
        {
            get
            {
                return targetSpeed;
            }
            set { Set(ref targetSpeed, value); }
        }
        [DisplayName("Spindown Time (ms)")]
        public ushort SpindownTime
        {
            get
            {
                return targetSpindownTime;
            }
            set { Set(ref targetSpindownTime, value); }
        }

        public CalibrationProgressPage() { CalibrationStatus = new CalibrationRequestResponse(); }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Bytes 1 and 2 are each reset before their bit fields are written, so the bits
            // outside the flags and the condition fields hold the reserved value.
            txBuffer[1] = DataPage.ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[1], 6, CalibrationStatus.ZeroOffsetCalibration);
            BitManipulation.SetBit(ref txBuffer[1], 7, CalibrationStatus.SpindownCalibration);
            txBuffer[2] = DataPage.ReservedZeroes;
            // Each enum is cast to byte and written into a two-bit field (bits 4–5 and 6–7), so
            // only values 0 to 3 have a place in the page.
            BitManipulation.SetBits(ref txBuffer[2], 4, 5, (byte)TemperatureCondition);
            BitManipulation.SetBits(ref txBuffer[2], 6, 7, (byte)SpeedCondition);
            txBuffer[3] = Temperature;
            txBuffer[4] = BitManipulation.GetByte0(TargetSpeed);
            txBuffer[5] = BitManipulation.GetByte1(TargetSpeed);
            txBuffer[6] = BitManipulation.GetByte0(SpindownTime);
            txBuffer[7] = BitManipulation.GetByte1(SpindownTime);
        }

        /// <summary>
        /// Byte 0 is not checked. The buffer must already be known to hold page 2 and must be at
        /// least eight bytes long.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            CalibrationStatus.ZeroOffsetCalibration = BitManipulation.GetBoolean(rxBuffer[1], 6);
            CalibrationStatus.SpindownCalibration = BitManipulation.GetBoolean(rxBuffer[1], 7);
            // The two bits give a value from 0 to 3. C# allows casting any such number to the enum
            // even if no member has that value, so an undefined condition reaches the property
            // instead of throwing.
            TemperatureCondition = (TemperatureCondition)BitManipulation.GetBits(rxBuffer[2], 4, 5);
            SpeedCondition = (SpeedCondition)BitManipulation.GetBits(rxBuffer[2], 6, 7);
            Temperature = rxBuffer[3];
            TargetSpeed = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            SpindownTime = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
