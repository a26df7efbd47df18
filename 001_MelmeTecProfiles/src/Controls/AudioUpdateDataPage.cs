using System.ComponentModel;
using System.Linq;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;
namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// A proprietary MelmeTec datapage for the Controllable Device profile
    /// </summary>
    public class AudioUpdateDataPage : DataPage
    {
        #region Public Properties
        /// <summary>
        /// Datapage 1 -- 0x01 OR 0x81
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 1;
            }
        }

        private byte volume;
        /// <summary>
        /// Volume represents the peripheral device's volume if one is supported and is represented as a percentage (0-100).
        /// If a master controllable bracelet supports volume changes, it is presumed that the remote peripheral that receives a
        /// <see cref="AudioCommand"/>.AdjustVolume command will adjust its volume setting to equal the value of this field
        /// </summary>
        [DisplayName("Volume (%)")]
        public byte Volume
        {
            get
            {
                return this.volume;
            }
            set
            {
                Set(ref volume, value);
            }
        }

        private ushort totalTrackTime;
        /// <summary>
        /// TotalTrackTime represents the total time to completion for the currently playing clip or song in seconds. This does not apply to streaming media.
        /// </summary>
        [DisplayName("Total Track Time (s)")]
        public ushort TotalTrackTime
        {
            get
            {
                return this.totalTrackTime;
            }
            set
            {
                Set(ref totalTrackTime, value);
            }
        }

        private ushort currentTrackTime;
        /// <summary>
        /// CurrentTrackTime represents the time progressed within the currently playing song given in seconds starting from 0.
        /// </summary>
        [DisplayName("Current Track Time (s)")]
        public ushort CurrentTrackTime
        {
            get
            {
                return this.currentTrackTime;
            }
            set
            {
                Set(ref currentTrackTime, value);
            }
        }
        /// <summary>
        /// Features supported by the ANT+ master controllable device.
        /// </summary>
        [DisplayName("Capabilities"), Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public AudioDeviceCapabilities Capabilities { get; internal set; }

        private AudioRepeatState repeatState;
        /// <summary>
        /// Current repeat state for the ANT+ master controllable device.
        /// </summary>
        [DisplayName("Repeat State")]
        public AudioRepeatState RepeatState
        {
            get
            {
                return this.repeatState;
            }
            set
            {
                Set(ref repeatState, value);
            }
        }

        private AudioShuffleState shuffleState;
        /// <summary>
        /// Current shuffle state for the ANT+ master controllable device.
        /// </summary>
        [DisplayName("Shuffle State")]
        public AudioShuffleState ShuffleState
        {
            get
            {
                return this.shuffleState;
            }
            set
            {
                Set(ref shuffleState, value);
            }
        }

        private AudioDeviceState deviceState;
        /// <summary>
        /// Current state of the ANT+ master controllable device.
        /// </summary>
        [DisplayName("Device State")]
        public AudioDeviceState DeviceState
        {
            get
            {
                return this.deviceState;
            }
            set
            {
                Set(ref deviceState, value);
            }
        }
        #endregion Public Properties

        /// <summary>
        /// Constructs a new instance of the AudioUpdateDataPage class with empty capabilities.
        /// </summary>
        public AudioUpdateDataPage()
        {
            Capabilities = new AudioDeviceCapabilities();
        }
        #region Encode and Decode
        /// <summary>
        /// Encodes the values of this class into a byte array to be sent over ANT.
        /// </summary>
        /// <param name="txBuffer">The buffer to be acted on by this function. The values of this data page are stored in it</param>
        public override void Encode(byte[] txBuffer)
        {
            // Layout: byte 1 is volume, bytes 2-3 and 4-5 hold two times low byte first, byte 6
            // holds capability flags, and byte 7 holds the packed states.
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = Volume;
            // Little endian: a total of 300 s (0x012C) is sent as 0x2C and then 0x01.
            txBuffer[2] = BitManipulation.GetByte0(TotalTrackTime);
            txBuffer[3] = BitManipulation.GetByte1(TotalTrackTime);
            txBuffer[4] = BitManipulation.GetByte0(CurrentTrackTime);
            txBuffer[5] = BitManipulation.GetByte1(CurrentTrackTime);
            // Byte 6 is cleared first because the SetBit calls below change single bits; bits 3 to
            // 6 keep the reserved value.
            txBuffer[6] = ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[6], 0, Capabilities.SongTitleSupported);
            BitManipulation.SetBit(ref txBuffer[6], 1, Capabilities.CustomShuffleModeSupported);
            BitManipulation.SetBit(ref txBuffer[6], 2, Capabilities.CustomRepeatModeSupported);
            BitManipulation.SetBit(ref txBuffer[6], 7, Capabilities.CapabilitiesUnknown);
            // Byte 7 packs shuffle into bits 0-1, repeat into bits 2-3 and device state into bits
            // 4-7. Values wider than their field would spill into the next field, so each enum
            // must fit in its bits.
            BitManipulation.SetBits(ref txBuffer[7], 0, 1, (byte)ShuffleState);
            BitManipulation.SetBits(ref txBuffer[7], 2, 3, (byte)RepeatState);
            BitManipulation.SetBits(ref txBuffer[7], 4, 7, (byte)DeviceState);
        }

        /// <summary>
        /// Decodes the values stored in the byte array into the properties of this class.
        /// </summary>
        /// <param name="rxBuffer">The buffer to be acted on by this function. The values stored in it are given to the properties of this class</param>
        public override void Decode(byte[] rxBuffer)
        {
            // Byte 0 is not read; the page number is fixed by this class and was used only to pick
            // the page.
            Volume = rxBuffer[1];
            TotalTrackTime = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
            CurrentTrackTime = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            Capabilities.SongTitleSupported = BitManipulation.GetBoolean(rxBuffer[6], 0);
            Capabilities.CustomShuffleModeSupported = BitManipulation.GetBoolean(rxBuffer[6], 1);
            Capabilities.CustomRepeatModeSupported = BitManipulation.GetBoolean(rxBuffer[6], 2);
            Capabilities.CapabilitiesUnknown = BitManipulation.GetBoolean(rxBuffer[6], 7);
            ShuffleState = (AudioShuffleState)BitManipulation.GetBits(rxBuffer[7], 0, 1);
            RepeatState = (AudioRepeatState)BitManipulation.GetBits(rxBuffer[7], 2, 3);
            // The enum casts are not range-checked, so an undefined value decodes as a bare
            // number. Unknown (0xFF) travels as 0xF in this 4-bit field and decodes back to
            // Unknown.
            var deviceState = BitManipulation.GetBits(rxBuffer[7], 4, 7);
            DeviceState = deviceState == 0x0F ? AudioDeviceState.Unknown : (AudioDeviceState)deviceState;
        }
        #endregion Encode and Decode
    }
}
