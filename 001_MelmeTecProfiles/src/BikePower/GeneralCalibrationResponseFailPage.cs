/*
 * Models the calibration-failed reply. Byte 2 carries the auto-zero status, bytes 3 to 5 the
 * reserved-ones pattern, and bytes 6 and 7 a signed 16-bit calibration value. A fresh page starts
 * with NotSupported and 255. The success page uses the same layout under a different ID.
 */
using System.ComponentModel;
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("General Calibration Response : Fail")]
    public class GeneralCalibrationResponseFailPage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CalibrationResponseFail; } }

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
            // Unlike the CTF pages, the GetByte0 half goes first, at byte 6, and the GetByte1 half
            // at byte 7.
            txBuffer[6] = calibrationData.GetByte0();
            txBuffer[7] = calibrationData.GetByte1();
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);

            // Decode skips bytes 3 to 5, so the reserved bytes of a received page are not kept.
            // GetShort receives bytes 6 and 7 in buffer order, matching Encode.
            AutoZeroStatus = (BikePower.AutoZeroStatus)rxBuffer[2];
            CalibrationData = BitManipulation.GetShort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
