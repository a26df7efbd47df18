/*
 * Packs Glucose status sub-page 0x02 into the 16-bit DataField as two bytes and unpacks it again.
 * Encode starts both bytes from DataPage.ReservedZeroes and places each flag or enum at fixed bit
 * positions. Decode splits DataField back into the same two bytes and reads the same positions.
 * The two-bit battery warning is split across the bytes: its bit 0 travels in bit 7 of the first
 * byte and its bit 1 in bit 4 of the second.
 */
using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Glucose
{
    [DisplayName("Status Detail")]
    public class StatusDetailSubPage : SubPage
    {
        [Browsable(false)] public override byte SubPageNumber { get { return 0x02; } }
        [DisplayName("Finger Stick Request Active")] public bool FingerStickRequestActive { get { return fingerStickRequestActive; } set { Set(ref fingerStickRequestActive, value, "FingerStickRequestActive"); } }
        [DisplayName("Calibration Type")] public Glucose.CalibrationType CalibrationType { get { return calibrationType; } set { Set(ref calibrationType, value, "CalibrationType"); } }
        [DisplayName("Time to Sensor Expiry")] public Glucose.TimeToSensorExpiry TimeToExpiry { get { return timeToExpiry; } set { Set(ref timeToExpiry, value, "TimeToExpiry"); } }
        [DisplayName("Battery Warning")] public Glucose.BatteryWarning BatteryWarning { get { return batteryWarning; } set { Set(ref batteryWarning, value, "BatteryWarning"); } }
        [DisplayName("Alerts Updated")] public bool AlertsUpdated { get { return alertsUpdated; } set { Set(ref alertsUpdated, value, "AlertsUpdated"); } }
        [DisplayName("Calibration Status")] public Glucose.CalibrationStatus CalibrationStatus { get { return calibrationStatus; } set { Set(ref calibrationStatus, value, "CalibrationStatus"); } }

        bool fingerStickRequestActive;
        Glucose.CalibrationType calibrationType;
        Glucose.TimeToSensorExpiry timeToExpiry;
        Glucose.BatteryWarning batteryWarning;
        bool alertsUpdated;
        Glucose.CalibrationStatus calibrationStatus;

        public override void Encode()
        {
            // Starting from ReservedZeroes leaves unwritten positions, such as bit 1 of the second
            // byte, at their reserved value.
            byte dataByte0 = DataPage.ReservedZeroes;
            byte dataByte1 = DataPage.ReservedZeroes;
            BitManipulation.SetBit(ref dataByte0, 0, fingerStickRequestActive);
            BitManipulation.SetBits(ref dataByte0, 1, 3, (byte)calibrationType);
            BitManipulation.SetBits(ref dataByte0, 4, 6, (byte)timeToExpiry);
            // For example, a BatteryWarning of 2 writes 0 into bit 7 of the first byte and 1 into
            // bit 4 of the second.
            BitManipulation.SetBit(ref dataByte0, 7, BitManipulation.GetBoolean((byte)BatteryWarning, 0));
            BitManipulation.SetBit(ref dataByte1, 0, alertsUpdated);
            BitManipulation.SetBits(ref dataByte1, 2, 3, (byte)calibrationStatus);
            BitManipulation.SetBit(ref dataByte1, 4, BitManipulation.GetBoolean((byte)BatteryWarning, 1));
            DataField = BitManipulation.GetUshort(dataByte0, dataByte1);
        }

        public override void Decode()
        {
            // The byte order here matches the GetUshort call in Encode, so the first byte and
            // second byte are read back from the same places they were written.
            byte dataByte0 = BitManipulation.GetByte0(DataField);
            byte dataByte1 = BitManipulation.GetByte1(DataField);
            FingerStickRequestActive = BitManipulation.GetBoolean(dataByte0, 0);
            CalibrationType = (Glucose.CalibrationType)BitManipulation.GetBits(dataByte0, 1, 3);
            TimeToExpiry = (Glucose.TimeToSensorExpiry)BitManipulation.GetBits(dataByte0, 4, 6);
            // The warning is rebuilt starting from zero, so only bits 0 and 1 can be set and the
            // cast value falls between 0 and 3.
            byte batteryWarningBits = 0;
            BitManipulation.SetBit(ref batteryWarningBits, 0, BitManipulation.GetBoolean(dataByte0, 7));
            BitManipulation.SetBit(ref batteryWarningBits, 1, BitManipulation.GetBoolean(dataByte1, 4));
            BatteryWarning = (Glucose.BatteryWarning)batteryWarningBits;
            AlertsUpdated = BitManipulation.GetBoolean(dataByte1, 0);
            CalibrationStatus = (Glucose.CalibrationStatus)BitManipulation.GetBits(dataByte1, 2, 3);
        }
    }
}
