/*
 * Holds the fixed channel settings for the suspension profile together with its nested types: a
 * settings object that checks its damping range and raises change notifications through its base
 * class, and byte-backed enums for device kinds, configurations, page numbers and setting
 * commands. The display profile reads these constants when it sets up its channel. It also casts
 * raw bytes to these enums, so each member's numeric value matters.
 */
using MelmeTec.Types;
using System;

namespace MelmeTec.Profiles.Suspension
{
    public static class Suspension
    {
        public static readonly byte DeviceType = 0x74;
        public static readonly byte LowerTransmissionType = 0x05;
        public static readonly byte UpperTransmissionType = 0x00;
        public static readonly UInt16 ChannelPeriod = 8192; //4Hz
        public static readonly byte BackgroundInterval = 65;

        /// <summary>
        /// Holds one suspension unit's damping factor and auto-unlock flag; DeviceType is fixed in
        /// the constructor and can only be changed from inside this assembly.
        /// </summary>
        public class SuspensionDeviceSettings : BindableObject
        {
            private byte dampingFactor;
            private bool autoUnlock;

            public SuspensionDeviceType DeviceType { get; internal set; }
            public byte DampingFactor
            {
                get { return this.dampingFactor; }
                set
                {
                    // A value above 100 throws before Set runs, so the stored factor stays between
                    // 0 and 100; assigning 101 leaves the previous value in place.
                    if (value > 100 || value < 0)
                        throw new ArgumentException("Damping factor must be greater than or equal to 0 and less than or equal to 100");
                    this.Set(ref this.dampingFactor, value, "DampingFactor");
                }
            }
            public bool AutoUnlock
            {
                get { return this.autoUnlock; }
                set
                {
                    this.Set(ref this.autoUnlock, value, "AutoUnlock");
                }
            }
            public SuspensionDeviceSettings(SuspensionDeviceType deviceType)
            {
                this.DeviceType = deviceType;
            }
            /// <summary>
            /// Only the damping factor and the auto-unlock flag are compared, so settings for a
            /// fork and a rear shock with equal values count as equal.
            /// </summary>
            public bool Equals(SuspensionDeviceSettings other)
            {
                if (this.DampingFactor == other.DampingFactor && this.AutoUnlock == other.AutoUnlock)
                    return true;
                return false;
            }

            public override string ToString()
            {
                return "";
            }
        }
        /// <summary>
        /// Members count up from zero (Fork 0, RearShock 1, BothForkAndRearShock 2); raw device
        /// bytes are cast straight to this enum, so reordering members changes what a byte means.
        /// </summary>
        public enum SuspensionDeviceType : byte
        {
            Fork = 0x00,
            RearShock,
            BothForkAndRearShock,
        }
        public enum SuspensionDeviceConfigurationType : byte
        {
            OnlyFork = 0x00,
            OnlyRearShock,
            Both
        }
        internal enum DefinedPages : byte
        {
            SuspensionStatusData = 0x10,
            DampingSettingsData = 0x20
        }
        /// <summary>
        /// SetDampingValue is 0 and EnableDisableAutoUnlock is 1; the setting byte passed to
        /// SendDampingSettingsPage is cast directly to these values.
        /// </summary>
        public enum SuspensionSetting : byte
        {
            SetDampingValue = 0x00,
            EnableDisableAutoUnlock
        }
    }
}
