using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.HeartRate
{
    /// <summary>
    /// Page 7: battery level, fractional and coarse voltage and battery status; bytes 4-7 carry
    /// the heart rate data as in every heart rate page.
    /// </summary>
    [DisplayName("Battery Status")]
    public class BatteryStatusPage : DefaultDataPage
    {
        byte batteryLevel = 0xFF;
        byte fractionalBatteryVoltage;
        byte coarseBatteryVoltage = Common.Common.InvalidBatteryVoltage;
        Common.Common.BatteryStatus batteryStatus = Common.Common.BatteryStatus.Invalid;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get; } = 7;

        /// <summary>
        /// Battery level in percent, 0xFF when not used.
        /// </summary>
        [DisplayName("Battery Level (%)")]
        public byte BatteryLevel { get { return batteryLevel; } set { Set(ref batteryLevel, value); } }

        [DisplayName("Fractional Battery Voltage (1/256 V)")]
        public byte FractionalBatteryVoltage { get { return fractionalBatteryVoltage; } set { Set(ref fractionalBatteryVoltage, value); } }

        [DisplayName("Coarse Battery Voltage (V)")]
        public byte CoarseBatteryVoltage { get { return coarseBatteryVoltage; } set { Set(ref coarseBatteryVoltage, value); } }

        [DisplayName("Battery Status")]
        public Common.Common.BatteryStatus BatteryStatus { get { return batteryStatus; } set { Set(ref batteryStatus, value); } }

        /// <summary>
        /// base.Encode fills bytes 4-7 first; bytes 0-3 are then overwritten.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = BatteryLevel;
            txBuffer[2] = FractionalBatteryVoltage;
            // Bits 0-3 coarse voltage, bits 4-6 status, bit 7 reserved.
            txBuffer[3] = 0;
            BitManipulation.SetBits(ref txBuffer[3], 0, 3, CoarseBatteryVoltage);
            BitManipulation.SetBits(ref txBuffer[3], 4, 6, (byte)BatteryStatus);
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            BatteryLevel = rxBuffer[1];
            FractionalBatteryVoltage = rxBuffer[2];
            CoarseBatteryVoltage = BitManipulation.GetBits(rxBuffer[3], 0, 3);
            BatteryStatus = (Common.Common.BatteryStatus)BitManipulation.GetBits(rxBuffer[3], 4, 6);
        }
    }
}
