using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Controls;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// ANT+ Control Peripheral Audio Update (Shared) strong-typed data page.
    /// </summary>
    [DisplayName("Peripheral Audio Update (Shared)")]
    public class PeripheralAudioUpdateSharedPage : SharedDataPage
    {
        #region Variables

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
        /// [Byte 1] Data page number.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => 48;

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
        /// [Byte 7, bit 7] Warning flag, written regardless of IsStateUnknown.
        /// </summary>
        [DisplayName("Warning Flag")]
        public bool WarningFlag { get => warningFlag; set { Set(ref warningFlag, value); } }

        /// <summary>
        /// [Byte 7, bits 4-6] Device state.
        /// </summary>
        [DisplayName("Device State")]
        public Controls.AudioDeviceState DeviceState { get => deviceState; set { Set(ref deviceState, value); } }

        /// <summary>
        /// When true, Encode writes the unknown marker into bits 0-6 in place of the three state
        /// fields.
        /// </summary>
        public bool IsStateUnknown { get => isStateUnknown; set { Set(ref isStateUnknown, value); } }

        #endregion Properties

        /// <summary>
        /// ANT+ Control Peripheral Audio Update (Shared) strong-typed data page.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            // The shared form puts the shared address in byte 0 and the page number in byte 1, the
            // reverse of the plain page; swapping them breaks interop with the plain form.
            txBuffer[0] = SharedAddress;
            txBuffer[1] = DataPageNumber;
            txBuffer[2] = Volume;
            txBuffer[3] = BitManipulation.GetByte0(TotalTrackTime);
            txBuffer[4] = BitManipulation.GetByte1(TotalTrackTime);
            txBuffer[5] = BitManipulation.GetByte0(CurrentTrackTime);
            txBuffer[6] = BitManipulation.GetByte1(CurrentTrackTime);


            // The unknown marker fills bits 0-6 as one value, so it replaces shuffle, repeat and
            // device state rather than combining with them.
            if (IsStateUnknown)
            {
                BitManipulation.SetBits(ref txBuffer[7], 0, 6, (byte)Controls.PeripheralAudioStateUnknown);
            }
            else
            {
                // Bits 0-1 shuffle, 2-3 repeat, 4-6 device state; each value must fit its width or
                // it spills into the next field.
                BitManipulation.SetBits(ref txBuffer[7], 0, 1, (byte)ShuffleState);
                BitManipulation.SetBits(ref txBuffer[7], 2, 3, (byte)RepeatState);
                BitManipulation.SetBits(ref txBuffer[7], 4, 6, (byte)DeviceState);
            }

            // Bit 7 is written in both branches, so the warning flag survives an unknown state.
            BitManipulation.SetBit(ref txBuffer[7], 7, WarningFlag);
        }

        /// <summary>
        /// ANT+ Control Peripheral Audio Update (Shared) strong-typed data page.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            // Byte 1 holds the page number and is not read back; the fixed DataPageNumber is used
            // instead.
            SharedAddress = rxBuffer[0];
            Volume = rxBuffer[2];
            TotalTrackTime = BitManipulation.GetUshort(rxBuffer[3], rxBuffer[4]);
            CurrentTrackTime = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            // The three state fields are still decoded when the state is unknown, so read
            // IsStateUnknown before trusting them.
            IsStateUnknown = BitManipulation.GetBits(rxBuffer[7], 0, 6) == Controls.PeripheralAudioStateUnknown;
            ShuffleState = (Controls.AudioShuffleState)BitManipulation.GetBits(rxBuffer[7], 0, 1);
            RepeatState = (Controls.AudioRepeatState)BitManipulation.GetBits(rxBuffer[7], 2, 3);
            DeviceState = (Controls.AudioDeviceState)BitManipulation.GetBits(rxBuffer[7], 4, 6);
            WarningFlag = BitManipulation.GetBoolean(rxBuffer[7], 7);
        }
    }
}
