/*
 * Models the ANT+ pressure sensor array beacon page as bindable properties and packs it into, or
 * unpacks it from, bytes 0 to 7 of a buffer. Three lookup tables link enum settings to numbers.
 * One maps channel periods to rates in Hz, and the other two map interval resolutions to step
 * sizes, with Continuous as NaN. Encode reads the backing fields directly, while Decode writes
 * through the properties. Decode then runs the IsConstantTransmission setter last, so that setter
 * can rewrite the interval fields it has just decoded. ChannelPeriodToCounts is a static helper
 * that turns a beacon period into a count for 32768-tick timing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using static MelmeTec.Profiles.PressureSensorArray.PressureSensorArray;

namespace MelmeTec.Profiles.PressureSensorArray
{
    /// <summary>
    /// ANT+ pressure sensor array beacon page (0x00)
    /// </summary>
    [DisplayName("Pressure Sensor Array Beacon")]
    public class PressureSensorArrayBeaconPage : DataPage
    {
        /// <summary>
        ///  Don't actually use this!  Use the properties on BeaconChannelPeriod!
        /// </summary>
        internal Field<byte, ChannelPeriod, double> ChannelPeriod;

        /// <summary>
        /// Values are rates in Hz used as divisors of 32768 in ChannelPeriodToCounts.
        /// </summary>
        private static readonly Dictionary<ChannelPeriod, double> ChannelPeriodMapping = new Dictionary
            <ChannelPeriod, double>
        {
            {PressureSensorArray.ChannelPeriod.HalfHz, 0.5},
            {PressureSensorArray.ChannelPeriod.OneHz, 1},
            {PressureSensorArray.ChannelPeriod.TwoHz, 2},
            {PressureSensorArray.ChannelPeriod.FourHz, 4},
            {PressureSensorArray.ChannelPeriod.EightHz, 8}
        };

        /// <summary>
        /// Only two resolutions exist for the transmit interval; Continuous has no step size, so it
        /// maps to NaN rather than a number.
        /// </summary>
        private static readonly Dictionary<TransmitIntervalResolution, double> TransmitIntervalResolutionValues =
            new Dictionary<TransmitIntervalResolution, double>
            {
                {TransmitIntervalResolution.EightSecond, 0.125},
                {TransmitIntervalResolution.Continuous, double.NaN}
            };

        /// <summary>
        /// Internal and not readonly, so other code can read or replace this table.
        /// </summary>
        internal static Dictionary<UpdateIntervalResolution, double> UpdateIntervalResolutionValues =
            new Dictionary<UpdateIntervalResolution, double>
            {
                {UpdateIntervalResolution.EightSecond, 0.125},
                {UpdateIntervalResolution.QuarterSecond, 0.25},
                {UpdateIntervalResolution.HalfSecond, 0.5},
                {UpdateIntervalResolution.OneSecond, 1},
                {UpdateIntervalResolution.TwoSeconds, 2},
                {UpdateIntervalResolution.Continuous, double.NaN}
            };

        /// <summary>
        /// Together with the constructor, these defaults give a foot array beaconing at eight hertz
        /// with a fixed channel period, until a caller or Decode changes them.
        /// </summary>
        private PressureSensorArrayType type = PressureSensorArrayType.Foot;

        /// <summary>
        /// Default challenge value; Encode copies it unchanged into byte 2.
        /// </summary>
        private byte challengeValue = 123;
        /// <summary>
        /// Starts at 0; Decode and the constant-transmission setter both overwrite it.
        /// </summary>
        private byte currentTransmissionTime;
        private bool isConstantTransmission;
        private bool useFixedChannelPeriod = true;
        /// <summary>
        /// Each scalable field pairs a raw byte Value with a resolution, and Encode writes the
        /// resolution's raw code as a nibble of byte 4.
        /// </summary>
        private ScalableField<byte, TransmitIntervalResolution, double> maxTransmitInterval;
        private ScalableField<byte, UpdateIntervalResolution, double> updateInterval;

        public PressureSensorArrayBeaconPage()
        {
            // ChannelPeriod holds a raw byte (Value, sent in bits 0 to 6 of byte 7) and a named
            // period linked through ChannelPeriodMapping; BeaconChannelPeriod is its public view.
            ChannelPeriod = new Field<byte, PressureSensorArray.ChannelPeriod, double>(ChannelPeriodMapping);
            ChannelPeriod.NamedValue = PressureSensorArray.ChannelPeriod.EightHz;

            maxTransmitInterval = new ScalableField<byte, TransmitIntervalResolution, double>
                (TransmitIntervalResolutionValues);
            // Default transmit interval is raw 240 at EightSecond resolution, which its table
            // pairs with 0.125.
            maxTransmitInterval.Value = 240;
            maxTransmitInterval.Resolution = TransmitIntervalResolution.EightSecond;

            updateInterval = new ScalableField<byte, UpdateIntervalResolution, double>
                (UpdateIntervalResolutionValues);
            // Default update interval is raw 120 at HalfSecond resolution, paired with 0.5 in its
            // table.
            updateInterval.Value = 120;
            updateInterval.Resolution = UpdateIntervalResolution.HalfSecond;
        }

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            // Encode writes this to byte 0; Decode never checks it.
            get { return 0x00; }
        }

        [DisplayName("Pressure Sensor Array Type")]
        public PressureSensorArrayType Type
        {
            get { return type; }
            // Encode packs it into the low nibble of byte 1, beside reserved ones in the high
            // nibble.
            set { Set(ref type, value, "Type"); }
        }

        [DisplayName("Challenge Value")]
        public byte ChallengeValue
        {
            get { return challengeValue; }
            set { Set(ref challengeValue, value, "ChallengeValue"); }
        }

        [DisplayName("Current Transmission Time")]
        public byte CurrentTransmissionTime
        {
            get { return currentTransmissionTime; }
            set { Set(ref currentTransmissionTime, value, "CurrentTransmissionTime"); }
        }

        [DisplayName("Max Transmit Interval")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public ScalableField<byte, TransmitIntervalResolution, double> MaxTransmitInterval
        {
            get { return maxTransmitInterval; }
            // Replacing the object swaps the whole field, including its table; Encode and Decode
            // use whichever instance is held here.
            set { Set(ref maxTransmitInterval, value, "MaxTransmitInterval"); }
        }

        [DisplayName("Update Interval")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public ScalableField<byte, UpdateIntervalResolution, double> UpdateInterval
        {
            get { return updateInterval; }
            set { Set(ref updateInterval, value, "UpdateInterval"); }
        }

        [DisplayName("Constant Transmission")]
        public bool IsConstantTransmission
        {
            get { return isConstantTransmission; }
            set
            {
                // The flag is stored first. Only the true case rewrites the other fields; false
                // leaves their current values as they were.
                Set(ref isConstantTransmission, value, "IsConstantTransmission");
                if (isConstantTransmission)
                {
                    CurrentTransmissionTime = CurrentTimeConstantTransmission;
                    // Resolutions are switched to Continuous before both raw values are
                    // overwritten with the shared constant-transmission interval.
                    MaxTransmitInterval.Resolution = TransmitIntervalResolution.Continuous;
                    UpdateInterval.Resolution = UpdateIntervalResolution.Continuous;
                    MaxTransmitInterval.Value = IntervalConstantTransmission;
                    UpdateInterval.Value = IntervalConstantTransmission;
                }
            }
        }

        /// <summary>
        ///  Whether to set the channel period to <see cref="BeaconChannelPeriod"/> when broadcasting, so high power sensors
        /// can be detected repeatedly during a single sensor search.
        /// </summary>
        [DisplayName("Fixed Channel Period")]
        public bool UseFixedChannelPeriod
        {
            get { return useFixedChannelPeriod; }
            set { Set(ref useFixedChannelPeriod, value, "UseFixedChannelPeriod"); }
        }

        /// <summary>
        ///  What channel period to use when sending beacons
        /// </summary>
        [DisplayName("Beacon Channel Period")]
        public ChannelPeriod BeaconChannelPeriod
        {
            // Returns the named form of ChannelPeriod, which Decode fills indirectly by writing
            // its raw Value.
            get { return ChannelPeriod.NamedValue; }
            set
            {
                ChannelPeriod.NamedValue = value;
                // OnPropertyChanged is raised by hand because the value lives inside
                // ChannelPeriod, not in a field passed to Set.
                OnPropertyChanged("BeaconChannelPeriod");
            }
        }

        public override void Encode(byte[] txBuffer)
        {
            // Writes indexes 0 to 7 in place, so a buffer shorter than eight bytes throws
            // IndexOutOfRangeException.
            txBuffer[0] = DataPageNumber;

            // Byte 1 carries reserved ones in the high nibble and the sensor array type in the low
            // nibble.
            BitManipulation.SetHighNibble(ref txBuffer[1], ReservedOnes);
            BitManipulation.SetLowNibble(ref txBuffer[1], (byte)Type);

            txBuffer[2] = challengeValue;
            txBuffer[3] = currentTransmissionTime;

            // Byte 4 carries the raw resolution codes, transmit interval high and update interval
            // low; bytes 5 and 6 carry the raw interval values.
            BitManipulation.SetHighNibble(ref txBuffer[4], maxTransmitInterval.resolution.Value);
            BitManipulation.SetLowNibble(ref txBuffer[4], updateInterval.resolution.Value);

            txBuffer[5] = maxTransmitInterval.Value;
            txBuffer[6] = updateInterval.Value;

            // Byte 7 carries the channel period's raw value in bits 0 to 6 and the fixed-period
            // flag in bit 7.
            BitManipulation.SetBits(ref txBuffer[7], 0, 6, ChannelPeriod.Value);
            BitManipulation.SetBit(ref txBuffer[7], 7, useFixedChannelPeriod);
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Byte 0 and the high nibble of byte 1 are not read. Each field is set through its
            // property, except the channel period, whose raw Value is written directly.
            Type = (PressureSensorArrayType) BitManipulation.GetLowNibble(rxBuffer[1]);
            ChallengeValue = rxBuffer[2];
            CurrentTransmissionTime = rxBuffer[3];

            MaxTransmitInterval.resolution.Value = BitManipulation.GetHighNibble(rxBuffer[4]);
            UpdateInterval.resolution.Value = BitManipulation.GetLowNibble(rxBuffer[4]);

            MaxTransmitInterval.Value = rxBuffer[5];
            UpdateInterval.Value = rxBuffer[6];

            UseFixedChannelPeriod = BitManipulation.GetBoolean(rxBuffer[7], 7);
            ChannelPeriod.Value = BitManipulation.GetBits(rxBuffer[7], 0, 6);

            // Any one of the five constant-transmission markers switches the page to constant
            // mode, and the setter then rewrites all five fields, overwriting decoded values that
            // disagreed. A page with no marker sets the flag back to false.
            if (currentTransmissionTime == CurrentTimeConstantTransmission ||
                    maxTransmitInterval.Resolution == TransmitIntervalResolution.Continuous ||
                    updateInterval.Resolution == UpdateIntervalResolution.Continuous ||
                    maxTransmitInterval.Value == IntervalConstantTransmission ||
                    updateInterval.Value == IntervalConstantTransmission)
            {
                IsConstantTransmission = true;
            }
            else
            {
                IsConstantTransmission = false;
            }
        }

        /// <summary>
        /// Converts a beacon period into a count for a 32768-tick clock; neither Encode nor Decode
        /// calls it.
        /// </summary>
        internal static ushort ChannelPeriodToCounts(ChannelPeriod period)
        {
            // HalfHz would give 65536, which does not fit a ushort, so it keeps the 0xFFFF clamp;
            // any other period absent from the mapping throws KeyNotFoundException.
            ushort countPeriod = 0xFFFF;
            if (period != PressureSensorArray.ChannelPeriod.HalfHz)
            {
                // Each mapped value is a rate in Hz, so counts are 32768 ticks divided by it:
                // EightHz (8) gives 4096.
                countPeriod = (ushort) (32768/ChannelPeriodMapping[period]);
            }
            return countPeriod;
        }
    }
}
