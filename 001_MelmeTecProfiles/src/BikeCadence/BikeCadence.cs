/*
 * Holds the bike cadence profile constants and nested types: device type, transmission types,
 * channel periods, background-mode values, page numbers and battery status codes.
 * BaseBikeCadenceSensor reads DeviceType and MasterChannelPeriod to configure its master channel.
 */
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.BikeCadence
{
    /// <summary>
    /// A plain value holder. Its constructor is internal, but its fields are public and writable.
    /// </summary>
    public struct BikeCadenceData
    {
        public double Cadence;
        public ulong TotalCrankEventCount;
        public ulong TotalCrankEventTime;

        internal BikeCadenceData(double cadence, ulong eventCount, ulong eventTime)
        {
            Cadence = cadence;
            TotalCrankEventCount = eventCount;
            TotalCrankEventTime = eventTime;
        }
    }

    public static class BikeCadence
    {
        //Attributes from Message Layer
        public static readonly byte DeviceType = 0x7A;
        public static readonly byte LowerTransmissionType = 0x01;
        public static readonly byte UpperTransmissionType = 0x00; //As specified in Message Layer.
        public static readonly byte LegacyTransmissionType = 0x01;
        /// <summary>
        /// Equals SlaveChannelPeriod.FourHz; in 1/32768 s units this is about 4.04 messages per
        /// second.
        /// </summary>
        public static readonly ushort MasterChannelPeriod = 8102;

        //Background Mode attributes
        public static readonly byte BackgroundInterval = 0x41;
        public static readonly byte MaximumDecimationFactor = 0x04;

        public class MotionCadenceFlags : BindableObject
        {
            private bool stopIndicatorFlag;
            [System.ComponentModel.DisplayName("Pedalling Stopped")]
            public bool StopIndicatorFlag
            {
                get { return stopIndicatorFlag; }
                set { Set(ref stopIndicatorFlag, value, "StopIndicatorFlag"); }
            }
        }

        public enum BatteryStatus : byte
        {
            New = 0x01,
            Good = 0x02,
            Ok = 0x03,
            Low = 0x04,
            Critical = 0x05,
            /// <summary>
            /// Code 0x06 has no member.
            /// </summary>
            Invalid = 0x07
        }

        public enum SlaveChannelPeriod : ushort
        {
            /// <summary>
            /// TwoHz and OneHz are two and four times this period.
            /// </summary>
            FourHz = 8102,
            TwoHz = 16204,
            OneHz = 32408
        }

        /// <summary>
        /// DefaultData and ManufacturerId match the DataPageNumber values returned by
        /// DefaultDataPage (0) and ManufacturerIdPage (2).
        /// </summary>
        internal enum DefinedPages : byte
        {
            DefaultData = 0x00,
            CumulativeOperatingTime = 0x01,
            ManufacturerId = 0x02,
            ProductId = 0x03,
            BatteryStatusPage = 0x04,
            MotionSpeedPage = 0x05
        }

        public enum SensorMainDataPageIndicator : byte
        {
            DefaultDataPage = 0x01,
            MotionCadenceDataPage = 0x02
        }
    }
}
