using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.Glucose
{
    /// <summary>
    /// Class representing the Glucose Beacon page.
    /// </summary>
    [DisplayName("Glucose Beacon")]
    public class GlucoseBeaconPage : DataPage
    {
        private byte currentTransmissionTime;

        private bool isConstantTransmission;
        /// <summary>
        /// Maps each encoded period to its rate in Hz. ChannelPeriodToCounts divides by these
        /// rates, so every enum member needs an entry or the lookup throws.
        /// </summary>
        private static readonly Dictionary<Glucose.ChannelPeriod, double> ChannelPeriodMapping = new Dictionary<Glucose.ChannelPeriod, double>
        {
            {Glucose.ChannelPeriod.HalfHz, 0.5},
            {Glucose.ChannelPeriod.OneHz, 1},
            {Glucose.ChannelPeriod.TwoHz, 2},
            {Glucose.ChannelPeriod.FourHz, 4},
            {Glucose.ChannelPeriod.EightHz, 8}
        };

        /// <summary>
        /// Continuous maps to NaN because a constant transmission has no numeric resolution.
        /// </summary>
        private static readonly Dictionary<Glucose.TransmitIntervalResolution, double> TransmitIntervalResolutionValues = new Dictionary<Glucose.TransmitIntervalResolution, double>
        {
            {Glucose.TransmitIntervalResolution.EightSecond, 0.125},
            {Glucose.TransmitIntervalResolution.Continuous, double.NaN}
        };

        /// <summary>
        /// Continuous maps to NaN, as for the transmit interval table.
        /// </summary>
        internal static Dictionary<Glucose.UpdateIntervalResolution, double> UpdateIntervalResolutionValues =
            new Dictionary<Glucose.UpdateIntervalResolution, double>
        {
            {Glucose.UpdateIntervalResolution.EightSecond, 0.125},
            {Glucose.UpdateIntervalResolution.QuarterSecond, 0.25},
            {Glucose.UpdateIntervalResolution.HalfSecond, 0.5},
            {Glucose.UpdateIntervalResolution.OneSecond, 1},
            {Glucose.UpdateIntervalResolution.TwoSeconds, 2},
            {Glucose.UpdateIntervalResolution.Continuous, double.NaN}
        };

        internal Field<byte, Glucose.ChannelPeriod, double> ChannelPeriod;

        /// <summary>Provides information on the current beacon page, and the associated sensor reading.</summary>
        public GlucoseBeaconPage()
        {
            // The default period is 8 Hz. The low bits of byte 7 carry its byte value.
            ChannelPeriod = new Field<byte, Glucose.ChannelPeriod, double>(ChannelPeriodMapping)
            {
                NamedValue = Glucose.ChannelPeriod.EightHz,
            };
            // The default is 240 at the EightSecond resolution. The resolution goes in the high
            // nibble of byte 4 and the raw value in byte 5.
            maxTransmitInterval = new ScalableField<byte, Glucose.TransmitIntervalResolution, double>(TransmitIntervalResolutionValues)
                {
                    Value = 240,
                    Resolution = Glucose.TransmitIntervalResolution.EightSecond
                };
            // The default is 150 at the TwoSeconds resolution. The resolution goes in the low
            // nibble of byte 4 and the raw value in byte 6.
            updateInterval = new ScalableField<byte, Glucose.UpdateIntervalResolution, double>(UpdateIntervalResolutionValues)
                {
                    Value = 150,
                    Resolution = Glucose.UpdateIntervalResolution.TwoSeconds
                };
        }

        /// <summary>This is the data page number. For example, this is 0 for the Glucose Beacon.</summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return (byte)Glucose.DefinedPages.GlucoseBeacon; } }

        private byte challengeValue = 123;
        /// <summary>Random value between 0 and 255 to use as a challenge for re-pairing with the 'Glucose Data page'.</summary>
        [DisplayName("Challenge Value")]
        public byte ChallengeValue
        {
            get { return challengeValue; }
            set
            {
                Set(ref challengeValue, value);
            }
        }

        /// <summary>Current transmission time in seconds (scale: 0 - 254 sec).</summary>
        [DisplayName("Current Transmission Time")]
        public byte CurrentTransmissionTime
        {
            get { return currentTransmissionTime; }
            set
            {
                Set(ref currentTransmissionTime, value);
            }
        }

        private ScalableField<byte, Glucose.TransmitIntervalResolution, double> maxTransmitInterval;
        /// <summary>Upper limit of transmission time (Unit: seconds) [0-254 sec]</summary>
        [DisplayName("Max Transmit Interval")]
        [ExpandableObjectAttribute]
        public ScalableField<byte, Glucose.TransmitIntervalResolution, double> MaxTransmitInterval
        {
            get { return maxTransmitInterval; }
            set
            {
                maxTransmitInterval = value;
            }
        }

        private ScalableField<byte, Glucose.UpdateIntervalResolution, double> updateInterval;
        /// <summary>Minimum time between transmissions when multiple devices are advertising simultaneously for a subject (unit: seconds) [0-254 sec]</summary>
        [DisplayName("Update Interval")]
        [ExpandableObjectAttribute]
        public ScalableField<byte, Glucose.UpdateIntervalResolution, double> UpdateInterval
        {
            get { return updateInterval; }
            set
            {
                updateInterval = value;
            }
        }
        /// <summary>This indicates if the general message transmission is constant.</summary>
        [DisplayName("Constant Transmission")]
        public bool IsConstantTransmission
        {
            get { return isConstantTransmission; }
            set
            {
                // Only a true value rewrites the timing fields, all to the 255 sentinels and the
                // Continuous resolutions. Setting false leaves those sentinels in place, so real
                // intervals must be assigned again afterwards.
                Set(ref isConstantTransmission, value);
                if(isConstantTransmission)
                {
                    CurrentTransmissionTime = Glucose.CurrentTimeConstantTransmission;
                    MaxTransmitInterval.Resolution = Glucose.TransmitIntervalResolution.Continuous;
                    UpdateInterval.Resolution = Glucose.UpdateIntervalResolution.Continuous;
                    MaxTransmitInterval.Value = Glucose.IntervalConstantTransmission;
                    UpdateInterval.Value = Glucose.IntervalConstantTransmission;
                }
            }
        }

        private bool useFixedChannelPeriod = true;
        /// <summary>True when the glucose meter broadcast channel period is fixed and the channel is fully defined by the receiver - must use beacon channel frequency value.</summary>
        [DisplayName("Fixed Channel Period")]
        public bool UseFixedChannelPeriod
        {
            get { return useFixedChannelPeriod; }
            set
            {
                Set(ref useFixedChannelPeriod, value);
            }
        }

        /// <summary>Encoded channel period for Glucose Meter broadcasts with valid period information.</summary>
        /// <remarks>ANT: (WP: [*Page 0 byte 7*]).</remarks>
        [DisplayName("Beacon Channel Period")]
        public Glucose.ChannelPeriod BeaconChannelPeriod
        {
            get { return ChannelPeriod.NamedValue; }
            set { ChannelPeriod.NamedValue = value; OnPropertyChanged("BeaconChannelPeriod"); }
        }
        /// <summary>Encodes the data page into the given buffer.</summary>
        /// <param name="txBuffer">The buffer to encode the a ANT Glucose Beacon page into.</param>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = challengeValue;
            txBuffer[3] = currentTransmissionTime;
            // Both resolutions share byte 4, so each must fit in 4 bits. Continuous (15) is the
            // largest value.
            BitManipulation.SetHighNibble(ref txBuffer[4], maxTransmitInterval.resolution.Value);
            BitManipulation.SetLowNibble(ref txBuffer[4], updateInterval.resolution.Value);
            txBuffer[5] = maxTransmitInterval.Value; /*max*/
            txBuffer[6] = updateInterval.Value; /*update*/
            // The period occupies the low bits and bit 7 holds the fixed flag. The flag is written
            // after the period so the period bits cannot overwrite it.
            BitManipulation.SetBits(ref txBuffer[7], 0, 6, ChannelPeriod.Value);
            BitManipulation.SetBit(ref txBuffer[7], 7, useFixedChannelPeriod);

        }

        /// <summary>Decodes the data page from the given buffer.</summary>
        /// <param name="rxBuffer">The buffer containing the data page</param>
        public override void Decode(byte[] rxBuffer)
        {
            // Byte 0 (the page number) and byte 1 (the reserved value) are not read back.
            ChallengeValue = rxBuffer[2];
            CurrentTransmissionTime = rxBuffer[3];
            MaxTransmitInterval.resolution.Value = rxBuffer[4].GetHighNibble();
            UpdateInterval.resolution.Value = rxBuffer[4].GetLowNibble();
            MaxTransmitInterval.Value = rxBuffer[5];
            UpdateInterval.Value = rxBuffer[6];
            UseFixedChannelPeriod = rxBuffer[7].GetBoolean(7);
            ChannelPeriod.Value = rxBuffer[7].GetBits(0, 6);
            
            // All raw fields are assigned before this check so that any one sentinel marks the
            // page as constant. A page with no sentinel sets the flag back to false.
            if(currentTransmissionTime == Glucose.CurrentTimeConstantTransmission ||
                    MaxTransmitInterval.Resolution == Glucose.TransmitIntervalResolution.Continuous ||
                    UpdateInterval.Resolution == Glucose.UpdateIntervalResolution.Continuous ||
                    MaxTransmitInterval.Value == Glucose.IntervalConstantTransmission ||
                    UpdateInterval.Value == Glucose.IntervalConstantTransmission)
                IsConstantTransmission = true;
            else
                IsConstantTransmission = false;
        }
        /// <summary>
        /// Converts a period to ANT channel counts at 32768 counts per second. For example, 8 Hz
        /// gives 32768 / 8 = 4096 and 1 Hz gives 32768.
        /// </summary>
        internal static ushort ChannelPeriodToCounts(Glucose.ChannelPeriod period)
        {
            var counts = ushort.MaxValue;
            // At 0.5 Hz the result would be 65536, which does not fit in a ushort, so it is
            // clamped to 65535.
            if(period != Glucose.ChannelPeriod.HalfHz)
            {
                counts = (ushort)(32768 / ChannelPeriodMapping[period]);
            }
            return counts;
        }
    }
}
