using System.ComponentModel;

using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Sends all device information to the host and confirms noted peripheral's address assignment (shared address 0xFE).
    /// </summary>
    public class ConfirmAcquirePage : SharedDataPage
    {
        
        /// <summary>
        /// Constructor
        /// </summary>
        public ConfirmAcquirePage()
        {
            // Confirm pages share the 0xFE address with the busy reply and are told apart by the
            // page number, 35.
            SharedAddress = 0xFE;
            PeripheralDeviceCapabilities = new PeripheralDeviceCapabilities();
        }

        /// <summary>
        /// Device’s data page number
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 35; }
        }

        private byte serialNumberLsb;

        /// <summary>
        /// Lower 8 bit value of the full 16 bit serial number previously sent to the hub in the check-in request.
        /// </summary>
        [DisplayName("Serial Number LSB")]
        public byte SerialNumberLsb
        {
            get { return serialNumberLsb; }
            set { Set(ref serialNumberLsb, value); }
        }

        private ushort modelNumber;

        /// <summary>
        /// ANT defined device model number
        /// </summary>
        [DisplayName("Model Number")]
        public ushort ModelNumber
        {
            get { return modelNumber; }
            set { Set(ref modelNumber, value); }
        }

        private byte hardwareRevision;
        
        /// <summary>
        /// ANT defined device hardware revision number
        /// </summary>
        [DisplayName("Hardware Revision")]
        public byte HardwareRevision
        {
            get { return hardwareRevision; }
            set { Set(ref hardwareRevision, value); }
        }

        private byte softwareRevision;
        
        /// <summary>
        /// ANT defined application software revision number.
        /// </summary>
        [DisplayName("Software Revision")]
        public byte SoftwareRevision
        {
            get { return softwareRevision; }
            set { Set(ref softwareRevision, value); }
        }
                
        /// <summary>
        /// Command capabilities of the device
        /// </summary>
        [DisplayName("Peripheral Device Capabilities")]
        [ExpandableObject()]
        public PeripheralDeviceCapabilities PeripheralDeviceCapabilities { get; internal set; }


        /// <summary>
        /// <see cref="DataPage.Encode(byte[])"/>
        /// </summary>
        /// <param name="txBuffer"> <see cref="DataPage.Encode(byte[])"/></param>
        public override void Encode(byte[] txBuffer)
        {
            /* Shared Page Preamble */
            txBuffer[0] = SharedAddress;
            txBuffer[1] = DataPageNumber;
            txBuffer[2] = ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[2], 0, PeripheralDeviceCapabilities.AudioControlSupported); //Command capabilities of the device
            // Keep Encode and Decode matched within this page.
            BitManipulation.SetBit(ref txBuffer[2], 5, PeripheralDeviceCapabilities.VideoControlSupported); //Command capabilities of the device
            BitManipulation.SetBit(ref txBuffer[2], 7, PeripheralDeviceCapabilities.GroupsSupported); //Command capabilities of the device
            // Only the low 8 bits of the serial number are sent back, to match the request.
            txBuffer[3] = SerialNumberLsb;
            // The model number goes into bytes 4 and 5, low byte first.
            txBuffer[4] = BitManipulation.GetByte0((uint)ModelNumber);
            txBuffer[5] = BitManipulation.GetByte1((uint)ModelNumber);
            txBuffer[6] = HardwareRevision;
            txBuffer[7] = SoftwareRevision;
        }

        /// <summary>
        /// <see cref="DataPage.Decode(byte[])"/>
        /// </summary>
        /// <param name="rxBuffer"> <see cref="DataPage.Decode(byte[])"/></param>
        public override void Decode(byte[] rxBuffer)
        {
            /* Loaded Page Content */
            SharedAddress = rxBuffer[0];
            PeripheralDeviceCapabilities.AudioControlSupported = BitManipulation.GetBoolean(rxBuffer[2], 0); //Command capabilities of the device
            // Uses the same bit positions as Encode: 0, 5 and 7.
            PeripheralDeviceCapabilities.VideoControlSupported = BitManipulation.GetBoolean(rxBuffer[2], 5); //Command capabilities of the device
            PeripheralDeviceCapabilities.GroupsSupported = BitManipulation.GetBoolean(rxBuffer[2], 7); //Command capabilities of the device
            SerialNumberLsb = rxBuffer[3];
            ModelNumber = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            HardwareRevision = rxBuffer[6];
            SoftwareRevision = rxBuffer[7];
        }
    }
}
