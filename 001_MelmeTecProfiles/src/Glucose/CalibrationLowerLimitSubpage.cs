/*
 * Glucose subpage 4 holds the calibration lower limit in mg/dL. Encode copies that value whole
 * into the subpage's DataField, and Decode copies it back.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.Glucose
{
    [DisplayName("Calibration Lower Limit")]
    public class CalibrationLowerLimitSubpage : SubPage
    {
        /// <summary>
        /// Hidden from the property grid; the subpage number has only a getter and is fixed.
        /// </summary>
        [Browsable(false)]
        public override byte SubPageNumber
        {
            get
            {
                return 0x04;
            }
        }

        private ushort calibrationLowerLimit = 100;
        [DisplayName("Calibration Lower Limit (mg/dL)")]
        public ushort CalibrationLowerLimit
        {
            get { return calibrationLowerLimit; }
            set { Set(ref calibrationLowerLimit, value); }
        }

        public override void Encode()
        {
            this.DataField = calibrationLowerLimit;
        }

        public override void Decode()
        {
            // Assigning through the property rather than the field routes the decoded value
            // through Set.
            CalibrationLowerLimit = this.DataField;
        }
    }
}
