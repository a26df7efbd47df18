/*
 * Models the battery status data page (number 4) for the bike cadence profile and moves it in and
 * out of a byte buffer. Encode and Decode first call the DefaultDataPage base. They then handle
 * byte 0 (the page number), byte 2 (the fractional voltage) and byte 3. Byte 3 holds the coarse
 * voltage in its low nibble and the battery status in its high nibble.
 */
using System;
using System.ComponentModel;
using MelmeTec.Utils;
using static MelmeTec.Profiles.BikeCadence.BikeCadence;

namespace MelmeTec.Profiles.BikeCadence
{
    [DisplayName("Battery Status")]
    public class BatteryStatusPage : DefaultDataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 0x4;
            }
        }

        private byte fractionalBatteryVoltage;
        [DisplayName("Fractional Battery Voltage")]
        public byte FractionalBatteryVoltage
        {
            get { return fractionalBatteryVoltage; }
            set { Set(ref fractionalBatteryVoltage, value); }
        }

        private byte coarseBatteryVoltage;
        [DisplayName("Coarse Battery Voltage")]
        public byte CoarseBatteryVoltage
        {
            get { return coarseBatteryVoltage; }
            set
            {
                // The coarse voltage shares byte 3 with the status, so only values 0–15 fit its
                // nibble. Larger values throw rather than spill into the status bits. Decode reads
                // a single nibble, so it never trips this check.
                if (value > 15)
                {
                    throw new ArgumentException();
                }

                Set(ref coarseBatteryVoltage, value);
            }
        }

        private BatteryStatus batteryStatus = BatteryStatus.New;
        [DisplayName("Coarse Battery Voltage")]
        public BatteryStatus BatteryStatus
        {
            get { return batteryStatus; }
            set { Set(ref batteryStatus, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            // This runs before the page-specific writes, so bytes 0, 2 and 3 end up with this
            // page's values whatever the base puts there.
            base.Encode(txBuffer);
            txBuffer[0] = DataPageNumber;
            txBuffer[2] = FractionalBatteryVoltage;
            // For example, a coarse voltage of 3 and a status value of 2 make byte 3 0x23.
            BitManipulation.SetLowNibble(ref txBuffer[3], CoarseBatteryVoltage);
            BitManipulation.SetHighNibble(ref txBuffer[3], (byte)BatteryStatus);
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            FractionalBatteryVoltage = rxBuffer[2];
            CoarseBatteryVoltage = rxBuffer[3].GetLowNibble();
            BatteryStatus = (BatteryStatus)rxBuffer[3].GetHighNibble();
        }
    }
}
