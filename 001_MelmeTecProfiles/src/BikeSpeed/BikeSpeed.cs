/*
 * Holds the constants and enums shared by the bike speed profile: device and transmission types,
 * channel timing, page numbers, battery states and the bindable motion flags.
 */
using System.ComponentModel;
using MelmeTec.Types;

namespace MelmeTec.Profiles.BikeSpeed
{
    public static class BikeSpeed
    {
        public static readonly byte DeviceType = 123;
        public static readonly byte LowerTransmissionType = 0x01;
        public static readonly byte UpperTransmissionType = 0x00;
        public static readonly byte LegacyTransmissionType = 0x01;

        /// <summary>
        /// Same count as SlaveChannelPeriod.FourHz (0x1FB6).
        /// </summary>
        public static readonly ushort MasterChannelPeriod = 8118;
        public static readonly byte BackgroundInterval = 65;
        public static readonly byte MaximumDecimationFactor = 4;

        /// <summary>
        /// Its numbering differs from DefinedPages; the two values must not be swapped.
        /// </summary>
        public enum SensorMainDataPageIndicator : byte
        {
            DefaultDataPage = 0x01,
            MotionSpeedDataPage = 0x02
        }

        /// <summary>
        /// Set raises property-change notifications, so bound views see the flag change.
        /// </summary>
        public class MotionSpeedFlags : BindableObject
        {
            [DisplayName("Bike Stopped")]
            public bool StopIndicatorFlag { get { return stopIndicatorFlag; } set { Set(ref stopIndicatorFlag, value); } }
            private bool stopIndicatorFlag;
        }

        public enum SlaveChannelPeriod : ushort
        {
            /// <summary>
            /// These values are the period counts for each rate. Each halving of the frequency
            /// doubles the count: 8118, 16236, 32472.
            /// </summary>
            FourHz = 0x1FB6,
            TwoHz = 0x3F6C,
            OneHz = 0x7ED8,
        }

        /// <summary>
        /// No member has the value 0x6.
        /// </summary>
        public enum BatteryStatus : byte
        {
            New = 0x1,
            Good = 0x2,
            Ok = 0x3,
            Low = 0x4,
            Critical = 0x5,
            Invalid = 0x7
        }

        internal enum DefinedPages : byte
        {
            DefaultData = 0x00,
            CumulativeOperatingTime = 0x01,
            ManufacturerId = 0x02,
            ProductId = 0x03,
            BatteryStatusPage = 0x04,
            MotionSpeedPage = 0x05
        }
    }
}
