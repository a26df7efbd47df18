/*
 * Gathers the shared vocabulary of the fitness-equipment profile: read-only channel constants, the
 * page numbers and enums that the page classes write into their byte buffers, and small bindable
 * flag objects. Each page class, such as GeneralFePage or SpecificClimberPage, keeps one of these
 * flag objects in its Capabilities property and packs its flags, together with an FeState value,
 * into byte 7 of the page alongside the lap bit. Every flag class derives from
 * MelmeTec.Types.BindableObject and routes each setter through the base Set method, passing the
 * property name with the write. Nothing here holds state shared between pages.
 */
namespace MelmeTec.Profiles.FitnessEquipment
{
    using System.ComponentModel;

    /// <summary>
    /// Static container only; the page classes reach the nested types as FitnessEquipment.FeState,
    /// FitnessEquipment.FeType and so on, which is why those files qualify every enum with the
    /// class name.
    /// </summary>
    public static class FitnessEquipment
    {
        /// <summary>
        /// Device Type
        /// </summary>
        public static readonly byte DeviceType = 17;
        /// <summary>
        /// Lower Transmission Type
        /// </summary>
        public static readonly byte LowerTransmissionType = 0x05;
        /// <summary>
        /// Upper Transmission Type
        /// </summary>
        public static readonly byte UpperTransmissionType = 0x00;
        /// <summary>
        /// 4Hz
        /// </summary>
        public static readonly ushort MasterChannelPeriod= 8192;
        /// <summary>
        /// Background page every 65 messages
        /// </summary>
        public static readonly byte BackgroundInterval = 65;
        /// <summary>
        /// The supported maximum decimation factor
        /// </summary>
        public static readonly byte MaximumDecimationFactor = 0x02;

        /// <summary>
        /// Page numbers as written to byte 0 of each page; the page classes return literals that
        /// match these entries: GeneralFePage 0x10 (16), GeneralFeSettingsPage 0x11 (17),
        /// GeneralFeMetabolicPage 0x12 (18), SpecificStationaryBikePage 0x15 (21) and
        /// SpecificClimberPage 0x17 (23).
        /// </summary>
        internal enum DefinedPages : byte
        {
            Calibration = 1,
            CalibrationProgress = 2,
            GeneralFeData = 16,
            GeneralFeSettingsData = 17,
            MetabolicData = 18,
            SpecificTreadmillData = 19,
            SpecificEllipticalData = 20,
            SpecificBikeData = 21,
            SpecificRowerData = 22,
            SpecificClimberData = 23,
            SpecificNordicData = 24,
            SpecificTrainerData = 25,
            SpecificTrainerTorqueData = 26,
            BasicResistance = 48,
            TargetPower = 49,
            WindResistance = 50,
            TrackResistance = 51,
            FeCapabilities = 54,
            UserConfiguration = 55
        }

        /// <summary>
        /// Each equipment code equals the DefinedPages number of that equipment's page, e.g.
        /// StationaryBike 21 matches SpecificBikeData 21 and General 16 matches GeneralFeData 16;
        /// GeneralFePage writes this value to byte 1.
        /// </summary>
        public enum FeType : byte
        {
            General = 16,
            Treadmill = 19,
            Elliptical = 20,
            StationaryBike = 21,
            Rower = 22,
            Climber = 23,
            NordicSkier = 24,
            Trainer = 25
        }

        /// <summary>
        /// Values 1 to 4 fit in the three bits 4 to 6 of byte 7 where every page stores the state;
        /// zero, the default of each page's State field, has no named member.
        /// </summary>
        public enum FeState : byte
        {
            Asleep = 0x01,
            Ready = 0x02,
            InUse = 0x03,
            Finished = 0x04
        }

        /// <summary>
        /// Flags packed by GeneralFePage into byte 7: DistanceTraveledEnabled goes to bit 2 and
        /// HrDataSource to the low bits.
        /// </summary>
        public class GeneralFeCapabilities : MelmeTec.Types.BindableObject
        {
            private bool distanceTraveledEnabled = false;
            [DisplayName("Distance Traveled Enabled")]
            public bool DistanceTraveledEnabled
            {
                get { return distanceTraveledEnabled; }
                set { Set(ref distanceTraveledEnabled, value, "DistanceTraveledEnabled"); }
            }

            private HeartRateDataSource hrDataSource = HeartRateDataSource.Unknown;
            [DisplayName("HR Data Source")]
            public HeartRateDataSource HrDataSource
            {
                get { return hrDataSource; }
                set { Set(ref hrDataSource, value, "HrDataSource"); }
            }

            /// <summary>
            /// Returns an empty string, so any text rendering of a capability object, such as the
            /// collapsed row of an expandable property, is blank; every flag class in this file
            /// does the same.
            /// </summary>
            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Codes 0 to 3 need only two bits; Unknown (0) is the starting value in
        /// GeneralFeCapabilities.
        /// </summary>
        public enum HeartRateDataSource : byte
        {
            HandContact = 0x03,
            EmMonitor = 0x02,
            MelmeTecMonitor = 0x01,
            Unknown = 0x00
        }

        /// <summary>
        /// Its single flag is written to bit 0 of byte 7 by GeneralFeMetabolicPage and read back
        /// from the same bit.
        /// </summary>
        public class MetabolicCapabilities : MelmeTec.Types.BindableObject
        {
            private bool accumulatedCalories = false;
            [DisplayName("Accumulated Calories")]
            public bool AccumulatedCalories
            {
                get { return accumulatedCalories; }
                set { Set(ref accumulatedCalories, value, "AccumulatedCalories"); }
            }

            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Two independent flags, one for positive and one for negative vertical distance, so
        /// either, both or neither can be true.
        /// </summary>
        public class TreadmillCapabilities : MelmeTec.Types.BindableObject
        {
            private bool negativeVerticalDistance = false;
            [DisplayName("Negative Vertical Disatnce")]
            public bool NegativeVerticalDistance
            {
                get { return negativeVerticalDistance; }
                set { Set(ref negativeVerticalDistance, value, "NegativeVerticalDistance"); }
            }

            private bool positiveVerticalDistance = false;
            [DisplayName("Positive Vertical Distance")]
            public bool PositiveVerticalDistance
            {
                get { return positiveVerticalDistance; }
                set { Set(ref positiveVerticalDistance, value, "PositiveVerticalDistance"); }
            }

            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Two independent flags for vertical distance and stride count.
        /// </summary>
        public class EllipticalCapabilities : MelmeTec.Types.BindableObject
        {
            private bool verticalDistance = false;
            [DisplayName("Vertical Distance")]
            public bool VerticalDistance
            {
                get { return verticalDistance; }
                set { Set(ref verticalDistance, value, "VerticalDistance"); }
            }

            private bool strideCount = false;
            [DisplayName("Stride Count")]
            public bool StrideCount
            {
                get { return strideCount; }
                set { Set(ref strideCount, value, "StrideCount"); }
            }
            public override string ToString()
            {
                return "";
            }
        }

        public class RowerCapabilities : MelmeTec.Types.BindableObject
        {
            private bool accumulatedStrokes = false;
            [DisplayName("Accumulated Strokes")]
            public bool AccumulatedStrokes
            {
                get { return accumulatedStrokes; }
                set { Set(ref accumulatedStrokes, value, "AccumulatedStrokes"); }
            }

            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Written to bit 0 of byte 7 by SpecificClimberPage and read back from that bit.
        /// </summary>
        public class ClimberCapabilities : MelmeTec.Types.BindableObject
        {
            private bool accumulatedStrides = false;
            [DisplayName("Accumulated Strides")]
            public bool AccumulatedStrides
            {
                get { return accumulatedStrides; }
                set { Set(ref accumulatedStrides, value, "AccumulatedStrides"); }
            }

            public override string ToString()
            {
                return "";
            }
        }

        public class NordicCapabilities : MelmeTec.Types.BindableObject
        {
            private bool accumulatedStrokes = false;
            [DisplayName("Accumulated Strokes")]
            public bool AccumulatedStrokes
            {
                get { return accumulatedStrokes; }
                set { Set(ref accumulatedStrokes, value, "AccumulatedStrokes"); }
            }

            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// SpecificStationaryBikePage stores PositiveVerticalDistance in bit 0 and
        /// NegativeVerticalDistance in bit 1 of byte 7, so both can be set at once.
        /// </summary>
        public class BikeCapabilities : MelmeTec.Types.BindableObject
        {
            private bool positiveVerticalDistance = false;
            [DisplayName("Positive Vertical Distance Enabled")]
            public bool PositiveVerticalDistance
            {
                get { return positiveVerticalDistance; }
                set { Set(ref positiveVerticalDistance, value, "PositiveVerticalDistance"); }
            }

            private bool negativeVerticalDistance = false;
            [DisplayName("Negative Vertical Distance Enabled")]
            public bool NegativeVerticalDistance
            {
                get { return negativeVerticalDistance; }
                set { Set(ref negativeVerticalDistance, value, "NegativeVerticalDistance"); }
            }

            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Three separate required-action flags; any combination of them may be true at the same
        /// time.
        /// </summary>
        public class TrainerStatus : MelmeTec.Types.BindableObject
        {
            private bool bicyclePowerCalibration = false;
            [DisplayName("Power Measurement Calibration Required")]
            public bool BicyclePowerCalibration
            {
                get { return bicyclePowerCalibration; }
                set { Set(ref bicyclePowerCalibration, value, "BicyclePowerCalibration"); }
            }

            private bool trainerResistanceCalibration = false;
            [DisplayName("Trainer Resistance Calibration Required")]
            public bool TrainerResistanceCalibration
            {
                get { return trainerResistanceCalibration; }
                set { Set(ref trainerResistanceCalibration, value, "TrainerResistanceCalibration"); }
            }

            private bool userConfiguration = false;
            [DisplayName("User Configuration Required")]
            public bool UserConfiguration
            {
                get { return userConfiguration; }
                set { Set(ref userConfiguration, value, "UserConfiguration"); }
            }

            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Zero means the reading does not apply; TemperatureCondition below keeps the same meaning
        /// for zero and adds a high state.
        /// </summary>
        public enum SpeedCondition : byte
        {
            NotApplicable = 0x00,
            SpeedLow = 0x01,
            SpeedOk = 0x02
        }

        public enum TemperatureCondition : byte
        {
            NotApplicable = 0x00,
            TemperatureLow = 0x01,
            TemperatureOk = 0x02,
            TemperatureHigh = 0x03
        }

        /// <summary>
        /// One flag for each of the three modes listed in TrainingMode: basic resistance, target
        /// power and simulation.
        /// </summary>
        public class FeCapabilities : MelmeTec.Types.BindableObject
        {
            private bool basicResistanceModeSupported = false;
            [DisplayName("Basic Resistance Mode Supported")]
            public bool BasicResistanceModeSupported
            {
                get { return basicResistanceModeSupported; }
                set { Set(ref basicResistanceModeSupported, value, "BasicResistanceModeSupported"); }
            }

            private bool targetPowerModeSupported = false;
            [DisplayName("Target Power Mode Supported")]
            public bool TargetPowerModeSupported
            {
                get { return targetPowerModeSupported; }
                set { Set(ref targetPowerModeSupported, value, "TargetPowerModeSupported"); }
            }

            private bool simulationModeSupported = false;
            [DisplayName("Simulation Mode Supported")]
            public bool SimulationModeSupported
            {
                get { return simulationModeSupported; }
                set { Set(ref simulationModeSupported, value, "SimulationModeSupported"); }
            }

            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Backed by ushort because 0x4000 (16384) does not fit in a byte.
        /// </summary>
        public enum SlaveChannelPeriod : ushort
        {
            FourHz = 0x2000,
            TwoHz = 0x4000
        }

        /// <summary>
        /// Zero-based codes, so a default TrainingMode is BasicResistance.
        /// </summary>
        public enum TrainingMode : byte
        {
            BasicResistance = 0x00,
            TargetPower = 0x01,
            Simulation = 0x02
        }

        /// <summary>
        /// The maximum and minimum limit flags are separate fields with separate setters.
        /// </summary>
        public class TrainerFlags : MelmeTec.Types.BindableObject
        {
            private bool maximumPowerLimit = false;
            [DisplayName("Trainer Maximum Power Limit Reached")]
            public bool MaximumPowerLimit
            {
                get { return maximumPowerLimit; }
                set { Set(ref maximumPowerLimit, value, "MaximumPowerLimit"); }
            }

            private bool minimumPowerLimit = false;
            [DisplayName("Trainer Minimum Power Limit Reached")]
            public bool MinimumPowerLimit
            {
                get { return minimumPowerLimit; }
                set { Set(ref minimumPowerLimit, value, "MinimumPowerLimit"); }
            }

            public override string ToString()
            {
                return "";
            }
        }

        public class CalibrationRequestResponse : MelmeTec.Types.BindableObject
        {
            private bool zeroOffsetCalibration = false;
            [DisplayName("Spindown Calibration")]
            public bool SpindownCalibration
            {
                get { return spindownCalibration; }
                set { Set(ref spindownCalibration, value, "SpindownCalibration"); }
            }

            private bool spindownCalibration = false;
            [DisplayName("Zero Offset Calibration")]
            public bool ZeroOffsetCalibration
            {
                get { return zeroOffsetCalibration; }
                set { Set(ref zeroOffsetCalibration, value, "ZeroOffsetCalibration"); }
            }

            public override string ToString()
            {
                return "";
            }
        }
    }
}
