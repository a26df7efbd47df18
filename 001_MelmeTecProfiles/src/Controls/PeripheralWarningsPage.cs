/*
 * Maps a peripheral warnings data page, number 56, between an eight-byte buffer and bindable
 * properties, with each value set through Set. Encode writes every byte from 0 to 7. Decode reads
 * back the address, memory, file count and battery fields. It skips the page number, the reserved
 * bytes 2-3 and bit 7, so it does not check that the buffer actually holds page 56.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// ANT+ Control Peripheral Warnings Page  strong-typed data page.
    /// </summary>
    [DisplayName("Peripheral Warnings Page")]
    public class PeripheralWarningsPage : DataPage
    {
        #region Variables

        private byte sharedAddress;
        private byte memoryUsed;
        private ushort numberStoredFiles;
        /// <summary>
        /// A new page starts with coarse voltage 3 and status New until Decode or a caller
        /// overwrites them.
        /// </summary>
        private byte coarseBatteryVoltage = 3;
        private Common.Common.BatteryStatus batteryStatus = Common.Common.BatteryStatus.New;

        #endregion Variables

        #region Properties

        /// <summary>
        /// [Byte 0] Data page number.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => 56;

        /// <summary>
        /// [Byte 1] Shared Address.
        /// </summary>
        [DisplayName("Shared Address")]
        public byte SharedAddress { get => sharedAddress; set { Set(ref sharedAddress, value); } }

        /// <summary>
        /// [Byte 4] Memory Used.
        /// </summary>
        [DisplayName("Memory Used (0.5%)")]
        public byte MemoryUsed { get => memoryUsed; set { Set(ref memoryUsed, value); } }

        /// <summary>
        /// [Byte 5-6] Number of stored files. LSB first.
        /// </summary>
        [DisplayName("Number of Stored Files")]
        public ushort NumberStoredFiles { get => numberStoredFiles; set { Set(ref numberStoredFiles, value); } }

        /// <summary>
        /// [Byte 7] Coarse Battery Voltage.
        /// </summary>
        [DisplayName("Coarse Battery Voltage (V)")]
        public byte CoarseBatteryVoltage { get => coarseBatteryVoltage; set { Set(ref coarseBatteryVoltage, value); } }

        /// <summary>
        /// [Byte 7] Battery Status.
        /// </summary>
        [DisplayName("Battery Status")]
        public Common.Common.BatteryStatus BatteryStatus { get => batteryStatus; set { Set(ref batteryStatus, value); } }

        #endregion Properties

        /// <summary>
        /// ANT+ Control Peripheral Warnings Page.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = SharedAddress;
            // Bytes 2 and 3 carry no field; they are filled with the base class's reserved-ones
            // value and are never read back.
            txBuffer[2] = ReservedOnes;
            txBuffer[3] = ReservedOnes;
            txBuffer[4] = MemoryUsed;
            // Little-endian split: 300 files (0x012C) goes out as byte 5 = 0x2C and byte 6 = 0x01.
            txBuffer[5] = BitManipulation.GetByte0(NumberStoredFiles);
            txBuffer[6] = BitManipulation.GetByte1(NumberStoredFiles);

            // Byte 7 packs two fields. Coarse voltage takes bits 0-3, so only 0-15 survives a
            // round trip. Battery status takes bits 4-6, so only enum values 0-7 survive.
            BitManipulation.SetBits(ref txBuffer[7], 0, 3, CoarseBatteryVoltage);
            BitManipulation.SetBits(ref txBuffer[7], 4, 6, (byte)BatteryStatus);

            // Bit 7 is written as false explicitly rather than left as whatever the buffer already
            // held there.
            BitManipulation.SetBit(ref txBuffer[7], 7, false);
        }

        /// <summary>
        /// ANT+ Control Peripheral Warnings Page.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            SharedAddress = rxBuffer[1];
            MemoryUsed = rxBuffer[4];
            NumberStoredFiles = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[6]);

            CoarseBatteryVoltage = BitManipulation.GetBits(rxBuffer[7], 0, 3);
            BatteryStatus = (Common.Common.BatteryStatus)BitManipulation.GetBits(rxBuffer[7], 4, 6);
        }
    }
}
