using System.ComponentModel;

using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Reports a unique identifier for a peripheral device
    /// </summary>
    [DisplayName("Peripheral Device ID")]    
    public class PeripheralDeviceIdPage : DataPage
    {
        private ushort manufacturerIdentification = 0x0F; //Manufacture identifier for development or trial products
        private uint serialNumber = 0x008385; //Serial number for development or trial products

        /// <summary>
        /// Constructor.
        /// </summary>
        public PeripheralDeviceIdPage() {}

        /// <summary>
        /// Device’s data page number
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 58;
            }
        }

        private byte sharedAddress;

        /// <summary>
        /// Peripheral device’s 8 bit transmission channel identifier
        /// </summary>
        [DisplayName("Shared Address")]
        public byte SharedAddress
        {
            get { return sharedAddress; }
            set { Set(ref sharedAddress, value); }
        }

        /// <summary>
        /// ANT assigned manufacturer identification value helping to identify the manufacturer of the measurement device.
        /// </summary>
        [DisplayName("Manufacturer Identification")]
        public ushort ManufacturerIdentification
        {
            get { return manufacturerIdentification; }
            set { Set(ref manufacturerIdentification, value); }
        }

        /// <summary>
        /// Serial number assigned to the device.
        /// </summary>
        [DisplayName("Serial Number")]
        public uint SerialNumber
        {
            get { return serialNumber; }
            set { Set(ref serialNumber, value); }
        }

        /// <summary>
        /// <see cref="DataPage.Encode(byte[])"/>
        /// </summary>
        /// <param name="txBuffer"> <see cref="DataPage.Encode(byte[])"/></param>
        public override void Encode(byte[] txBuffer)
        {
            /* ANT Message Block */
            txBuffer[0] = DataPageNumber;
            // Byte 1 is the shared address and byte 0 the page number; shared pages swap these
            // two, so this page is encoded as an ordinary data page.
            txBuffer[1] = SharedAddress;
            // Low byte first. A manufacturer ID of 0x000F becomes bytes 0x0F, 0x00.
            txBuffer[2] = BitManipulation.GetByte0((uint)ManufacturerIdentification);
            txBuffer[3] = BitManipulation.GetByte1((uint)ManufacturerIdentification);
            // The 32-bit serial number fills bytes 4 to 7, least significant byte first, so
            // 0x00008385 is sent as 0x85, 0x83, 0x00, 0x00.
            txBuffer[4] = BitManipulation.GetByte0(SerialNumber);
            txBuffer[5] = BitManipulation.GetByte1(SerialNumber);
            txBuffer[6] = BitManipulation.GetByte2(SerialNumber);
            txBuffer[7] = BitManipulation.GetByte3(SerialNumber);
        }

        /// <summary>
        /// <see cref="DataPage.Decode(byte[])"/>
        /// </summary>
        /// <param name="rxBuffer"> <see cref="DataPage.Decode(byte[])"/></param>
        public override void Decode(byte[] rxBuffer)
        {
            /* Loaded Page Content */
            SharedAddress = rxBuffer[1];
            // Decode never reads byte 0, so the page number is neither checked nor stored when
            // decoding.
            ManufacturerIdentification = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
            // Must use the same byte order as Encode, least significant byte first.
            SerialNumber = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }
    }
}
