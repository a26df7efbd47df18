using System.ComponentModel;

using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;

using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// ANT peripheral devices capabilities reporting
    /// </summary>
    [DisplayName("Peripheral Devices Capabilities")]    
    public class PeripheralDeviceCapabilitiesPage : DataPage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public PeripheralDeviceCapabilitiesPage()
        {
            AudioCapabilities = new PeripheralAudioDeviceCapabilities();
            VideoCapabilities = new VideoDeviceCapabilities();
        }

        /// <summary>
        /// Device’s data page number
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 57;
            }
        }

        private byte sharedAddress;

        /// <summary>
        /// Peripheral device’s 8 bit transmission channel identifier
        /// </summary>
        [DisplayName("Shared Address")]
        public byte SharedAddress
        {
            get { return sharedAddress; }
            set { Set(ref sharedAddress, value); }
        }

        /// <summary>
        /// General overview of the audio capabilities of the peripheral device
        /// </summary>
        [DisplayName("Audio Capabilities")]
        [ExpandableObject()]
        public PeripheralAudioDeviceCapabilities AudioCapabilities { get; internal set; }
        
        /// <summary>
        /// General overview of the video capabilities of the peripheral device
        /// </summary>
        [DisplayName("Video Capabilities")]
        [ExpandableObject()]
        public VideoDeviceCapabilities VideoCapabilities { get; internal set; }

        private byte numberOfGroupsSupported;

        /// <summary>
        /// Indicates the total number of groups available for a particular peripheral device
        /// </summary>
        [DisplayName("Number of Groups Supported")]
        public byte NumberOfGroupsSupported
        {
            get { return numberOfGroupsSupported; }
            internal set { Set(ref numberOfGroupsSupported, value); }
        }

        /// <summary>
        /// <see cref="DataPage.Encode(byte[])"/>
        /// </summary>
        /// <param name="txBuffer"> <see cref="DataPage.Encode(byte[])"/></param>
        public override void Encode(byte[] txBuffer)
        {
            /* ANT Message Block */
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = SharedAddress;
            // The byte is cleared before its bits are set, so unused bits always go out as the
            // reserved value instead of leftover buffer contents.
            txBuffer[2] = DataPage.ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[2], 1, AudioCapabilities.CustomShuffleModeSupported); //Audio capabilities of the peripheral device
            BitManipulation.SetBit(ref txBuffer[2], 2, AudioCapabilities.CustomRepeatModeSupported); //Audio capabilities of the peripheral device
            txBuffer[3] = DataPage.ReservedZeroes;
            txBuffer[4] = DataPage.ReservedZeroes;
            // Video flags use bits 0 to 4 of byte 4. Bits 5 to 7 stay at the reserved value.
            BitManipulation.SetBit(ref txBuffer[4], 0, VideoCapabilities.VideoRecorderSupported); //Video capabilities of the peripheral device
            BitManipulation.SetBit(ref txBuffer[4], 1, VideoCapabilities.VideoPlaybackSupported); //Video capabilities of the peripheral device
            BitManipulation.SetBit(ref txBuffer[4], 2, VideoCapabilities.StillImageCaptureSupported); //Video capabilities of the peripheral device
            BitManipulation.SetBit(ref txBuffer[4], 3, VideoCapabilities.BurstImageCaptureSupported); //Video capabilities of the peripheral device
            BitManipulation.SetBit(ref txBuffer[4], 4, VideoCapabilities.TimeLapseImageCaptureSupported); //Video capabilities of the peripheral device
            txBuffer[5] = DataPage.ReservedZeroes;
            txBuffer[6] = DataPage.ReservedZeroes;
            txBuffer[7] = DataPage.ReservedZeroes;
            // The group count only has the high nibble of byte 7, so it can hold 0 to 15. The
            // shown code does not check whether a larger value fits.
            BitManipulation.SetBits(ref txBuffer[7], 4, 7, NumberOfGroupsSupported); //Number of Groups Supported
        }

        /// <summary>
        /// <see cref="DataPage.Decode(byte[])"/>
        /// </summary>
        /// <param name="rxBuffer"> <see cref="DataPage.Decode(byte[])"/></param>
        public override void Decode(byte[] rxBuffer)
        {
            /* Loaded Page Content */
            SharedAddress = rxBuffer[1];
            AudioCapabilities.CustomShuffleModeSupported = BitManipulation.GetBoolean(rxBuffer[2], 1); //Audio capabilities of the peripheral device
            AudioCapabilities.CustomRepeatModeSupported = BitManipulation.GetBoolean(rxBuffer[2], 2); //Audio capabilities of the peripheral device
            VideoCapabilities.VideoRecorderSupported = BitManipulation.GetBoolean(rxBuffer[4], 0); //Video capabilities of the peripheral device
            VideoCapabilities.VideoPlaybackSupported = BitManipulation.GetBoolean(rxBuffer[4], 1); //Video capabilities of the peripheral device
            VideoCapabilities.StillImageCaptureSupported = BitManipulation.GetBoolean(rxBuffer[4], 2); //Video capabilities of the peripheral device
            VideoCapabilities.BurstImageCaptureSupported = BitManipulation.GetBoolean(rxBuffer[4], 3); //Video capabilities of the peripheral device
            VideoCapabilities.TimeLapseImageCaptureSupported = BitManipulation.GetBoolean(rxBuffer[4], 4); //Video capabilities of the peripheral device
            // Reads back the same bits 4 to 7. Bytes 3, 5 and 6 are reserved and are never
            // decoded.
            NumberOfGroupsSupported = BitManipulation.GetBits(rxBuffer[7], 4, 7); //Number of Groups Supported
        }
    }
}
