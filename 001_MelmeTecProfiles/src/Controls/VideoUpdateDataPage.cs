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
    public class VideoUpdateDataPage : DataPage
    {
        #region Public Properties
        /// <summary>
        /// Datapage 7 -- 0x07
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 7;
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

        private bool isMuted;
        /// <summary>
        /// IsMuted represents whether or not the remote peripheral is muted and will only return valid data if the <see cref="VideoCommand"/>.Mute bit of the capabilities byte is set high.
        /// </summary>
        [DisplayName("Is Muted")]
        public bool IsMuted
        {
            get
            {
                return this.isMuted;
            }
            set
            {
                Set(ref isMuted, value);
            }
        }

        private ushort timeRemaining = 0xFFFF;
        /// <summary>
        /// TimeRemaining represents the time to completion for the currently playing clip or song in seconds with a default value of 0xFFFF.
        /// This does not apply to streaming media.
        /// </summary>
        [DisplayName("Time Remaining (s)")]
        public ushort TimeRemaining
        {
            get
            {
                return this.timeRemaining;
            }
            set
            {
                Set(ref timeRemaining, value);
            }
        }

        private ushort timeProgressed;
        /// <summary>
        /// TimeProgressed represents the time progressed within the currently playing clip or song given in seconds starting from 0.
        /// </summary>
        [DisplayName("Time Progressed (s)")]
        public ushort TimeProgressed
        {
            get
            {
                return this.timeProgressed;
            }
            set
            {
                Set(ref timeProgressed, value);
            }
        }
        /// <summary>
        /// Features supported by the ANT+ master controllable device.
        /// </summary>
        [DisplayName("Capabilities"), Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public VideoDeviceCapabilities Capabilities { get; internal set; }

        private VideoDeviceState deviceState;
        /// <summary>
        /// Current state of the ANT+ master controllable device.
        /// </summary>
        [DisplayName("State")]
        public VideoDeviceState DeviceState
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
        /// Constructs a new instance of the VideoUpdateDataPage class with empty capabilities.
        /// </summary>
        public VideoUpdateDataPage()
        {
            Capabilities = new VideoDeviceCapabilities();
        }
        #region Encode and Decode
        /// <summary>
        /// Encodes the values of this class into a byte array to be sent over ANT.
        /// </summary>
        /// <param name="txBuffer">The buffer to be acted on by this function. The values of this data page are stored in it</param>
        public override void Encode(byte[] txBuffer)
        {
            // Byte 1 packs a 7-bit volume in bits 0-6 with mute in bit 7, so volumes above 127
            // would overlap the mute bit. The 0-100 range fits.
            txBuffer[0] = DataPageNumber;
            BitManipulation.SetBits(ref txBuffer[1], 0, 6, Volume);
            BitManipulation.SetBit(ref txBuffer[1], 7, IsMuted);
            // Times are little endian; the 0xFFFF default for time remaining is sent as 0xFF 0xFF.
            txBuffer[2] = BitManipulation.GetByte0(TimeRemaining);
            txBuffer[3] = BitManipulation.GetByte1(TimeRemaining);
            txBuffer[4] = BitManipulation.GetByte0(TimeProgressed);
            txBuffer[5] = BitManipulation.GetByte1(TimeProgressed);
            // Only bits 0 and 1 of byte 6 are used; the rest stay zero.
            txBuffer[6] = ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[6], 0, Capabilities.VideoRecorderSupported);
            BitManipulation.SetBit(ref txBuffer[6], 1, Capabilities.VideoPlaybackSupported);
            // The state takes the whole byte, unlike the audio page, which packs it into 4 bits.
            txBuffer[7] = (byte)DeviceState;
        }

        /// <summary>
        /// Decodes the values stored in the byte array into the properties of this class.
        /// </summary>
        /// <param name="rxBuffer">The buffer to be acted on by this function. The values stored in it are given to the properties of this class</param>
        public override void Decode(byte[] rxBuffer)
        {
            Volume = BitManipulation.GetBits(rxBuffer[1], 0, 6);
            IsMuted = BitManipulation.GetBoolean(rxBuffer[1], 7);
            TimeRemaining = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
            TimeProgressed = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            Capabilities.VideoRecorderSupported = BitManipulation.GetBoolean(rxBuffer[6], 0);
            Capabilities.VideoPlaybackSupported = BitManipulation.GetBoolean(rxBuffer[6], 1);
            // The cast is not checked, so an undefined state byte is kept as its raw number.
            DeviceState = (VideoDeviceState)rxBuffer[7];
        }
        #endregion Encode and Decode
    }
}
