using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// ANT+ Control Peripheral Video Update (Shared) strong-typed data page.
    /// </summary>
    [DisplayName("Peripheral Video Update (Shared)")]
    public class PeripheralVideoUpdateSharedPage : SharedDataPage
    {
        #region Variables

        private byte volume;
        private bool isMuted;
        private ushort timeRemaining;
        private ushort timeProgressed;
        private Controls.PeripheralVideoDeviceState deviceState;
        private bool warningFlag;

        #endregion Variables

        #region Properties

        /// <summary>
        /// [Byte 1] Data page number.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => 54;

        /// <summary>
        /// [Byte 2] The percentage of insertion of the audio signal.
        /// </summary>
        [DisplayName("Volume (%)")]
        public byte Volume { get => volume; set { Set(ref volume, value); } }

        /// <summary>
        /// [Byte 2] Whether the audio signal is muted.
        /// </summary>
        [DisplayName("Is Muted")]
        public bool IsMuted { get => isMuted; set { Set(ref isMuted, value); } }

        /// <summary>
        /// [Byte 3-4] The remaining play time of the current video in seconds. LSB first.
        /// </summary>
        [DisplayName("Time Remaining (s)")]
        public ushort TimeRemaining { get => timeRemaining; set { Set(ref timeRemaining, value); } }

        /// <summary>
        /// [Byte 5-6] The elapsed play time of the current video in seconds. LSB first.
        /// </summary>
        [DisplayName("Time Progressed (s)")]
        public ushort TimeProgressed { get => timeProgressed; set { Set(ref timeProgressed, value); } }

        /// <summary>
        /// [Byte 7, bits 0-6] Video device state.
        /// </summary>
        [DisplayName("State")]
        public Controls.PeripheralVideoDeviceState State { get => deviceState; set { Set(ref deviceState, value); } }

        /// <summary>
        /// [Byte 7, bit 7] Warning flag.
        /// </summary>
        [DisplayName("Warning Flag")]
        public bool WarningFlag { get => warningFlag; set { Set(ref warningFlag, value); } }

        #endregion Properties

        /// <summary>
        /// ANT+ Control Peripheral Video Update (Shared) strong-typed data page.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = SharedAddress;
            txBuffer[1] = DataPageNumber;
            // Volume uses only bits 0-6, so values above 127 cannot be sent; bit 7 carries mute.
            BitManipulation.SetBits(ref txBuffer[2], 0, 6, Volume);
            BitManipulation.SetBit(ref txBuffer[2], 7, IsMuted);
            txBuffer[3] = BitManipulation.GetByte0(TimeRemaining);
            txBuffer[4] = BitManipulation.GetByte1(TimeRemaining);
            txBuffer[5] = BitManipulation.GetByte0(TimeProgressed);
            txBuffer[6] = BitManipulation.GetByte1(TimeProgressed);
            // State shares byte 7 with the warning flag in bit 7, so it must fit in seven bits.
            BitManipulation.SetBits(ref txBuffer[7], 0, 6, (byte)State);
            BitManipulation.SetBit(ref txBuffer[7], 7, WarningFlag);
        }

        /// <summary>
        /// ANT+ Control Peripheral Video Update (Shared) strong-typed data page.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            SharedAddress = rxBuffer[0];
            // Decoded volume never exceeds 127, because bit 7 is read separately as the mute flag.
            Volume = BitManipulation.GetBits(rxBuffer[2], 0, 6);
            IsMuted = BitManipulation.GetBoolean(rxBuffer[2], 7);
            TimeRemaining = BitManipulation.GetUshort(rxBuffer[3], rxBuffer[4]);
            TimeProgressed = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);
            State = (Controls.PeripheralVideoDeviceState)BitManipulation.GetBits(rxBuffer[7], 0, 6);
            WarningFlag = BitManipulation.GetBoolean(rxBuffer[7], 7);
        }
    }
}
