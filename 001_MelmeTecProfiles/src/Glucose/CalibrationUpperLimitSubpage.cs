/*
 * Glucose subpage 5 holds the calibration upper limit in mg/dL. Encode places it unchanged in
 * DataField, and Decode reads it back from there.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.Glucose
{
    [DisplayName("Calibration Upper Limit")]
    public class CalibrationUpperLimitSubpage : SubPage
    {
        /// <summary>
        /// Not shown in the property grid, because the subpage number is a constant with no setter.
        /// </summary>
        [Browsable(false)]
        public override byte SubPageNumber
        {
            get
            {
                return 0x05;
            }
        }

        private ushort calibrationUpperLimit = 100;
        [DisplayName("Calibration Upper Limit (mg/dL)")]
        public ushort CalibrationUpperLimit
        {
            get { return calibrationUpperLimit; }
            set { Set(ref calibrationUpperLimit, value); }
        }

        public override void Encode()
        {
            this.DataField = calibrationUpperLimit;
        }

        public override void Decode()
        {
            // Goes through the property setter, so the decoded value passes through Set rather
            // than landing directly in the field.
            CalibrationUpperLimit = this.DataField;
        }
    }
}
