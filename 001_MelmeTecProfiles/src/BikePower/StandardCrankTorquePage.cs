/*
 * Holds one standard crank torque page and copies it to and from an 8-byte buffer. Encode writes
 * the page number into byte 0, the three single-byte values into bytes 1–3, and the two 16-bit
 * accumulators into bytes 4–5 and 6–7. Decode reads the same positions starting at byte 1.
 */
namespace MelmeTec.Profiles.BikePower
{
    using System.ComponentModel;
    using MelmeTec.Profiles.Components;
    using MelmeTec.Types;
    using MelmeTec.Utils;

    [DisplayName("Standard Crank Torque")]
    public class StandardCrankTorquePage : DataPage
    {
        private byte crankTorqueEventCount;
        private byte crankTicks;
        private byte instantaneousCadence;
        /// <summary>
        /// Backs the AccumulatedCrankPeriod property, even though the field name differs.
        /// </summary>
        private ushort crankPeriod;
        private ushort accumulatedTorque;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return (byte)BikePower.DefinedPages.StandardCrankTorque;
            }
        }

        [DisplayName("Crank Torque Event Count")]
        public byte CrankTorqueEventCount
        {
            get
            {
                return this.crankTorqueEventCount;
            }

            set
            {
                this.Set(ref this.crankTorqueEventCount, value, "CrankTorqueEventCount");
            }
        }

        [DisplayName("Crank Ticks")]
        public byte CrankTicks
        {
            get
            {
                return this.crankTicks;
            }

            set
            {
                this.Set(ref this.crankTicks, value, "CrankTicks");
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
        /// Counts in 1/2048 s units, as the display name states: 2048 equals one second and 1024
        /// half a second.
        /// </summary>
        [DisplayName("Crank Period (1/2048 s)")]
        public ushort AccumulatedCrankPeriod
        {
            get
            {
                return this.crankPeriod;
            }

            set
            {
                this.Set(ref this.crankPeriod, value, "AccumulatedCrankPeriod");
            }
        }

        /// <summary>
        /// Counts in 1/32 Nm units, so 320 equals 10 Nm. The ushort limit of 65535 caps it at just
        /// under 2048 Nm.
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
        /// The buffer needs at least eight elements, or the indexing throws
        /// IndexOutOfRangeException. Encode overwrites all of bytes 0–7.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = this.CrankTorqueEventCount;
            txBuffer[2] = this.CrankTicks;
            txBuffer[3] = this.InstantaneousCadence;
            // Writes GetByte0 to the lower index and GetByte1 to the higher one. Decode passes the
            // bytes to GetUshort in that same order, so the values survive a round trip.
            txBuffer[4] = BitManipulation.GetByte0(this.AccumulatedCrankPeriod);
            txBuffer[5] = BitManipulation.GetByte1(this.AccumulatedCrankPeriod);
            txBuffer[6] = BitManipulation.GetByte0(this.AccumulatedTorque);
            txBuffer[7] = BitManipulation.GetByte1(this.AccumulatedTorque);
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Reading starts at byte 1 because byte 0 carries the page number, which this method
            // does not check.
            this.CrankTorqueEventCount = rxBuffer[1];
            this.CrankTicks = rxBuffer[2];
            this.InstantaneousCadence = rxBuffer[3];
            this.AccumulatedCrankPeriod = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            this.AccumulatedTorque = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
