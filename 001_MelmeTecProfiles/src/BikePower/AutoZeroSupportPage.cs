/*
 * Models the auto-zero support calibration message as two flags in the low bits of byte 2, with
 * the remaining bits of that byte set to the reserved-zero pattern. Encode lets
 * StandardCalibrationPage write its part of the buffer first and then sets the flags. Decode
 * mirrors this and reads only bits 0 and 1, ignoring the reserved bits.
 */
using System.ComponentModel;
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("Auto Zero Support")]
    public class AutoZeroSupportPage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.AutoZeroSupport; } }

        private bool autoZeroEnabled;
        [DisplayName("Auto Zero Enabled")]
        public bool AutoZeroEnabled
        {
            get
            {
                return autoZeroEnabled;
            }
            set
            {
                Set(ref autoZeroEnabled, value, "AutoZeroEnabled");
            }
        }

        private bool autoZeroOn;
        [DisplayName("Auto Zero On")]
        public bool AutoZeroOn
        {
            get
            {
                return autoZeroOn;
            }
            set
            {
                Set(ref autoZeroOn, value, "AutoZeroOn");
            }
        }

        public AutoZeroSupportPage()
        {
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);

            // Bit 0 carries AutoZeroEnabled and bit 1 AutoZeroOn. Together with the SetBits call
            // over bits 2 to 7, these three calls cover all eight bits of byte 2, so nothing
            // written to that byte earlier survives.
            BitManipulation.SetBit(ref txBuffer[2], 0, AutoZeroEnabled);
            BitManipulation.SetBit(ref txBuffer[2], 1, AutoZeroOn);
            BitManipulation.SetBits(ref txBuffer[2], 2, 7, DataPage.ReservedZeroes);
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);

            AutoZeroEnabled = rxBuffer[2].GetBoolean(0);
            AutoZeroOn = rxBuffer[2].GetBoolean(1);
        }
    }
}
