/*
 * Collects the shared constants, page numbers, enumerations and small bindable value holders used
 * by the bike power pages. The page classes return a DefinedPages value as their DataPageNumber,
 * and their Encode methods write it into byte 0 of the buffer. StandardPowerOnlyPage uses
 * PedalDifferentiation together with the PedalPowerNotUsed constant to keep its pedal power field
 * consistent. The nested SensorStatus, SensorCapabilities and CalibrationResponseParameters
 * classes keep their values in private fields. They change those values only through the inherited
 * Set call, passing each property's own name.
 */
namespace MelmeTec.Profiles.BikePower
{
    using System.ComponentModel;
    using MelmeTec.Profiles.Components;
    using MelmeTec.Types;

    //// ------------------------------------------------------------
    //// Bike Power class, contains nested classes and definitions.
    //// ------------------------------------------------------------
    public static class BikePower
    {
        //// ------------------------------------------------------------
        //// Bike power specific values and constants.
        //// ------------------------------------------------------------
        public static readonly byte DeviceType = 11;

        public static readonly byte LowerTransmissionType = 5;

        public static readonly byte UpperTransmissionType = 0;

        public static readonly ushort ChannelPeriod = 8182;

        public static readonly byte BatteryStatusPageInterval = 61;

        public static readonly byte AutoZeroPageInterval = 121;

        public static readonly byte ManufacturerInformationPageInterval = 121;

        public static readonly byte ProductInformationPageInterval = 121;

        public static readonly byte StandardPowerOnlyPageInterval = 5;

        public static readonly byte TorqueEfficiencyPedalSmoothnessPageInterval = 5;

        /// <summary>
        /// StandardPowerOnlyPage packs this value into bits 0–6 of byte 2, and 127 is the largest
        /// number those seven bits hold. That page's setter forces this value whenever
        /// PedalDifferentiation is PedalDifferentiation.PedalPowerNotUsed. It is also the one value
        /// above 100 that passes the page's range check.
        /// </summary>
        public static readonly byte PedalPowerNotUsed = 127;

        /// <summary>
        /// InvalidCadence, InvalidTorqueEffectiveness and InvalidPedalSmoothness all use 255, the
        /// largest byte value, as their marker.
        /// </summary>
        public static readonly byte InvalidCadence = 255;

        public static readonly byte InvalidTorqueEffectiveness = 255;

        public static readonly byte InvalidPedalSmoothness = 255;

        /// <summary>
        /// Has the same value as InvalidPedalSmoothness, so comparing a raw byte against either
        /// constant matches both.
        /// </summary>
        public static readonly byte CombinedPedalSmoothness = 255;

        public static readonly byte InvalidCrankLength = 255;

        /// <summary>
        /// Is one below InvalidCrankLength (0xFF), so the two markers differ only in bit 0.
        /// </summary>
        public static readonly byte AutoCrank = 0xFE;

        //// ------------------------------------------------------------
        //// Enumeration of Data page numbers
        //// ------------------------------------------------------------
        internal enum DefinedPages : byte
        {
            /// <summary>
            /// Each page class returns one of these values from DataPageNumber, and Encode copies
            /// it into byte 0. The page Decode methods start at index 1 and never read byte 0, so
            /// choosing the right page class for a received buffer depends on comparing byte 0 with
            /// these values first.
            /// </summary>
            Calibration = 0x01,
            GetSetParameters = 0x02,
            MeasurementOutput = 0x03,
            StandardPowerOnly = 0x10,
            StandardWheelTorque = 0x11,
            StandardCrankTorque = 0x12,
            TorqueEffectivenessAndPedalSmoothness = 0x13,
            CrankTorqueFrequency = 0x20
        }

        //// ------------------------------------------------------------
        //// Calibration ID's
        //// ------------------------------------------------------------
        public enum CalibrationID : byte
        {
            /// <summary>
            /// Requests use 0xAA and 0xAB, and the plain responses use 0xAC for success and 0xAF
            /// for failure. The custom calibration parameter messages take four consecutive values
            /// from 0xBA to 0xBD: request, response, update and update response.
            /// </summary>
            CalibrationRequestManualZero = 0xAA,
            CalibrationRequestAutoZeroConfiguration = 0xAB,
            CalibrationResponseSuccess = 0xAC,
            CalibrationResponseFail = 0xAF,
            /// <summary>
            /// Holds the same byte value as DefinedPages.StandardPowerOnly. A raw 0x10 therefore
            /// only has meaning once its position in the message is known.
            /// </summary>
            CtfPowerSensorDefinedMessage = 0x10,
            AutoZeroSupport = 0x12,
            CustomCalibrationParameterRequest = 0xBA,
            CustomCalibrationParameterResponse = 0xBB,
            CustomCalibrationParameterUpdate = 0xBC,
            CustomCalibrationParameterUpdateResponse = 0xBD
        }

        //// ------------------------------------------------------------
        //// Auto zero status field
        //// ------------------------------------------------------------
        public enum AutoZeroStatus : byte
        {
            Off = 0x00,
            On = 0x01,
            /// <summary>
            /// CalibrationResponseParameters starts with this value, so a new response reports auto
            /// zero as not supported until it is set.
            /// </summary>
            NotSupported = 0xFF
        }

        //// ------------------------------------------------------------
        //// Measurement Data type enumeration
        //// ------------------------------------------------------------
        public enum MeasurementDataType : byte
        {
            /// <summary>
            /// Values are grouped in blocks of eight: 0x00–0x01 countdown, 0x08–0x0A torque,
            /// 0x10–0x12 force, and 0x18–0x1A zero offset, temperature and voltage.
            /// </summary>
            CountdownPercent = 0x00,
            CountdownTime = 0x01,
            /// <summary>
            /// Within the torque and force blocks, the low bits select the side: +0 combined, +1
            /// left, +2 right. For example, ForceRight = 0x10 + 2 = 0x12.
            /// </summary>
            TorqueCombined = 0x08,
            TorqueLeft = 0x09,
            TorqueRight = 0x0A,
            ForceCombined = 0x10,
            ForceLeft = 0x11,
            ForceRight = 0x12,
            ZeroOffset = 0x18,
            Temperature = 0x19,
            Voltage = 0x1A
        }

        //// ------------------------------------------------------------
        //// GetSet data page subpages
        //// ------------------------------------------------------------
        public enum GetSetSubpage : byte
        {
            CrankParameters = 0x01
        }

        //// CTF Custom message set
        public enum CtfDefinedID : byte
        {
            Offset = 0x01,
            Slope = 0x02,
            SerialNumber = 0x03,
            /// <summary>
            /// Has the same value as CalibrationID.CalibrationResponseSuccess (0xAC).
            /// </summary>
            Acknowledgement = 0xAC
        }

        //// CTF Custom message set
        public enum CtfAckID : byte
        {
            /// <summary>
            /// Slope and SerialNumber repeat the values of the same names in CtfDefinedID, so
            /// casting between the two enums keeps the meaning for these two members.
            /// </summary>
            Slope = 0x02,
            SerialNumber = 0x03
        }

        //// ------------------------------------------------------------
        //// Bike power sensor types
        //// ------------------------------------------------------------
        public enum SensorType
        {
            /// <summary>
            /// Unlike the other enumerations here, this one has no byte base type and stays
            /// int-backed.
            /// </summary>
            EventBased = 0,
            TimeBased = 1
        }

        //// ------------------------------------------------------------
        //// Pedal power field enumeration
        //// ------------------------------------------------------------
        public enum PedalDifferentiation : byte
        {
            /// <summary>
            /// StandardPowerOnlyPage.Encode takes only bit 0 of this value for the flag in bit 7 of
            /// byte 2. UnknownPedal (0x00) clears the flag, while both RightPedal (0x01) and
            /// PedalPowerNotUsed (0xFF) set it.
            /// </summary>
            UnknownPedal = 0x00,
            RightPedal = 0x01,
            PedalPowerNotUsed = 0xFF
        }

        //// ------------------------------------------------------------
        //// Bike power senor status.
        //// ------------------------------------------------------------
        public class SensorStatus : BindableObject
        {
            /// <summary>
            /// All four fields start at their enum's zero member: CrankLengthStatus.Invalid, and
            /// Undefined for the other three.
            /// </summary>
            private CrankLengthStatus crankLengthStatus;

            private SensorSoftwareMismatchStatus sensorSoftwareMismatchStatus;

            private SensorAvailabilityStatus sensorAvailabilityStatus;

            private CustomCalibrationStatus customCalibrationStatus;

            [DisplayName("Crank Length Status")]
            public CrankLengthStatus CrankLengthStatus
            {
                get
                {
                    return this.crankLengthStatus;
                }

                set
                {
                    // The string passed to Set must match the property name. If the property is
                    // renamed without updating the string, Set receives a stale name.
                    this.Set(ref this.crankLengthStatus, value, "CrankLengthStatus");
                }
            }

            [DisplayName("Sensor Software Mismatch Status")]
            public SensorSoftwareMismatchStatus SensorSoftwareMismatchStatus
            {
                get
                {
                    return this.sensorSoftwareMismatchStatus;
                }

                set
                {
                    this.Set(ref this.sensorSoftwareMismatchStatus, value, "SensorSoftwareMismatchStatus");
                }
            }

            [DisplayName("Sensor Availability Status")]
            public SensorAvailabilityStatus SensorAvailabilityStatus
            {
                get
                {
                    return this.sensorAvailabilityStatus;
                }

                set
                {
                    this.Set(ref this.sensorAvailabilityStatus, value, "SensorAvailabilityStatus");
                }
            }

            [DisplayName("Custom Calibration Status")]
            public CustomCalibrationStatus CustomCalibrationStatus
            {
                get
                {
                    return this.customCalibrationStatus;
                }

                set
                {
                    this.Set(ref this.customCalibrationStatus, value, "CustomCalibrationStatus");
                }
            }

            //// ------------------------------------------------------------
            //// Provides a description of the status.
            //// ------------------------------------------------------------
            public override string ToString()
            {
                return string.Empty;
            }
        }

        //// ------------------------------------------------------------
        //// Bike power sensor capabilities
        //// ------------------------------------------------------------
        public class SensorCapabilities : BindableObject
        {
            /// <summary>
            /// A new instance reports no automatic crank length support until a caller sets it.
            /// </summary>
            private bool autoCrankLength = false;

            [DisplayName("Auto Crank Length")]
            public bool AutoCrankLength
            {
                get
                {
                    return this.autoCrankLength;
                }

                set
                {
                    this.Set(ref this.autoCrankLength, value, "AutoCrankLength");
                }
            }

            //// ------------------------------------------------------------
            //// Provides a description of the capabilities.
            //// ------------------------------------------------------------
            public override string ToString()
            {
                return string.Empty;
            }
        }

        //// ------------------------------------------------------------
        //// Calibration response description and supporting values.
        //// ------------------------------------------------------------
        public class CalibrationResponseParameters : BindableObject
        {
            /// <summary>
            /// A new response starts as a success, with AutoZeroStatus.NotSupported and a preset
            /// calibration data value.
            /// </summary>
            private bool success = true;

            private AutoZeroStatus autoZeroStatus = AutoZeroStatus.NotSupported;

            /// <summary>
            /// Is a signed 16-bit value, so it can hold -32768 to 32767.
            /// </summary>
            private short calibrationData = 150;

            [DisplayName("Success")]
            public bool Success
            {
                get
                {
                    return this.success;
                }

                set
                {
                    this.Set(ref this.success, value, "Success");
                }
            }

            [DisplayName("AZ Status")]
            public AutoZeroStatus AutoZeroStatus
            {
                get
                {
                    return this.autoZeroStatus;
                }

                set
                {
                    this.Set(ref this.autoZeroStatus, value, "AutoZeroStatus");
                }
            }

            [DisplayName("Calibration Data")]
            public short CalibrationData
            {
                get
                {
                    return this.calibrationData;
                }

                set
                {
                    this.Set(ref this.calibrationData, value, "CalibrationData");
                }
            }

            //// ------------------------------------------------------------
            //// Provides a description of the response parameters.
            //// ------------------------------------------------------------
            public override string ToString()
            {
                return string.Empty;
            }
        }

        //// ------------------------------------------------------------
        //// Crank parameters support
        //// ------------------------------------------------------------
        public enum CrankLengthStatus : byte
        {
            /// <summary>
            /// Invalid is the value SensorStatus holds before anything is assigned.
            /// </summary>
            Invalid = 0x00,
            Default = 0x01,
            Manual = 0x02,
            Auto = 0x03
        }

        //// ------------------------------------------------------------
        //// Custom calibration support
        //// ------------------------------------------------------------
        public enum CustomCalibrationStatus : byte
        {
            Undefined = 0x00,
            CustomCalibrationNotRequired = 0x01,
            CustomCalibrationRequired = 0x02
        }

        /// <summary>
        /// Undefined (0) is the default held by SensorStatus. Values 1 and 2 name the older side,
        /// and 3 marks equal software on both sides.
        /// </summary>
        public enum SensorSoftwareMismatchStatus : byte
        {
            Undefined = 0x00,
            RightSensorOlder = 0x01,
            LeftSensorOlder = 0x02,
            SwLeftRightSame = 0x03
        }

        //// ------------------------------------------------------------
        //// Sensor presence in configuration
        //// ------------------------------------------------------------
        public enum SensorAvailabilityStatus : byte
        {
            /// <summary>
            /// Bit 0 marks the left sensor and bit 1 the right one. LeftAndRightSensorPresent is
            /// 0x01 | 0x02 = 0x03, so either side can be tested with a bitwise AND.
            /// </summary>
            Undefined = 0x00,
            LeftSensorPresent = 0x01,
            RightSensorPresent = 0x02,
            LeftAndRightSensorPresent = 0x03
        }
    }
}
