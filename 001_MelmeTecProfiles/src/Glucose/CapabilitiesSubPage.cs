/*
 * Glucose subpage 3 advertises what the sensor supports. Encode packs three capability bits, a
 * prior-measurement count and a time-of-day alert bit into the low byte of DataField, with the
 * sensor term length in days as the high byte. Decode reverses this.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Glucose
{
    [DisplayName("Capabilities")]
    public class CapabilitiesSubPage : SubPage
    {
        [Browsable(false)]
        public override byte SubPageNumber
        {
            get
            {
                return 0x03;
            }
        }

        private bool antFs = true;
        [DisplayName("ANT-FS Capable")]
        public bool AntFs
        {
            get { return antFs; }
            set { Set(ref antFs, value); }
        }

        private bool configurableAlerts = true;
        [DisplayName("Configurable Alerts")]
        public bool ConfigurableAlerts
        {
            get { return configurableAlerts; }
            set { Set(ref configurableAlerts, value); }
        }

        private bool calibrationRange = true;
        [DisplayName("Provides Calibration Range")]
        public bool CalibrationRange
        {
            get { return calibrationRange; }
            set { Set(ref calibrationRange, value); }
        }

        /// <summary>
        /// This count occupies only bits 3–4 of the flags byte, between the bit-2 and bit-5 flags,
        /// so only 0–3 fit.
        /// </summary>
        private byte priorMeasurementsSupported = 3;
        [DisplayName("Number of Prior Measurements Supported")]
        public byte PriorMeasurementsSupported
        {
            get { return priorMeasurementsSupported; }
            set { Set(ref priorMeasurementsSupported, value); }
        }

        private bool todScheduledAlerts = false;
        [DisplayName("Time of Day Scheduled Alerts")]
        public bool TodScheduledAlerts
        {
            get { return todScheduledAlerts; }
            // The private setter keeps this out of user edits; only Decode in this class changes
            // it. Encode therefore sends the default false unless a decoded page said otherwise.
            private set { Set(ref todScheduledAlerts, value); }
        }

        private byte sensorTermLength = 7;
        [DisplayName("Sensor Term Length (days)")]
        public byte SensorTermLength
        {
            get { return sensorTermLength; }
            set { Set(ref sensorTermLength, value); }
        }

        public override void Encode()
        {
            // Starting from the reserved-zeroes byte leaves bits 6–7 at that pattern, since
            // nothing is mapped to them.
            byte flags = DataPage.ReservedZeroes;
            BitManipulation.SetBit(ref flags, 0, antFs);
            BitManipulation.SetBit(ref flags, 1, configurableAlerts);
            BitManipulation.SetBit(ref flags, 2, calibrationRange);
            BitManipulation.SetBits(ref flags, 3, 4, priorMeasurementsSupported);
            BitManipulation.SetBit(ref flags, 5, todScheduledAlerts);
            // The flags become the low byte and the term length the high byte. With the defaults,
            // bits 0–2 are set, bits 3–4 carry 3, bit 5 is clear and the high byte is 7.
            this.DataField = flags.GetUshort(sensorTermLength);
        }

        public override void Decode()
        {
            byte flags = ((uint)this.DataField).GetByte0();
            AntFs = flags.GetBoolean(0);
            ConfigurableAlerts = flags.GetBoolean(1);
            CalibrationRange = flags.GetBoolean(2);
            PriorMeasurementsSupported = flags.GetBits(3, 4);
            TodScheduledAlerts = flags.GetBoolean(5);
            this.SensorTermLength = ((uint)this.DataField).GetByte1();
        }
    }
}
