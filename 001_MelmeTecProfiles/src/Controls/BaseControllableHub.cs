/*
 * Acts as an ANT hub device with two channels. The standard channel, handled by the base class,
 * receives commands from remote controls and reports peripheral data upstream. A second master
 * channel uses shared addresses to poll peripherals and to relay commands to them. Pages received
 * on the shared channel are parsed, cached, passed to events and reported upstream through
 * PageSender when ReportingMode is set or a matching request in pendingRequests asks for them. On
 * each transmit slot of the shared channel, either the queued command sender or the Hub polling
 * logic sends. Commands decoded from generic and burst pages update CommandStatus, can change
 * ReportingMode, and can be relayed to peripherals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Handles initialization, message routing, and management of the shared address channel
    /// for devices that receive shared data pages.
    /// Also acts as Command Processor or Responder for remote controls
    /// </summary>
    public abstract class BaseControllableHub : BaseControllableDevice
    {
        // Regular ANT channel
        private readonly ANT_Channel antChannel2;

        // Shared channel
        private readonly SharedAntMaster<ushort> sharedChannel;

        /// <summary>
        /// Parses raw shared-channel payloads into typed shared pages. The constructor fills it;
        /// HandleReceiveShared consumes it.
        /// </summary>
        internal readonly SharedPageParser SharedParser;

        /// <summary>
        /// Sends pages and commands on the shared channel. It gets the transmit slot only while it
        /// is busy and the hub allows relaying.
        /// </summary>
        internal readonly PageSenderMaster SharedSender;

        /// <summary>
        /// Running counter stamped into each relayed shared command. As a byte, it wraps from 255
        /// back to 0.
        /// </summary>
        internal byte SequenceNumber;

        // Hub config
        private readonly Hub hub;

        // Trigger to report all peripheral pages "broadcast mode" instead of just requested pages
        private Controls.ReportingMode reportingMode;

        // Shared page caches
        private TimeCommandSharedPage timeCommand;
        /// <summary>
        /// Latest page received from any peripheral, one field per type. Each is overwritten on
        /// every arrival, whatever its shared address.
        /// </summary>
        private PeripheralWarningsSharedPage peripheralWarnings;
        private PeripheralDeviceIdSharedPage peripheralDeviceID;
        private PeripheralDeviceInformationSharedPage peripheralDeviceInformation;
        private PeripheralDeviceCapabilitiesSharedPage peripheralDeviceCapabilities;
        private PeripheralConnectionStatusSharedPage peripheralConnectionStatus;

        // Reported page caches
        private PeripheralWarningsPage reportedPeripheralWarnings;
        /// <summary>
        /// Latest page of each type that was actually converted and sent upstream. These change
        /// only when the reporting condition in the matching handler passes.
        /// </summary>
        private PeripheralConnectionStatusPage reportedPeripheralConnectionStatus;
        private PeripheralDeviceInformationPage reportedPeripheralDeviceInformation;
        private PeripheralDeviceIdPage reportedPeripheralDeviceID;
        private PeripheralDeviceCapabilitiesPage reportedPeripheralDeviceCapabilities;

        // Globals
        private byte defaultSynchronization = 8;
        /// <summary>
        /// Retry count passed to SharedSender for plain shared pages and for unsynchronized relayed
        /// commands.
        /// </summary>
        private byte commandRetries = 4;

        /// <summary>
        /// Guards timeCommand, which SendTimeCommand builds and HandleTransmitShared refreshes on
        /// the transmit callback.
        /// </summary>
        private readonly object timeCmdLock = new object();
        /// <summary>
        /// Upstream requests for a page from a given peripheral. A matching entry forces that page
        /// to be reported regardless of ReportingMode, and it is removed once the page arrives.
        /// </summary>
        private readonly List<PendingPeripheralPageRequest> pendingRequests = new List<PendingPeripheralPageRequest>();

        // Events
        public event Action<SharedDataPage> SharedDataPageReceived = delegate { };

        /// <summary>
        /// Forwards subscriptions straight to the hub's event, so the hub raises it directly and
        /// this class is not involved.
        /// </summary>
        public event Action<RequestAddressPage> RequestAddressPageReceived
        {
            add { hub.RequestAddressPageReceived += value; }
            remove { hub.RequestAddressPageReceived -= value; }
        }

        public event Action<ConfirmAcquirePage> ConfirmAcquirePageReceived
        {
            add { hub.ConfirmAcquirePageReceived += value; }
            remove { hub.ConfirmAcquirePageReceived -= value; }
        }
        /// <summary>
        /// Raised through the hub when a peripheral takes a shared address; the constructor also
        /// subscribes to it in order to report the connection upstream.
        /// </summary>
        public event Action<byte, RegisteredPeripheralDeviceSummary> NewConnectedPeripheral
        {
            add { hub.NewConnectedPeripheral += value; }
            remove { hub.NewConnectedPeripheral -= value; }
        }
        public event Action<byte, RegisteredPeripheralDeviceSummary> DisconnectedPeripheral
        {
            add { hub.DisconnectedPeripheral += value; }
            remove { hub.DisconnectedPeripheral -= value; }
        }

        // Raw peripheral pages
        public event Action<PeripheralWarningsSharedPage> PeripheralWarningsPageReceived = delegate { };
        /// <summary>
        /// Raised with the raw shared page before any upstream reporting decision is made.
        /// </summary>
        public event Action<PeripheralConnectionStatusSharedPage> PeripheralConnectionStatusPageReceived = delegate { };
        public event Action<PeripheralDeviceInformationSharedPage> PeripheralDeviceInformationPageReceived = delegate { };
        public event Action<PeripheralDeviceIdSharedPage> PeripheralDeviceIdPageReceived = delegate { };
        public event Action<PeripheralDeviceCapabilitiesSharedPage> PeripheralDeviceCapabilitiesPageReceived = delegate { };

        // Command messages
        public event Action<SharedFormatCommandPage> SharedFormatCommandPageReceived = delegate { };
        /// <summary>
        /// A multicast Func returns the value of the last handler invoked. The default delegate
        /// comes first and returns Pass, so with no subscribers the status is Pass; otherwise the
        /// most recently added handler decides the status.
        /// </summary>
        public event Func<Controls.GenericCommand, ushort, Common.Common.CommandStatus> GenericCommandReceived =
            delegate { return Common.Common.CommandStatus.Pass; };
        /// <summary>
        /// Raised for every generic command page before the slave is registered or checked for
        /// duplicates, so duplicates and rejected commands reach it too.
        /// </summary>
        public event Action<GenericCommandPage> GenericCommandPageReceived = delegate { };
        public event Action<HighDensityCommandSequencePage> HighDensityCommandSequencePageReceived = delegate { };
        public event Action<HighDensityTimestampedCommandSequencePage> HighDensityTimestampedCommandSequencePageReceived = delegate { };

        /// <summary>
        /// Adds the second channel's number to the base list, so callers see both channels the hub
        /// owns.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public override byte[] ChannelNumbers => base.ChannelNumbers.Concat( new[] { antChannel2.getChannelNum() } ).ToArray();

        // Config properties
        [System.ComponentModel.DisplayName("Shared Channel Parameters")]
        [System.ComponentModel.Category("ANT Channel Configuration")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public MasterChannelParameters<ushort> SharedChannelParameters { get; private set; }

        [System.ComponentModel.Category("Data Pages")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.DisplayName("Address Available")]
        public AddressAvailablePage AddressAvailable { get; private set; }

        [System.ComponentModel.Category("Configuration")]
        [System.ComponentModel.DisplayName("Handshaking Timeout (messages)")]
        public byte HandshakingTimeout
        {
            get { return hub.HandshakingTimeout; }
            // Writes through to the hub's field by ref, so the hub sees the new value at once.
            set { Set(ref hub.HandshakingTimeout, value); }
        }

        [System.ComponentModel.Category("Configuration")]
        [System.ComponentModel.DisplayName("Address Available Timeout (messages)")]
        public byte AddressAvailableTimeout
        {
            get { return hub.AddressAvailableTimeout; }
            set { Set(ref hub.AddressAvailableTimeout, value); }
        }

        [System.ComponentModel.DisplayName("Reporting Mode")]
        [System.ComponentModel.Category("Configuration")]
        public Controls.ReportingMode ReportingMode
        {
            get { return reportingMode; }
            // Read by the peripheral handlers and by the connect and disconnect callbacks. It can
            // also be changed remotely by the reporting-mode generic commands.
            set { Set(ref reportingMode, value); }
        }

        [System.ComponentModel.Category("Configuration")]
        [System.ComponentModel.DisplayName("Default Synchronization")]
        public byte DefaultSynchronization
        {
            get { return defaultSynchronization; }
            set { Set(ref defaultSynchronization, value); }
        }

        [System.ComponentModel.DisplayName("Command Retries (messages)")]
        [System.ComponentModel.Category("Configuration")]
        public byte CommandRetries
        {
            get { return commandRetries; }
            // Applies to SendSharedDataPage and to unsynchronized relays. Data requests and the
            // time command pass their own retry counts instead.
            set { Set(ref commandRetries, value); }
        }

        [System.ComponentModel.DisplayName("Address Reclaim Timeout (polling cycles)")]
        [System.ComponentModel.Category("Configuration")]
        public ushort AddressReclaimTimeout
        {
            get { return hub.AddressReclaimTimeout; }
            // Stored on the hub as a ushort. It is the only one of the hub timeouts exposed here
            // that is wider than a byte.
            set { Set(ref hub.AddressReclaimTimeout, value); }
        }

        // Client data (cached values)
        [System.ComponentModel.DisplayName("Peripheral Warnings")]
        [System.ComponentModel.Category("Latest Polling Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public PeripheralWarningsSharedPage PeripheralWarnings 
        {
            // Set from HandleSharedPage whenever a warnings page arrives from any peripheral.
            get { return peripheralWarnings; }
            private set { Set(ref peripheralWarnings, value); }
        }


        [System.ComponentModel.DisplayName("Peripheral Device ID")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.Category("Requested Data")]
        public PeripheralDeviceIdSharedPage PeripheralDeviceID
        {
            get { return peripheralDeviceID; }
            private set { Set(ref peripheralDeviceID, value); }
        }

        [System.ComponentModel.DisplayName("Peripheral Device Information")]
        [System.ComponentModel.Category("Requested Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public PeripheralDeviceInformationSharedPage PeripheralDeviceInformation
        {
            get { return peripheralDeviceInformation; }
            private set { Set(ref peripheralDeviceInformation, value); }
        }

        [System.ComponentModel.Category("Requested Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.DisplayName("Peripheral Device Capabilities")]
        public PeripheralDeviceCapabilitiesSharedPage PeripheralDeviceCapabilities
        {
            get { return peripheralDeviceCapabilities; }
            private set { Set(ref peripheralDeviceCapabilities, value); }
        }

        [System.ComponentModel.DisplayName("Peripheral Connection Status")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.Category("Requested Data")]
        public PeripheralConnectionStatusSharedPage PeripheralConnectionStatus
        {
            get { return peripheralConnectionStatus; }
            private set { Set(ref peripheralConnectionStatus, value); }
        }

        // Reported data (data successfully reported to parent)
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.Category("Reported Data")]
        [System.ComponentModel.DisplayName("Reported Warnings")]
        public PeripheralWarningsPage ReportedPeripheralWarnings
        {
            // Holds the converted page most recently sent upstream, which lets a user compare what
            // was received with what was reported.
            get { return reportedPeripheralWarnings; }
            private set { Set(ref reportedPeripheralWarnings, value); }
        }

        [System.ComponentModel.Category("Reported Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.DisplayName("Reported Connection Status")]
        public PeripheralConnectionStatusPage ReportedPeripheralConnectionStatus
        {
            get { return reportedPeripheralConnectionStatus; }
            private set { Set(ref reportedPeripheralConnectionStatus, value); }
        }

        [System.ComponentModel.DisplayName("Reported Peripheral Device Information")]
        [System.ComponentModel.Category("Reported Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public PeripheralDeviceInformationPage ReportedPeripheralDeviceInformation
        {
            get { return reportedPeripheralDeviceInformation; }
            private set { Set(ref reportedPeripheralDeviceInformation, value); }
        }

        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.DisplayName("Reported Peripheral Device ID")]
        [System.ComponentModel.Category("Reported Data")]
        public PeripheralDeviceIdPage ReportedPeripheralDeviceID
        {
            get { return reportedPeripheralDeviceID; }
            private set { Set(ref reportedPeripheralDeviceID, value); }
        }

        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.DisplayName("Reported Peripheral Device Capabilities")]
        [System.ComponentModel.Category("Reported Data")]
        public PeripheralDeviceCapabilitiesPage ReportedPeripheralDeviceCapabilities
        {
            get { return reportedPeripheralDeviceCapabilities; }
            private set { Set(ref reportedPeripheralDeviceCapabilities, value); }
        }

        /// <summary>
        /// channel1 carries the standard master channel through the base class. channel2 becomes
        /// the shared channel and must be a separate ANT channel, since ChannelNumbers reports
        /// both.
        /// </summary>
        public BaseControllableHub(ANT_Channel channel1, ANT_Channel channel2, Network network)
            : base(channel1, network)
        {
            antChannel2 = channel2;

            // The shared channel uses the shared device and transmission types but the network's
            // radio frequency, so both channels sit on the same frequency.
            SharedChannelParameters = new MasterChannelParameters<ushort>
            {
                ChannelPeriod = Controls.ChannelPeriod,
                DeviceType = Controls.SharedDeviceType,
                TransmissionType = Controls.SharedTransmissionType,
                RadioFrequency = network.RadioFrequency
            };

            // Needs SharedChannelParameters and antChannel2 to be set first. SharedSender and hub
            // are built on this instance below.
            sharedChannel = new SharedAntMaster<ushort>(SharedChannelParameters, antChannel2, network);
            LogSources.Add(sharedChannel);
            sharedChannel.DebugStream = 1;

            sharedChannel.ChannelDescriptor = "SHARED CH";
            MasterChannel.ChannelDescriptor = "STD CH";

            // Advertises hub support and burst command ID 3 support.
            // HandlePage(SharedFormatCommandPage) checks the second flag before relaying anything.
            DeviceAvailability.DeviceCapabilities.HubFunctionalitySupported = true;
            DeviceAvailability.DeviceCapabilities.BurstCommandId3Supported = true;

            // Registers the command pages that remotes send on the standard channel. The three
            // burst-sequence pages go through AddIndexPage with distinct index values 2, 1 and 3.
            DataPageParser.AddPage(new GenericCommandPage());
            DataPageParser.AddPage(new CommandBurstPage());
            DataPageParser.AddIndexPage(new HighDensityCommandSequencePage(), 2);
            DataPageParser.AddIndexPage(new HighDensityTimestampedCommandSequencePage(), 1);
            DataPageParser.AddIndexPage(new SharedFormatCommandPage(), 3);

            // Every shared page type listed here needs a matching HandleSharedPage overload,
            // because HandleReceiveShared dispatches on the runtime type.
            SharedParser = new SharedPageParser();
            SharedParser.AddPage(new PeripheralWarningsSharedPage());
            SharedParser.AddPage(new PeripheralDeviceIdSharedPage());
            SharedParser.AddPage(new PeripheralDeviceInformationSharedPage());
            SharedParser.AddPage(new PeripheralDeviceCapabilitiesSharedPage());
            SharedParser.AddPage(new PeripheralConnectionStatusSharedPage());
            SharedParser.AddPage(new RequestAddressPage());
            SharedParser.AddPage(new ConfirmAcquirePage());
            SharedParser.AddPage(new SetSlaveAddressSharedPage());

            SharedSender = new PageSenderMaster(sharedChannel);
            LogSources.Add(SharedSender);

            // The hub runs address assignment and polling on the shared channel and exposes the
            // connect and disconnect events used next.
            hub = new Hub(sharedChannel);
            LogSources.Add(hub);
            // Sets the page number the hub polls first from a newly connected peripheral.
            hub.InitalPolledPageNumber = 57;

            // When a peripheral connects, this reports a connection status page upstream with the
            // in-use flag and the peripheral's capabilities, unless ReportingMode is Off.
            hub.NewConnectedPeripheral += (b, summary) =>
            {
                if (ReportingMode != Controls.ReportingMode.Off)
                {
                    var reportedPage = new PeripheralConnectionStatusPage();
                    reportedPage.SharedAddress = b;
                    reportedPage.AddressStatus.SharedAddressInUse = true;
                    reportedPage.Capabilities = summary.PeripheralDeviceCapabilities;
                    PageSender.SendPage(reportedPage);
                }
            };
            // When a peripheral disconnects, this reports the address as no longer in use. No
            // capabilities are copied, because the summary is not read here.
            hub.DisconnectedPeripheral += (b, summary) =>
            {
                if (ReportingMode != Controls.ReportingMode.Off)
                {
                    var reportedPage = new PeripheralConnectionStatusPage();
                    reportedPage.SharedAddress = b;
                    reportedPage.AddressStatus.SharedAddressInUse = false;
                    PageSender.SendPage(reportedPage);
                }
            };

            // Exposes the hub's own page object, so edits made through the property grid act on
            // the page the hub transmits.
            AddressAvailable = hub.AddressAvailable;

            // Events
            sharedChannel.ReloadTransmitBuffer += HandleTransmitShared;
            // Incoming shared-channel packets go to HandleReceiveShared; transmit slots go to
            // HandleTransmitShared, wired on the line above.
            sharedChannel.ReceivedDataPacket += HandleReceiveShared;
        }

        public override void TurnOn()
        {
            // The standard channel is opened through the base class before the shared channel and
            // hub polling start. TurnOff reverses this order.
            base.TurnOn();

            sharedChannel.Open();
            hub.TurnOn();
        }

        public override void TurnOff()
        {
            // The shared channel and hub are stopped before the base class, so no polling or
            // relaying runs once the standard channel is off.
            sharedChannel.Close();
            hub.TurnOff();

            base.TurnOff();
            LogEvent("Device Off");
        }

        /// <summary>
        /// These attributes supply default property values for a RequestDataSharedPage passed to
        /// this method: page 59 from shared address 1, sent once without acknowledgement.
        /// </summary>
        [PropertyDefaultValue(typeof(RequestDataSharedPage), "UseAck", false)]
        [PropertyDefaultValue(typeof(RequestDataSharedPage), "RequestedNumberTx", 1)]
        [PropertyDefaultValue(typeof(RequestDataSharedPage), "RequestedPageNumber", (byte)59)]
        [PropertyDefaultValue(typeof(RequestDataSharedPage), "SharedAddress", 1)]
        [PropertyDefaultValue(typeof(RequestDataSharedPage), "CommandType", Common.Common.CommandType.RequestDataPage)]
        public void SendSharedDataPageRequest(RequestDataSharedPage requestPage)
        {
            LogEvent(string.Format("Requesting slave {1} to send page {0}", requestPage.RequestedPageNumber,
                requestPage.SharedAddress));

            // Sent with a retry count of 2, so it does not use CommandRetries.
            SharedSender.SendPage(requestPage, false, 2);
        }

        /// <summary>
        /// sharedAddress 0 is the default target. useLocalTime picks between the local-time and UTC
        /// qualifiers.
        /// </summary>
        public void SendTimeCommand(byte sharedAddress = 0, bool useLocalTime = false)
        {
            lock (timeCmdLock)
            {
                // A new page replaces any previous one. The field is never cleared, so
                // HandleTransmitShared keeps refreshing the most recent time command on every
                // later transmit event.
                timeCommand = new TimeCommandSharedPage();

                timeCommand.SharedAddress = sharedAddress;

                if (useLocalTime)
                {
                    timeCommand.TimeQualifier = Controls.TimeQualifier.SetLocalTime;
                    timeCommand.CurrentTimestamp = Timestamp.LocalNow();
                    // The gap between local and UTC timestamps is treated as seconds by the
                    // TimeSpan, so a zone two hours ahead of UTC logs as 02:00:00.
                    var offset = timeCommand.CurrentTimestamp.Value - Timestamp.Now().Value;
                    LogEvent(string.Format("Sending time command: Local Offset {0}", new TimeSpan(0, 0, (int)offset)));
                }
                else
                {
                    timeCommand.TimeQualifier = Controls.TimeQualifier.SetUtcTime;
                    timeCommand.CurrentTimestamp = Timestamp.Now();
                    LogEvent(string.Format("Sending time command: {0}", timeCommand.CurrentTimestamp));
                }
            }

            // Sent outside the lock. The lock only protects building the page against the
            // timestamp refresh in HandleTransmitShared.
            SharedSender.SendPage(timeCommand, true, 8, true);
        }

        [System.ComponentModel.Browsable(false)]
        public void SendSharedDataPageRequest(RequestDataSharedPage requestPage, bool doNotQueue)
        {
            LogEvent(string.Format("Requesting slave at address {1} to send page {0}", requestPage.RequestedPageNumber,
                requestPage.SharedAddress));

            // Same retry count as the other overload, but it also passes doNotQueue through to the
            // sender.
            SharedSender.SendPage(requestPage, false, 2, false, doNotQueue);
        }

        [System.ComponentModel.Browsable(false)]
        public void SendSharedDataPage(SharedDataPage page)
        {
            SharedSender.SendPage(page, false, CommandRetries);
        }

        [System.ComponentModel.Browsable(false)]
        public void ReportDataPage(DataPage page)
        {
            // All upstream reporting goes through the base class's PageSender on the standard
            // channel.
            PageSender.SendPage(page);
        }

        internal override void Close()
        {
            base.Close();
            // The shared channel is disposed after the base class closes. Nothing on it can be
            // used after this call.
            sharedChannel.Dispose();
        }

        internal void SetDefaultPollingPage(byte pageNumber)
        {
            // The peripheral handlers hand this value back to the hub after each warnings or
            // capabilities page, so it sets the steady-state polling page.
            hub.DefaultPollingPage = pageNumber;
        }

        internal void HandleWarnings(byte sharedAddress)
        {
            // Makes the hub ask this shared address for page 56 on its next poll.
            hub.SetNextPageToRequest(sharedAddress, 56);
        }

        // Generic command page request
        internal override void HandlePage(RequestDataPage request)
        {
            // DescriptorByte1 holds the target address. 255 means the hub itself and goes to the
            // base handler. Values 1 to 253 are forwarded to that peripheral. 0 and 254 are only
            // logged.
            if (request.DescriptorByte1 == 255)
                base.HandlePage(request); // delegate to parent for peripheral reporting if address is the hub's
            else if (request.DescriptorByte1 > 0 && request.DescriptorByte1 < 254)
            {
                // Copies the upstream request onto a shared-channel request, keeping the page
                // number, repeat count and ack flag.
                var msg = new RequestDataSharedPage();

                msg.SharedAddress = request.DescriptorByte1;
                msg.RequestedPageNumber = request.RequestedPageNumber;
                msg.RequestedNumberTx = request.RequestedNumberTx;
                msg.UseAck = request.UseAck;
                msg.CommandType = Common.Common.CommandType.RequestDataPage;

                // Recorded before sending, so the reply is reported even if ReportingMode is Off.
                // Example: a request for page 57 at address 5 stores (5, 57), and the next page 57
                // from address 5 is then forwarded upstream.
                pendingRequests.Add(new PendingPeripheralPageRequest(msg.SharedAddress, msg.RequestedPageNumber));
                
                SendSharedDataPageRequest(msg);
            }
            else
                LogEvent(string.Format(
                    "Data page request for invalid shared address {0} received. Ignore",
                    request.DescriptorByte1));
        }

        internal bool IsPending(SharedDataPage page)
        {
            // A linear scan that matches on both address and page number. A page from another
            // address or of another type never counts as pending.
            return pendingRequests.Any(x => page.SharedAddress == x.SharedAddress && page.DataPageNumber == x.PageNumber);
        }

        internal override void HandlePage(TimeCommandPage page)
        {
            // The base class handles the time page first. The echo only happens when the received
            // timestamp is at least Timestamp.MinTime, and it mirrors the local or UTC qualifier
            // back to address 0.
            base.HandlePage(page);
            // Respond with session timestamp
            if (page.CurrentTimestamp.Value >= Timestamp.MinTime) // if we know our session start time, send time back
                SendTimeCommand(0, page.TimeQualifier == Controls.TimeQualifier.SetLocalTime);
        }

        internal override void HandlePage(GenericCommandPage command)
        {
            LogEvent(String.Format(
                "Generic command received: \n   Serial Number: {0}\tMfg ID: {1}\n   Sequence Number: {2}\t   Command Number: {3}",
                command.SlaveSerialNumber, command.SlaveManufacturerID, command.SequenceNumber, command.CommandNumber));

            // Subscribers see the page before any duplicate or registration check.
            GenericCommandPageReceived(command);

            try
            {

                // Registers the sending remote by serial number and manufacturer, limited by the
                // advertised maximum number of connected remotes.
                RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber, command.SlaveManufacturerID,
                    DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);

                // A repeated sequence number from the same remote raises a FormatException. That
                // exception is not caught here, so the command is skipped and the sequence number
                // below is not updated.
                if (RegisteredSlaves.IsDuplicate(command.SlaveSerialNumber, command.SlaveManufacturerID, command.SequenceNumber))
                    throw new FormatException("Duplicate sequence number. Ignoring command");

                HandleGenericCommand(command.CommandNumber, command.SlaveManufacturerID, command.SequenceNumber, command.DataPageNumber);

                // the generic command page contains the "most recent" sequence number, not the "next" like other paging
                DeviceAvailability.SequenceNumber = command.SequenceNumber;
            }
            catch (System.UnauthorizedAccessException ex)
            {
                LogEvent(ex.Message);
                // On UnauthorizedAccessException the command is still recorded in CommandStatus
                // but marked Rejected, and its handlers and reporting-mode changes are skipped.
                HandleGenericCommand(command.CommandNumber, command.SlaveManufacturerID, command.SequenceNumber, command.DataPageNumber, true);
            }
        }

        internal override void HandlePage(HighDensityCommandSequencePage command)
        {
            // Builds one log line per sequence entry, with a 3-digit sequence number and a 5-digit
            // command number.
            var sequenceDetails = command.CommandSequence.Aggregate("",
                (current, item) =>
                    current + string.Format("\n    <Seq {0:D3}><Cmd {1:D5}>", item.SequenceNumber, item.CommandNumber));

            LogHighDensitySequence(command, sequenceDetails);

            HighDensityCommandSequencePageReceived(command);

            try
            {
                // Burst sequences are only processed when BurstCommandSupported is set. The
                // constructor does not set it.
                if (DeviceAvailability.DeviceCapabilities.BurstCommandSupported)
                {
                    RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber, command.SlaveManufacturerID,
                        DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);

                    // The count is used as the number of leading entries to skip. Example: four
                    // entries with the first two already seen gives 2, so only the third and
                    // fourth are run.
                    var numberOfDuplicates = RegisteredSlaves.GetNumberOfDuplicatesInSequence(command.SlaveSerialNumber,
                        command.SlaveManufacturerID,
                        command.CommandSequence);

                    if (numberOfDuplicates != 0)
                        LogEvent("Duplicates detected in sequence. Processing only new commands.");

                    // Each entry updates CommandStatus in turn, so after the loop the status
                    // reflects the last real command in the burst.
                    foreach (var cmd in command.CommandSequence.Skip(numberOfDuplicates))
                    {
                        HandleGenericCommand(cmd.CommandNumber, command.SlaveManufacturerID, cmd.SequenceNumber,
                            command.DataPageNumber);
                    }
                }
                else
                {
                    LogEvent("Burst command not supported, ignore.");
                }
            }
            catch (System.UnauthorizedAccessException ex)
            {
                LogEvent(ex.Message);
                // A burst of only 0xFFFF filler has no command to reject.
                if (command.CommandSequence.All(x => x.CommandNumber == 0xFFFF))
                    return;
                // Only the last real command is marked rejected. Filler entries with value 0xFFFF
                // are passed over.
                var lastCmd = command.CommandSequence.Last(x => x.CommandNumber != 0xFFFF);
                HandleGenericCommand(lastCmd.CommandNumber, command.SlaveManufacturerID, lastCmd.SequenceNumber,
                    command.DataPageNumber, true);
            }
        }

        internal override void HandlePage(HighDensityTimestampedCommandSequencePage command)
        {
            // The timestamped variant logs each entry's timestamp in place of a sequence number.
            var sequenceDetails = command.CommandSequence.Aggregate("",
                (current, item) =>
                    current + string.Format("\n    <Time {0:D5}><Cmd {1:D5}>", item.Timestamp, item.CommandNumber));

            LogHighDensitySequence(command, sequenceDetails);

            HighDensityTimestampedCommandSequencePageReceived(command);

            try
            {
                if (DeviceAvailability.DeviceCapabilities.BurstCommandSupported)
                {
                    RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber, command.SlaveManufacturerID,
                        DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);

                    var numberOfDuplicates = RegisteredSlaves.GetNumberOfDuplicatesInSequence(command.SlaveSerialNumber,
                        command.SlaveManufacturerID,
                        command.CommandSequence);

                    if (numberOfDuplicates != 0)
                        LogEvent("Duplicates detected in sequence. Processing only new commands.");

                    foreach (var cmd in command.CommandSequence.Skip(numberOfDuplicates))
                    {
                        // This page has no per-command sequence number, so the low byte of the
                        // timestamp is used as the sequence number stored in CommandStatus.
                        HandleGenericCommand(cmd.CommandNumber, command.SlaveManufacturerID,
                            BitManipulation.GetByte0(cmd.Timestamp),
                            command.DataPageNumber);
                    }
                }
                else
                {
                    LogEvent("Burst command not supported, ignore.");
                }
            }
            catch (System.UnauthorizedAccessException ex)
            {
                LogEvent(ex.Message);
                if (command.CommandSequence.All(x => x.CommandNumber == 0xFFFF))
                    return;
                var lastCmd = command.CommandSequence.Last(x => x.CommandNumber != 0xFFFF);
                // Rejection follows the same rule as the plain sequence page: the last non-filler
                // command is recorded as rejected.
                HandleGenericCommand(lastCmd.CommandNumber, command.SlaveManufacturerID, 
                    BitManipulation.GetByte0(lastCmd.Timestamp),
                    command.DataPageNumber, true);
            }
        }

        internal override void HandlePage(CommandBurstPage page)
        {
            // The parser can produce a burst page with a command ID this class has no handler for.
            // It is logged and ignored.
            LogEvent(
                string.Format(
                "Command burst page with unsupported requested command {0} received. Ignoring invalid request.",
                page.RequestedCommandID));
        }

        /// <summary>
        /// Shared by both high-density handlers. The caller builds sequenceDetails with the page's
        /// own entry format.
        /// </summary>
        private void LogHighDensitySequence<T>(HighDensityCommandSequence<T> command, string sequenceDetails)
            where T : struct
        {
            LogEvent(
                String.Format(
                    "Burst command received: \n   Serial Number: {0}\tMfg ID: {1}\tProduct ID: {2}\n   Sequence Number: {3}\tCommand Number: {4}{5}",
                    command.SlaveSerialNumber, command.SlaveManufacturerID, command.SlaveProductID,
                    command.SequenceNumber, command.RequestedCommandID, sequenceDetails));
        }

        /// <summary>
        /// The shared end point for generic and burst commands. commandPage is the page number the
        /// command arrived on, and rejectCommand skips dispatch and sets the status to Rejected.
        /// </summary>
        private void HandleGenericCommand(ushort commandNumber, ushort mfgID, byte seqNumber, byte commandPage,
            bool rejectCommand = false)
        {
            // 0xFFFF marks filler, so such entries leave CommandStatus and the sequence number
            // untouched.
            if (commandNumber != 0xFFFF)
            {

                CommandStatus.LastReceivedCommandID = commandPage;
                CommandStatus.SequenceNumber = seqNumber;
                DeviceAvailability.SequenceNumber = seqNumber;
                // The requested command ID is stored only when CommandStatus is the generic
                // command status variant.
                var commandSerialNumberCapable = CommandStatus as GenericCommandStatusPage;
                if (commandSerialNumberCapable != null)
                    commandSerialNumberCapable.RequestedCommandID = commandNumber;

                if (!rejectCommand)
                {
                    var undefinedCommand = "";
                    // Gives the log line its label. Commands at or above 0x8000 are Custom, such
                    // as 0x8001. Values below that which are missing from the enum are Undefined,
                    // and defined ones get no label.
                    if (!(Enum.IsDefined(typeof(Controls.GenericCommand), commandNumber) || commandNumber >= 0x8000))
                        undefinedCommand = "(Undefined Command)";
                    if (commandNumber >= 0x8000)
                        undefinedCommand = "(Custom Command)";

                    LogEvent(string.Format("COMMAND: {0} {1}", ((Controls.GenericCommand) commandNumber), undefinedCommand));
                    
                    // Subscribers decide the returned status. The reporting-mode switch below runs
                    // whatever status they return.
                    CommandStatus.Status = GenericCommandReceived((Controls.GenericCommand)commandNumber, mfgID);

                    // Only the three reporting-mode commands change state here. Other commands
                    // take effect only through GenericCommandReceived.
                    switch ((Controls.GenericCommand) commandNumber)
                    {
                        case Controls.GenericCommand.ReportingModeWarningsOnly:
                            ReportingMode = Controls.ReportingMode.WarningsOnly;
                            break;
                        case Controls.GenericCommand.ReportingModeOn:
                            ReportingMode = Controls.ReportingMode.Full;
                            break;
                        case Controls.GenericCommand.ReportingModeOff:
                            ReportingMode = Controls.ReportingMode.Off;
                            break;
                    }
                }
                else
                {
                    // The sequence number and command ID are updated above in either case, so a
                    // remote can still match this Rejected status to its command.
                    CommandStatus.Status = Common.Common.CommandStatus.Rejected;
                }
            }
        }

        internal override void HandlePage(SharedFormatCommandPage page)
        {
            // Each entry is logged with its page number, shared address and group.
            var commandList = page.CommandSequence.Aggregate("",
                (current, item) =>
                    current + string.Format("\n    <Page {0}><SA {1}><Group {2}>", item.DataPageNumber,
                        item.SharedAddress, item.Group));

            LogEvent(
                string.Format(
                    "Burst command received: \n   Serial Number: {0}\tMfg ID: {1}\tProduct ID: {2}\n   Sequence Number: {3}\tCommand Number: {4}{5}",
                    page.SlaveSerialNumber, page.SlaveManufacturerID, page.SlaveProductID,
                    page.SequenceNumber, page.RequestedCommandID, commandList));

            SharedFormatCommandPageReceived(page);

            try
            {
                // Checks the ID 3 capability flag, which the constructor sets to true, not
                // BurstCommandSupported.
                if (DeviceAvailability.DeviceCapabilities.BurstCommandId3Supported)
                {
                    RegisteredSlaves.AddOrUpdateSlave(page.SlaveSerialNumber, page.SlaveManufacturerID,
                        DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);

                    var numberOfDuplicates = RegisteredSlaves.GetNumberOfDuplicatesInSequence(page.SlaveSerialNumber,
                        page.SlaveManufacturerID, page.CommandSequence);

                    if (numberOfDuplicates != 0)
                        LogEvent("Duplicates detected in sequence. Processing only new commands.");

                    // Leading duplicates are dropped, and any entry addressed to 0xFE is skipped
                    // rather than relayed.
                    foreach (var cmd in page.CommandSequence.Skip(numberOfDuplicates))
                    {
                        if (cmd.SharedAddress != 0xFE)
                        {
                            RelaySharedCommand(cmd);
                        }
                    }
                }
                else
                {
                    LogEvent("Burst command ID 0x03 not supported.");
                }
            }
            catch (System.UnauthorizedAccessException ex)
            {
                // Here an UnauthorizedAccessException is only logged. No status is updated and
                // nothing is relayed after it.
                LogEvent(ex.Message);
            }
        }

        /// <summary>
        /// Empty overridable hook. HandleReceiveShared can reach it only if a video page is added
        /// to SharedParser, which the constructor here does not do.
        /// </summary>
        internal virtual void HandleSharedPage(PeripheralVideoUpdateSharedPage page)
        {
        }

        internal virtual void HandleSharedPage(PeripheralAudioUpdateSharedPage page)
        {
        }

        private void HandleReceiveShared(byte[] rxBuffer)
        {
            try
            {
                // The page is dynamic so that the HandleSharedPage call below binds at run time to
                // the overload for its actual type. A type with no overload makes the binder
                // throw, and the catch logs it.
                dynamic page = SharedParser.Parse(rxBuffer);

                if (page != null)
                {
                    // Any parsed page counts as a successful poll of its shared address, whatever
                    // its type.
                    hub.PollingSuccess(((SharedDataPage) page).SharedAddress);

                    // Must run before ClearPendingRequest, because the handlers call IsPending to
                    // decide whether to report the page.
                    HandleSharedPage(page);
                    SharedDataPageReceived(page);
                    // Removes every pending entry matching this address and page, including
                    // duplicates added by repeated requests.
                    ClearPendingRequest(page);
                }
            }
            catch (Exception ex)
            {
                // Any parse, dispatch or handler failure is logged here, so a bad packet does not
                // end the channel callback.
                LogEvent("Error: " + ex.Message);
            }
        }

        private void HandleSharedPage(ConfirmAcquirePage page)
        {
            // Address negotiation pages go straight to the hub and are not cached or reported
            // here.
            hub.HandleSharedPage(page);
        }

        private void HandleSharedPage(RequestAddressPage page)
        {
            hub.HandleSharedPage(page);
        }

        private void HandleSharedPage(SetSlaveAddressSharedPage page)
        {
            hub.HandleSharedPage(page);
        }

        private void HandleSharedPage(PeripheralDeviceCapabilitiesSharedPage page)
        {
            // Updates the cache and raises the event before reporting, so subscribers see it even
            // when it is not forwarded.
            PeripheralDeviceCapabilities = page;
            PeripheralDeviceCapabilitiesPageReceived(page);

            LogEvent(page.GetAsString());

            // Set to hub's chosen default polling page now, even if last request was not the device capabilities page,
            // to avoid possible halt in polling once cycle is complete
            hub.SetNextPageToRequest(page.SharedAddress, hub.DefaultPollingPage);

            // Forwarded only in Full mode or when pending. In WarningsOnly mode an unrequested
            // capabilities page is kept local.
            if (ReportingMode == Controls.ReportingMode.Full || IsPending(page))
            {
                LogEvent("Reporting Device Capabilities...");
                var reportedPage = new PeripheralDeviceCapabilitiesPage();
                // Converts the shared page to its standard-channel counterpart. The reported cache
                // is set before sending.
                DataPage.Convert(page, reportedPage);
                ReportedPeripheralDeviceCapabilities = reportedPage;
                ReportDataPage(reportedPage);
            }
        }

        private void HandleSharedPage(PeripheralWarningsSharedPage page)
        {
            PeripheralWarnings = page;
            PeripheralWarningsPageReceived(page);

            // Set to hub's chosen default polling page now, even if last request was not the warnings page,
            // to avoid possible halt in polling once cycle is complete
            hub.SetNextPageToRequest(page.SharedAddress, hub.DefaultPollingPage);

            // Any mode other than Off forwards warnings, so WarningsOnly mode reports this page
            // and Full mode reports everything.
            if (ReportingMode != Controls.ReportingMode.Off || IsPending(page))
            {
                LogEvent("Reporting Warnings...");
                var reportedPage = new PeripheralWarningsPage();
                DataPage.Convert(page, reportedPage);
                ReportedPeripheralWarnings = reportedPage;
                ReportDataPage(reportedPage);
            }
        }

        private void HandleSharedPage(PeripheralDeviceIdSharedPage page)
        {
            PeripheralDeviceID = page;
            PeripheralDeviceIdPageReceived(page);

            LogEvent(string.Format("Received device ID page from shared address {0}", page.SharedAddress));

            // Device ID pages follow the Full-or-pending rule and, unlike warnings and
            // capabilities, do not reset the hub's next polled page.
            if (ReportingMode == Controls.ReportingMode.Full || IsPending(page))
            {
                LogEvent("Reporting Device ID...");
                var reportedPage = new PeripheralDeviceIdPage();
                DataPage.Convert(page, reportedPage);
                ReportedPeripheralDeviceID = reportedPage;
                ReportDataPage(reportedPage);
            }
        }

        private void HandleSharedPage(PeripheralConnectionStatusSharedPage page)
        {
            PeripheralConnectionStatus = page;
            PeripheralConnectionStatusPageReceived(page);

            LogEvent(string.Format("Received connection status page from shared address {0}", page.SharedAddress));

            // Connection status uses the same Off-only gate as warnings, so it is reported in both
            // WarningsOnly and Full modes.
            if (ReportingMode != Controls.ReportingMode.Off || IsPending(page))
            {
                LogEvent("Reporting Connection Status...");
                var reportedPage = new PeripheralConnectionStatusPage();
                DataPage.Convert(page, reportedPage);
                ReportedPeripheralConnectionStatus = reportedPage;
                ReportDataPage(reportedPage);
            }
        }

        private void HandleSharedPage(PeripheralDeviceInformationSharedPage page)
        {
            PeripheralDeviceInformation = page;
            PeripheralDeviceInformationPageReceived(page);

            LogEvent(string.Format("Received device information page from shared address {0}", page.SharedAddress));

            // Device information is reported only in Full mode or when an upstream request for it
            // is pending.
            if (ReportingMode == Controls.ReportingMode.Full || IsPending(page))
            {
                LogEvent("Reporting Device Information...");
                var reportedPage = new PeripheralDeviceInformationPage();
                DataPage.Convert(page, reportedPage);
                ReportedPeripheralDeviceInformation = reportedPage;
                ReportDataPage(reportedPage);
            }
        }

        private void HandleTransmitShared(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            try
            {
                // Refreshes the time page's timestamp on each transmit event, so retransmissions
                // carry the current time instead of the time it was created.
                lock (timeCmdLock)
                {
                    if (timeCommand != null)
                    {
                        if (timeCommand.TimeQualifier == Controls.TimeQualifier.SetUtcTime)
                            timeCommand.CurrentTimestamp = new Timestamp(DateTime.UtcNow);
                        else
                            timeCommand.CurrentTimestamp = new Timestamp(DateTime.Now);
                    }
                }

                // Queued commands take the slot only while the sender is busy and the hub permits
                // relaying. Otherwise the hub uses it for polling or address handling.
                if (SharedSender.IsBusy && hub.CanRelayCommands)
                    SharedSender.HandleTransmit(eventID);
                else
                    hub.HandleTransmitShared(eventID);
            }
            catch (Exception ex)
            {
                LogEvent("Error: " + ex.Message);
            }
        }

        private void RelaySharedCommand(ICommandSharedPage cmd)
        {
            // The label is only for the log line. Page 73 is treated as a generic command and
            // anything else as audio or video.
            var cmdType = "audio/video";

            if (cmd.DataPageNumber == 73)
                cmdType = "generic";

            LogEvent(string.Format("Relaying {0} command to shared address {1}", cmdType, cmd.SharedAddress));

            // Stamps the running counter into the command before sending, then advances it for the
            // next relay.
            cmd.SequenceNumber = SequenceNumber;
            SequenceNumber++;

            // Synchronization 0 means a plain send with CommandRetries. Otherwise the synchronized
            // send is chosen by page number, and the page must be the matching concrete type for
            // the cast to succeed.
            if (cmd.Synchronization == 0)
                SharedSender.SendPage((DataPage) cmd, false, CommandRetries);
            else if (cmd.DataPageNumber == 73)
                SharedSender.SendSynchronizedPage((GenericCommandSharedPage)cmd);
            else
                SharedSender.SendSynchronizedPage((AudioVideoCommandSharedPage)cmd);
        }

        private void ClearPendingRequest(SharedDataPage page)
        {
            // Uses the same address and page match as IsPending, so any page that was pending is
            // no longer pending afterwards.
            pendingRequests.RemoveAll(x => page.SharedAddress == x.SharedAddress && page.DataPageNumber == x.PageNumber);
        }

        // Data structures

        private class PendingPeripheralPageRequest
        {
            /// <summary>
            /// Address and page number pair for one upstream request. Two requests are treated
            /// alike whenever both fields match.
            /// </summary>
            internal byte PageNumber;
            internal byte SharedAddress;

            internal PendingPeripheralPageRequest(byte sharedAddress, byte pageNumber)
            {
                SharedAddress = sharedAddress;
                PageNumber = pageNumber;
            }
        }
    }
}
