using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// ANT+ Control Peripheral Device ID (Shared) strong-typed data page.
    /// </summary>
    [DisplayName("Peripheral Device ID (Shared)")]
    public class PeripheralDeviceIdSharedPage : SharedDataPage
    {
        #region Variables

        /// <summary>
        /// Defaults used until Decode or a caller overwrites them.
        /// </summary>
        private ushort manufacturerIdentification = 15;
        private uint serialNumber = 33669;

        #endregion Variables

        #region Properties

        /// <summary>
        /// [Byte 1] Data page number.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => 58;

        /// <summary>
        /// [Byte 2-3] Manufacturer Identification number corresponding to the manufacturer of the peripheral device configuring the device that is slaved.
        /// </summary>
        [DisplayName("Manufacturer Identification")]
        public ushort ManufacturerIdentification { get => manufacturerIdentification; set { Set(ref manufacturerIdentification, value); } }

        /// <summary>
        /// [Byte 4-7] Serial number of the peripheral device. LSB first.
        /// </summary>
        [DisplayName("Serial Number")]
        public uint SerialNumber { get => serialNumber; set { Set(ref serialNumber, value); } }

        #endregion Properties

        /// <summary>
        /// ANT+ Control Peripheral Device ID (Shared) strong-typed data page.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            // Shared form: shared address first, page number second.
            txBuffer[0] = SharedAddress;
            txBuffer[1] = DataPageNumber;
            // Both values go out least significant byte first; Decode reassembles them in the same
            // order.
            txBuffer[2] = BitManipulation.GetByte0(ManufacturerIdentification);
            txBuffer[3] = BitManipulation.GetByte1(ManufacturerIdentification);
            txBuffer[4] = BitManipulation.GetByte0(SerialNumber);
            txBuffer[5] = BitManipulation.GetByte1(SerialNumber);
            txBuffer[6] = BitManipulation.GetByte2(SerialNumber);
            txBuffer[7] = BitManipulation.GetByte3(SerialNumber);
        }

        /// <summary>
        /// ANT+ Control Peripheral Device ID (Shared) strong-typed data page.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            SharedAddress = rxBuffer[0];
            ManufacturerIdentification = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
            // Bytes 4-7 are passed LSB first, so a serial of 0x00008385 arrives as 85 83 00 00.
            SerialNumber = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }
    }
}
