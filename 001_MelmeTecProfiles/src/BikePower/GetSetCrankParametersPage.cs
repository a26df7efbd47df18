/*
 * Specializes the get/set parameters page, number 0x02, for subpage 1. It carries a crank length,
 * four two-bit status fields and one capability flag. Encode starts from the base layout, which
 * fills bytes 2 to 7 with reserved ones, then overwrites bytes 4, 5 and 6, so bytes 2, 3 and 7
 * stay reserved. Status and Capabilities are created once in the constructor; afterwards only
 * their members change.
 */
using MelmeTec.Profiles.Components;
using System.ComponentModel;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("Get/Set Crank Parameters")]
    public class GetSetCrankParametersPage : GetSetParametersPage
    {
        [DisplayName("Subpage Number")]
        public override byte SubpageNumber { get { return 1; } }

        private byte crankLengthValue = BikePower.InvalidCrankLength;
        [DisplayName("Crank Length Value")]
        public byte CrankLengthValue
        {
            get
            {
                return crankLengthValue;
            }
            set
            {
                Set(ref crankLengthValue, value, "CrankLengthValue");
            }
        }

        /// <summary>
        /// ExpandableObject is the Xceed property grid attribute that shows the nested object's own
        /// properties beneath this one.
        /// </summary>
        [DisplayName("Status")]
        [ExpandableObject]
        public BikePower.SensorStatus Status { get; private set; }

        [DisplayName("Capabilities")]
        [ExpandableObject]
        public BikePower.SensorCapabilities Capabilities { get; private set; }

        public GetSetCrankParametersPage()
        {
            Status = new BikePower.SensorStatus();
            Capabilities = new BikePower.SensorCapabilities();
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);

            txBuffer[4] = CrankLengthValue;
            // Byte 5 is reset before the fields are packed because the base wrote reserved ones
            // there. Custom calibration status goes in bits 6–7, availability in bits 4–5,
            // software mismatch in bits 2–3 and crank length status in bits 0–1.
            txBuffer[5] = DataPage.ReservedZeroes;
            BitManipulation.SetBits(ref txBuffer[5], 6, 7, (byte)Status.CustomCalibrationStatus);
            BitManipulation.SetBits(ref txBuffer[5], 4, 5, (byte)Status.SensorAvailabilityStatus);
            BitManipulation.SetBits(ref txBuffer[5], 2, 3, (byte)Status.SensorSoftwareMismatchStatus);
            BitManipulation.SetBits(ref txBuffer[5], 0, 1, (byte)Status.CrankLengthStatus);
            // Byte 6 is reset the same way, and only bit 0 is then set, from AutoCrankLength.
            txBuffer[6] = DataPage.ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[6], 0, Capabilities.AutoCrankLength);

        }

        /// <summary>
        /// Reads only bytes 4 to 6 and does not call the base Decode, which is empty. Bytes 0 to 3
        /// and byte 7 are not checked.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            CrankLengthValue = rxBuffer[4];
            Status.CustomCalibrationStatus = (BikePower.CustomCalibrationStatus)rxBuffer[5].GetBits(6, 7);
            Status.SensorAvailabilityStatus = (BikePower.SensorAvailabilityStatus)rxBuffer[5].GetBits(4, 5);
            Status.SensorSoftwareMismatchStatus = (BikePower.SensorSoftwareMismatchStatus)rxBuffer[5].GetBits(2, 3);
            Status.CrankLengthStatus = (BikePower.CrankLengthStatus)rxBuffer[5].GetBits(0, 1);
            Capabilities.AutoCrankLength = rxBuffer[6].GetBoolean(0);
        }
    }
}
