using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;
namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Represents the MelmeTec Audio DataPage 2 -- 0x02
    /// </summary>
    public class DeviceAvailabilityPage : DataPage
    {
        #region Public Properties
        /// <summary>
        /// Datapage 2 -- 0x02
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// If certain factors like the Call Notification or Text Notification are supported, what is the state we are in?
        /// </summary>
        [DisplayName("Current Notifications"), Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public CurrentNotifications CurrentNotifications { get; internal set; }

        /// <summary>
        /// Features supported by the ANT+ master controllable device.
        /// </summary>
        [DisplayName("Device Capabilities"), Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public DeviceCapabilities DeviceCapabilities { get; internal set; }

        private byte sequenceNumber;
        /// <summary>
        /// The sequence number is used to properly acknowledge reception of a command using the <see cref="ControllableDevice.CommandStatusPage"/>.
        /// </summary>
        [DisplayName("Sequence Number")]
        public byte SequenceNumber
        {
            get
            {
                return this.sequenceNumber;
            }

            set
            {
                Set(ref sequenceNumber, value);
            }
        }
        #endregion Public Properties

        /// <summary>
        /// Constructs a new instance of the DeviceAvailabilityPage class.
        /// <para></para>A DeviceAvailability DataPage is used to communicate notifications
        /// and features of the remote ANT+ managed device.
        ///</summary>
        public DeviceAvailabilityPage()
        {
            CurrentNotifications = new CurrentNotifications();
            DeviceCapabilities = new DeviceCapabilities();
        }

        #region Encode and Decode
        /// <summary>
        /// Encodes the values of this class into a byte array to be sent over ANT.
        /// </summary>
        /// <param name="txBuffer">The buffer to be acted on by this function. The values of this data page are stored in it</param>
        public override void Encode(byte[] txBuffer)
        {
            // Byte 1 holds the notification flags, byte 2 the echoed sequence number, and bytes
            // 6-7 the capability flags; every other bit is reserved zero.
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[1], 0, CurrentNotifications.CallNotification);
            BitManipulation.SetBit(ref txBuffer[1], 1, CurrentNotifications.TextNotification);
            BitManipulation.SetBit(ref txBuffer[1], 7, CurrentNotifications.MaximumNumberOfRemotesConnected);
            // Bytes 2 to 7 are zeroed before any bits are set so that no stale data from an
            // earlier page survives; the sequence number overwrites byte 2 afterwards.
            txBuffer[2] = ReservedZeroes;
            txBuffer[3] = ReservedZeroes;
            txBuffer[4] = ReservedZeroes;
            txBuffer[5] = ReservedZeroes;
            txBuffer[6] = ReservedZeroes;
            txBuffer[7] = ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[7], 0, DeviceCapabilities.AudioControlSupported);
            txBuffer[2] = SequenceNumber;
            // The only flag in byte 6 is bit 7; bits 0-7 of byte 7 each hold one capability.
            BitManipulation.SetBit(ref txBuffer[6], 7, DeviceCapabilities.BurstCommandId3Supported);
            BitManipulation.SetBit(ref txBuffer[7], 1, DeviceCapabilities.CallControlSupported);
            BitManipulation.SetBit(ref txBuffer[7], 2, DeviceCapabilities.TextControlSupported);
            BitManipulation.SetBit(ref txBuffer[7], 7, DeviceCapabilities.HubFunctionalitySupported);
            BitManipulation.SetBit(ref txBuffer[7], 3, DeviceCapabilities.KeypadControlSupported);
            BitManipulation.SetBit(ref txBuffer[7], 4, DeviceCapabilities.GenericControlSupported);
            BitManipulation.SetBit(ref txBuffer[7], 5, DeviceCapabilities.VideoControlSupported);
            BitManipulation.SetBit(ref txBuffer[7], 6, DeviceCapabilities.BurstCommandSupported);
        }

        /// <summary>
        /// Decodes the values stored in the byte array into the properties of this class.
        /// </summary>
        /// <param name="rxBuffer">The buffer to be acted on by this function. The values stored in it are given to the properties of this class</param>
        public override void Decode(byte[] rxBuffer)
        {
            CurrentNotifications.CallNotification = BitManipulation.GetBoolean(rxBuffer[1], 0);
            CurrentNotifications.TextNotification = BitManipulation.GetBoolean(rxBuffer[1], 1);
            // The sequence number is what a remote compares against the number it sent, to learn
            // its command was seen.
            SequenceNumber = rxBuffer[2];
            CurrentNotifications.MaximumNumberOfRemotesConnected = BitManipulation.GetBoolean(rxBuffer[1], 7);
            DeviceCapabilities.AudioControlSupported = BitManipulation.GetBoolean(rxBuffer[7], 0);
            DeviceCapabilities.BurstCommandId3Supported = BitManipulation.GetBoolean(rxBuffer[6], 7);
            DeviceCapabilities.CallControlSupported = BitManipulation.GetBoolean(rxBuffer[7], 1);
            DeviceCapabilities.TextControlSupported = BitManipulation.GetBoolean(rxBuffer[7], 2);
            DeviceCapabilities.HubFunctionalitySupported = BitManipulation.GetBoolean(rxBuffer[7], 7);
            DeviceCapabilities.KeypadControlSupported = BitManipulation.GetBoolean(rxBuffer[7], 3);
            DeviceCapabilities.GenericControlSupported = BitManipulation.GetBoolean(rxBuffer[7], 4);
            DeviceCapabilities.VideoControlSupported = BitManipulation.GetBoolean(rxBuffer[7], 5);
            DeviceCapabilities.BurstCommandSupported = BitManipulation.GetBoolean(rxBuffer[7], 6);
        }
        #endregion Encode and Decode
    }
}
