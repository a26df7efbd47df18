/*
 * Models the page sent under the custom calibration parameter update ID. Bytes 2 to 7 carry six
 * manufacturer-specific bytes taken one-for-one from ManufacturerSpecificData, with element 0 at
 * byte 2 and element 5 at byte 7. Encode runs the StandardCalibrationPage base before these
 * writes, so they override anything it put in bytes 2 to 7.
 */
using System.ComponentModel;
using MelmeTec.Types;
using MelmeTec.Profiles.Components;
using System.Collections.Generic;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("Set Custom Calibration Parameters")]
    public class SetCustomCalibrationParameterPage : StandardCalibrationPage
    {
        [DisplayName("Calibration ID")]
        public override BikePower.CalibrationID CalibrationID { get { return BikePower.CalibrationID.CustomCalibrationParameterUpdate; } }

        /// <summary>
        /// A separate list is created for each instance. A page whose data is never edited sends
        /// the reserved-zero value in all six positions.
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
        /// Any array assigned here needs at least six entries, because Encode and Decode index
        /// elements 0 to 5.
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
            // Decode fills the existing array element by element, so the property keeps its
            // instance and no new array is assigned.
            ManufacturerSpecificData[0] = rxBuffer[2];
            ManufacturerSpecificData[1] = rxBuffer[3];
            ManufacturerSpecificData[2] = rxBuffer[4];
            ManufacturerSpecificData[3] = rxBuffer[5];
            ManufacturerSpecificData[4] = rxBuffer[6];
            ManufacturerSpecificData[5] = rxBuffer[7];
        }
    }
}
