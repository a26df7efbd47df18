/*
 * Models the custom calibration parameter request. After the StandardCalibrationPage part, six
 * manufacturer-specific bytes fill bytes 2 to 7. Encode copies them in order from
 * ManufacturerSpecificData, and Decode copies them back into it. Element 0 maps to byte 2 and
 * element 5 to byte 7, and the bytes pass through with no interpretation.
 */
using System.ComponentModel;
using MelmeTec.Types;
using System.Collections.Generic;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("Custom Calibration Parameter Request")]
    public class RequestCustomCalibrationParameterPage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CustomCalibrationParameterRequest; } }

        /// <summary>
        /// The initializer runs for each instance, so pages never share a list. Left unchanged, all
        /// six entries send the reserved-zero value.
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
        /// Encode and Decode index elements 0 to 5, so an array assigned here needs at least six
        /// entries. Decode updates the existing array in place rather than replacing it.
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
            ManufacturerSpecificData[0] = rxBuffer[2];
            ManufacturerSpecificData[1] = rxBuffer[3];
            ManufacturerSpecificData[2] = rxBuffer[4];
            ManufacturerSpecificData[3] = rxBuffer[5];
            ManufacturerSpecificData[4] = rxBuffer[6];
            ManufacturerSpecificData[5] = rxBuffer[7];
        }
    }
}
