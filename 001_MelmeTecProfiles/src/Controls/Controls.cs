using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Static class representing the ANT+ Control Profile, a.k.a. the Remote Control Profile.
    /// </summary>
    public static class Controls
    {
        #region Constants
        /// <summary>
        /// The device type identifier for both master and slave devices.
        /// </summary>
        public static readonly byte DeviceType = 0x10;

        /// <summary>
        /// The device type identifier for a device using the shared channel method.
        /// </summary>
        public static readonly byte SharedDeviceType = 0x1B;

        /// <summary>
        /// The default transmission type identifier for a device using the exclusive channel method.
        /// </summary>
        public static readonly byte TransmissionType = 0x05;

        /// <summary>
        /// The default channel period for both master and slave devices using the exclusive channel method.
        /// </summary>
        public static readonly ushort ChannelPeriod = 8192;

        /// <summary>
        /// The default data page background count between battery status data pages.
        /// </summary>
        public static readonly byte BatteryStatusPageInterval = 130;

        /// <summary>
        /// The default data page background count between background data pages.
        /// </summary>
        public static readonly byte BackgroundInterval = 65;

        /// <summary>
        /// Address byte value sent by master in request address response while the master is still broadcasting.
        /// This address should be retained while confirm acquire is transmitted, and then updated
        /// upon receipt of the first logical acknowledge.
        /// </summary>
        public static readonly byte AcquiringSharedAddress = 0xFF;

        /// <summary>
        /// Address byte value sent by master in request address response after acquire request and before confirmed.
        /// </summary>
        public static readonly byte ConfirmingSharedAddress = 0xFE;

        /// <summary>
        /// Address byte value sent by master in all data/command messages. The address is replaced in subsequent responses
        /// with the personal address assigned to this slave by the master.
        /// </summary>
        public static readonly byte AllSharedAddress = 0x00;

        /// <summary>
        /// Value of the data timeout parameter that indicates the slave will wait indefinitely for data. This
        /// can be used to indicate that the slave does not need to be aware of the data messages from the master.
        /// </summary>
        public static readonly byte InfiniteDataTimeout = 0xFF;

        /// <summary>
        /// The transmission type identifier for a device using the shared channel method.
        /// </summary>
        public static readonly byte SharedTransmissionType = 0x06;

        /// <summary>
        /// The default channel period for slaves under the shared channel method, where the rate can then be further adjusted.
        /// </summary>
        public static readonly HubChannelPeriod DefaultHubChannelPeriod = HubChannelPeriod.FourHz;

        /// <summary>
        /// The value of the on/off status for peripheral audio devices that indicates the hub does not know the status of the device.
        /// </summary>
        public static readonly byte PeripheralAudioStateUnknown = 0x7F;

        /// <summary>
        /// The default value of the data timeout parameter, where the slave will wait indefinitely for data. This
        /// can be used to indicate that the slave does not need to be aware of the data messages from the master.
        /// </summary>
        public static readonly byte DoNotTimeout = 0xFF;

        /// <summary>
        /// The minimum value of the data timeout parameter, where the hub will show that the peripheral is not connected.
        /// </summary>
        public static readonly byte MinimumDataTimeout = 0x13;

        /// <summary>
        /// Hub channel period codes mapped to ANT channel period values, which count in units of
        /// 1/32768 s. FourHz maps to 0x2000 = 8192, and 32768 / 8192 = 4 Hz, which matches
        /// ChannelPeriod above. HalfHz would need 65536, which does not fit in a ushort, so it is
        /// capped at 0xFFFF = 65535 (about 0.50001 Hz). TwelveHz uses 0x0AAB = 2731, and 32768 /
        /// 2731 is about 11.998 Hz, because 12 Hz does not divide evenly. Every HubChannelPeriod
        /// member has an entry, so a lookup by any defined member always succeeds. A new enum
        /// member needs a matching entry here, or its lookup will throw.
        /// </summary>
        internal static readonly Dictionary<HubChannelPeriod, ushort> HubChannelPeriodMapping = new Dictionary<HubChannelPeriod, ushort>
        {
            {HubChannelPeriod.HalfHz,       0xFFFF},
            {HubChannelPeriod.TwoHz,        0x4000},
            {HubChannelPeriod.FourHz,       0x2000},
            {HubChannelPeriod.EightHz,      0x1000},
            {HubChannelPeriod.TwelveHz,     0x0AAB},
            {HubChannelPeriod.SixteenHz,    0x0800},
            {HubChannelPeriod.ThirtyTwoHz,  0x0400},
            {HubChannelPeriod.SixtyFourHz,  0x0200}
        };
        #endregion

        #region Common Data Pages

        /// <summary>
        /// Data page structure.
        /// </summary>
        public class CurrentNotifications: Types.BindableObject
        {
            /// <summary>
            /// Backing field for CallNotification. The setter goes through Set rather than
            /// assigning directly, so that bound views see the change.
            /// </summary>
            private bool callNotification;
            /// <summary>
            /// Gets or sets a flag indicating whether this device currently has a call notification, for example, a call display on a watch.
            /// </summary>
            [DisplayName("Call Notification")]
            public bool CallNotification { get { return callNotification; } set { Set(ref callNotification, value); } }

            private bool textNotification;
            /// <summary>
            /// Gets or sets a flag indicating whether this device currently has a text notification, for example, a text message display on a watch.
            /// </summary>
            [DisplayName("Text Notification")]
            public bool TextNotification { get { return textNotification; } set { Set(ref textNotification, value); } }

            /// <summary>
            /// Backing field for MaximumNumberOfRemotesConnected, which any caller can change
            /// because its setter is public.
            /// </summary>
            private bool maximumNumberOfRemotesConnected;
            /// <summary>
            /// Gets or sets a flag indicating whether this device is connected to the maximum number of remotes.
            /// </summary>
            [DisplayName("Maximum Number of Remotes Connected")]
            public bool MaximumNumberOfRemotesConnected { get { return maximumNumberOfRemotesConnected; } set { Set(ref maximumNumberOfRemotesConnected, value); } }

            /// <summary>
            /// Returns a string summarizing the status of the set state bits.
            /// </summary>
            /// <returns>String summarizing the status of the set state bits.</returns>
            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Capabilities of a control device.
        /// </summary>
        public class DeviceCapabilities : Types.BindableObject
        {
            /// <summary>
            /// The capability setters here are internal, so only this library fills them in from
            /// received data. BurstCommandId3Supported and BurstCommandSupported are the
            /// exceptions, with public setters.
            /// </summary>
            private bool audioControlSupported;
            /// <summary>
            /// Gets whether the device supports audio control.
            /// </summary>
            [DisplayName("Audio Control Supported")]
            public bool AudioControlSupported { get { return audioControlSupported; } internal set { Set(ref audioControlSupported, value); } }

            private bool callControlSupported;
            /// <summary>
            /// Gets whether the device supports call control.
            /// </summary>
            [DisplayName("Call Control Supported")]
            public bool CallControlSupported { get { return callControlSupported; } internal set { Set(ref callControlSupported, value); } }

            private bool textControlSupported;
            /// <summary>
            /// Gets whether the device supports text control.
            /// </summary>
            [DisplayName("Text Control Supported")]
            public bool TextControlSupported { get { return textControlSupported; } internal set { Set(ref textControlSupported, value); } }

            private bool hubFunctionalitySupported;
            /// <summary>
            /// Gets whether the device supports functioning as a hub, where it can interact with tethered peripherals.
            /// </summary>
            [DisplayName("Hub Functionality Supported")]
            public bool HubFunctionalitySupported { get { return hubFunctionalitySupported; } internal set { Set(ref hubFunctionalitySupported, value); } }

            /// <summary>
            /// Public setter, unlike most capabilities in this class, so code outside the library
            /// may change this flag.
            /// </summary>
            private bool burstCommandId3Supported;
            /// <summary>
            /// Gets or sets whether the device supports the command ID 3 (control burst protocol).
            /// </summary>
            [DisplayName("Burst Command ID 3 Supported")]
            public bool BurstCommandId3Supported { get { return burstCommandId3Supported; } set { Set(ref burstCommandId3Supported, value); } }

            private bool keypadControlSupported;
            /// <summary>
            /// Gets whether the device supports keypad control.
            /// </summary>
            [DisplayName("Keypad Control Supported")]
            public bool KeypadControlSupported { get { return keypadControlSupported; } internal set { Set(ref keypadControlSupported, value); } }

            private bool genericControlSupported;
            /// <summary>
            /// Gets whether the device supports generic control,
            /// including power, ANT-FS control, and bicycle computer control.
            /// </summary>
            [DisplayName("Generic Control Supported")]
            public bool GenericControlSupported { get { return genericControlSupported; } internal set { Set(ref genericControlSupported, value); } }

            private bool videoControlSupported;
            /// <summary>
            /// Gets whether the device supports video control.
            /// </summary>
            [DisplayName("Video Control Supported")]
            public bool VideoControlSupported { get { return videoControlSupported; } internal set { Set(ref videoControlSupported, value); } }

            /// <summary>
            /// Covers command IDs 0x01 and 0x02. Command ID 3 is tracked on its own by
            /// BurstCommandId3Supported.
            /// </summary>
            private bool burstCommandSupported;
            /// <summary>
            /// Gets or sets whether the device supports the burst command protocol (command IDs 0x01 and 0x02).
            /// </summary>
            [DisplayName("Burst Command Supported (ID 0x01/0x02)")]
            public bool BurstCommandSupported { get { return burstCommandSupported; } set { Set(ref burstCommandSupported, value); } }

            /// <summary>
            /// Returns a string summarizing the contents of this data.
            /// </summary>
            /// <returns>String summarizing the contents of this data.</returns>
            public override string ToString()
            {
                return "";
            }
        }


        /// <summary>
        /// Capabilities of a video device.
        /// </summary>
        public class VideoDeviceCapabilities : Types.BindableObject
        {
            private bool videoPlaybackSupported;
            /// <summary>
            /// Gets or sets whether this device supports video playback.
            /// </summary>
            [DisplayName("Video Playback Supported")]
            public bool VideoPlaybackSupported { get { return videoPlaybackSupported; } set { Set(ref videoPlaybackSupported, value); } }

            private bool videoRecorderSupported;
            /// <summary>
            /// Gets or sets whether this device supports video recording.
            /// </summary>
            [DisplayName("Video Recorder Supported")]
            public bool VideoRecorderSupported { get { return videoRecorderSupported; } set { Set(ref videoRecorderSupported, value); } }
            /// <summary>
            /// Gets or sets whether this device supports single still image capture.
            /// </summary>
            private bool stillImageCaptureSupported;
            [DisplayName("Still Image Capture Supported")]
            public bool StillImageCaptureSupported { get { return stillImageCaptureSupported; } set { Set(ref stillImageCaptureSupported, value); } }

            private bool burstImageCaptureSupported;
            /// <summary>
            /// Gets or sets whether this device supports burst still image capture.
            /// </summary>
            [DisplayName("Burst Image Capture Supported")]
            public bool BurstImageCaptureSupported { get { return burstImageCaptureSupported; } set { Set(ref burstImageCaptureSupported, value); } }

            private bool timeLapseImageCaptureSupported;
            /// <summary>
            /// Gets or sets whether this device supports time-lapse still image capture.
            /// </summary>
            [DisplayName("Time-Lapse Image Capture Supported")]
            public bool TimeLapseImageCaptureSupported { get { return timeLapseImageCaptureSupported; } set { Set(ref timeLapseImageCaptureSupported, value); } }

            /// <summary>
            /// Returns a string summarizing the contents of this data.
            /// </summary>
            /// <returns>String summarizing the contents of this data.</returns>
            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Capabilities of an audio device.
        /// </summary>
        public class AudioDeviceCapabilities: Types.BindableObject
        {
            /// <summary>
            /// When this flag is set, the other audio capability flags in this object do not
            /// describe the device.
            /// </summary>
            private bool capabilitiesUnknown;
            /// <summary>
            /// Gets or sets whether this device's audio controller capabilities are unknown (the device doesn't support page 100).
            /// </summary>
            [DisplayName("Capabilities Unknown")]
            public bool CapabilitiesUnknown { get { return capabilitiesUnknown; } set { Set(ref capabilitiesUnknown, value); } }

            private bool customRepeatModeSupported;
            /// <summary>
            /// Gets or sets whether this device supports a custom repeat mode.
            /// </summary>
            [DisplayName("Custom Repeat Mode Supported")]
            public bool CustomRepeatModeSupported { get { return customRepeatModeSupported; } set { Set(ref customRepeatModeSupported, value); } }

            private bool customShuffleModeSupported;
            /// <summary>
            /// Gets or sets whether this device supports a custom shuffle mode.
            /// </summary>
            [DisplayName("Custom Shuffle Mode Supported")]
            public bool CustomShuffleModeSupported { get { return customShuffleModeSupported; } set { Set(ref customShuffleModeSupported, value); } }

            private bool songTitleSupported;
            /// <summary>
            /// Gets or sets whether this device supports song/track titles.
            /// </summary>
            [DisplayName("Song Title Supported")]
            public bool SongTitleSupported { get { return songTitleSupported; } set { Set(ref songTitleSupported, value); } }
            /// <summary>
            /// Returns a string summarizing the contents of this data.
            /// </summary>
            /// <returns>String summarizing the contents of this data.</returns>
            public override string ToString()
            {
                return "";
            }
        }
        #endregion   Common Data Pages

        #region Shared Channel Data Pages

        /// <summary>
        /// Capabilities of a hub.
        /// </summary>
        public class HubCapabilities: Types.BindableObject
        {
            /// <summary>
            /// The setters are internal, so code outside this library can only read hub
            /// capabilities.
            /// </summary>
            private bool audioControlSupported;
            /// <summary>
            /// Gets or sets whether the hub supports audio control of peripherals.
            /// </summary>
            [DisplayName("Audio Control Supported")]
            public bool AudioControlSupported { get { return audioControlSupported; } internal set { Set(ref audioControlSupported, value); } }

            private bool videoControlSupported;
            /// <summary>
            /// Gets or sets whether the hub supports video control of peripherals.
            /// </summary>
            [DisplayName("Video Control Supported")]
            public bool VideoControlSupported { get { return videoControlSupported; } internal set { Set(ref videoControlSupported, value); } }

            /// <summary>
            /// Returns a string summarizing the contents of this data.
            /// </summary>
            /// <returns>String summarizing the contents of this data.</returns>
            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Capabilities of a peripheral device.
        /// </summary>
        public class PeripheralDeviceCapabilities: Types.BindableObject
        {
            /// <summary>
            /// The audio and video flags have internal setters, but GroupsSupported is public.
            /// </summary>
            private bool audioControlSupported;
            /// <summary>
            /// Gets whether the peripheral supports audio control.
            /// </summary>
            [DisplayName("Audio Control Supported")]
            public bool AudioControlSupported { get { return audioControlSupported; } internal set { Set(ref audioControlSupported, value); } }

            private bool videoControlSupported;
            /// <summary>
            /// Gets whether the peripheral supports video control.
            /// </summary>
            [DisplayName("Video Control Supported")]
            public bool VideoControlSupported { get { return videoControlSupported; } internal set { Set(ref videoControlSupported, value); } }

            private bool groupsSupported;
            /// <summary>
            /// Gets or sets whether the peripheral supports generic control group commands.
            /// </summary>
            [DisplayName("Groups Supported")]
            public bool GroupsSupported { get { return groupsSupported; } set { Set(ref groupsSupported, value); } }

            /// <summary>
            /// Returns a string summarizing the contents of this data.
            /// </summary>
            /// <returns>String summarizing the contents of this data.</returns>
            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Audio capabilities of a peripheral device.
        /// </summary>
        public class PeripheralAudioDeviceCapabilities: Types.BindableObject
        {
            private bool customRepeatModeSupported;
            /// <summary>
            /// Gets or sets whether this peripheral supports a custom repeat mode.
            /// </summary>
            [DisplayName("Custom Repeat Mode Supported")]
            public bool CustomRepeatModeSupported { get { return customRepeatModeSupported; } set { Set(ref customRepeatModeSupported, value); } }

            private bool customShuffleModeSupported;
            /// <summary>
            /// Gets or sets whether this peripheral supports a custom shuffle mode.
            /// </summary>
            [DisplayName("Custom Shuffle Mode Supported")]
            public bool CustomShuffleModeSupported { get { return customShuffleModeSupported; } set { Set(ref customShuffleModeSupported, value); } }

            /// <summary>
            /// Returns a string summarizing the contents of this data.
            /// </summary>
            /// <returns>String summarizing the contents of this data.</returns>
            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Status flags of a hub.
        /// </summary>
        public class HubFlags : Types.BindableObject
        {
            /// <summary>
            /// Single status flag for the hub, exposed for binding.
            /// </summary>
            private bool addressesAvailable;
            /// <summary>
            /// Gets or sets whether this hub has available addresses for connection.
            /// </summary>
            [DisplayName("Addresses Available")]
            public bool AddressesAvailable { get { return addressesAvailable; } set { Set(ref addressesAvailable, value); } }

            /// <summary>
            /// Returns a string summarizing the contents of this data.
            /// </summary>
            /// <returns>String summarizing the contents of this data.</returns>
            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Status of a shared channel address.
        /// </summary>
        public class AddressStatus : Types.BindableObject
        {
            /// <summary>
            /// Reports whether the shared address in the confirm acquire was already taken by
            /// another slave.
            /// </summary>
            private bool sharedAddressInUse;
            /// <summary>
            /// Gets or sets whether the shared address used in this confirm acquire was already in use.
            /// </summary>
            [DisplayName("Shared Address In Use")]
            public bool SharedAddressInUse { get { return sharedAddressInUse; } set { Set(ref sharedAddressInUse, value); } }

            private bool groupsNotSupported;
            /// <summary>
            /// Gets or sets whether groups are unsupported for this hub.
            /// </summary>
            [DisplayName("Groups Not Supported")]
            public bool GroupsNotSupported { get { return groupsNotSupported; } set { Set(ref groupsNotSupported, value); } }

            /// <summary>
            /// Returns a string summarizing the contents of this data.
            /// </summary>
            /// <returns>String summarizing the contents of this data.</returns>
            public override string ToString()
            {
                return "";
            }
        }

        /// <summary>
        /// Describes which groups are assigned to a peripheral or hub (groups 1 to 15).
        /// </summary>
        public class AssignedGroups : Types.BindableObject
        {
            /// <summary>
            /// Holds the group flags for groups 1 to 15. Group N is stored at index N - 1, so group
            /// 0 has no slot. The array is readonly but its elements are not, and each GroupNN
            /// property reads and writes its element directly.
            /// </summary>
            private readonly bool[] groups = new bool[15];

            /// <summary>
            /// Gets or sets whether group 01 is assigned.
            /// </summary>
            [DisplayName("Group 01")]
            public bool Group01 { get { return groups[0]; } set { Set(ref groups[0], value); } }

            /// <summary>
            /// Gets or sets whether group 02 is assigned.
            /// </summary>
            [DisplayName("Group 02")]
            public bool Group02 { get { return groups[1]; } set { Set(ref groups[1], value); } }

            /// <summary>
            /// Gets or sets whether group 03 is assigned.
            /// </summary>
            [DisplayName("Group 03")]
            public bool Group03 { get { return groups[2]; } set { Set(ref groups[2], value); } }

            /// <summary>
            /// Gets or sets whether group 04 is assigned.
            /// </summary>
            [DisplayName("Group 04")]
            public bool Group04 { get { return groups[3]; } set { Set(ref groups[3], value); } }

            /// <summary>
            /// Gets or sets whether group 05 is assigned.
            /// </summary>
            [DisplayName("Group 05")]
            public bool Group05 { get { return groups[4]; } set { Set(ref groups[4], value); } }

            /// <summary>
            /// Gets or sets whether group 06 is assigned.
            /// </summary>
            [DisplayName("Group 06")]
            public bool Group06 { get { return groups[5]; } set { Set(ref groups[5], value); } }

            /// <summary>
            /// Gets or sets whether group 07 is assigned.
            /// </summary>
            [DisplayName("Group 07")]
            public bool Group07 { get { return groups[6]; } set { Set(ref groups[6], value); } }

            /// <summary>
            /// Gets or sets whether group 08 is assigned.
            /// </summary>
            [DisplayName("Group 08")]
            public bool Group08 { get { return groups[7]; } set { Set(ref groups[7], value); } }

            /// <summary>
            /// Gets or sets whether group 09 is assigned.
            /// </summary>
            [DisplayName("Group 09")]
            public bool Group09 { get { return groups[8]; } set { Set(ref groups[8], value); } }

            /// <summary>
            /// Gets or sets whether group 10 is assigned.
            /// </summary>
            [DisplayName("Group 10")]
            public bool Group10 { get { return groups[9]; } set { Set(ref groups[9], value); } }

            /// <summary>
            /// Gets or sets whether group 11 is assigned.
            /// </summary>
            [DisplayName("Group 11")]
            public bool Group11 { get { return groups[10]; } set { Set(ref groups[10], value); } }

            /// <summary>
            /// Gets or sets whether group 12 is assigned.
            /// </summary>
            [DisplayName("Group 12")]
            public bool Group12 { get { return groups[11]; } set { Set(ref groups[11], value); } }

            /// <summary>
            /// Gets or sets whether group 13 is assigned.
            /// </summary>
            [DisplayName("Group 13")]
            public bool Group13 { get { return groups[12]; } set { Set(ref groups[12], value); } }

            /// <summary>
            /// Gets or sets whether group 14 is assigned.
            /// </summary>
            [DisplayName("Group 14")]
            public bool Group14 { get { return groups[13]; } set { Set(ref groups[13], value); } }

            /// <summary>
            /// Gets or sets whether group 15 is assigned.
            /// </summary>
            [DisplayName("Group 15")]
            public bool Group15 { get { return groups[14]; } set { Set(ref groups[14], value); } }

            /// <summary>
            /// Returns false for any group number outside 1 to 15 instead of throwing. That covers
            /// 0 and values above 15, so callers can pass a raw byte taken from a message.
            /// </summary>
            internal bool IsAssignedToGroup(byte groupNumber)
            {
                if (groupNumber == 0 || groupNumber > 15)
                    return false;

                // Group numbers start at 1, so group 1 reads index 0. The range check above keeps
                // this index between 0 and 14.
                return groups[groupNumber - 1];
            }

            /// <summary>
            /// Clears all 15 groups one at a time through the property setters rather than clearing
            /// the array. Each group therefore takes the same Set path as a single-group change.
            /// </summary>
            internal void ClearAllGroups()
            {
                Group01 = false;
                Group02 = false;
                Group03 = false;
                Group04 = false;
                Group05 = false;
                Group06 = false;
                Group07 = false;
                Group08 = false;
                Group09 = false;
                Group10 = false;
                Group11 = false;
                Group12 = false;
                Group13 = false;
                Group14 = false;
                Group15 = false;
            }

            /// <summary>
            /// Assigns all 15 groups through the property setters, the same way ClearAllGroups
            /// clears them, so each change goes through Set.
            /// </summary>
            internal void AssignAllGroups()
            {
                Group01 = true;
                Group02 = true;
                Group03 = true;
                Group04 = true;
                Group05 = true;
                Group06 = true;
                Group07 = true;
                Group08 = true;
                Group09 = true;
                Group10 = true;
                Group11 = true;
                Group12 = true;
                Group13 = true;
                Group14 = true;
                Group15 = true;
            }

            /// <summary>
            /// Assigns or clears one group by its number, from 1 to 15.
            /// </summary>
            internal void SetGroup(byte groupNumber, bool isAssigned)
            {
                // Any number outside 1 to 15, including 0, falls to the default case and changes
                // nothing. This matches IsAssignedToGroup returning false for the same range.
                switch (groupNumber)
                {
                    case 1:     Group01 = isAssigned; break;
                    case 2:     Group02 = isAssigned; break;
                    case 3:     Group03 = isAssigned; break;
                    case 4:     Group04 = isAssigned; break;
                    case 5:     Group05 = isAssigned; break;
                    case 6:     Group06 = isAssigned; break;
                    case 7:     Group07 = isAssigned; break;
                    case 8:     Group08 = isAssigned; break;
                    case 9:     Group09 = isAssigned; break;
                    case 10:    Group10 = isAssigned; break;
                    case 11:    Group11 = isAssigned; break;
                    case 12:    Group12 = isAssigned; break;
                    case 13:    Group13 = isAssigned; break;
                    case 14:    Group14 = isAssigned; break;
                    case 15:    Group15 = isAssigned; break;
                    default: break; 
                }
            }

            /// <summary>
            /// Returns a string summarizing the contents of this data.
            /// </summary>
            /// <returns>String summarizing the contents of this data.</returns>
            public override string ToString()
            {
                return "";
            }
        }
        #endregion Shared Channel Data Pages

        #region Common Enumerations
        /// <summary>
        /// Audio device state enumeration.
        /// </summary>
        public enum AudioDeviceState : byte
        {
            /// <summary>
            /// Audio device powered off.
            /// </summary>
            Off = 0x00,

            /// <summary>
            /// Audio device playing.
            /// </summary>
            Play = 0x01,

            /// <summary>
            /// Audio device paused.
            /// </summary>
            Pause = 0x02,

            /// <summary>
            /// Audio device stopped.
            /// </summary>
            Stop = 0x03,

            /// <summary>
            /// Audio device busy and not responding to commands.
            /// </summary>
            Busy = 0x04,

            /// <summary>
            /// Audio device fast forwarding.
            /// </summary>
            FastForward = 0x05,

            /// <summary>
            /// Audio device rewinding.
            /// </summary>
            Rewind = 0x06,

            /// <summary>
            /// Audio device state unknown.
            /// </summary>
            Unknown = 0xFF
        };

        /// <summary>
        /// Audio device repeat state enumeration.
        /// </summary>
        public enum AudioRepeatState : byte
        {
            /// <summary>
            /// Repeat off unsupported.
            /// </summary>
            OffUnsupported = 0x00,

            /// <summary>
            /// Repeat current track.
            /// </summary>
            CurrentTrack = 0x01,

            /// <summary>
            /// Repeat all songs.
            /// </summary>
            AllSongs = 0x02,

            /// <summary>
            /// Repeat custom.
            /// </summary>
            Custom = 0x03,
        };

        /// <summary>
        /// Audio device shuffle state enumeration.
        /// </summary>
        public enum AudioShuffleState : byte
        {
            /// <summary>
            /// Shuffle off unsupported.
            /// </summary>
            OffUnsupported = 0x00,

            /// <summary>
            /// Shuffle track level.
            /// </summary>
            TrackLevel = 0x01,

            /// <summary>
            /// Shuffle album level.
            /// </summary>
            AlbumLevel = 0x02,

            /// <summary>
            /// Shuffle custom.
            /// </summary>
            Custom = 0x03
        };

        /// <summary>
        /// Audio/video identifier enumeration.
        /// </summary>
        public enum AudioVideoCommandIdentifier : byte
        {
            /// <summary>
            /// Audio command.
            /// </summary>
            Audio = 0x00,

            /// <summary>
            /// Video command.
            /// </summary>
            Video = 0x01
        };
        #endregion

        #region Data Page Command Enumerations
        /// <summary>
        /// Audio/video command enumeration.
        /// </summary>
        public enum AudioVideoCommand : byte
        {
            /// <summary>
            /// Play.
            /// </summary>
            Play = 0x01,

            /// <summary>
            /// Pause.
            /// </summary>
            Pause = 0x02,

            /// <summary>
            /// Stop.
            /// </summary>
            Stop = 0x03,

            /// <summary>
            /// Volume up.
            /// </summary>
            VolumeUp = 0x04,

            /// <summary>
            /// Volume down.
            /// </summary>
            VolumeDown = 0x05,

            /// <summary>
            /// Mute/unmute.
            /// </summary>
            MuteUnmute = 0x06,

            /// <summary>
            /// Clip/track ahead.
            /// </summary>
            ClipTrackAhead = 0x07,

            /// <summary>
            /// Clip/track back.
            /// </summary>
            ClipTrackBack = 0x08,

            /// <summary>
            /// Repeat current track.
            /// </summary>
            RepeatCurrentTrack = 0x09,

            /// <summary>
            /// Repeat all.
            /// </summary>
            RepeatAll = 0x0A,

            /// <summary>
            /// Repeat off.
            /// </summary>
            RepeatOff = 0x0B,

            /// <summary>
            /// Shuffle songs.
            /// </summary>
            ShuffleSongs = 0x0C,

            /// <summary>
            /// Shuffle albums.
            /// </summary>
            ShuffleAlbums = 0x0D,

            /// <summary>
            /// Shuffle off.
            /// </summary>
            ShuffleOff = 0x0E,

            /// <summary>
            /// Fast forward.
            /// </summary>
            FastForward = 0x0F,

            /// <summary>
            /// Fast rewind.
            /// </summary>
            FastRewind = 0x10,

            /// <summary>
            /// Custom repeat.
            /// </summary>
            CustomRepeat = 0x11,

            /// <summary>
            /// Custom shuffle.
            /// </summary>
            CustomShuffle = 0x12,

            /// <summary>
            /// Record.
            /// </summary>
            Record = 0x13,

            /// <summary>
            /// Still capture.
            /// </summary>
            CaptureStillImage = 0x14,

            /// <summary>
            /// Burst capture.
            /// </summary>
            CaptureBurstImages = 0x15,

            /// <summary>
            /// Time lapse capture.
            /// </summary>
            CaptureTimeLapseImages = 0x16
        };
        #endregion

        #region Defined Pages
        /// <summary>
        /// Page numbers used to identify data pages in messages. The shared channel pages appear
        /// after the general pages here, but SetSlaveAddress has the lowest value, 0x00. Every
        /// value in this enum must stay unique so that a page byte maps to exactly one member.
        /// </summary>
        internal enum DefinedPages : byte
        {
            //  General pages
            AudioUpdateData             = 0x01,
            DeviceAvailability          = 0x02,
            VideoUpdateData             = 0x07,
            AudioVideoCommand           = 0x10,
            CharacterCommand            = 0x11,
            TimeCommand                 = 0x15,

            //  Shared channel pages
            SetSlaveAddress             = 0x00,
            /// <summary>
            /// The address handshake pages take consecutive values from 0x20 to 0x23.
            /// </summary>
            AddressAvailable            = 0x20,
            RequestAddress              = 0x21,
            BusyAcquiring               = 0x22,
            ConfirmAcquire              = 0x23,

            /// <summary>
            /// Pages in the 0x3X range carry peripheral state on a shared channel.
            /// </summary>
            PeripheralAudioUpdate       = 0x30,
            PeripheralVideoUpdate       = 0x36,

            PeripheralConnectionStatus  = 0x37,
            PeripheralWarnings          = 0x38,
            PeripheralDeviceCapabilities = 0x39,
            PeripheralDeviceID          = 0x3A,
            PeripheralDeviceInformation = 0x3B
        };
        #endregion

        #region Generic Control Protocol Commands
        /// <summary>
        /// Identifiers for indoor bike commands, a push-button combination on the device side; 
        /// these can be combined with an interactive command.
        /// </summary>
        public enum GenericCommand : ushort
        {
            /// <summary>
            /// Menu Up (a.k.a. "^")
            /// </summary>
            MenuUp = 0x0000,

            /// <summary>
            /// Menu Down (a.k.a. "v")
            /// </summary>
            MenuDown = 0x0001,

            /// <summary>
            /// Menu Select (a.k.a. "ok")
            /// </summary>
            MenuSelect = 0x0002,

            /// <summary>
            /// Menu Back
            /// </summary>
            MenuBack = 0x0003,

            /// <summary>
            /// Home / Main Menu
            /// </summary>
            Home = 0x0004,

            /// <summary>
            /// Start / Resume / Accumulate
            /// </summary>
            Start = 0x0020,

            /// <summary>
            /// Stop / Pause
            /// </summary>
            Stop = 0x0021,

            /// <summary>
            /// Reset
            /// </summary>
            Reset = 0x0022,

            /// <summary>
            /// New Length
            /// </summary>
            Length = 0x0023,

            /// <summary>
            /// Lap / Mark
            /// </summary>
            Lap = 0x0024,

            /// <summary>
            /// Left
            /// </summary>
            Left = 0x0005,

            /// <summary>
            /// Right
            /// </summary>
            Right = 0x0006,
            
            /// <summary>
            /// On
            /// </summary>
            On = 0x0030,
            
            /// <summary>
            /// Off
            /// </summary>
            Off = 0x0031,
            
            /// <summary>
            /// Beep to locate the device.
            /// </summary>
            BeepToLocate = 0x0040,

            /// <summary>
            /// Reporting mode = warnings only
            /// </summary>
            ReportingModeWarningsOnly = 0x7FDD,

            /// <summary>
            /// Reporting mode = on
            /// </summary>
            ReportingModeOn = 0x7FDE,

            /// <summary>
            /// Reporting mode = off
            /// </summary>
            ReportingModeOff = 0x7FDF,

            /// <summary>
            /// Assign to group
            /// </summary>
            AssignToGroup = 0x7FF6,

            /// <summary>
            /// Assign to additional group
            /// </summary>
            AssignToAdditionalGroup = 0x7FF7,

            /// <summary>
            /// Assign all to group
            /// </summary>
            AssignAllToGroup = 0x7FF8,

            /// <summary>
            /// Assign all to additional group
            /// </summary>
            AssignAllToAdditionalGroup = 0x7FF9,

            /// <summary>
            /// Assign to all groups (maximum of 15)
            /// </summary>
            AssignToAllGroups = 0x7FFA,
            
            /// <summary>
            /// Assign all to all groups (maximum of 15)
            /// </summary>
            AssignAllToAllGroups = 0x7FFB,
            
            /// <summary>
            /// Clear from group
            /// </summary>
            ClearFromGroup = 0x7FFC,

            /// <summary>
            /// Clear all from group
            /// </summary>
            ClearAllFromGroup = 0x7FFD,

            /// <summary>
            /// Clear from all groups (maximum of 15)
            /// </summary>
            ClearFromAllGroups = 0x7FFE,

            /// <summary>
            /// Clear all groups (maximum of 15)
            /// </summary>
            ClearAllGroups = 0x7FFF,

            /// <summary>
            /// Minimum value of custom command.
            /// </summary>
            CustomMin = 0x8000,

            /// <summary>
            /// Maximimum value of custom command.
            /// </summary>
            CustomMax = 0xFFFE,

            /// <summary>
            /// No command sent in that message
            /// </summary>
            NoCommand = 0xFFFF,
        };
        #endregion Generic Control Protocol Commands

        #region Shared Channel Enumerations
        /// <summary>
        /// Channel period of a slave on a shared hub channel.
        /// </summary>
        public enum HubChannelPeriod : byte
        {
            /// <summary>
            /// 0.5 Hz.
            /// </summary>
            HalfHz          = 0x00,
            
            /// <summary>
            /// 2 Hz.
            /// </summary>
            TwoHz           = 0x01,

            /// <summary>
            /// 4 Hz.
            /// </summary>
            FourHz          = 0x02,

            /// <summary>
            /// 8 Hz.
            /// </summary>
            EightHz         = 0x03,
            
            /// <summary>
            /// 12 Hz.
            /// </summary>
            TwelveHz        = 0x04,

            /// <summary>
            /// 16 Hz.
            /// </summary>
            SixteenHz       = 0x05,
            
            /// <summary>
            /// 32 Hz.
            /// </summary>
            ThirtyTwoHz     = 0x06,

            /// <summary>
            /// 64 Hz.
            /// </summary>
            SixtyFourHz     = 0x07
        }


        /// <summary>
        /// Peripheral video device state enumeration.
        /// </summary>
        public enum PeripheralVideoDeviceState : byte
        {
            /// <summary>
            /// Video device powered off.
            /// </summary>
            Off = 0x00,

            /// <summary>
            /// Video device playing.
            /// </summary>
            Play = 0x01,

            /// <summary>
            /// Video device paused.
            /// </summary>
            Pause = 0x02,

            /// <summary>
            /// Video device stopped.
            /// </summary>
            Stop = 0x03,

            /// <summary>
            /// Video device busy and not responding to commands.
            /// </summary>
            Busy = 0x04,

            /// <summary>
            /// Video device fast forwarding.
            /// </summary>
            FastForward = 0x05,

            /// <summary>
            /// Video device rewinding.
            /// </summary>
            Rewind = 0x06,

            /// <summary>
            /// Video device recording.
            /// </summary>
            Record = 0x07,

            /// <summary>
            /// Video device state unknown.
            /// </summary>
            Unknown = 0x7F
        };

        /// <summary>
        /// Reporting mode enumeration.
        /// </summary>
        public enum ReportingMode : int
        {
            /// <summary>
            /// Reporting off.
            /// </summary>
            Off             = 0x0,

            /// <summary>
            /// Report warnings only.
            /// </summary>
            WarningsOnly    = 0x1,

            /// <summary>
            /// Full reporting.
            /// </summary>
            Full            = 0x2
        };
        #endregion

        #region Character Command Enumerations
        /// <summary>
        /// Time qualifier enumeration.
        /// </summary>
        public enum TimeQualifier : byte
        {
            /// <summary>
            /// Set UTC time.
            /// </summary>
            SetUtcTime      = 0x00,
            
            /// <summary>
            /// Set local time.
            /// </summary>
            SetLocalTime    = 0x01
        };

        /// <summary>
        /// Video device state enumeration.
        /// </summary>
        public enum VideoDeviceState : byte
        {
            /// <summary>
            /// Video device powered off.
            /// </summary>
            Off = 0x00,

            /// <summary>
            /// Video device playing.
            /// </summary>
            Play = 0x01,

            /// <summary>
            /// Video device paused.
            /// </summary>
            Pause = 0x02,

            /// <summary>
            /// Video device stopped.
            /// </summary>
            Stop = 0x03,

            /// <summary>
            /// Video device busy and not responding to commands.
            /// </summary>
            Busy = 0x04,

            /// <summary>
            /// Video device fast forwarding.
            /// </summary>
            FastForward = 0x05,

            /// <summary>
            /// Video device rewinding.
            /// </summary>
            Rewind = 0x06,

            /// <summary>
            /// Video device recording.
            /// </summary>
            Record = 0x07,

            /// <summary>
            /// Video device state unknown.
            /// </summary>
            Unknown = 0xFF
        };

        #endregion Character Command Enumerations
    }
}
