using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// ANT+ Control Peripheral Device Information (Shared) strong-typed data page.
    /// </summary>
    [DisplayName("Peripheral Device Information (Shared)")]
    public class PeripheralDeviceInformationSharedPage : SharedDataPage
    {
        #region Variables

        /// <summary>
        /// All revision and model fields default to 1 until set or decoded.
        /// </summary>
        private byte softwareRevision = 1;
        private byte hardwareRevision = 1;
        private byte supplementalSoftwareRevision = 1;
        private ushort modelNumber = 1;

        #endregion Variables

        #region Properties

        /// <summary>
        /// [Byte 1] Data page number.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => 59;

        /// <summary>
        /// [Byte 2]
        /// </summary>
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [DisplayName("Peripheral Device Capabilities")]
        public Controls.PeripheralDeviceCapabilities PeripheralDeviceCapabilities { get; internal set; }

        /// <summary>
        /// [Byte 3-4] Model number assigned by the manufacturer, assumes all unused bits are reserved.
        /// </summary>
        [DisplayName("Model Number")]
        public ushort ModelNumber { get => modelNumber; set { Set(ref modelNumber, value); } }

        /// <summary>
        /// [Byte 5] Hardware revision number.
        /// </summary>
        [DisplayName("Hardware Revision")]
        public byte HardwareRevision { get => hardwareRevision; set { Set(ref hardwareRevision, value); } }

        /// <summary>
        /// [Byte 7] Represents major.minor version number of the primary microprocessor software in compressed numeric format.
        /// </summary>
        [DisplayName("Software Revision")]
        public byte SoftwareRevision { get => softwareRevision; set { Set(ref softwareRevision, value); } }

        /// <summary>
        /// [Byte 6] Supplemental software revision number for products that contain multiple devices or in situations where detailed tracking of software changes is needed for each device within a product.
        /// </summary>
        [DisplayName("Supplemental Software Revision")]
        public byte SupplementalSoftwareRevision { get => supplementalSoftwareRevision; set { Set(ref supplementalSoftwareRevision, value); } }

        #endregion Properties

        /// <summary>
        /// ANT+ Control Peripheral Device Information (Shared) strong-typed data page.
        /// </summary>
        public PeripheralDeviceInformationSharedPage()
        {
            // Created here because Encode and Decode dereference it without a null check.
            PeripheralDeviceCapabilities = new Controls.PeripheralDeviceCapabilities();
        }

        /// <summary>
        /// ANT+ Control Peripheral Device Information (Shared) strong-typed data page.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = SharedAddress;
            txBuffer[1] = DataPageNumber;
            // Byte 2 is cleared first, so only bits 0, 5 and 7 can go out set.
            txBuffer[2] = ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[2], 0, PeripheralDeviceCapabilities.AudioControlSupported);
            BitManipulation.SetBit(ref txBuffer[2], 5, PeripheralDeviceCapabilities.VideoControlSupported);
            BitManipulation.SetBit(ref txBuffer[2], 7, PeripheralDeviceCapabilities.GroupsSupported);
            txBuffer[3] = BitManipulation.GetByte0(ModelNumber);
            txBuffer[4] = BitManipulation.GetByte1(ModelNumber);
            // Byte order is hardware, supplemental, then software revision, not the order the
            // properties are declared in.
            txBuffer[5] = HardwareRevision;
            txBuffer[6] = SupplementalSoftwareRevision;
            txBuffer[7] = SoftwareRevision;
        }

        /// <summary>
        /// ANT+ Control Peripheral Device Information (Shared) strong-typed data page.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            SharedAddress = rxBuffer[0];
            // Decode writes into the existing capabilities object, so anyone holding a reference
            // to it sees the new flags.
            PeripheralDeviceCapabilities.AudioControlSupported = BitManipulation.GetBoolean(rxBuffer[2], 0);
            PeripheralDeviceCapabilities.VideoControlSupported = BitManipulation.GetBoolean(rxBuffer[2], 5);
            PeripheralDeviceCapabilities.GroupsSupported = BitManipulation.GetBoolean(rxBuffer[2], 7);
            ModelNumber = BitManipulation.GetUshort(rxBuffer[3], rxBuffer[4]);
            HardwareRevision = rxBuffer[5];
            SupplementalSoftwareRevision = rxBuffer[6];
            SoftwareRevision = rxBuffer[7];
        }
    }
}
