namespace MelmeTec.Profiles.BikePower
{
    using System.ComponentModel;
    using MelmeTec.Profiles.Components;
    using MelmeTec.Types;

    using MelmeTec.Utils;

    //// ------------------------------------------------------------
    //// Torque Effectiveness And Pedal Smoothness Page
    //// ------------------------------------------------------------
    [DisplayName("Torque Effectiveness And Pedal Smoothness")]
    public class TorqueEffectivenessAndPedalSmoothnessPage : DataPage
    {
        /// <summary>
        /// Rolls over at 256 and advances with each new set of values, so a receiver can spot a
        /// fresh page.
        /// </summary>
        private byte updateEventCounter;

        /// <summary>
        /// Defaults are in 0.5% steps: 71 is 35.5% and 84 is 42%, giving the property view nonzero
        /// starting values.
        /// </summary>
        private byte leftTorqueEffectiveness = 71;

        private byte rightTorqueEffectiveness = 84;

        /// <summary>
        /// When the sensor cannot split sides, this field carries the combined value and the right
        /// field is sent as 255.
        /// </summary>
        private byte leftCombinedPedalSmoothness = 71;

        private byte rightPedalSmoothness = 84;

        /// <summary>
        /// Gets message ID.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return (byte)BikePower.DefinedPages.TorqueEffectivenessAndPedalSmoothness;
            }
        }

        /// <summary>
        /// Gets or sets the number of updates.
        /// </summary>
        [DisplayName("Update Event Counter")]
        public byte UpdateEventCounter
        {
            get
            {
                return this.updateEventCounter;
            }

            set
            {
                this.Set(ref this.updateEventCounter, value, "UpdateEventCounter");
            }
        }

        /// <summary>
        /// Left Torque Effectiveness (0.5%).
        /// Valid values = 0 – 100% (0 to 200).
        /// Invalid value or not used = 255 (0xff).
        /// </summary>
        [DisplayName("Left Torque Effectiveness (0.5%)")]
        public byte LeftTorqueEffectiveness
        {
            get
            {
                return this.leftTorqueEffectiveness;
            }

            // The setter does no range check, so values from 201 to 254 are stored and sent as
            // they are.
            set
            {
                this.Set(ref this.leftTorqueEffectiveness, value, "LeftTorqueEffectiveness");
            }
        }

        /// <summary>
        /// Right Torque Effectiveness (0.5%).
        /// Valid values = 0 – 100% (0 to 200).
        /// Invalid value or not used = 255 (0xff).
        /// </summary>
        [DisplayName("Right Torque Effectiveness (0.5%)")]
        public byte RightTorqueEffectiveness
        {
            get
            {
                return this.rightTorqueEffectiveness;
            }

            set
            {
                this.Set(ref this.rightTorqueEffectiveness, value, "RightTorqueEffectiveness");
            }
        }

        /// <summary>
        /// Left (or Combined) Pedal Smoothness (0.5% unit size).
        /// Valid values = 0 – 100% (0 to 200).
        /// Invalid value or not used = 255 (0xFF).
        /// </summary>
        [DisplayName("Left (or Combined) Pedal Smoothness (0.5%)")]
        public byte LeftCombinedPedalSmoothness
        {
            get
            {
                return this.leftCombinedPedalSmoothness;
            }

            set
            {
                this.Set(ref this.leftCombinedPedalSmoothness, value, "LeftCombinedPedalSmoothness");
            }
        }

        /// <summary>
        /// Right Pedal Smoothness (0.5% unit size).
        /// Valid values = 0 – 100% (0 to 200).
        /// Invalid value or not used = 255 (0xFF).
        /// </summary>
        [DisplayName("Right Pedal Smoothness (0.5%)")]
        public byte RightPedalSmoothness
        {
            get
            {
                return this.rightPedalSmoothness;
            }

            set
            {
                this.Set(ref this.rightPedalSmoothness, value, "RightPedalSmoothness");
            }
        }

        //// ------------------------------------------------------------
        //// Encodes Torque Effectiveness And Pedal Smoothness Page to a byte array.
        //// ------------------------------------------------------------
        public override void Encode(byte[] txBuffer)
        {
            // Fields are one byte each at offsets 1-5, with no byte splitting because each fits
            // the 0-200 or 255 range.
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = this.UpdateEventCounter;
            txBuffer[2] = this.LeftTorqueEffectiveness;
            txBuffer[3] = this.RightTorqueEffectiveness;
            txBuffer[4] = this.LeftCombinedPedalSmoothness;
            txBuffer[5] = this.RightPedalSmoothness;
            // Bytes 6 and 7 are reserved and sent as DataPage.ReservedOnes.
            txBuffer[6] = DataPage.ReservedOnes;
            txBuffer[7] = DataPage.ReservedOnes;
        }

        //// ------------------------------------------------------------
        //// Decodes an Rx message into Torque Effectiveness And Pedal Smoothness Page.
        //// ------------------------------------------------------------
        public override void Decode(byte[] rxBuffer)
        {
            this.UpdateEventCounter = rxBuffer[1];
            this.LeftTorqueEffectiveness = rxBuffer[2];
            this.RightTorqueEffectiveness = rxBuffer[3];
            this.LeftCombinedPedalSmoothness = rxBuffer[4];
            this.RightPedalSmoothness = rxBuffer[5];
        }
    }
}
