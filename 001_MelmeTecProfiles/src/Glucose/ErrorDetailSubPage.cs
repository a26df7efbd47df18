/*
 * Glucose subpage 1 reports sensor and transmitter error conditions as seven flags. Encode puts
 * each flag into one bit of a byte, bits 0 to 6 in declaration order, and stores that byte as the
 * low byte of DataField with a reserved-zeroes high byte. Decode reads the same seven bits back
 * from the low byte and ignores both the high byte and bit 7.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Glucose
{
    [DisplayName("Error Detail")]
    public class ErrorDetailSubPage : SubPage
    {
        [Browsable(false)]
        public override byte SubPageNumber
        {
            get
            {
                return 0x01;
            }
        }

        private bool txError;
        [DisplayName("Tx Error")]
        public bool TxError
        {
            get { return txError; }
            set { Set(ref txError, value); }
        }

        private bool sensorError0;
        [DisplayName("SensorError0")]
        public bool SensorError0
        {
            get { return sensorError0; }
            set { Set(ref sensorError0, value); }
        }

        private bool sensorError1;
        [DisplayName("SensorError1")]
        public bool SensorError1
        {
            get { return sensorError1; }
            set { Set(ref sensorError1, value); }
        }

        private bool sensorFailed;
        [DisplayName("Sensor Failed")]
        public bool SensorFailed
        {
            get { return sensorFailed; }
            set { Set(ref sensorFailed, value); }
        }

        private bool unrecoverableError;
        [DisplayName("Unrecoverable Error")]
        public bool UnrecoverableError
        {
            get { return unrecoverableError; }
            set { Set(ref unrecoverableError, value); }
        }

        private bool sensorNoiseDetected;
        [DisplayName("Sensor Noise Detected")]
        public bool SensorNoiseDetected
        {
            get { return sensorNoiseDetected; }
            set { Set(ref sensorNoiseDetected, value); }
        }

        private bool sensorNoiseDetectedWithTime;
        [DisplayName("Sensor Noise Detected with Time")]
        public bool SensorNoiseDetectedWithTime
        {
            get { return sensorNoiseDetectedWithTime; }
            set { Set(ref sensorNoiseDetectedWithTime, value); }
        }

        /// <summary>
        /// All flags start clear, so a fresh subpage encodes as reporting no errors.
        /// </summary>
        public ErrorDetailSubPage()
        {
            this.txError = false;
            this.sensorError0 = false;
            this.sensorError1 = false;
            this.sensorFailed = false;
            this.unrecoverableError = false;
            this.sensorNoiseDetected = false;
            this.sensorNoiseDetectedWithTime = false;
        }

        public override void Encode()
        {
            // Starting from the reserved-zeroes byte leaves bit 7 at that pattern, since no flag
            // maps to it.
            byte errorDetail = DataPage.ReservedZeroes;
            // Each flag's bit position must match between Encode and Decode; changing one without
            // the other would swap meanings.
            BitManipulation.SetBit(ref errorDetail, 0, txError);
            BitManipulation.SetBit(ref errorDetail, 1, sensorError0);
            BitManipulation.SetBit(ref errorDetail, 2, sensorError1);
            // For example, a transmitter error plus a failed sensor sets bits 0 and 3 on top of
            // the reserved pattern.
            BitManipulation.SetBit(ref errorDetail, 3, sensorFailed);
            BitManipulation.SetBit(ref errorDetail, 4, unrecoverableError);
            BitManipulation.SetBit(ref errorDetail, 5, sensorNoiseDetected);
            BitManipulation.SetBit(ref errorDetail, 6, sensorNoiseDetectedWithTime);
            // The error byte becomes the low byte of DataField; the high byte carries no data.
            this.DataField = errorDetail.GetUshort(DataPage.ReservedZeroes);
        }

        public override void Decode()
        {
            // Only the low byte is examined, so anything in the high byte is dropped.
            byte errorDetail = ((uint)this.DataField).GetByte0();
            this.TxError = errorDetail.GetBoolean(0);
            this.SensorError0 = errorDetail.GetBoolean(1);
            this.SensorError1 = errorDetail.GetBoolean(2);
            this.SensorFailed = errorDetail.GetBoolean(3);
            this.UnrecoverableError = errorDetail.GetBoolean(4);
            this.SensorNoiseDetected = errorDetail.GetBoolean(5);
            this.SensorNoiseDetectedWithTime = errorDetail.GetBoolean(6);
        }
    }
}
