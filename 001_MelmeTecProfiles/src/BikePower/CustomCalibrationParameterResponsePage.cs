/*
 * Models the custom calibration parameter response. After the StandardCalibrationPage part, bytes
 * 2 to 7 hold six opaque manufacturer-specific bytes, copied one-for-one to or from
 * ManufacturerSpecificData. Element 0 maps to byte 2 and element 5 to byte 7. The request, update
 * and update-response pages use the same layout and differ only in their CalibrationID.
 */
using System.ComponentModel;
using MelmeTec.Types;
using MelmeTec.Profiles.Components;
using System.Collections.Generic;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("Custom Calibration Parameter Response")]
    public class CustomCalibrationParameterResponsePage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CustomCalibrationParameterResponse; } }

        /// <summary>
        /// The initializer runs for each instance, so pages never share a list. An untouched page
        /// sends the reserved-zero value in all six positions.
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
        /// Encode and Decode index elements 0 to 5, so any array assigned to this property needs at
        /// least six entries.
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
            // Decode writes into the existing array element by element instead of assigning a new
            // one, so the property keeps the same instance.
            ManufacturerSpecificData[0] = rxBuffer[2];
            ManufacturerSpecificData[1] = rxBuffer[3];
            ManufacturerSpecificData[2] = rxBuffer[4];
            ManufacturerSpecificData[3] = rxBuffer[5];
            ManufacturerSpecificData[4] = rxBuffer[6];
            ManufacturerSpecificData[5] = rxBuffer[7];
        }
    }
}
