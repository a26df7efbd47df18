/*
 * Holds the muscle oxygen profile's fixed identifiers, channel timing values and sentinel codes.
 * It also holds the small settings objects and enumerations that the data page encodes and
 * decodes. Notifications and Capabilities keep their flags through the base class's Set.
 * MeasurementInterval fills a 3-bit field, and CommandID and DefinedPages give command and page
 * byte values.
 */
namespace MelmeTec.Profiles.MuscleOxygen
{
    public static class MuscleOxygen
    {
        public static readonly byte DeviceType = 0x1F;
        public static readonly byte LowerTransmissionType = 0x5;
        public static readonly byte UpperTransmissionType = 0x0;

        public static readonly ushort ChannelPeriod = 8192;
        public static readonly byte BackgroundInterval = 65;

        /// <summary>
        /// 4095 and 4094 are the two largest values a 12-bit field holds, which matches the 12 bits
        /// the data page gives total hemoglobin concentration.
        /// </summary>
        public static readonly ushort InvalidTotalHemoglobinConcentration = 4095;
        public static readonly ushort AmbientLightTooHighTotalHemoglobinConcentration = 4094;
        /// <summary>
        /// 1023 and 1022 are likewise the two largest 10-bit values, which matches the width of
        /// both saturated hemoglobin fields.
        /// </summary>
        public static readonly ushort InvalidHemoglobinPercentage = 1023;
        public static readonly ushort AmbientLightTooHighHemoglobinPercentage = 1022;

        public class Notifications : Types.BindableObject
        {
            bool utcTimeRequired;
            [System.ComponentModel.DisplayName("UTC Time Required")]
            public bool UtcTimeRequired
            {
                get { return utcTimeRequired; }
                set { Set(ref utcTimeRequired, value); }
            }

            /// <summary>
            /// Returns an empty string instead of the default type name.
            /// </summary>
            public override string ToString()
            {
                return "";
            }
        }

        public class Capabilities : Types.BindableObject
        {
            bool antFsSupported;
            /// <summary>
            /// Encoded into only bits 1 to 3 of one byte, so only values 0 to 7 can travel in it.
            /// </summary>
            MeasurementInterval measurementInterval;
            [System.ComponentModel.DisplayName("ANT-FS Supported")]
            public bool AntFsSupported
            {
                get { return antFsSupported; }
                set { Set(ref antFsSupported, value); }
            }

            public MeasurementInterval CurrentMeasurementInterval
            {
                get { return measurementInterval; }
                set { Set(ref measurementInterval, value); }
            }

            public override string ToString()
            {
                return "";
            }
        }

        public enum CommandID : byte
        {
            SetTime = 0x00,
            StartSession = 0x01,
            StopSession = 0x02,
            Lap = 0x03
        }

        internal enum DefinedPages : byte
        {
            MuscleOxygenData = 0x01,
            Commands = 0x10,
        }

        /// <summary>
        /// Named values run 1 to 4, but decoding casts the raw 3 bits directly, so 0 and 5 to 7
        /// arrive as unnamed enum values.
        /// </summary>
        public enum MeasurementInterval : byte
        {
            QuarterSecond = 0x01,
            HalfSecond = 0x02,
            OneSecond = 0x03,
            TwoSeconds = 0x04,
        }
    }
}
