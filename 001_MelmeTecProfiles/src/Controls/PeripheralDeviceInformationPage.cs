using System;

using System.ComponentModel;

using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;

using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Communicates the capabilities of a peripheral devices
    /// </summary>
    [DisplayName("Peripheral Device Information")]    
    public class PeripheralDeviceInformationPage : DataPage
    {
        private byte softwareRevision = 0x01; //Software version for development or trial products

        /// <summary>
        /// ANT defined application software revision number.
        /// </summary>
        [DisplayName("Software Revision")]
        public byte SoftwareRevision
        {
            get { return softwareRevision; }
            set { Set(ref softwareRevision, value); }
        }

        private byte hardwareRevision = 0x01; //Hardware version for development or trial products

        /// <summary>
        /// ANT defined device hardware revision number
        /// </summary>
        [DisplayName("Hardware Revision")]
        public byte HardwareRevision
        {
            get { return hardwareRevision; }
            set { Set(ref hardwareRevision, value); }
        }

        private ushort modelNumber = 0x01; //Model identification value (ANT defined) for development or trial product

        /// <summary>
        /// ANT defined device model number
        /// </summary>
        [DisplayName("Model Number")]
        public ushort ModelNumber
        {
            get { return modelNumber; }
            set { Set(ref modelNumber, value); }
        }

        private byte supplementalSoftwareRevision = 0x01; //Version numbers set by the developer

        /// <summary>
        /// ANT defined supplemental application software revision number
        /// </summary>
        [DisplayName("Supplemental Software Revision")]
        public byte SupplementalSoftwareRevision
        {
            get { return supplementalSoftwareRevision; }
            set { Set(ref supplementalSoftwareRevision, value); }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PeripheralDeviceInformationPage()
        {
            PeripheralDeviceCapabilities = new PeripheralDeviceCapabilities();
        }

        /// <summary>
        /// Device’s data page number
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 59; }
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
        /// Command capabilities of the peripheral device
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
            /* ANT Message Block */
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = SharedAddress;
            // Byte 2 is cleared first, so only bits 0, 5 and 7 can go out set.
            txBuffer[2] = DataPage.ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[2], 0, PeripheralDeviceCapabilities.AudioControlSupported); //Command capabilities of the peripheral device
            BitManipulation.SetBit(ref txBuffer[2], 5, PeripheralDeviceCapabilities.VideoControlSupported); //Command capabilities of the peripheral device
            BitManipulation.SetBit(ref txBuffer[2], 7, PeripheralDeviceCapabilities.GroupsSupported); //Command capabilities of the peripheral device
            // The model number goes into bytes 3 and 4, low byte first. Model 0x0001 is sent as
            // 0x01, 0x00.
            txBuffer[3] = BitManipulation.GetByte0((uint)ModelNumber);
            txBuffer[4] = BitManipulation.GetByte1((uint)ModelNumber);
            txBuffer[5] = HardwareRevision;
            // The byte order is hardware, then supplemental software, then software revision.
            // Decode reads them back in that same order, so change both methods together.
            txBuffer[6] = SupplementalSoftwareRevision;
            txBuffer[7] = SoftwareRevision;
        }

        /// <summary>
        /// <see cref="DataPage.Decode(byte[])"/>
        /// </summary>
        /// <param name="rxBuffer"> <see cref="DataPage.Decode(byte[])"/></param>
        public override void Decode(byte[] rxBuffer)
        {
            /* Loaded Page Content */
            SharedAddress = rxBuffer[1];
            // These bit positions must match Encode (0, 5 and 7). If they differ, a page that is
            // encoded and then decoded comes back with the wrong flags.
            PeripheralDeviceCapabilities.AudioControlSupported = BitManipulation.GetBoolean(rxBuffer[2], 0); //Command capabilities of the peripheral device
            PeripheralDeviceCapabilities.VideoControlSupported = BitManipulation.GetBoolean(rxBuffer[2], 5); //Command capabilities of the peripheral device
            PeripheralDeviceCapabilities.GroupsSupported = BitManipulation.GetBoolean(rxBuffer[2], 7); //Command capabilities of the peripheral device
            ModelNumber = BitManipulation.GetUshort(rxBuffer[3], rxBuffer[4]);
            HardwareRevision = rxBuffer[5];
            SupplementalSoftwareRevision = rxBuffer[6];
            SoftwareRevision = rxBuffer[7];
        }
    }
}
