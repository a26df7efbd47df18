using MelmeTec.Profiles.Components;
using System.ComponentModel;

namespace MelmeTec.Profiles.Common
{
    /// <summary>
    /// Common page 76 (0x4C) - Mode Settings, sent by a display to tell the sensor the sport it is
    /// used for.
    /// </summary>
    [DisplayName("Mode Settings")]
    public class ModeSettingsPage : DataPage
    {
        private byte sportMode;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 76; } }

        /// <summary>
        /// 0 generic, 1 running, 2 cycling, 3 swimming.
        /// </summary>
        [DisplayName("Sport Mode")]
        public byte SportMode
        {
            get { return sportMode; }
            set { this.Set(ref sportMode, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Bytes 1 to 6 are reserved.
            for (int i = 1; i < 7; i++)
                txBuffer[i] = DataPage.ReservedOnes;
            txBuffer[7] = SportMode;
        }

        public override void Decode(byte[] rxBuffer)
        {
            SportMode = rxBuffer[7];
        }
    }
}
