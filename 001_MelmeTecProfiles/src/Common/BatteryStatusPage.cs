using System;
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using System.ComponentModel;

namespace MelmeTec.Profiles.Common
{
    /// <summary>
    /// Common page 82 (0x52) - Battery Status
    /// </summary>
    [DisplayName("Battery Status")]
    public class BatteryStatusPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return (byte)Common.DefinedPages.BatteryStatus; } }

        /// <summary>
        /// Operating time in units of the operating time resolution.
        /// </summary>
        private UInt32 cumulativeOperatingTime;

        /// <summary>
        /// Operating time in units of the operating time resolution.
        /// </summary>
        [DisplayName("Cumulative Operating Time (per resolution)")]
        public UInt32 CumulativeOperatingTime
        {
            get { return cumulativeOperatingTime; }
            set { this.Set(ref cumulativeOperatingTime, value); }
        }

        /// <summary>
        /// Number of batteries in the device (defaults to max value). Value must be within [0-15].
        /// </summary>
        [DisplayName("Number of Batteries")]
        public Byte BatteryCount
        {
            // Four bits on the wire: BatteryCount is the low nibble of byte 2, so anything above
            // 15 would not fit.
            get { return batteryCount; }
            set
            {
                // The limit is enforced here as well, so Decode cannot produce an out-of-range
                // value. A nibble is never above 15.
                if (value > 15) throw new ArgumentException();
                this.Set(ref batteryCount, value);
            }
        }
        /// <summary>
        /// 0xF is the largest value a nibble can hold, and it is also the default.
        /// </summary>
        private byte batteryCount = 0xF;

        /// <summary>
        /// Value must be within [0-15].
        /// </summary>
        [DisplayName("Battery Identifier")]
        public Byte BatteryIdentifier
        {
            get { return batteryIdentifier; }
            set
            {
                // This becomes the high nibble of byte 2. For example, id 2 with count 3 gives
                // 0x23.
                if (value > 15) throw new ArgumentException();
                this.Set(ref batteryIdentifier, value);
            }
        }
        private byte batteryIdentifier = 0xF;

        [DisplayName("Fractional Battery Voltage (1/256 V)")]
        public Byte FractionalBatteryVoltage
        {
            get { return fractionalBatteryVoltage; }
            set { this.Set(ref fractionalBatteryVoltage, value); }
        }
        /// <summary>
        /// Voltage is coarse plus fractional/256. The defaults give 3 + 0x55/256 = 3 + 85/256,
        /// about 3.33 V.
        /// </summary>
        private Byte fractionalBatteryVoltage = 0x55;

        [DisplayName("Coarse Battery Voltage (V)")]
        public Byte CoarseBatteryVoltage
        {
            get { return coarseBatteryVoltage; }
            set { this.Set(ref coarseBatteryVoltage, value); }
        }
        /// <summary>
        /// Only bits 0 to 3 of byte 7 are written, so values above 15 do not fit the field.
        /// </summary>
        private Byte coarseBatteryVoltage = 3;

        [DisplayName("Battery Status")]
        public Common.BatteryStatus BatteryStatus
        {
            get { return batteryStatus; }
            set { this.Set(ref batteryStatus, value); }
        }
        private Common.BatteryStatus batteryStatus = Common.BatteryStatus.New;

        [DisplayName("Cumulative Operating Time Resolution")]
        public Common.Resolution CumulativeOperatingTimeResolution
        {
            get { return cumulativeOperatingTimeResolution; }
            set { this.Set(ref cumulativeOperatingTimeResolution, value);   }
        }
        private Common.Resolution cumulativeOperatingTimeResolution;

        /// <summary>
        /// Encodes operating time in the specified resolution into a byte array.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            // Convert operating time resolution into a bit
            bool bitOperatingTimeResolution;
            // Bit 7 of byte 7 set means TwoSeconds. Decode maps it back the same way, so the
            // enum's numeric values are not used for this bit.
            if (CumulativeOperatingTimeResolution == Common.Resolution.TwoSeconds)
                bitOperatingTimeResolution = true;
            else
                bitOperatingTimeResolution = false;

            // Set the page data
            txBuffer[0] = DataPageNumber;
            // Byte 1 is reserved and always sent as 0xFF.
            txBuffer[1] = DataPage.ReservedOnes;
            
            //Set the lower nibble to the battery count, and the upper nibble to the battery id
            BitManipulation.SetLowNibble(ref txBuffer[2], BatteryCount);
            BitManipulation.SetHighNibble(ref txBuffer[2], BatteryIdentifier);
            
            // Operating time is sent in 24 bits, little-endian. Byte 3 of the value is dropped, so
            // anything above 0xFFFFFF is truncated on the wire.
            txBuffer[3] = BitManipulation.GetByte0(CumulativeOperatingTime);
            txBuffer[4] = BitManipulation.GetByte1(CumulativeOperatingTime);
            txBuffer[5] = BitManipulation.GetByte2(CumulativeOperatingTime);
            txBuffer[6] = FractionalBatteryVoltage;

            //Set bits 0 through 3 to the Coarse Battery Voltage
            BitManipulation.SetBits(ref txBuffer[7], 0, 3, CoarseBatteryVoltage);
            //Set bits 4,5, and 6 to battery status
            BitManipulation.SetBits(ref txBuffer[7], 4, 6, (byte)BatteryStatus);
            //Set bit 7 to the operating time resolution
            BitManipulation.SetBit(ref txBuffer[7], 7, bitOperatingTimeResolution);
        }

        /// <summary>
        /// Bytes 0 and 1 are not read, so the page number is not checked here.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            // Initialize data
            BatteryCount = BitManipulation.GetLowNibble(rxBuffer[2]);
            BatteryIdentifier = BitManipulation.GetHighNibble(rxBuffer[2]);
            // A zero is passed as the top byte, so decoded times are always at most 0xFFFFFF.
            CumulativeOperatingTime = BitManipulation.GetUint(rxBuffer[3], rxBuffer[4], rxBuffer[5], 0);
            FractionalBatteryVoltage = rxBuffer[6];
            CoarseBatteryVoltage = BitManipulation.GetBits(rxBuffer[7], 0, 3);
            // This is a 3-bit field cast to the enum. Values 0 and 6 have no named member but are
            // still accepted.
            BatteryStatus = (Common.BatteryStatus)BitManipulation.GetBits(rxBuffer[7], 4, 6);

            // Convert operating time byte into a resolution enum.
            if (BitManipulation.GetBoolean(rxBuffer[7], 7))
                CumulativeOperatingTimeResolution = Common.Resolution.TwoSeconds;
            else
                CumulativeOperatingTimeResolution = Common.Resolution.SixteenSeconds;
        }
    }
}
