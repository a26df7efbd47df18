/*
 * Holds data page 0x39, which carries a peripheral's capabilities in the shared layout: byte 0 is
 * the shared address and byte 1 the page number. Two audio flags sit in byte 2, five video flags
 * in byte 4, and the number of supported groups in bits 4 to 7 of byte 7. Every other byte is
 * reserved zero. GetAsString turns the decoded values into a readable summary.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
	[DisplayName("Peripheral Devices Capabilities (Shared)")]
	public class PeripheralDeviceCapabilitiesSharedPage : SharedDataPage
	{
        [DisplayName("Data Page Number")]
		public override byte DataPageNumber { get { return 0x39; } }

		[DisplayName("Audio Capabilities")]
		[ExpandableObject]
        public PeripheralAudioDeviceCapabilities AudioCapabilities { get; internal set; }

		[DisplayName("Video Capabilities")]
		[ExpandableObject]
        public VideoDeviceCapabilities VideoCapabilities { get; internal set; }

        /// <summary>
        /// Only bits 4 to 7 of byte 7 carry this count on the wire, so Encode and Decode move it
        /// through that 4-bit field.
        /// </summary>
        private byte numberOfGroupsSupported;
        [DisplayName("Number of Groups Supported")]
        public byte NumberOfGroupsSupported { get { return numberOfGroupsSupported; } internal set { Set(ref numberOfGroupsSupported, value); } }

		/// <summary>
		/// No object is created for the group count, because it is a plain byte that defaults to 0.
		/// </summary>
		public PeripheralDeviceCapabilitiesSharedPage()
		{
            AudioCapabilities = new PeripheralAudioDeviceCapabilities();
            VideoCapabilities = new VideoDeviceCapabilities();
		}

		public override void Encode(byte[] txBuffer)
		{
			txBuffer[0] = SharedAddress;
			txBuffer[1] = DataPageNumber;
			// In byte 2, only bits 1 and 2 are set. Bit 0 and bits 3 to 7 stay zero, as do the
			// whole of bytes 3, 5 and 6.
			txBuffer[2] = ReservedZeroes;
			BitManipulation.SetBit(ref txBuffer[2], 1, AudioCapabilities.CustomShuffleModeSupported);
			BitManipulation.SetBit(ref txBuffer[2], 2, AudioCapabilities.CustomRepeatModeSupported);
			txBuffer[3] = ReservedZeroes;
			txBuffer[4] = ReservedZeroes;
			BitManipulation.SetBit(ref txBuffer[4], 0, VideoCapabilities.VideoRecorderSupported);
			BitManipulation.SetBit(ref txBuffer[4], 1, VideoCapabilities.VideoPlaybackSupported);
			BitManipulation.SetBit(ref txBuffer[4], 2, VideoCapabilities.StillImageCaptureSupported);
			BitManipulation.SetBit(ref txBuffer[4], 3, VideoCapabilities.BurstImageCaptureSupported);
			BitManipulation.SetBit(ref txBuffer[4], 4, VideoCapabilities.TimeLapseImageCaptureSupported);
			txBuffer[5] = ReservedZeroes;
			txBuffer[6] = ReservedZeroes;
			txBuffer[7] = ReservedZeroes;
			// The count is written after byte 7 is cleared, so the lower four bits of that byte
			// stay zero.
			BitManipulation.SetBits(ref txBuffer[7], 4, 7, NumberOfGroupsSupported);
		}

		/// <summary>
		/// Bytes 1, 3, 5 and 6 and the lower half of byte 7 are not read.
		/// </summary>
		public override void Decode(byte[] rxBuffer)
		{
			SharedAddress = rxBuffer[0];
			AudioCapabilities.CustomShuffleModeSupported = BitManipulation.GetBoolean(rxBuffer[2], 1);
			AudioCapabilities.CustomRepeatModeSupported = BitManipulation.GetBoolean(rxBuffer[2], 2);
			VideoCapabilities.VideoRecorderSupported = BitManipulation.GetBoolean(rxBuffer[4], 0);
			VideoCapabilities.VideoPlaybackSupported = BitManipulation.GetBoolean(rxBuffer[4], 1);
			VideoCapabilities.StillImageCaptureSupported = BitManipulation.GetBoolean(rxBuffer[4], 2);
			VideoCapabilities.BurstImageCaptureSupported = BitManipulation.GetBoolean(rxBuffer[4], 3);
			VideoCapabilities.TimeLapseImageCaptureSupported = BitManipulation.GetBoolean(rxBuffer[4], 4);
			NumberOfGroupsSupported = BitManipulation.GetBits(rxBuffer[7], 4, 7);
		}

		/// <summary>
		/// The summary always contains the address line and the group count line. A capability line
		/// is added only for each flag that is set, in a fixed order: repeat before shuffle, then
		/// the video flags. For example, a device with only video playback gives three lines.
		/// </summary>
		public string GetAsString()
		{
			var info = string.Format("Device capabilities for peripheral with shared address {0}", SharedAddress);
			info += string.Format("\n # of Groups Supported: {0}", NumberOfGroupsSupported);
			if (AudioCapabilities.CustomRepeatModeSupported)
				info += "\n Custom Repeat Mode Supported";
			if (AudioCapabilities.CustomShuffleModeSupported)
				info += "\n Custom Shuffle Mode Supported";
			if (VideoCapabilities.BurstImageCaptureSupported)
				info += "\n Burst Image Capture Supported";
			if (VideoCapabilities.StillImageCaptureSupported)
				info += "\n Still Image Capture Supported";
			if (VideoCapabilities.TimeLapseImageCaptureSupported)
				info += "\n Time Lapse Image Capture Supported";
			if (VideoCapabilities.VideoPlaybackSupported)
				info += "\n Video Playback Supported";
			if (VideoCapabilities.VideoRecorderSupported)
				info += "\n Video Recording Supported";

			return info;
		}
	}
}
