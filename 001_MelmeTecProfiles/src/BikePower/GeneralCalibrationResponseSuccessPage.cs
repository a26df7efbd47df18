/*
 * Models the calibration-succeeded reply, laid out like the fail page. The auto-zero status is in
 * byte 2, reserved ones in bytes 3 to 5, and a signed 16-bit calibration value in bytes 6 and 7. A
 * fresh page sends NotSupported and 255. Encode calls the base first and then overwrites bytes 2
 * to 7, while Decode reads back only bytes 2, 6 and 7.
 */
using System.ComponentModel;
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("General Calibration Response : Success")]
    public class GeneralCalibrationResponseSuccessPage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CalibrationResponseSuccess; } }

        private BikePower.AutoZeroStatus autoZeroStatus = BikePower.AutoZeroStatus.NotSupported;
        [DisplayName("Auto Zero Status")]
        public BikePower.AutoZeroStatus AutoZeroStatus
        {
            get
            {
                return autoZeroStatus;
            }
            set
            {
                Set(ref autoZeroStatus, value, "AutoZeroStatus");
            }
        }

        private short calibrationData = 255;
        [DisplayName("Calibration Data")]
        public short CalibrationData
        {
            get
            {
                return calibrationData;
            }
            set
            {
                Set(ref calibrationData, value, "CalibrationData");
            }
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);

            txBuffer[2] = (byte)AutoZeroStatus;
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = DataPage.ReservedOnes;
            txBuffer[5] = DataPage.ReservedOnes;
            // The GetByte0 half goes to byte 6 and the GetByte1 half to byte 7, the reverse of the
            // CTF pages. Decode matches this by passing bytes 6 and 7 to GetShort in that order.
            txBuffer[6] = calibrationData.GetByte0();
            txBuffer[7] = calibrationData.GetByte1();
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);

            AutoZeroStatus = (BikePower.AutoZeroStatus)rxBuffer[2];
            CalibrationData = BitManipulation.GetShort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
