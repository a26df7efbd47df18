/*
 * Gathers the profile's page numbers, channel settings, invalid-value markers and the sensor
 * status types that the page classes read and write. DefinedPages supplies each page's
 * DataPageNumber. The four status enums each fit in two bits, and BaseDataPage packs them into
 * byte 7 through Status.
 */
using System.ComponentModel;
using MelmeTec.Types;

namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    public static class StrideBasedSpeedDistance
    {
        /// <summary>
        /// Internal, so outside this assembly a page number is reachable only through each page's
        /// DataPageNumber.
        /// </summary>
        internal enum DefinedPages : byte
        {
            DefaultData = 0x01,
            BaseData = 0x02,
            Calories = 0x03,
            SupplementaryMax = 0x0F,
            SummaryDistanceStrides = 0x10,
            Capabilities = 0x16,
        }

        #region Channel Parameters
        public static readonly byte DeviceType = 0x7C;

        public static readonly byte LowerTransmissionType = 0x05;
        public static readonly byte UpperTransmissionType = 0x00;

        /// <summary>
        /// TwoHz is exactly twice FourHz, so the longer period gives half the message rate;
        /// MasterChannelPeriod uses the FourHz value.
        /// </summary>
        public enum SlaveChannelPeriod : ushort
        {
            FourHz = 8134,
            TwoHz = 16268
        }
        // ReSharper disable once InconsistentNaming
        public static readonly ushort MasterChannelPeriod = 8134;

        public static readonly byte BackgroundInterval = 65;
        public static readonly byte SupplementaryPageInterval = 3;
        #endregion

        #region Data Constants

        public static readonly byte MaximumDecimationFactor = 2;

        /// <summary>
        /// Each invalid marker is zero, so a genuine zero reading cannot be told apart from a
        /// missing one by value alone.
        /// </summary>
        public static readonly ushort InvalidTime = 0x0000;
        public static readonly ushort InvalidDistance = 0x0000;
        public static readonly ushort InvalidSpeed = 0x0000; //(0x0FFF max. 16 bit storage for speed and decimation)
        public static readonly byte InvalidUpdateLatency = 0x00;
        public static readonly byte InvalidCadence = 0x00;
        public static readonly uint InvalidSummaryStrides = 0x00000000;
        public static readonly uint InvalidSummaryDistance = 0x00000000;

        /// <summary>
        /// Every enum below keeps its values within 0–3 because BaseDataPage stores each one in a
        /// 2-bit field. A decoded value with no named member, such as 3 for SdmHealth, still casts
        /// without error.
        /// </summary>
        public enum BatteryStatus : byte
        {
            New = 0x00,
            Good = 0x01,
            Ok = 0x02,
            LowBattery = 0x03
        }

        public enum SdmLocation : byte
        {
            Laces = 0x00,
            Midsole = 0x01,
            Other = 0x02,
            Ankle = 0x03
        }

        public enum SdmHealth : byte
        {
            Ok = 0x00,
            Error = 0x01,
            Warning = 0x02
        }

        public enum UseState : byte
        {
            Inactive = 0x00,
            Active = 0x01
        }


        /// <summary>
        /// Holds no encoding logic; BaseDataPage reads and writes its four fields directly during
        /// Encode and Decode.
        /// </summary>
        public class Status : BindableObject
        {
            #region Variable Items

            private SdmLocation location;
            [DisplayName("Location")]
            public SdmLocation Location
            {
                get => location;
                set => Set(ref location, value);
            }

            private BatteryStatus battery;

            [DisplayName("Battery")]
            public BatteryStatus Battery
            {
                get => battery;
                set => Set(ref battery, value);
            }

            private SdmHealth health;

            [DisplayName("Health")]
            public SdmHealth Health
            {
                get => health;
                set => Set(ref health, value);
            }

            private UseState state;

            [DisplayName("Use State")]
            public UseState State
            {
                get => state;
                set => Set(ref state, value);
            }
            #endregion

            /// <summary>
            /// Returning an empty string means any display that relies on ToString shows no text
            /// for the object itself, only its expanded fields.
            /// </summary>
            public override string ToString()
            {
                return "";
            }
        }
        #endregion
    }
}
