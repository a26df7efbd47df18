using System;
using System.Linq;

namespace MelmeTec.Profiles.Common
{
    public static class Common
    {
        /// <summary>
        /// This marker fits in the 4-bit coarse-voltage field.
        /// </summary>
        public static readonly Byte InvalidBatteryVoltage = 0x0F;
        public static readonly Byte InvalidRequestedDescriptor = 0xFF;
        /// <summary>
        /// Zero here is a sentinel meaning the requested transmission count is invalid.
        /// </summary>
        public static readonly Byte InvalidRequestedNumberTx = 0x00;
        /// <summary>
        /// Top-bit flag that asks for the page to be sent until it is acknowledged.
        /// </summary>
        public static readonly Byte TransmitUntilAcked = 0x80;
        public static readonly Byte NoCommandReceived = 0xFF;
        public static readonly UInt32 InvalidSerialNumber = 0xFFFFFFFF;

        /// <summary>
        /// The data pages currently defined by ANT+ RF specification.
        /// </summary>
        internal enum DefinedPages : byte
        {
            /// <summary>
            /// These values match the DataPageNumber overrides: 71 = 0x47, 72 = 0x48, 73 = 0x49, 75
            /// = 0x4B.
            /// </summary>
            RequestData = 0x46,
            CommandStatus = 0x47,
            CommandBurst = 0x48,
            GenericCommand = 0x49,
            NewChannelCommand = 0x4A,
            CloseChannelCommand = 0x4B,
            ManufacturerIdentification = 0x50,
            ProductInformation = 0x51,
            BatteryStatus = 0x52,
            SubfieldData = 0x54,
        }

        /// <summary>
        /// The sub-pages defined for sub-field pages.
        /// </summary>
        internal enum DefinedSubPages : byte
        {
            Temperature = 0x01,
            BarometricPressure = 0x02,
            Humididty = 0x03,
            WindSpeed = 0x04,
            WindDirection = 0x05,
        }

        /// <summary>
        /// The battery status encoded in body.
        /// </summary>
        public enum BatteryStatus : byte
        {
            /// <summary>
            /// Only 3 bits are encoded, so values must stay at or below 7. Zero and 6 are not
            /// named.
            /// </summary>
            New = 0x01,
            Good = 0x02,
            Ok = 0x03,
            Low = 0x04,
            Critical = 0x05,
            Invalid = 0x07,
        }

        /// <summary>
        /// Command status described in Table 3 of ANT+ RF specification.
        /// </summary>
        public enum CommandStatus : byte
        {
            Pass = 0x00,
            Fail = 0x01,
            NotSupported = 0x02,
            Rejected = 0x03,
            Pending = 0x04,
            /// <summary>
            /// 0xFF is this library's default for a status page that has not been filled in.
            /// </summary>
            Uninitialized = 0xFF,
        }

        /// <summary>
        /// Command IDs described in Table 1 of ANT+ RF specification.
        /// </summary>
        public enum CommandType : byte
        {
            RequestDataPage = 0x01,
            RequestAntFs = 0x02,
            RequestDataPageFromSlave = 0x03,
        }

        /// <summary>
        /// The resolution bit, from the Battery Status Page. Determines delta between ticks on CumulativeOperatingTime.
        /// </summary>
        public enum Resolution : byte
        {
            /// <summary>
            /// CumulativeOperatingTime is reported in 2 seconds.
            /// </summary>
            TwoSeconds = 0x00,
            /// <summary>
            /// CumulativeOperatingTime is reported in 16 seconds.
            /// </summary>
            SixteenSeconds = 0x01,
        }

        /// <summary>
        /// Command IDs described in different burst command types. Burst commands are not documented in Table 1, but are described in Section 8.4.
        /// </summary>
        public enum BurstCommandID : byte
        {
            HighDensityTimestampedCommandSequence = 0x01,
            HighDensityCommandSequence = 0x02,
            SharedFormatCommand = 0x03,
        }
    }
}
