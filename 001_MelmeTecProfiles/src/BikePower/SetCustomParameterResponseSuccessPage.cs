/*
 * Models the page under the custom calibration parameter update-response ID. Its body is six
 * manufacturer-specific bytes in buffer positions 2 to 7, mapped in order to
 * ManufacturerSpecificData elements 0 to 5. Encode writes them after the StandardCalibrationPage
 * base, and Decode reads them back after the base decode.
 */
using System.ComponentModel;
using MelmeTec.Types;
using MelmeTec.Profiles.Components;
using System.Collections.Generic;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("Set Custom Parameter Response Success")]
    public class SetCustomParameterResponseSuccessPage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CustomCalibrationParameterUpdateResponse; } }

        /// <summary>
        /// Each instance builds its own six-entry list, so editing one page's data never affects
        /// another. The default content is six reserved-zero values.
        /// </summary>
        private BindableByteArray manufacturerSpecificData = new BindableByteArray(new List<byte>
        {
            DataPage.ReservedZeroes,
            DataPage.ReservedZeroes,
            DataPage.ReservedZeroes,
            DataPage.ReservedZeroes,
            DataPage.ReservedZeroes,
            DataPage.ReservedZeroes,
        });
        /// <summary>
        /// Both Encode and Decode index elements 0 to 5, so an array assigned through this setter
        /// needs at least six entries.
        /// </summary>
        [DisplayName("Manufacturer Specific Data")]
        public BindableByteArray ManufacturerSpecificData
        {
            get
            {
                return manufacturerSpecificData;
            }
            set
            {
                Set(ref manufacturerSpecificData, value, "ManufacturerSpecificData");
            }
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            txBuffer[2] = ManufacturerSpecificData[0];
            txBuffer[3] = ManufacturerSpecificData[1];
            txBuffer[4] = ManufacturerSpecificData[2];
            txBuffer[5] = ManufacturerSpecificData[3];
            txBuffer[6] = ManufacturerSpecificData[4];
            txBuffer[7] = ManufacturerSpecificData[5];
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            // Decode writes into the current array instead of replacing it, so the property's
            // instance stays the same.
            ManufacturerSpecificData[0] = rxBuffer[2];
            ManufacturerSpecificData[1] = rxBuffer[3];
            ManufacturerSpecificData[2] = rxBuffer[4];
            ManufacturerSpecificData[3] = rxBuffer[5];
            ManufacturerSpecificData[4] = rxBuffer[6];
            ManufacturerSpecificData[5] = rxBuffer[7];
        }
    }
}
