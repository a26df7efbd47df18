/*
 * Gathers the constants, enums and small bindable value types shared by the pressure sensor array
 * profile's pages. The static fields hold the device type, the transmission type parts and several
 * all-ones or zero sentinel bytes and words. DefinedPages lists the page numbers that byte 0 of a
 * page carries, with HashValueValidationResponse matching the 0x05 that page writes. The nested
 * classes hold grouped fields that raise change notifications through Set, and each returns an
 * empty string from ToString.
 */
using System;
using System.ComponentModel;
using MelmeTec.Types;

namespace MelmeTec.Profiles.PressureSensorArray
{
    /// <summary>
    /// The class shares its namespace's name, which is why pages refer to its members as
    /// PressureSensorArray.ResponseID and the like.
    /// </summary>
    public static class PressureSensorArray
    {
        public static readonly byte DeviceType = 0x1C;
        public static readonly byte LowerTransmissionType = 5;
        public static readonly byte UpperTransmissionType = 0;

        /// <summary>
        /// These are named sentinels: all ones marks an unknown elapsed time and zero an invalid
        /// term length.
        /// </summary>
        public static readonly UInt16 UnknownElapsedTime = 0xFFFF;
        public static readonly UInt16 InvalidSensorTermLength = 0x0000;
        public static readonly byte CurrentTimeConstantTransmission = 0xFF;
        public static readonly byte IntervalConstantTransmission = 0xFF;
        /// <summary>
        /// The default beacon frequency and period are both 0xFF, the same all-ones value used by
        /// the two constant-transmission markers.
        /// </summary>
        public static readonly byte DefaultBeaconFrequency = 0xFF;
        public static readonly byte DefaultBeaconPeriod = 0xFF;

        /// <summary>
        /// This enum is internal, so it is visible only within this assembly. Numbers such as 0x04,
        /// 0x06 to 0x0F and 0x12 have no member.
        /// </summary>
        internal enum DefinedPages : byte
        {
            PressureSensorArrayBeacon = 0x00,
            PressureSensorArrayData = 0x01,
            CurrentAndTermTime = 0x02,
            StatusAndErrorData = 0x03,
            HashValueValidationResponse = 0x05,
            RequestStateChange = 0x10,
            InitializationCommand = 0x11,
            ValidateHashValue = 0x13
        }

        /// <summary>
        /// The stored values are codes from 0 to 4, not rates. Any byte above 4 cast to this enum
        /// is not a named member.
        /// </summary>
        public enum ChannelPeriod : byte
        {
            HalfHz = 0x00,
            OneHz = 0x01,
            TwoHz = 0x02,
            FourHz = 0x03,
            EightHz = 0x04
        }

        public enum CommandID : byte
        {
            Start = 0x00,
            SetTime = 0x01
        }

        public enum Orientation : byte
        {
            /// <summary>
            /// Zero is LeftArrayNa, so a freshly constructed Status reports that orientation.
            /// </summary>
            LeftArrayNa = 0,
            RightArray = 1
        }

        public enum PressureProfileLevel : byte
        {
            /// <summary>
            /// 0x06 has no member. Invalid is 0x07, not the next value after Alert.
            /// </summary>
            NotInUse = 0x00,
            Low = 0x01,
            Medium = 0x02,
            High = 0x03,
            AlertAndDecreasing = 0x04,
            Alert = 0x05,
            Invalid = 0x07
        }

        public enum PressureSensorArrayType : byte
        {
            Foot = 0x01
        }

        public enum RequestedState : byte
        {
            Beacon = 0x00,
            DataExchange = 0x01
        }

        public enum ResponseID : byte
        {
             IncorrectTransmitterID = 0x00,
             CorrectTransmitterID = 0x01
        }

        /// <summary>
        /// 0x04 has no member, so Expired does not follow LessThan1Week directly.
        /// </summary>
        public enum TimeToExpiry : byte
        {
            NoExpiry = 0x00,
            LessThan4Weeks = 0x01,
            LessThan2Weeks = 0x02,
            LessThan1Week = 0x03,
            Expired = 0x05
        }

        /// <summary>
        /// Both resolution enums use 0x0F for Continuous, leaving a gap after their last stepped
        /// value.
        /// </summary>
        public enum TransmitIntervalResolution : byte
        {
            EightSecond = 0x00,
            Continuous = 0x0F
        }

        public enum UpdateIntervalResolution : byte
        {
            EightSecond = 0x00,
            QuarterSecond = 0x01,
            HalfSecond = 0x02,
            OneSecond = 0x03,
            TwoSeconds = 0x04,
            Continuous = 0x0F
        }

        /// <summary>
        /// Ten positions, each starting at Low rather than the enum's zero value NotInUse.
        /// </summary>
        public class SensorPressureProfile : BindableObject
        {
            PressureProfileLevel position01 = PressureProfileLevel.Low;
            PressureProfileLevel position02 = PressureProfileLevel.Low;
            PressureProfileLevel position03 = PressureProfileLevel.Low;
            PressureProfileLevel position04 = PressureProfileLevel.Low;
            PressureProfileLevel position05 = PressureProfileLevel.Low;
            PressureProfileLevel position06 = PressureProfileLevel.Low;
            PressureProfileLevel position07 = PressureProfileLevel.Low;
            PressureProfileLevel position08 = PressureProfileLevel.Low;
            PressureProfileLevel position09 = PressureProfileLevel.Low;
            PressureProfileLevel position10 = PressureProfileLevel.Low;

            [DisplayName("Position 01")] public PressureProfileLevel Position01 { get { return position01; } set { Set(ref position01, value, "Position01"); } }
            [DisplayName("Position 02")] public PressureProfileLevel Position02 { get { return position02; } set { Set(ref position02, value, "Position02"); } }
            [DisplayName("Position 03")] public PressureProfileLevel Position03 { get { return position03; } set { Set(ref position03, value, "Position03"); } }
            [DisplayName("Position 04")] public PressureProfileLevel Position04 { get { return position04; } set { Set(ref position04, value, "Position04"); } }
            [DisplayName("Position 05")] public PressureProfileLevel Position05 { get { return position05; } set { Set(ref position05, value, "Position05"); } }
            [DisplayName("Position 06")] public PressureProfileLevel Position06 { get { return position06; } set { Set(ref position06, value, "Position06"); } }
            [DisplayName("Position 07")] public PressureProfileLevel Position07 { get { return position07; } set { Set(ref position07, value, "Position07"); } }
            [DisplayName("Position 08")] public PressureProfileLevel Position08 { get { return position08; } set { Set(ref position08, value, "Position08"); } }
            [DisplayName("Position 09")] public PressureProfileLevel Position09 { get { return position09; } set { Set(ref position09, value, "Position09"); } }
            [DisplayName("Position 10")] public PressureProfileLevel Position10 { get { return position10; } set { Set(ref position10, value, "Position10"); } }

            public override string ToString()
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// All flags start false and the orientation starts at LeftArrayNa, the zero value.
        /// </summary>
        public class Status : BindableObject
        {
            bool sensorInitializationRequired;
            bool sensorExpired;
            Orientation sensorOrientation;
            bool requestFurtherError;
            bool requestBatteryStatus;

            [DisplayName("Sensor Initialization Required")] public bool SensorInitializationRequired { get { return sensorInitializationRequired; } set { Set(ref sensorInitializationRequired, value, "SensorInitializationRequired"); } }
            [DisplayName("Sensor Expired")] public bool SensorExpired { get { return sensorExpired; } set { Set(ref sensorExpired, value, "SensorExpired"); } }
            [DisplayName("Sensor Orientation")] public Orientation SensorOrientation { get { return sensorOrientation; } set { Set(ref sensorOrientation, value, "SensorOrientation"); } }
            [DisplayName("Request Battery Status")] public bool RequestBatteryStatus { get { return requestBatteryStatus; } set { Set(ref requestBatteryStatus, value, "RequestBatteryStatus"); } }
            [DisplayName("Request Further Error")] public bool RequestFurtherError { get { return requestFurtherError; } set { Set(ref requestFurtherError, value, "RequestFurtherError"); } }

            public override string ToString()
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// The expiry starts at NoExpiry, the zero value of TimeToExpiry.
        /// </summary>
        public class StatusDetail : BindableObject
        {
            TimeToExpiry timeToSensorExpiry;

            [DisplayName("Time To Sensor Expiry")] public TimeToExpiry TimeToSensorExpiry { get { return timeToSensorExpiry; } set { Set(ref timeToSensorExpiry, value, "TimeToSensorExpiry"); } }

            public override string ToString()
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Both error flags start false and the manufacturer code starts at zero.
        /// </summary>
        public class ErrorDetail : BindableObject
        {
            bool unrecoverableError;
            bool recoverableError;
            byte manufacturerErrorCode;

            [DisplayName("Unrecoverable Error")] public bool UnrecoverableError { get { return unrecoverableError; } set { Set(ref unrecoverableError, value, "UnrecoverableError"); } }
            [DisplayName("Recoverable Error")] public bool RecoverableError { get { return recoverableError; } set { Set(ref recoverableError, value, "RecoverableError"); } }
            [DisplayName("Manufacturer Error Code")] public byte ManufacturerErrorCode { get { return manufacturerErrorCode; } set { Set(ref manufacturerErrorCode, value, "ManufacturerErrorCode"); } }

            public override string ToString()
            {
                return String.Empty;
            }
        }
    }
}
