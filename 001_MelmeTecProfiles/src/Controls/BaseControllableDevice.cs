namespace MelmeTec.Profiles.Controls
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;

    using MelmeTec.Profiles.Common;
    using static MelmeTec.Profiles.Common.Common;
    using MelmeTec.Profiles.Components;
    using MelmeTec.Types;
    using MelmeTec.Utils;

    using ANT_Managed_Library;

    using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

    /// <summary>
    /// Base class for controllable devices.
    /// Encapsulates code common to all controllable devices.
    /// </summary>
    public abstract class BaseControllableDevice : Profile
    {
        #region Readonly fields

        /// <summary>
        /// The ANT channel.
        /// </summary>
        private readonly ANT_Channel antChannel;
        #endregion

        #region Events
        /// <summary>
        /// This event is called just before the IDP data page is sent. 
        /// This allows subclasses to add in their page data.
        /// </summary>
        public event Action PreEncode = () => { };

        /// <summary>
        /// Triggered immediately before broadcast of encoded page.
        /// Passes encoded page buffer prior to sending it over ANT.
        /// Can be used for forwarding, logging, etc.
        /// </summary>
        public event Action<byte[]> PreSendBroadcast = _ => { };

        /// <summary>
        /// Triggered whenever this device receives any data page.
        /// </summary>
        public event Action<DataPage> DataPageReceived = _ => { };

        /// <summary>
        /// Triggered whenever a manufacturer specific page is received.
        /// </summary>
        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = _ => { };

        /// <summary>
        /// Triggered whenever a Manufacturer Identification Page is received.
        /// </summary>
        public event Action<ManufacturerIdentificationPage> ManufacturerIdentificationPageReceived = _ => { };

        /// <summary>
        /// Triggered whenever a Product Information Page is received.
        /// </summary>
        public event Action<ProductInformationPage> ProductInformationPageReceived = _ => { };

        /// <summary>
        /// Triggered whenever a Battery Status Page is recieved.
        /// </summary>
        public event Action<BatteryStatusPage> BatteryStatusPageReceived = _ => { };

        /// <summary>
        /// Triggered whenever a Request Data Page is received.
        /// </summary>
        public event Action<RequestDataPage> RequestDataPageReceived = _ => { };

        /// <summary>
        /// Triggered whenever a Time Command Page is received.
        /// </summary>
        public event Action<TimeCommandPage> TimeCommandPageReceived = _ => { };

        #endregion

        #region Fields

        /// <summary>
        /// Stopwatch used to track to total amount of time spent "turned-on" (i.e. not standing by).
        /// Note: We use a stopwatch in order to maintain sub-second precision in our calculations. 
        /// Forgoing the sub-second precision will introduce ~1 second drift (up to 3.9% of the value [e.g. 1 hour]).
        /// </summary>
        private readonly Stopwatch operatingTime = new Stopwatch();

        /// <summary>
        /// Total cumulative time when the device was turned off. This value is used to adjust the value of the operatingTime field.
        /// </summary>
        /// <remarks>
        /// This value is added to the value of the operatingTime field to obtain the total operational time.
        /// </remarks>
        private TimeSpan offset = TimeSpan.FromSeconds(0);

        /// <summary>
        /// Channel parameters associated with the this instance of the device.
        /// </summary>
        [DisplayName("Channel Parameters")]
        [ExpandableObject]
        [Category("ANT Channel Configuration")]
        public MasterChannelParameters<ushort> ChannelParameters { get; private set; }

        /// <summary>
        /// Used to store information regarding which slaves are registered (i.e. paired with this device [some fitness specific nomenclature]).
        /// </summary>
        internal readonly SlaveRegistry RegisteredSlaves = new SlaveRegistry();

        /// <summary>
        /// Last known UTC Timestamp
        /// </summary>
        private Timestamp utcTime;

        /// <summary>
        /// Difference between UTC timestamp and last known local timestamp in seconds
        /// </summary>
        private int localTimeOffset;
        #endregion

        #region Properties

        /// <summary>
        /// Gets the preallocated array for all channel numbers.
        /// </summary>
        /// <value>
        /// The channel numbers.
        /// </value>
        [Browsable(false)]
        public override byte[] ChannelNumbers
        {
            get
            {
                return new[] { antChannel.getChannelNum() };
            }
        }

        /// <summary>
        /// Gets a value indicating whether data page requests are enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if [data page requests enabled]; otherwise, <c>false</c>.
        /// </value>
        [DisplayName("Data Page Requests Enabled")]
        [Category("Transmission Pattern")]
        public bool DataPageRequestsEnabled
        {
            get
            {
                return this.Requestee.DataPageRequestEnabled;
            }

            set
            {
                this.Set(ref this.Requestee.DataPageRequestEnabled, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether battery status page broadcast is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if [battery status page enabled]; otherwise, <c>false</c>.
        /// </value>
        [Category("Transmission Pattern")]
        [DisplayName("Battery Status Page Enabled")]
        public bool BatteryStatusPageEnabled
        {
            get
            {
                return this.batteryStatusPageEnabled;
            }

            set
            {
                this.Set(ref this.batteryStatusPageEnabled, value);
                if (this.BatteryStatusPageEnabled)
                {
                    // Each enable calls AddSupplementaryPage again, even when the property was
                    // already true.
                    this.TxScheduler.AddSupplementaryPage(this.BatteryStatus, Controls.BatteryStatusPageInterval);
                }
                else
                {
                    this.TxScheduler.RemoveSupplementaryPage(this.BatteryStatus);
                }
            }
        }

        /// <summary>
        /// Gets or sets the background page interval.
        /// </summary>
        /// <value>
        /// The background page interval.
        /// </value>
        [DisplayName("Background Page Interval")]
        [Category("Transmission Pattern")]
        public byte BackgroundPageInterval
        {
            get
            {
                return this.TxScheduler.BackgroundInterval;
            }

            set
            {
                this.Set(ref this.TxScheduler.BackgroundInterval, value);
            }
        }

        /// <summary>
        /// Instance of Common Device Availability Page used for all sub-device types.
        /// </summary>
        [DisplayName("Device Availabillity")]
        [ExpandableObject]
        [Category("Data Pages")]
        public DeviceAvailabilityPage DeviceAvailability { get; private set; }

        /// <summary>
        /// Instance of Common Manufacturer Identification Page used for all sub-device types.
        /// </summary>
        [DisplayName("Manufacturer Identification")]
        [ExpandableObject]
        [Category("Common Data")]
        public ManufacturerIdentificationPage ManufacturerID { get; private set; }

        /// <summary>
        /// Instance of Common Product Information Page used for all sub-device types.
        /// </summary>
        [DisplayName("Product Information")]
        [ExpandableObject]
        [Category("Common Data")]
        public ProductInformationPage ProductInformation { get; private set; }

        /// <summary>
        /// Instance of Common Battery Status Page used for all sub-device types.
        /// </summary>
        [DisplayName("Battery Status")]
        [ExpandableObject]
        [Category("Common Data")]
        public BatteryStatusPage BatteryStatus { get; private set; }

        /// <summary>
        /// Gets or sets the command status.
        /// </summary>
        [DisplayName("Command Status")]
        [ExpandableObject]
        [Category("Data Pages")]
        public CommandStatusPage CommandStatus { get; protected set; }

        /// <summary>
        /// Gets the CommonMasterPage wrapper used to send the broadcast data pages.
        /// </summary>
        internal readonly PageSenderMaster PageSender;

        /// <summary>
        /// Gets the master channel that manages acknowledged requests and bursts.
        /// </summary>
        internal readonly BroadcastAntMaster<ushort> MasterChannel;

        /// <summary>
        /// Gets the transmission scheduler.
        /// </summary>
        internal readonly TransmissionScheduler TxScheduler;

        /// <summary>
        /// Gets the logic that parses received data pages on the master channel.
        /// </summary>
        internal readonly PageParser DataPageParser;

        /// <summary>
        /// Gets the logic that generates request response pages and disables source pages.
        /// </summary>
        internal readonly PageRequestee Requestee;

        /// <summary>
        /// Gets the extended device number allowing for easy Tx Datatype &amp; Tx Type comparrison.
        /// </summary>
        /// <value>The extended device number.</value>
        [Category("Calculated Data")]
        [DisplayName("Extended Device Number")]
        public uint ExtendedDeviceNumber
        {
            get
            {
                return this.extendedDeviceNumber;
            }

            private set
            {
                this.Set(ref this.extendedDeviceNumber, value);
            }
        }

        /// <summary> Stores the value of the ExtendedDeviceNumber </summary>
        private uint extendedDeviceNumber;

        /// <summary> Stores the value of the BatteryStatusPageEnabled property. </summary>
        private bool batteryStatusPageEnabled;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes and opens an <see cref="ANT_Channel"/>
        /// for the profile.
        /// </summary>
        /// <param name="channel">Generic Channel object library instance.</param>
        /// <param name="network">ANT network to use.</param>
        protected BaseControllableDevice(ANT_Channel channel, Network network)
        {
            this.antChannel = channel;

            // Initialize state
            this.ChannelParameters = new MasterChannelParameters<ushort>();
            this.ChannelParameters.ChannelPeriod = Controls.ChannelPeriod;
            this.ChannelParameters.DeviceType = Controls.DeviceType;
            this.ChannelParameters.TransmissionType = Controls.TransmissionType;
            this.ChannelParameters.RadioFrequency = network.RadioFrequency;
            this.ChannelParameters.DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber(channel);
            this.MasterChannel = new BroadcastAntMaster<ushort>(this.ChannelParameters, this.antChannel, network);
            this.LogSources.Add(this.MasterChannel);

            // Setup state pages
            this.DeviceAvailability = new DeviceAvailabilityPage();
            this.ManufacturerID = new ManufacturerIdentificationPage();
            this.ProductInformation = new ProductInformationPage();
            this.BatteryStatus = new BatteryStatusPage();

            // Transmission schedule
            this.TxScheduler = new TransmissionScheduler(1);
            this.TxScheduler.AddBackgroundPage(this.ManufacturerID);
            this.TxScheduler.AddBackgroundPage(this.ProductInformation);
            // The interval is set through the property so that Set raises change notification.
            // This happens after the background pages are added.
            this.BackgroundPageInterval = Controls.BackgroundInterval;
            // Setting the property through its setter registers the battery page with the
            // scheduler. Assigning the field directly would leave the page unscheduled.
            this.BatteryStatusPageEnabled = true;
            // This handler is attached after the page is created and after the initial schedule
            // setup, so that the rules in CumulativeValuesChanged apply to later changes.
            this.BatteryStatus.PropertyChanged += this.CumulativeValuesChanged;

            // Message Rx
            this.DataPageParser = new PageParser();
            this.DataPageParser.AddPage(new RequestDataPage());
            this.DataPageParser.AddPage(new BatteryStatusPage());
            this.DataPageParser.AddPage(new ManufacturerIdentificationPage());
            this.DataPageParser.AddPage(new ProductInformationPage());
            this.DataPageParser.AllowManufacturerSpecificPages = true;
            this.DataPageParser.AddPage(new TimeCommandPage());

            // Request handling
            this.Requestee = new PageRequestee();
            this.LogSources.Add(this.Requestee);
            this.Requestee.AddPage(this.ManufacturerID);
            this.Requestee.AddPage(this.ProductInformation);
            // The battery page answers requests only while its broadcast is enabled. The lambda is
            // evaluated at request time, so it follows later changes to the property.
            this.Requestee.AddPage(this.BatteryStatus, () => this.BatteryStatusPageEnabled);
            this.Requestee.AddPage(this.DeviceAvailability);
            this.DataPageRequestsEnabled = true;

            // Prepare transmit handling
            this.PageSender = new PageSenderMaster(this.MasterChannel);
            this.LogSources.Add(this.PageSender);
            this.MasterChannel.ReloadTransmitBuffer += this.HandleTransmit;

            // Prepare response handling
            this.MasterChannel.ReceivedDataPacket += this.HandleReceive;
            // The handler is subscribed before the initial computation below, so later changes to
            // DeviceNumber or TransmissionType keep the extended number in sync.
            this.ChannelParameters.PropertyChanged += this.UpdateExtendedDeviceNumber;
            // The extended number is built from the device number's low and high bytes, the upper
            // transmission type, and a zero top byte, matching UpdateExtendedDeviceNumber.
            this.ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)this.ChannelParameters.DeviceNumber), BitManipulation.GetByte1((uint)this.ChannelParameters.DeviceNumber), this.ChannelParameters.UpperTransmissionType, 0);
            // Only completed bursts are parsed; partial burst data is discarded.
            this.MasterChannel.ReceivedBurstTransfer += (data, full) => { if (full) { this.HandleReceive(data); } };
        }
        #endregion

        #region Public Methods and Operators
        /// <summary>
        /// "Turns on" the device.
        /// </summary>
        /// <remarks>
        /// Typically this will result in the discovery of nearby ANT+ FE-C remote control devices.</remarks>
        public virtual void TurnOn()
        {
            // start tracking on time and keep going even if the btStatus is changed before turning on again    
            this.operatingTime.Start();

            // Requests still pending from a previous session are dropped before the channel
            // reopens.
            this.PageSender.CancelPendingSends();
            this.MasterChannel.Open();
        }

        /// <summary>
        /// "Turns off" the device.
        /// </summary>
        public virtual void TurnOff()
        {
            this.operatingTime.Stop();
            this.MasterChannel.Close();
        }

        /// <summary>
        /// Removes all paired devices from persistant storage.
        /// These devices will no longer be able to automatically connect until re-paired.
        /// </summary>
        public void ForgetAllRemotes()
        {
            this.RegisteredSlaves.Clear();
        }

        /// <summary>
        /// This command is used by the training device to send the remote control
        /// a common request message to request that a certain page is sent to the training device.
        /// </summary>
        [PropertyDefaultValue(typeof(RequestDataPage), "SlaveSerialNumber", 1)]
        [PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 82)]
        [PropertyDefaultValue(typeof(RequestDataPage), "CommandType", MelmeTec.Profiles.Common.Common.CommandType.RequestDataPageFromSlave)]
        [PropertyDefaultValue(typeof(RequestDataPage), "UseAck", true)]
        public void SendDataPageRequest(RequestDataPage requestPage)
        {
            this.LogEvent(string.Format("Requesting slave {1} to send page {0}", requestPage.RequestedPageNumber, requestPage.SlaveSerialNumber));
            // The request is sent once, as a broadcast, regardless of the page's UseAck default.
            this.PageSender.SendPage(requestPage, false, 1, false, false);
        }
        #endregion

        #region Virtual Methods

        #region Resource Disposal

        /// <summary>
        /// Closes all resources used by the profile.
        /// </summary>
        internal override void Close()
        {
            // TurnOff runs before Dispose so that the stopwatch stops and the channel closes
            // before it is released.
            this.TurnOff();
            this.MasterChannel.Dispose();
        }
        #endregion

        /// <summary>
        /// Handles the generic data page request.
        /// </summary>
        /// <param name="request">The request page.</param>
        internal virtual void HandlePage(RequestDataPage request)
        {
            this.RequestDataPageReceived(request);
            DataPage tosend = this.Requestee.HandleRequest(request);

            // A null result means the requested page is not registered, or its enable condition is
            // false, or requests are disabled. In those cases nothing is sent.
            if (tosend != null)
            {
                // The flag passed fourth is true only when the request asks for acknowledged sends
                // with a count of 0, so that combination is handled differently from a fixed
                // number of transmissions.
                this.PageSender.SendPage(tosend, request.UseAck, request.RequestedNumberTx, request.UseAck && request.RequestedNumberTx == 0, true);
            }
        }

        /// <summary>
        /// Handles the time command page.
        /// </summary>
        /// <param name="page">The page.</param>
        internal virtual void HandlePage(TimeCommandPage page)
        {
            this.TimeCommandPageReceived(page);

            // Timestamps below MinTime are treated as system-relative rather than calendar time,
            // and they update neither the UTC time nor the offset.
            if (page.CurrentTimestamp.Value < Timestamp.MinTime)
            {
                this.LogEvent(string.Format("Received time command: Time stamp in system time: {0}. Ignore", page.CurrentTimestamp.Value));
                return;
            }

            if (page.TimeQualifier == Controls.TimeQualifier.SetUtcTime)
            {
                // A new UTC time does not recompute localTimeOffset. The previous offset is kept
                // until the next local-time command arrives.
                this.utcTime = page.CurrentTimestamp;
                this.LogEvent(string.Format("Received time command: {0}", page.CurrentTimestamp));
                return;
            }

            if (this.utcTime != null)
            {
                // The local offset is derived only from the last UTC command received. If the
                // first command after startup is a local time, it is logged and dropped.
                this.localTimeOffset = (int)(page.CurrentTimestamp.Value - this.utcTime.Value); 
                // The offset is rounded to the nearest multiple of 900 s to absorb transmission
                // delay between the two commands. For example, a difference of 3590 s gives 3590 /
                // 900 ≈ 3.99, which rounds to 4 and becomes 3600 s. Math.Round uses banker's
                // rounding, so an exact half such as 450 s rounds toward the even multiple, which
                // here is 0.
                this.localTimeOffset = (int)(Math.Round(this.localTimeOffset / 900.0) * 900); // Round correction to be multiple of 15min
                this.LogEvent(string.Format("Received time command, Local Offset: {0}", new TimeSpan(0, 0, this.localTimeOffset)));
                return;
            }

            this.LogEvent(string.Format("Received time command with local timestamp, but no UTC time has been sent yet."));
        }


        /// <summary>
        /// Handles the generic command.
        /// </summary>
        /// <param name="command">The command.</param>
        internal virtual void HandlePage(GenericCommandPage command)
        {
        }

        /// <summary>
        /// Handles the high density command sequence page.
        /// </summary>
        /// <param name="command">The command.</param>
        internal virtual void HandlePage(HighDensityCommandSequencePage command)
        {
        }

        /// <summary>
        /// Handles the high density timestamped command sequence page.
        /// </summary>
        /// <param name="command">The command.</param>
        internal virtual void HandlePage(HighDensityTimestampedCommandSequencePage command)
        {
        }

        /// <summary>
        /// Handles the shared format command page.
        /// </summary>
        /// <param name="command">The command.</param>
        internal virtual void HandlePage(SharedFormatCommandPage command)
        {
        }

        /// <summary>
        /// Handles command burst data page.
        /// </summary>
        /// <param name="page">The page.</param>
        internal virtual void HandlePage(CommandBurstPage page)
        {
        }

        /// <summary>
        /// Handles character command page.
        /// </summary>
        /// <param name="page">The page.</param>
        internal virtual void HandlePage(CharacterCommandPage page)
        {
        }

        /// <summary>
        /// Handles audio video command page.
        /// </summary>
        /// <param name="page">The page.</param>
        internal virtual void HandlePage(AudioVideoCommandPage page)
        {
        }
        #endregion

        #region Message callbacks

        /// <summary>
        /// Prepares next data page for transmit (at configured frequency).
        /// </summary>
        /// <param name="eventID">The event which trigured this callback to occur.</param>
        private void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            try
            {
                // Update operation time data
                if (this.BatteryStatus.CumulativeOperatingTimeResolution == Resolution.TwoSeconds)
                {
                    // Operating time is the stopwatch time since the last reset plus the offset,
                    // expressed in 2-second ticks. For example, an offset of 100 s plus 5.9 s
                    // elapsed gives 105900 ms / 2000 = 52 ticks; the cast truncates, so the tick
                    // only advances after a full 2 seconds.
                    this.BatteryStatus.CumulativeOperatingTime = (uint) (((this.operatingTime.Elapsed.Add(this.offset)).TotalMilliseconds) / 2000);
                }
                else
                {
                    // Any resolution other than TwoSecond is treated as 16-second ticks. For
                    // example, an offset of 160 s plus 15 s elapsed gives 175000 ms / 16000 = 10
                    // ticks. Each transmit writes this property, which raises PropertyChanged and
                    // reaches CumulativeValuesChanged.
                    this.BatteryStatus.CumulativeOperatingTime = (uint)(((this.operatingTime.Elapsed.Add(this.offset)).TotalMilliseconds) / 16000);
                }

                // While a request/response transaction is in progress, the PageSender owns the
                // transmit slot and the scheduled broadcast is skipped for that period.
                if (this.PageSender.IsBusy)
                {
                    // Send the next data page as part of a request/response transaction.
                    this.PageSender.HandleTransmit(eventID);
                }
                else
                {
                    // Send the next data page as part of the regular transmission pattern.
                    var toSend = this.TxScheduler.NextPage();
                    // ANT broadcast payloads are 8 bytes; a new buffer is allocated each time, so
                    // PreSendBroadcast subscribers may keep it.
                    var data = new byte[8];
                    // PreEncode runs before Encode so that subclasses can refresh page fields and
                    // those values are included in this transmission.
                    this.PreEncode();
                    toSend.Encode(data);
                    this.PreSendBroadcast(data);
                    this.MasterChannel.SendBroadcastData(data);
                }
            }
            catch (Exception e)
            {
                // Never throw an exception inside of an event callback
                this.LogEvent("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Process packet with parsed data.
        /// </summary>
        /// <param name="rxBuffer">Receiver buffer.</param>
        private void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                // The dynamic type makes HandlePage overload resolution happen at run time on the
                // parsed page's concrete type, so subclass overrides of the internal virtual
                // overloads are reached. A page type with no matching overload throws, and the
                // error is logged below. In that case DataPageReceived does not fire.
                dynamic data = this.DataPageParser.Parse(rxBuffer);
                this.HandlePage(data);

                // DataPageReceived fires after the specific handler, so subscribers see any state
                // the handler has already applied.
                this.DataPageReceived(data);
            }
            catch (Exception e)
            {
                // Never throw an exception inside of an event callback
                this.LogEvent("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Handles the manufacturer specific page.
        /// </summary>
        /// <param name="receivedPage">The received page.</param>
        private void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            this.LogEvent(string.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));
            this.ManufacturerSpecificPageReceived(receivedPage);
        }

        /// <summary>
        /// Handles the battery status page.
        /// </summary>
        /// <param name="page">The page.</param>
        private void HandlePage(BatteryStatusPage page)
        {
            this.LogEvent(string.Format("Received Battery Status page: \n   Operating Time: {0}\tResolution: {1} Status: {2}\n   Coarse Voltage: {3}\tFractional Voltage: {4}", page.CumulativeOperatingTime, page.CumulativeOperatingTimeResolution, page.BatteryStatus, page.CoarseBatteryVoltage, page.FractionalBatteryVoltage));
            this.BatteryStatusPageReceived(page);
        }

        /// <summary>
        /// Handles the product information page.
        /// </summary>
        /// <param name="page">The page.</param>
        private void HandlePage(ProductInformationPage page)
        {
            this.LogEvent(string.Format("Received Product Information page: \n   Serial Number: {0}\tSw Rev: {1}", page.SerialNumber, page.SoftwareRevision));
            this.ProductInformationPageReceived(page);
        }

        /// <summary>
        /// Handles the manufacturer identification page.
        /// </summary>
        /// <param name="page">The page.</param>
        private void HandlePage(ManufacturerIdentificationPage page)
        {
            this.LogEvent(string.Format("Received Manufacturer ID page: \n   Mfg ID: {0}\tModel Number: {1}\tHw Rev: {2}", page.ManufacturerIdentification, page.ModelNumber, page.HardwareRevision));
            this.ManufacturerIdentificationPageReceived(page);
        }

        /// <summary>
        /// Handles the change of cumulative values.
        /// </summary>
        /// <param name="sender">sending object</param>
        /// <param name="args">Additional arguments</param>
        private void CumulativeValuesChanged(object sender, PropertyChangedEventArgs args)
        {
            // While the channel is Tracking, the property changes come from HandleTransmit's own
            // recalculation, so they are ignored. Without this check every broadcast would reset
            // the stopwatch and fold the truncated tick count back into the offset, dropping the
            // sub-tick time on each transmit.
            if (this.MasterChannel.ChannelState == BroadcastAntMaster<ushort>.State.Tracking)
            {
                return;
            }

            // Outside Tracking, a change to the operating time or its resolution counts as a
            // manual set. The stopwatch is zeroed and the offset is rebuilt from the new tick
            // count, so later broadcasts continue counting from the value that was set.
            if (args.PropertyName == "CumulativeOperatingTime" || args.PropertyName == "CumulativeOperatingTimeResolution")
            {
                // If this is a set, stop the stopwatch that tracks seconds-from-boot, reset it, and reset the offset accordingly.
                this.operatingTime.Reset();

                if (this.BatteryStatus.CumulativeOperatingTimeResolution == Resolution.TwoSeconds)
                {
                    // The tick count is converted back to seconds with the same factor used when
                    // encoding, so the round trip is exact. For example, 52 ticks gives an offset
                    // of 104 s.
                    this.offset = TimeSpan.FromSeconds(this.BatteryStatus.CumulativeOperatingTime * 2);
                }
                else 
                { 
                    // For example, 10 ticks at 16-second resolution gives an offset of 160 s.
                    this.offset = TimeSpan.FromSeconds(this.BatteryStatus.CumulativeOperatingTime * 16);
                }
            }
        }

        /// <summary>
        /// Updates the extended transmission type.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void UpdateExtendedDeviceNumber(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber"))
            {
                this.ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)this.ChannelParameters.DeviceNumber), BitManipulation.GetByte1((uint)this.ChannelParameters.DeviceNumber), this.ChannelParameters.UpperTransmissionType, 0);
            }
        }
        #endregion
    }
}
