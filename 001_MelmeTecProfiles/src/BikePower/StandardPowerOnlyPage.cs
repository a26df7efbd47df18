namespace MelmeTec.Profiles.BikePower
{
    using System;
    using System.ComponentModel;
    using MelmeTec.Profiles.Components;
    using MelmeTec.Types;
    using MelmeTec.Utils;

    //// ------------------------------------------------------------
    //// Standard Power Only Page
    //// ------------------------------------------------------------
    [DisplayName("Standard-Power Only")]
    public class StandardPowerOnlyPage : DataPage
    {
        //// Data page fields.
        private byte eventCount;

        /// <summary>
        /// Starts as not used so PedalPowerPercent begins at 127, which keeps its setter from
        /// rejecting the default.
        /// </summary>
        private BikePower.PedalDifferentiation pedalDifferentiation = Profiles.BikePower.BikePower.PedalDifferentiation.PedalPowerNotUsed;

        private byte pedalPowerPercent = Profiles.BikePower.BikePower.PedalPowerNotUsed;

        private byte instantaneousCadence;

        private ushort accumulatedPower;

        private ushort instantaneousPower;

        /// <summary>
        /// Gets standard power only page number.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return (byte)BikePower.DefinedPages.StandardPowerOnly;
            }
        }

        /// <summary>
        /// Gets or sets the number of pedal strokes during this interval.
        /// The value rolls over at 256 to support any rate of
        /// transmission.
        /// </summary>
        [DisplayName("Event Count")]
        public byte EventCount
        {
            get
            {
                return this.eventCount;
            }

            set
            {
                this.Set(ref this.eventCount, value, "EventCount");
            }
        }

        /// <summary>
        /// The instantaneous pedal power based on individual left/right
        /// pedals. This value is measured at the crank.
        /// Value = 0x7F is used when pedal differentiation is false.
        /// Value range = 0-100.
        /// </summary>
        [DisplayName("Pedal Power Percent")]
        [DependsOn("PedalDifferentiation")]
        public byte PedalPowerPercent
        {
            get
            {
                return this.pedalPowerPercent;
            }

            set
            {
                // While differentiation is not used, any value given is replaced by 127 before the
                // range check, so it never throws in that state.
                if (this.PedalDifferentiation == Profiles.BikePower.BikePower.PedalDifferentiation.PedalPowerNotUsed)
                {
                    value = Profiles.BikePower.BikePower.PedalPowerNotUsed;
                }

                // Only 0-100 and the 127 marker pass; for example 101 or 128 throw
                // ArgumentException.
                if (value > 100 && value != Profiles.BikePower.BikePower.PedalPowerNotUsed)
                {
                    throw new ArgumentException();
                }
                    
                this.Set(ref this.pedalPowerPercent, value, "PedalPowerPercent");
            }
        }

        /// <summary>
        /// Indicates the orientation of the left/right pedal was used.
        /// False cannot distinguish left/right pedal orientation.
        /// True can distinguish left/right pedal orientation.
        /// </summary>
        [DisplayName("Pedal Differentiation")]
        public BikePower.PedalDifferentiation PedalDifferentiation
        {
            get
            {
                return this.pedalDifferentiation;
            }

            set
            {
                // The new differentiation is stored first so the PedalPowerPercent setter below
                // sees it and applies the matching rule.
                this.Set(ref this.pedalDifferentiation, value, "PedalDifferentiation");

                // Switching differentiation on while the field still holds 127 would leave an
                // out-of-range percent, so it is clamped to 100.
                if (value != Profiles.BikePower.BikePower.PedalDifferentiation.PedalPowerNotUsed && this.pedalPowerPercent > 100)
                {
                    this.PedalPowerPercent = 100;
                }
                else if (value == Profiles.BikePower.BikePower.PedalDifferentiation.PedalPowerNotUsed)
                {
                    this.PedalPowerPercent = Profiles.BikePower.BikePower.PedalPowerNotUsed;
                }
            }
        }

        /// <summary>
        /// Gets or sets the instantaneous cadence.
        /// </summary>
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
        /// Gets or sets accumulated power.
        /// </summary>
        [DisplayName("Accumulated Power (W)")]
        public ushort AccumulatedPower
        {
            get
            {
                return this.accumulatedPower;
            }

            set
            {
                this.Set(ref this.accumulatedPower, value, "AccumulatedPower");
            }
        }

        /// <summary>
        /// Instantaneous power.
        /// The value is simply the last received value.
        /// </summary>
        [DisplayName("Instantaneous Power (W)")]
        public ushort InstantaneousPower
        {
            get
            {
                return this.instantaneousPower;
            }

            set
            {
                this.Set(ref this.instantaneousPower, value, "InstantaneousPower");
            }
        }
        
         //// ------------------------------------------------------------
        //// Encodes Standard Power Page to a byte array.
        //// ------------------------------------------------------------
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = this.EventCount;

            // Pedal power percent takes bits 0-6 and differentiation bit 7 of byte 2; 127 fills
            // all seven low bits.
            BitManipulation.SetBits(ref txBuffer[2], 0, 6, this.PedalPowerPercent);
            // Only bit 0 of the enum is sent, so PedalPowerNotUsed (0xFF) and RightPedal both put
            // a 1 in bit 7.
            BitManipulation.SetBit(ref txBuffer[2], 7, BitManipulation.GetBoolean((byte)this.PedalDifferentiation, 0));

            txBuffer[3] = this.InstantaneousCadence;
            txBuffer[4] = BitManipulation.GetByte0(this.AccumulatedPower);
            txBuffer[5] = BitManipulation.GetByte1(this.AccumulatedPower);
            txBuffer[6] = BitManipulation.GetByte0(this.InstantaneousPower);
            txBuffer[7] = BitManipulation.GetByte1(this.InstantaneousPower);
        }

        //// ------------------------------------------------------------
        //// Decodes an Rx message into Standard Power Page.
        //// ------------------------------------------------------------
        public override void Decode(byte[] rxBuffer)
        {
            this.EventCount = rxBuffer[1];
            // Differentiation must be set before percent: a cleared bit decodes as UnknownPedal,
            // which lets the following percent through the range check.
            this.PedalDifferentiation = (BikePower.PedalDifferentiation)BitManipulation.GetBits(rxBuffer[2], 7, 7);
            // Bit 7 set decodes as RightPedal (0x01), never as PedalPowerNotUsed, so a received
            // 127 passes only through the explicit 127 exemption.
            this.PedalPowerPercent = BitManipulation.GetBits(rxBuffer[2], 0, 6);
            this.InstantaneousCadence = rxBuffer[3];
            // Accumulated power wraps at 65536 W, so only differences between two pages give the
            // average power.
            this.AccumulatedPower = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            this.InstantaneousPower = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
