using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Controls;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// ANT+ Control Peripheral Audio Update  strong-typed data page.
    /// </summary>
    [DisplayName("Peripheral Audio Update")]
    public class PeripheralAudioUpdatePage : DataPage
    {
        #region Variables

        /// <summary>
        /// The plain page carries the shared address as an ordinary field in byte 1.
        /// </summary>
        private byte sharedAddress;
        private byte volume;
        private ushort totalTrackTime;
        private ushort currentTrackTime;
        private bool warningFlag;
        private bool isStateUnknown;
        private Controls.AudioDeviceState deviceState;
        private Controls.AudioRepeatState repeatState;
        private Controls.AudioShuffleState shuffleState;

        #endregion Variables

        #region Properties

        /// <summary>
        /// [Byte 0] Data page number.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => 48;

        /// <summary>
        /// [Byte 1] Shared Address.
        /// </summary>
        [DisplayName("Shared Address")]
        public byte SharedAddress { get => sharedAddress; set { Set(ref sharedAddress, value); } }

        /// <summary>
        /// [Byte 2] The percentage of insertion of the audio signal.
        /// </summary>
        [DisplayName("Volume (%)")]
        public byte Volume { get => volume; set { Set(ref volume, value); } }

        /// <summary>
        /// [Byte 3-4] The total playing time of the current audio track in seconds. LSB first.
        /// </summary>
        [DisplayName("Total Track Time (s)")]
        public ushort TotalTrackTime { get => totalTrackTime; set { Set(ref totalTrackTime, value); } }

        /// <summary>
        /// [Byte 5-6] The current play time of the audio track controlled by the peripheral device in seconds. LSB first.
        /// </summary>
        [DisplayName("Current Track Time (s)")]
        public ushort CurrentTrackTime { get => currentTrackTime; set { Set(ref currentTrackTime, value); } }

        /// <summary>
        /// [Byte 7, bit 7] Warning flag.
        /// </summary>
        [DisplayName("Warning Flag")]
        public bool WarningFlag { get => warningFlag; set { Set(ref warningFlag, value); } }

        /// <summary>
        /// When true, Encode sends the unknown marker in bits 0-6 in place of shuffle, repeat and
        /// device state.
        /// </summary>
        public bool IsStateUnknown { get => isStateUnknown; set { Set(ref isStateUnknown, value); } }

        /// <summary>
        /// [Byte 7, bits 2-3] Repeat state.
        /// </summary>
        [DisplayName("Repeat State")]
        public Controls.AudioRepeatState RepeatState { get => repeatState; set { Set(ref repeatState, value); } }

        /// <summary>
        /// [Byte 7, bits 0-1] Shuffle state.
        /// </summary>
        [DisplayName("Shuffle State")]
        public Controls.AudioShuffleState ShuffleState { get => shuffleState; set { Set(ref shuffleState, value); } }

        /// <summary>
        /// [Byte 7, bits 4-6] Device state.
        /// </summary>
        [DisplayName("Device State")]
        public Controls.AudioDeviceState DeviceState { get => deviceState; set { Set(ref deviceState, value); } }

        #endregion Properties

        /// <summary>
        /// ANT+ Control Peripheral Audio Update strong-typed data page.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            // The plain form puts the page number first and the shared address second.
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = SharedAddress;
            txBuffer[2] = Volume;
            txBuffer[3] = BitManipulation.GetByte0(TotalTrackTime);
            txBuffer[4] = BitManipulation.GetByte1(TotalTrackTime);
            txBuffer[5] = BitManipulation.GetByte0(CurrentTrackTime);
            txBuffer[6] = BitManipulation.GetByte1(CurrentTrackTime);


            // The unknown marker takes all of bits 0-6, so it cannot be combined with individual
            // state values.
            if (IsStateUnknown)
            {
                BitManipulation.SetBits(ref txBuffer[7], 0, 6, (byte)Controls.PeripheralAudioStateUnknown);
            }
            else
            {
                // The field widths are 2, 2 and 3 bits; wider enum values would corrupt the
                // adjacent field.
                BitManipulation.SetBits(ref txBuffer[7], 0, 1, (byte)ShuffleState);
                BitManipulation.SetBits(ref txBuffer[7], 2, 3, (byte)RepeatState);
                BitManipulation.SetBits(ref txBuffer[7], 4, 6, (byte)DeviceState);
            }

            BitManipulation.SetBit(ref txBuffer[7], 7, WarningFlag);
        }

        /// <summary>
        /// ANT+ Control Peripheral Audio Update strong-typed data page.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            // Byte 0 is the page number and is skipped here.
            SharedAddress = rxBuffer[1];
            Volume = rxBuffer[2];
            TotalTrackTime = BitManipulation.GetUshort(rxBuffer[3], rxBuffer[4]);
            CurrentTrackTime = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            // The state fields are decoded even when the marker is present; check IsStateUnknown
            // first.
            IsStateUnknown = BitManipulation.GetBits(rxBuffer[7], 0, 6) == Controls.PeripheralAudioStateUnknown;
            ShuffleState = (Controls.AudioShuffleState)BitManipulation.GetBits(rxBuffer[7], 0, 1);
            RepeatState = (Controls.AudioRepeatState)BitManipulation.GetBits(rxBuffer[7], 2, 3);
            DeviceState = (Controls.AudioDeviceState)BitManipulation.GetBits(rxBuffer[7], 4, 6);
            WarningFlag = BitManipulation.GetBoolean(rxBuffer[7], 7);
        }
    }
}
