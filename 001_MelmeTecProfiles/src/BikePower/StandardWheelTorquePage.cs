/*
 * Holds one standard wheel torque page and copies it to and from an 8-byte buffer. Encode puts the
 * page number from BikePower.DefinedPages in byte 0 and the event count, wheel ticks and cadence
 * in bytes 1–3. It then writes the wheel period and torque as two-byte pairs in bytes 4–5 and 6–7.
 * Decode reads the same positions back starting at byte 1, and each setter goes through the
 * inherited Set with its property name.
 */
namespace MelmeTec.Profiles.BikePower
{
    using System.ComponentModel;
    using MelmeTec.Profiles.Components;
    using MelmeTec.Types;
    using MelmeTec.Utils;

    //// ------------------------------------------------------------
    //// StandardWheelTorquePage Page
    //// ------------------------------------------------------------
    [DisplayName("Standard Wheel Torque")]
    public class StandardWheelTorquePage : DataPage
    {
        //// Data page fields.
        private byte wheelTorqueEventCount;

        /// <summary>
        /// Is a single byte, so it only holds 0–255.
        /// </summary>
        private byte accumulatedWheelTicks;

        private byte instantaneousCadence;

        private ushort accumulatedWheelPeriod;

        private ushort accumulatedTorque;

        /// <summary>
        /// Gets standard wheel page number.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return (byte)BikePower.DefinedPages.StandardWheelTorque;
            }
        }

        [DisplayName("Wheel Torque Event Count")]
        public byte WheelTorqueEventCount
        {
            get
            {
                return this.wheelTorqueEventCount;
            }

            set
            {
                this.Set(ref this.wheelTorqueEventCount, value, "WheelTorqueEventCount");
            }
        }

        [DisplayName("Accumulated Wheel Ticks")]
        public byte AccumulatedWheelTicks
        {
            get
            {
                return this.accumulatedWheelTicks;
            }

            set
            {
                this.Set(ref this.accumulatedWheelTicks, value, "AccumulatedWheelTicks");
            }
        }

        [DisplayName("Instantaneous Cadence (rpm)")]
        public byte InstantaneousCadence
        {
            get
            {
                return this.instantaneousCadence;
            }

            set
            {
                this.Set(ref this.instantaneousCadence, value, "InstantaneousCadence");
            }
        }

        /// <summary>
        /// Counts in 1/2048 s units, as the display name states, so a value of 4096 equals two
        /// seconds.
        /// </summary>
        [DisplayName("Wheel Period (1/2048 s)")]
        public ushort AccumulatedWheelPeriod
        {
            get
            {
                return this.accumulatedWheelPeriod;
            }

            set
            {
                this.Set(ref this.accumulatedWheelPeriod, value, "AccumulatedWheelPeriod");
            }
        }

        /// <summary>
        /// Counts in 1/32 Nm units, so 64 equals 2 Nm.
        /// </summary>
        [DisplayName("Accumulated Torque (1/32 Nm)")]
        public ushort AccumulatedTorque
        {
            get
            {
                return this.accumulatedTorque;
            }

            set
            {
                this.Set(ref this.accumulatedTorque, value, "AccumulatedTorque");
            }
        }

        /// <summary>
        /// Needs a buffer of at least eight elements and overwrites all of bytes 0–7. The byte
        /// order matches what Decode expects, so encoding and then decoding gives back the same
        /// property values.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = this.WheelTorqueEventCount;
            txBuffer[2] = this.AccumulatedWheelTicks;
            txBuffer[3] = this.InstantaneousCadence;
            // GetByte0 goes to the lower index and GetByte1 to the higher one, the same order in
            // which Decode hands the bytes to GetUshort.
            txBuffer[4] = BitManipulation.GetByte0(this.AccumulatedWheelPeriod);
            txBuffer[5] = BitManipulation.GetByte1(this.AccumulatedWheelPeriod);
            txBuffer[6] = BitManipulation.GetByte0(this.AccumulatedTorque);
            txBuffer[7] = BitManipulation.GetByte1(this.AccumulatedTorque);
        }

        /// <summary>
        /// Byte 0 is skipped, so the caller must already have matched it against
        /// DefinedPages.StandardWheelTorque. A buffer shorter than eight elements throws
        /// IndexOutOfRangeException.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            this.WheelTorqueEventCount = rxBuffer[1];
            this.AccumulatedWheelTicks = rxBuffer[2];
            this.InstantaneousCadence = rxBuffer[3];
            this.AccumulatedWheelPeriod = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            this.AccumulatedTorque = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
