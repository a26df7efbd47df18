/*
 * Defines the manual-zero calibration request page, which adds nothing to StandardCalibrationPage
 * except a fixed calibration ID.
 */
using System.ComponentModel;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("General Calibration Request")]
    public class GeneralCalibrationRequestPage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CalibrationRequestManualZero; } }
    }
}
