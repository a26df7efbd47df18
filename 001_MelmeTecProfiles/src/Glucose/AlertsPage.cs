/*
 * Models the glucose profile's alerts page (number 3). It carries a controller ID, an
 * automatic/manual alert mode, rising and falling rate alert levels, and low and high glucose
 * thresholds in mg/dL. Encode packs these into bytes 0–7, and Decode unpacks the same positions
 * without checking byte 0. ValidationRules passes each enum value to ValidateEnum and range-checks
 * each threshold unless it holds one of the profile's not-configurable or disabled markers.
 */
using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Glucose.Glucose;

namespace MelmeTec.Profiles.Glucose
{
    [DisplayName("Alerts")]
    public class AlertsPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 0x03;
            }
        }

        private ushort controllerID = 0xFFFF;
        [DisplayName("Controller ID")]
        public ushort ControllerID
        {
            get { return controllerID; }
            set { Set(ref controllerID, value); }
        }

        private AutoManualAlerts autoManualAlertsSwitch = AutoManualAlerts.ManualPermanent;
        public AutoManualAlerts AutoManualAlertsSwitch
        {
            get { return autoManualAlertsSwitch; }
            set { Set(ref autoManualAlertsSwitch, value); }
        }

        private AlertLevel risingRateAlertLevel;
        [DisplayName("Rising Rate Alert Level")]
        public AlertLevel RisingRateAlertLevel
        {
            get { return risingRateAlertLevel; }
            set { Set(ref risingRateAlertLevel, value); }
        }

        private AlertLevel fallingRateAlertLevel;
        [DisplayName("Falling Rate Alert Level")]
        public AlertLevel FallingRateAlertLevel
        {
            get { return fallingRateAlertLevel; }
            set { Set(ref fallingRateAlertLevel, value); }
        }

        private ushort lowGlucoseAlertLevel = 40;
        [DisplayName("Low Glucose Alert Level (mg/dL)")]
        public ushort LowGlucoseAlertLevel
        {
            get { return lowGlucoseAlertLevel; }
            set { Set(ref lowGlucoseAlertLevel, value); }
        }

        private ushort highGlucoseAlertLevel = 300;
        [DisplayName("High Glucose Alert Level (mg/dL)")]
        public ushort HighGlucoseAlertLevel
        {
            get { return highGlucoseAlertLevel; }
            set { Set(ref highGlucoseAlertLevel, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ((uint)controllerID).GetByte0();
            // Byte 2 is shared: its 0–5 bit range takes the ID's high byte and its 6–7 range takes
            // the alert mode. As a result only 14 ID bits travel, a decoded ID is at most 0x3FFF,
            // and the mode must fit in two bits.
            BitManipulation.SetBits(ref txBuffer[2], 0, 5, ((uint)controllerID).GetByte1());
            BitManipulation.SetBits(ref txBuffer[2], 6, 7, (byte)autoManualAlertsSwitch);
            // The rising level goes in the low nibble and the falling level in the high nibble, so
            // each level must fit in four bits.
            BitManipulation.SetLowNibble(ref txBuffer[3], (byte)risingRateAlertLevel);
            BitManipulation.SetHighNibble(ref txBuffer[3], (byte)fallingRateAlertLevel);
            // Each threshold is sent low byte first. For example, 300 (0x012C) becomes 0x2C in
            // byte 6 and 0x01 in byte 7.
            txBuffer[4] = ((uint)lowGlucoseAlertLevel).GetByte0();
            txBuffer[5] = ((uint)lowGlucoseAlertLevel).GetByte1();
            txBuffer[6] = ((uint)highGlucoseAlertLevel).GetByte0();
            txBuffer[7] = ((uint)highGlucoseAlertLevel).GetByte1();
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Rebuilds the ID with byte 1 as the low byte and the 0–5 bit range of byte 2 as the
            // high byte, mirroring Encode.
            ControllerID = rxBuffer[1].GetUshort(rxBuffer[2].GetBits(0, 5));
            AutoManualAlertsSwitch = (AutoManualAlerts)rxBuffer[2].GetBits(6, 7);
            RisingRateAlertLevel = (AlertLevel)rxBuffer[3].GetLowNibble();
            FallingRateAlertLevel = (AlertLevel)rxBuffer[3].GetHighNibble();
            LowGlucoseAlertLevel = rxBuffer[4].GetUshort(rxBuffer[5]);
            HighGlucoseAlertLevel = rxBuffer[6].GetUshort(rxBuffer[7]);
        }

        protected override void ValidationRules(List<string> errors)
        {
            errors.Add(Validation.ValidateEnum<AutoManualAlerts>(AutoManualAlertsSwitch));
            errors.Add(Validation.ValidateEnum<AlertLevel>(RisingRateAlertLevel));
            errors.Add(Validation.ValidateEnum<AlertLevel>(FallingRateAlertLevel));
            // A threshold equal to either marker skips the range check, so a disabled or
            // not-configurable alert is never flagged as out of range. The defaults of 40 and 300
            // fall inside the low (1–100) and high (120–400) ranges.
            if (LowGlucoseAlertLevel != Glucose.AlertNotConfigurable && LowGlucoseAlertLevel != Glucose.AlertDisabled)
            {
                errors.Add(Validation.ValidateRange(LowGlucoseAlertLevel, 1, 100));
            }

            if (HighGlucoseAlertLevel != Glucose.AlertNotConfigurable && HighGlucoseAlertLevel != Glucose.AlertDisabled)
            {
                errors.Add(Validation.ValidateRange(HighGlucoseAlertLevel, 120, 400));
            }
        }
    }
}
