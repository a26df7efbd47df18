/*
 * Runs the receiving side of an ANT channel for a suspension sensor: it turns incoming packets
 * into typed data pages and keeps the latest of each in bindable properties, and it sends damping
 * commands and page requests back. The constructor fills the channel parameters from the
 * Suspension constants, then builds the slave channel, the page parser and the page sender, and
 * subscribes HandleReceive and HandleSensorFound. Nothing arrives until TurnOn opens the channel.
 * Each received buffer goes to the page sender first and then to the parser, and the parsed page
 * is routed at run time to the HandlePage overload that matches its type. Close turns the channel
 * off and then disposes it.
 */
using System;
using MelmeTec.Profiles.Components;
using System.ComponentModel;
using MelmeTec.Profiles.Common;
using MelmeTec.Types;
using static MelmeTec.Profiles.Suspension.Suspension;
using static MelmeTec.Profiles.Common.Common;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.Suspension
{
    [ProfileInformation(Icon = "SuspensionIcon132.png", Version = "1.0")]
    [DisplayName("Suspension Display")]
    public class SuspensionDisplay : Profile
    {
        /// <summary>
        /// The raw channel is kept only to report its channel number; opening, closing and sending
        /// all go through slaveChannel.
        /// </summary>
        private readonly ANT_Managed_Library.ANT_Channel antChannel;
        private readonly BroadcastAntSlave<ushort> slaveChannel;
        private uint extendedDeviceNumber;
        private Suspension.SuspensionDeviceSettings forkDeviceSettings;
        private Suspension.SuspensionDeviceSettings rearShockDeviceSettings;
        private SuspensionStatusDataPage suspensionStatus;
        private ManufacturerIdentificationPage manufacturerID;
        private ProductInformationPage productInformation;
        private BatteryStatusPage batteryStatus;
        private readonly PageParser pageParser;
        private readonly PageSenderSlave pageSender;
        /// <summary>
        /// Starts at 0 and goes up by one after each send built from raw bytes; being a byte, it
        /// wraps from 255 back to 0 under C#'s default unchecked arithmetic.
        /// </summary>
        private byte commandSequenceNumber;
        private ushort slaveSerialNumber;

        /// <summary>
        /// Builds a new one-element array on each read, holding the number of the single channel
        /// this profile uses.
        /// </summary>
        [Browsable(false)]
        public override byte[] ChannelNumbers => new byte[] { this.antChannel.getChannelNum() };
        [DisplayName("Channel Parameters")]
        [Category("ANT Channel Configuration")]
        [ExpandableObject]
        public SlaveChannelParameters<ushort> ChannelParameters { get; private set; }
        [DisplayName("Suspension Status")]
        [Category("Data Pages")]
        [ExpandableObject]
        public SuspensionStatusDataPage SuspensionStatus
        {
            get { return this.suspensionStatus; }
            private set
            {
                this.Set(ref this.suspensionStatus, value, "SuspensionStatus");
            }
        }
        [DisplayName("Fork Device Settings")]
        [Category("Suspension Device Settings")]
        [ExpandableObject]
        public SuspensionDeviceSettings ForkDeviceSettings
        {
            get { return this.forkDeviceSettings; }
            internal set
            {
                this.Set(ref this.forkDeviceSettings, value, "ForkDeviceSettings");
            }
        }
        [DisplayName("Rear Shock Device Settings")]
        [Category("Suspension Device Settings")]
        [ExpandableObject]
        public SuspensionDeviceSettings RearShockDeviceSettings
        {
            get { return this.rearShockDeviceSettings; }
            internal set
            {
                this.Set(ref this.rearShockDeviceSettings, value, "RearShockDeviceSettings");
            }
        }

        [DisplayName("Manufacturer ID")]
        [Category("Common Pages")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerID
        {
            get { return this.manufacturerID; }
            private set
            {
                this.Set(ref this.manufacturerID, value, "ManufacturerID");
            }
        }
        [DisplayName("Product Information")]
        [Category("Common Pages")]
        [ExpandableObject]
        public ProductInformationPage ProductInformation
        {
            get { return this.productInformation; }
            private set
            {
                this.Set(ref this.productInformation, value, "ProductInformation");
            }
        }
        [DisplayName("Battery Status")]
        [Category("Common Pages")]
        [ExpandableObject]
        public BatteryStatusPage BatteryStatus
        {
            get { return this.batteryStatus; }
            private set
            {
                this.Set(ref this.batteryStatus, value, "BatteryStatus");
            }
        }

        [DisplayName("Slave Serial  Number")]
        [Category("Configuration")]
        public ushort SlaveSerialNumber
        {
            get { return this.slaveSerialNumber; }
            set
            {
                this.Set(ref this.slaveSerialNumber, value, "SlaveSerialNumber");
            }
        }

        [DisplayName("Extended Device Number")]
        [Category("Calculated Data")]
        public uint ExtendedDeviceNumber
        {
            get { return this.extendedDeviceNumber; }
            private set
            {
                this.Set(ref this.extendedDeviceNumber, value, "ExtendedDeviceNumber");
            }
        }

        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does not
        /// throw a null reference.
        /// </summary>
        public event Action<ushort, byte> SuspensionSensorFound = delegate { };
        /// <summary>
        /// Subscriptions are passed straight to the slave channel, so this class keeps no delegate
        /// of its own for status changes.
        /// </summary>
        public event Action<ChannelStatus> ChannelStatusChanged
        {
            add
            {
                this.slaveChannel.ChannelStatusChanged += value;
            }
            remove
            {
                this.slaveChannel.ChannelStatusChanged -= value;
            }
        }

        public event Action<DataPage> DataPageReceived = delegate { };
        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = delegate { };
        public event Action<ManufacturerIdentificationPage> ManufacturerIdentificationPageReceived = delegate { };
        public event Action<ProductInformationPage> ProductInformationPageReceived = delegate { };
        public event Action<BatteryStatusPage> BatteryStatusPageReceived = delegate { };
        public event Action<SuspensionStatusDataPage> SuspensionStatusDataPageReceived = delegate { };

        /// <summary>
        /// The parameters must be filled in before BroadcastAntSlave is built, because it takes
        /// them in its constructor.
        /// </summary>
        public SuspensionDisplay(ANT_Managed_Library.ANT_Channel channel, Network network)
        {
            this.antChannel = channel;
            this.ChannelParameters = new SlaveChannelParameters<ushort>();
            this.ChannelParameters.ChannelPeriod = Suspension.ChannelPeriod;
            this.ChannelParameters.DeviceType = Suspension.DeviceType;
            this.ChannelParameters.RadioFrequency = network.RadioFrequency;
            this.slaveChannel = new BroadcastAntSlave<ushort>(this.ChannelParameters, antChannel, network);
            this.LogSources.Add(this.slaveChannel);

            this.pageParser = new PageParser();
            this.pageParser.AddPage(new SuspensionStatusDataPage());
            this.pageParser.AddPage(new ManufacturerIdentificationPage());
            this.pageParser.AddPage(new ProductInformationPage());
            this.pageParser.AddPage(new BatteryStatusPage());
            // With this set, pages outside the four registered types are parsed as
            // ManufacturerSpecificPage and reach the matching HandlePage overload.
            this.pageParser.AllowManufacturerSpecificPages = true;
            this.pageSender = new PageSenderSlave(this.slaveChannel);
            this.LogSources.Add(this.pageSender);
            this.slaveChannel.ReceivedDataPacket += HandleReceive;
            this.slaveChannel.SensorFound += HandleSensorFound;
            this.commandSequenceNumber = 0;
            // Going through the setter raises a change notification for the default of 255; the
            // value is then copied into every command page built from raw bytes.
            this.SlaveSerialNumber = 255;
        }

        /// <summary>
        /// Starts listening for sensor data
        /// </summary>
        public void TurnOn()
        {
            this.slaveChannel.Open();
        }
        /// <summary>
        /// Stops listening for sensor data
        /// </summary>
        public void TurnOff()
        {
            this.slaveChannel.Close();
        }

        /// <summary>
        /// Sends a damping settings page to a suspension sensor.
        /// </summary>
        /// <param name="suspensionDeviceType">Device type
        /// <para>See <see cref="SuspensionDeviceType"/></para>
        /// </param>
        /// <param name="setting">Setting
        /// <para>See <see cref="SuspensionSetting"/></para>
        /// </param>
        /// <param name="settingValue">Setting value</param>
        [Browsable(true)]
        public void SendDampingSettingsPage(byte suspensionDeviceType, byte setting, byte settingValue)
        {
            // The bytes are cast without a range check, so a value outside either enum is passed
            // into the page unchanged.
            var suspensionDevice = (SuspensionDeviceType)suspensionDeviceType;
            var settingInput = (SuspensionSetting)setting;
            var page = new DampingSettingsDataPage(
                this.SlaveSerialNumber,
                this.commandSequenceNumber,
                suspensionDevice,
                settingInput,
                settingValue);
            this.LogEvent($"Sending command with sequence number: {page.CommandSequenceNumber}");
            this.pageSender.SendPage(page, true, 8, true, false, null);
            // The counter is raised only after SendPage returns, so if SendPage throws, the next
            // command reuses the same number; successful calls send 0, then 1, then 2.
            this.commandSequenceNumber++;
        }

        [Browsable(false)]
        public void SendDampingSettingsPage(DampingSettingsDataPage page)
        {
            this.pageSender.SendPage(page, true, 8, true, false, null);
        }

        internal override void Close()
        {
            // The channel is closed before it is disposed.
            TurnOff();
            this.slaveChannel.Dispose();
        }

        /// <summary>
        /// These attributes give the property grid starting values for a new request page: no
        /// acknowledgement, and requested page 82.
        /// </summary>
        [PropertyDefaultValue(typeof(RequestDataPage), "UseAck", false)]
        [PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 82)]
        public void SendDataPageRequest(RequestDataPage requestPage)
        {
            // The log names the ANT-FS session for that command type and the page number for any
            // other request.
            if (requestPage.CommandType == CommandType.RequestAntFs)
                this.LogEvent($"Requesting ANT-FS session");
            else
                this.LogEvent($"Requesting page {requestPage.RequestedPageNumber}");
            this.pageSender.SendPage(requestPage, true, 8, true, false, null);
        }

        /// <summary>
        /// Any exception from the sender, the parser or a handler is caught and logged, so one bad
        /// packet does not stop later packets; after an exception, DataPageReceived is not raised
        /// for that buffer.
        /// </summary>
        private void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                this.pageSender.HandleReceive(rxBuffer);
                // The page is typed as dynamic so the HandlePage overload is chosen from the
                // page's run-time type; a type with no matching overload makes the runtime binder
                // throw, and the catch below logs it.
                dynamic receivedPage = this.pageParser.Parse(rxBuffer);
                this.HandlePage(receivedPage);
                this.DataPageReceived(receivedPage);
            }
            catch (Exception ex)
            {
                this.LogEvent("Error: " + ex.Message + ex.StackTrace);
            }
        }

        private void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            this.LogEvent($"Received manufacturer specific page {receivedPage.DataPageNumber}");
            this.ManufacturerSpecificPageReceived(receivedPage);
        }

        private void HandlePage(SuspensionStatusDataPage page)
        {
            // A null status means no status page has arrived yet, so the log line is written only
            // for the first one.
            if (this.SuspensionStatus == null)
                this.LogEvent("Receiving suspension status data page");
            // The stored status is replaced before the settings are copied.
            this.SuspensionStatus = page;
            // A page that reports both units updates both settings objects with the same values;
            // each object is created on first use with its own fixed device type.
            if (this.SuspensionStatus.SuspensionDeviceType == SuspensionDeviceType.Fork || this.SuspensionStatus.SuspensionDeviceType == SuspensionDeviceType.BothForkAndRearShock)
            {
                if (this.ForkDeviceSettings == null)
                    this.ForkDeviceSettings = new SuspensionDeviceSettings(SuspensionDeviceType.Fork);
                this.ForkDeviceSettings.AutoUnlock = this.SuspensionStatus.AutoUnlock;
                // If the page reports a damping factor above 100, the setter throws after
                // AutoUnlock has already been copied; SuspensionStatusDataPageReceived is then
                // skipped and the error is logged by HandleReceive.
                this.ForkDeviceSettings.DampingFactor = this.SuspensionStatus.DampingFactor;
            }
            if (this.SuspensionStatus.SuspensionDeviceType == SuspensionDeviceType.RearShock || this.SuspensionStatus.SuspensionDeviceType == SuspensionDeviceType.BothForkAndRearShock)
            {
                if (this.RearShockDeviceSettings == null)
                    this.RearShockDeviceSettings = new SuspensionDeviceSettings(SuspensionDeviceType.RearShock);
                this.RearShockDeviceSettings.AutoUnlock = this.SuspensionStatus.AutoUnlock;
                this.RearShockDeviceSettings.DampingFactor = this.SuspensionStatus.DampingFactor;
            }
            this.SuspensionStatusDataPageReceived(page);
        }

        private void HandlePage(BatteryStatusPage page)
        {
            this.LogEvent("Received Battery Status page");
            this.BatteryStatus = page;
            this.BatteryStatusPageReceived(page);
        }

        private void HandlePage(ProductInformationPage page)
        {
            this.LogEvent("Received Product Information page");
            this.ProductInformation = page;
            this.ProductInformationPageReceived(page);
        }

        private void HandlePage(ManufacturerIdentificationPage page)
        {
            this.LogEvent("Received Manufacturer ID page");
            this.ManufacturerID = page;
            this.ManufacturerIdentificationPageReceived(page);
        }

        private void HandleSensorFound(ushort deviceNumber, byte txType)
        {
            // Builds the extended number from the two bytes of the device number, the high nibble
            // of the transmission type and a zero fourth byte, in that argument order, then raises
            // the sensor-found event with the raw values.
            this.ExtendedDeviceNumber = (uint)BitManipulation.GetUint(BitManipulation.GetByte0(deviceNumber), BitManipulation.GetByte1(deviceNumber), BitManipulation.GetHighNibble(txType), 0);
            this.SuspensionSensorFound(deviceNumber, txType);
        }
    }
}
