/*
 * Runs a peripheral device on a shared ANT slave channel that a hub assigns an address to and
 * controls. The constructor builds the shared channel, page sender, incoming-page parser,
 * requestable-page store and `Peripheral` state machine, then wires property-change handlers so
 * edits to the identity pages reach the state machine. Each received packet goes through
 * `HandleReceive`. It parses the packet, counts a ping when the shared address is non-zero, and
 * dispatches on the page's runtime type to a `HandleSharedPage` overload. Those overloads answer
 * data page requests, apply generic and group commands, and track UTC and local time offset.
 * `TurnOn` and `TurnOff` delegate to the state machine, and `Close` stops it before disposing the
 * channel.
 */
using System;
using System.ComponentModel;
using System.Linq;
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Base class for peripheral devices
    /// </summary>
    public abstract class BasePeripheralDevice : Profile
    {

        /// <summary>
        /// Raw radio channel; used only to report the channel number and derive the serial number,
        /// while traffic goes through `sharedChannel`.
        /// </summary>
        private readonly ANT_Channel antChannel;
        /// <summary>
        /// Shared-address slave channel built over `antChannel`; its received-packet and status
        /// events drive `HandleReceive` and `ChannelStatusChanged`.
        /// </summary>
        private readonly SharedAntSlave<ushort> sharedChannel;
        /// <summary>
        /// State machine that acquires and holds the shared address; several public properties and
        /// events pass straight through to it.
        /// </summary>
        private readonly Peripheral peripheral;
        /// <summary>
        /// Sends outgoing pages on `sharedChannel`; it also sees every incoming packet in
        /// `HandleReceive`.
        /// </summary>
        private readonly PageSenderSlave pageSender;

        /// <summary>
        /// Holds the five pages the hub may ask for and chooses the reply to each Request Data
        /// page.
        /// </summary>
        internal readonly PageRequestee Requestee;
        /// <summary>
        /// Turns raw packets into typed hub-to-peripheral pages; only page types added to it can
        /// reach a `HandleSharedPage` overload.
        /// </summary>
        internal readonly SharedPageParser SharedParser;
        /// <summary>
        /// Sequence-number history used to drop repeated generic commands.
        /// </summary>
        internal readonly SlaveRegistry RegisteredSlaves = new SlaveRegistry();

        /// <summary>
        /// Last UTC time from a Time command with qualifier 0; stays null until one arrives and is
        /// never cleared, so later local timestamps are measured against it.
        /// </summary>
        private Timestamp utcTime;
        /// <summary>
        /// Local offset from UTC in seconds, rounded to a multiple of 15 minutes.
        /// </summary>
        private int localTimeOffset;

        #region User Configurable

        /// <summary>
        /// Override to automatically show only what pages this profile uses
        /// </summary>
        [Browsable(false)]
        public override byte[] ChannelNumbers
        {
            // A peripheral uses exactly one channel, so the array always holds one number.
            get { return new[] { antChannel.getChannelNum() }; }
        }


        /// <summary>
        /// Settings for the ANT channel
        /// </summary>
        [DisplayName("Channel Parameters")]
        [Category("ANT Channel Configuration")]
        [ExpandableObject]
        public SlaveChannelParameters<ushort> ChannelParameters { get; private set; }

        /// <summary>
        /// Get the assigned shared address
        /// </summary>
        [DisplayName("Shared Address")]
        [Category("Configuration")]
        public byte SharedAddress
        {
            get { return peripheral.SharedAddress; }
        }

        /// <summary>
        /// Settings for the peripheral control state machine
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Confirm Acquire Retries")]
        public byte ConfirmAcquireRetries
        {
            get { return peripheral.ConfirmAcquireRetries; }
            // The value is written by reference straight into the state machine's field, so no
            // copy has to be kept in step.
            set { Set(ref peripheral.ConfirmAcquireRetries, value, "ConfirmAcquireRetries"); }
        }

        /// <summary>
        /// Settings for the peripheral control state machine
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Registration Timeout (s)")]
        public int RegistrationTimeout
        {
            get { return peripheral.RegistrationTimeout; }
            set { Set(ref peripheral.RegistrationTimeout, value, "RegistrationTimeout"); }
        }

        /// <summary>
        /// Settings for the peripheral control state machine
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Registration Timeout (s)")]
        public bool CloseOnDataTimeout
        {
            get { return peripheral.CloseOnDataTimeout; }
            set { Set(ref peripheral.CloseOnDataTimeout, value, "CloseOnDataTimeout"); }
        }

        /// <summary>
        /// Control whether the hub can request data pages
        /// </summary>
        [Category("Transmission Pattern")]
        [DisplayName("Data Page Requests Enabled")]
        public bool DataPageRequestsEnabled
        {
            get { return Requestee.DataPageRequestEnabled; }
            set { Set(ref Requestee.DataPageRequestEnabled, value, "DataPageRequestsEnabled"); }
        }

        /// <summary>
        /// Settings for the PeripheralWarnings data page.
        /// Immediately included in the reply to a Data Page Request for Page 0x37
        /// </summary>
        [DisplayName("Peripheral Warnings")]
        [Category("Data Pages")]
        [ExpandableObject]
        public PeripheralWarningsSharedPage PeripheralWarnings { get; private set; }

        /// <summary>
        /// Settings for the PeripheralDeviceCapabilities data page.
        /// Immediately included in the reply to a Data Page Request for Page 0x3a
        /// </summary>
        [DisplayName("Peripheral Device Capabilities")]
        [Category("Data Pages")]
        [ExpandableObject]
        public PeripheralDeviceCapabilitiesSharedPage PeripheralDeviceCapabilities { get; private set; }

        /// <summary>
        /// Settings for the PeripheralDeviceInformation data page.
        /// Immediately included in the reply to a Data Page Request for Page 0x3b
        /// </summary>
        [DisplayName("Peripheral Device Information")]
        [Category("Data Pages")]
        [ExpandableObject]
        public PeripheralDeviceInformationSharedPage PeripheralDeviceInformation { get; private set; }

        /// <summary>
        /// Settings for the PeripheralDeviceID data page.
        /// Immediately included in the reply to a Data Page Request for Page 0x3c
        /// </summary>
        [DisplayName("Peripheral Device ID")]
        [Category("Data Pages")]
        [ExpandableObject]
        public PeripheralDeviceIdSharedPage PeripheralDeviceID { get; private set; }

        /// <summary>
        /// Settings for the PeripheralConnectionStatus data page.
        /// Immediately included in the reply to a Data Page Request for Page 0x3e
        /// </summary>
        [DisplayName("Peripheral Connection Status")]
        [Category("Data Pages")]
        [ExpandableObject]
        public PeripheralConnectionStatusSharedPage PeripheralConnectionStatus { get; private set; }

        #endregion

        #region Events
        /// <summary>
        /// Raised when an Address Available page has been received
        /// </summary>
        public event Action<AddressAvailablePage> AddressAvailablePageReceived
        {
            // Subscribers attach directly to the state machine's event, so they are raised from
            // there and not from this class.
            add { peripheral.AddressAvailablePageReceived += value; }
            remove { peripheral.AddressAvailablePageReceived -= value; }
        }

        /// <summary>
        /// Raised when Busy Acquiring page has been received
        /// </summary>
        public event Action<BusyAcquiringPage> BusyAcquiringPageReceived
        {
            add { peripheral.BusyAcquiringPageReceived += value; }
            remove { peripheral.BusyAcquiringPageReceived -= value; }
        }

        /// <summary>
        /// Raised when the initial data has been received and validated for an incoming SharedDataPage
        /// </summary>
        public event Action<SharedDataPage> SharedDataPageReceived = delegate { };

        /// <summary>
        /// Raised when a Request Data page has been received
        /// </summary>
        public event Action<RequestDataSharedPage> RequestDataPageReceived = delegate { };

        /// <summary>
        /// Raised when a Generic Command has been received
        /// </summary>
        public event Action<Controls.GenericCommand, ushort> GenericCommandReceived = delegate { };

        /// <summary>
        /// Raised when a Generic Command page has been received
        /// </summary>
        public event Action<GenericCommandSharedPage> GenericCommandPageReceived = delegate { };

        /// <summary>
        /// Raised when a Time Command has been received
        /// </summary>
        public event Action<TimeCommandSharedPage> TimeCommandPageReceived = delegate { };

        /// <summary>
        /// Raised when the paired sensor/display device connects to this peripheral device
        /// </summary>
        public event Action ConnectedToHub
        {
            // Connecting to the hub is signalled by the state machine getting its shared address;
            // `HandleAddressSet` is subscribed first in the constructor, so the pages already
            // carry the address when outside handlers run.
            add { peripheral.AddressSet += value; }
            remove { peripheral.AddressSet -= value; }
        }

        /// <summary>
        /// Raised when the paired sensor/display device disconnects from this peripheral device
        /// </summary>
        public event Action DisconnectedFromHub
        {
            add { peripheral.AddressLost += value; }
            remove { peripheral.AddressLost -= value; }
        }

        #endregion // Events

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="channel">The channel</param>
        /// <param name="network">The network that the device will communicate over</param>
        public BasePeripheralDevice(ANT_Channel channel, Types.Network network)
        {
            // Order matters below: the shared channel must exist before the page sender and state
            // machine that wrap it, and the pages must exist before the requestee and the sync
            // handlers that reference them.
            antChannel = channel;

            // A wildcard transmission type lets the slave pair with any matching hub.
            ChannelParameters = new SlaveChannelParameters<ushort> { ChannelPeriod = Controls.ChannelPeriod, DeviceType = Controls.SharedDeviceType, TransmissionType = SlaveChannelParameters.WildCard, RadioFrequency = network.RadioFrequency };
            sharedChannel = new SharedAntSlave<ushort>(ChannelParameters, antChannel, network);
            LogSources.Add(sharedChannel);

            pageSender = new PageSenderSlave(sharedChannel);
            LogSources.Add(pageSender);

            // Registers the five hub-to-peripheral page types; each has a matching
            // `HandleSharedPage` overload for the dynamic dispatch in `HandleReceive`.
            SharedParser = new SharedPageParser();
            SharedParser.AddPage(new GenericCommandSharedPage());
            SharedParser.AddPage(new AddressAvailablePage());
            SharedParser.AddPage(new BusyAcquiringPage());
            SharedParser.AddPage(new RequestDataSharedPage());
            SharedParser.AddPage(new TimeCommandSharedPage());

            PeripheralWarnings = new PeripheralWarningsSharedPage();
            PeripheralDeviceInformation = new PeripheralDeviceInformationSharedPage();
            PeripheralDeviceID = new PeripheralDeviceIdSharedPage();
            PeripheralConnectionStatus = new PeripheralConnectionStatusSharedPage();
            PeripheralDeviceCapabilities = new PeripheralDeviceCapabilitiesSharedPage();
            // One capabilities object is shared by the connection status page, the device
            // information page and, from the assignment further down, the state machine, so
            // changing a flag on one is seen by all three.
            PeripheralConnectionStatus.Capabilities = PeripheralDeviceInformation.PeripheralDeviceCapabilities;
            // Starts at 15 groups to match `GroupsSupported` being set true on the next line.
            PeripheralDeviceCapabilities.NumberOfGroupsSupported = 15;
            PeripheralConnectionStatus.Capabilities.GroupsSupported = true;
            // Keeps the group count in step with the flag: 15 when groups are supported, 0 when
            // not. For example, clearing `GroupsSupported` in the property grid makes the
            // capabilities page report 0 groups.
            PeripheralConnectionStatus.Capabilities.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName.Equals("GroupsSupported"))
                {
                    if (PeripheralConnectionStatus.Capabilities.GroupsSupported)
                        PeripheralDeviceCapabilities.NumberOfGroupsSupported = 15;
                    else PeripheralDeviceCapabilities.NumberOfGroupsSupported = 0;
                }
            };

            // These five pages are the only ones this base class can send in answer to a Request
            // Data page.
            Requestee = new PageRequestee();
            LogSources.Add(Requestee);
            Requestee.AddPage(PeripheralWarnings);
            Requestee.AddPage(PeripheralDeviceCapabilities);
            Requestee.AddPage(PeripheralDeviceID);
            Requestee.AddPage(PeripheralDeviceInformation);
            Requestee.AddPage(PeripheralConnectionStatus);
            // Requests are answered by default; the `DataPageRequestsEnabled` property can turn
            // this off.
            Requestee.DataPageRequestEnabled = true;

            // Both handlers are attached before the state machine is created, so no received
            // packet or status change can be missed once it exists.
            sharedChannel.ReceivedDataPacket += HandleReceive;
            sharedChannel.ChannelStatusChanged += ChannelStatusChanged;

            peripheral = new Peripheral(sharedChannel, pageSender);
            LogSources.Add(peripheral);

            peripheral.AddressSet += HandleAddressSet;
            // Counts failed handshakes into the connection status page; `TurnOn` resets the count.
            peripheral.HandshakingAttemptFailed += () => PeripheralConnectionStatus.FailedHandshakingAttempts++;
            // The serial number comes from the channel's automatic device number, so it differs
            // per channel without user input.
            peripheral.SerialNumber = MasterChannelParameters.GetAutoDeviceNumber(channel);

            // Copies the state machine's identity into the pages once; after this the handlers
            // below sync edits one way, from pages to the state machine.
            PeripheralDeviceID.SerialNumber = peripheral.SerialNumber;
            PeripheralDeviceID.ManufacturerIdentification = peripheral.ManufacturerIdentification;
            PeripheralDeviceInformation.ModelNumber = peripheral.ModelNumber;
            PeripheralDeviceInformation.HardwareRevision = peripheral.HardwareRevision;
            PeripheralDeviceInformation.SoftwareRevision = peripheral.SoftwareRevision;
            // Fixed value here instead of one copied from the state machine.
            PeripheralDeviceInformation.SupplementalSoftwareRevision = 0xff;
            PeripheralDeviceInformation.PeripheralDeviceCapabilities.GroupsSupported = true;
            peripheral.Capabilities = PeripheralDeviceInformation.PeripheralDeviceCapabilities;

            // Pushes edits of the serial number or manufacturer made on the page back to the state
            // machine; other property names are ignored.
            PeripheralDeviceID.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case "SerialNumber":
                        peripheral.SerialNumber = PeripheralDeviceID.SerialNumber;
                        break;
                    case "ManufacturerIdentification":
                        peripheral.ManufacturerIdentification = PeripheralDeviceID.ManufacturerIdentification;
                        break;
                }
            };

            // Same one-way sync for model number and hardware and software revisions; changes to
            // other properties of this page do not reach the state machine.
            PeripheralDeviceInformation.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case "ModelNumber":
                        peripheral.ModelNumber = PeripheralDeviceInformation.ModelNumber;
                        break;
                    case "HardwareRevision":
                        peripheral.HardwareRevision = PeripheralDeviceInformation.HardwareRevision;
                        break;
                    case "SoftwareRevision":
                        peripheral.SoftwareRevision = PeripheralDeviceInformation.SoftwareRevision;
                        break;
                }
            };

            // Re-raises only the shared address change under this class's property name, so a
            // bound property grid refreshes `SharedAddress`.
            peripheral.PropertyChanged += (sender, args) => { if (args.PropertyName.Equals("SharedAddress")) { OnPropertyChanged("SharedAddress"); } };
        }


        #region Other actions

        /// <summary>
        /// Open the channel and start the peripheral state machine
        /// </summary>
        public void TurnOn()
        {
            // The handshake counter is reset after start-up, so each power-on reports only its own
            // failures.
            peripheral.TurnOn();
            PeripheralConnectionStatus.FailedHandshakingAttempts = 0;
        }

        /// <summary>
        /// Close the channel and reset state machine to wait for hub
        /// </summary>
        public void TurnOff()
        {
            peripheral.TurnOff();
        }

        /// <summary>
        /// Stops the state machine while the channel is still usable, then disposes the channel.
        /// </summary>
        internal override void Close()
        {
            TurnOff();

            sharedChannel.Dispose();
        }
        #endregion

        /// <summary>
        /// Handles receiving a Hub -> Peripheral Shared Page.
        /// </summary>
        internal virtual void HandleSharedPage(AudioVideoCommandSharedPage page) { }

        /// <summary>
        /// Allows template to update pages in response to device becoming connected
        /// </summary>
        internal virtual void UpdateSpecificPages() { }

        /// <summary>
        /// Handle incoming messages
        /// </summary>
        /// <param name="rxBuffer">Incoming message</param>
        void HandleReceive(byte[] rxBuffer)
        {
            // Any exception from parsing, dispatch or event handlers is logged here with an
            // "Error: " prefix, including ones rethrown by the request and command handlers, so
            // one bad packet does not stop reception.
            try
            {
                // The page sender gets the raw packet before parsing, so it sees it even if
                // parsing throws.
                pageSender.HandleReceive(rxBuffer);
                dynamic page = SharedParser.Parse(rxBuffer);
                // Pages addressed to shared address 0 do not count as a ping; any non-zero address
                // keeps the state machine's link alive.
                if ((page as SharedDataPage).SharedAddress != 0)
                    peripheral.HandlePing();

                // Because `page` is dynamic, the overload is chosen from its runtime type. A
                // `RequestDataSharedPage` goes to the request handler, and a page type with no
                // overload makes the binder throw into the catch below.
                HandleSharedPage(page);
                // Raised after the specific handler, so subscribers see any state it changed.
                SharedDataPageReceived(page);
            }
            catch (Exception ex)
            {
                LogEvent("Error: " + ex.Message);
            }
        }

        void HandleSharedPage(AddressAvailablePage page)
        {
            peripheral.HandleSharedPage(page);
        }

        void HandleSharedPage(BusyAcquiringPage page)
        {
            peripheral.HandleSharedPage(page);
        }

        /// <summary>
        /// Requests are ignored unless the state machine reports itself pollable and the request
        /// carries a non-zero shared address.
        /// </summary>
        void HandleSharedPage(RequestDataSharedPage request)
        {
            if (!peripheral.IsPollable) return;
            if (request.SharedAddress == 0) return;

            try
            {
                // Raised before the reply is built, so subscribers are notified even when no page
                // is sent.
                RequestDataPageReceived(request);

                DataPage page;
                // A null result means the requestee has no reply for this request, and nothing is
                // sent.
                page = Requestee.HandleRequest(request);
                if (page != null)
                {
                    // The last argument is true only for an acknowledged request asking for zero
                    // transmissions. For example, `UseAck` true with count 0 gives true, while
                    // `UseAck` true with count 3 gives false.
                    pageSender.SendPage(page, request.UseAck, request.RequestedNumberTx, request.UseAck && request.RequestedNumberTx == 0);
                }
            }
            catch (Exception ex)
            {
                // Only these exact types are logged quietly, since derived exception types fail
                // the `==` check. Anything else is rethrown to `HandleReceive`, which logs it as
                // an error.
                if (ex.GetType() == typeof(FormatException) || ex.GetType() == typeof(UnauthorizedAccessException))
                    LogEvent(ex.Message);
                else throw;
            }
        }

        /// <summary>
        /// Raised and logged for every generic command page, before the group filter decides
        /// whether it applies to this device.
        /// </summary>
        internal void HandleSharedPage(GenericCommandSharedPage command)
        {
            LogEvent(string.Format("Group  command received:\n   Sequence Number: {0}\t   Synch: {3}   Group Number: {1}\t   Command Number: {2}", command.SequenceNumber, command.Group, command.CommandNumber, command.Synchronization));

            GenericCommandPageReceived(command);

            // Builds every integer from `AssignToGroup` to `ClearAllGroups` inclusive; `Range`
            // takes a count, hence last minus first plus one. This relies on the group commands
            // having consecutive enum values.
            var groupCommands = Enumerable.Range((int)Controls.GenericCommand.AssignToGroup, (int)Controls.GenericCommand.ClearAllGroups - (int)Controls.GenericCommand.AssignToGroup + 1);

            try
            {
                // A command is accepted if it targets group 0, a group this device is in, or is
                // any group command while groups are supported. The last case lets the hub add a
                // device to a group it is not yet in.
                if (command.Group == 0
                    || PeripheralConnectionStatus.AssignedGroups.IsAssignedToGroup(command.Group)
                    || (groupCommands.Contains(command.CommandNumber) && PeripheralDeviceInformation.PeripheralDeviceCapabilities.GroupsSupported)
                    )
                { 
                    // Always uses the fixed arguments 1 and 0, so every command is checked against
                    // one shared sequence history; the entry is made before the duplicate check.
                    RegisteredSlaves.AddOrUpdateSlave(1, 0);
                    if (RegisteredSlaves.IsDuplicate(1, 0, command.SequenceNumber))
                        throw new FormatException("Duplicate sequence number. Ignoring command");

                    // `NoCommand` passes the duplicate check but raises no event and changes no
                    // groups.
                    if (command.CommandNumber != (ushort)Controls.GenericCommand.NoCommand)
                    {
                        var commandNumberStatus = "";
                        // Unknown values below 0x8000 are tagged undefined and values from 0x8000
                        // up are tagged custom. For example, 0x8001 logs "(Custom Command)" and a
                        // defined value logs no tag.
                        if (!Enum.IsDefined(typeof(Controls.GenericCommand), (Controls.GenericCommand)command.CommandNumber) && (command.CommandNumber < 0x8000))
                            commandNumberStatus = "(Undefined Command)";
                        if (command.CommandNumber >= 0x8000)
                            commandNumberStatus = "(Custom Command)";

                        LogEvent(string.Format("COMMAND: {0} {1}", (Controls.GenericCommand)command.CommandNumber, commandNumberStatus));

                        // Raised before any group change is applied, so handlers see the old group
                        // assignments.
                        GenericCommandReceived((Controls.GenericCommand)command.CommandNumber, command.ManufacturerIdentification);

                        if (groupCommands.Contains(command.CommandNumber))
                            HandleGroupAssignment(command);
                    }
                }
                else
                {
                    LogEvent(string.Format("Generic Command for another group or unsupported group assignment command, ignored"));
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(FormatException) || ex.GetType() == typeof(UnauthorizedAccessException))
                    LogEvent(ex.Message);
                else throw;
            }
        }

        /// <summary>
        /// The event fires for every time page, including ones ignored below.
        /// </summary>
        void HandleSharedPage(TimeCommandSharedPage page)
        {
            TimeCommandPageReceived(page);
            // Timestamps below `Timestamp.MinTime` are ignored and do not change stored time or
            // offset.
            if (page.CurrentTimestamp.Value < Timestamp.MinTime) { LogEvent(string.Format("Received time command: Time stamp in system time: {0}. Ignore", page.CurrentTimestamp.Value)); return; }
            if ((byte)page.TimeQualifier == 0)
            {
                utcTime = page.CurrentTimestamp;
                LogEvent(string.Format("Received time Command: {0}", page.CurrentTimestamp));
            }
            else
            {
                // A local timestamp can only be turned into an offset after a UTC time has been
                // stored.
                if (this.utcTime != null)
                {
                    localTimeOffset = (int)(page.CurrentTimestamp.Value - this.utcTime.Value);
                    // Rounds to the nearest 900 s. For example, a difference of 3650 gives
                    // 3650/900 ≈ 4.06, which rounds to 4 and stores 3600. `Math.Round` rounds
                    // halves to even, so 450 gives 0.5, which rounds to 0.
                    localTimeOffset = (int)(Math.Round(localTimeOffset / (15.0 * 60.0)) * (15.0 * 60.0));
                    LogEvent(string.Format("Received time command, Local Offset: {0}", new TimeSpan(0, 0, localTimeOffset)));
                }
                else
                    LogEvent(string.Format("Received time command with local timestamp, but no UTC time has been sent yet."));
            }
        }

        /// <summary>
        /// Status changes other than Closed are ignored.
        /// </summary>
        void ChannelStatusChanged(ChannelStatus status)
        {
            // A closed channel stops the peripheral state machine.
            if (status == ChannelStatus.Closed)
            {
                peripheral.TurnOff();
            }
        }

        /// <summary>
        /// Runs when the state machine gets its shared address. It stamps that address onto all
        /// five requestable pages so replies carry it, then lets a derived class update its own
        /// pages.
        /// </summary>
        void HandleAddressSet()
        {
            LogEvent(string.Format("Connected to hub, with shared address {0}", (object)SharedAddress));
            PeripheralWarnings.SharedAddress = SharedAddress;
            PeripheralDeviceID.SharedAddress = SharedAddress;
            PeripheralDeviceInformation.SharedAddress = SharedAddress;
            PeripheralDeviceCapabilities.SharedAddress = SharedAddress;
            PeripheralConnectionStatus.SharedAddress = SharedAddress;
            UpdateSpecificPages();
        }

        /// <summary>
        /// Each single command and its "all" variant share one branch; the "all" variant sent to a
        /// non-zero shared address is still applied but logs a warning.
        /// </summary>
        void HandleGroupAssignment(GenericCommandSharedPage command)
        {
            switch ((Controls.GenericCommand)command.CommandNumber)
            {
                case Controls.GenericCommand.AssignToGroup:
                case Controls.GenericCommand.AssignAllToGroup:
                    // Group 0 cannot be assigned to, and the command is dropped without changing
                    // groups.
                    if (command.Group == 0) { LogEvent("Invalid request from hub: cannot assign to Group 0"); return; }
                    LogEvent(string.Format("Clear All Groups, Assign to group {0} only", command.Group));
                    if (command.SharedAddress != 0 && command.CommandNumber == (ushort)Controls.GenericCommand.AssignAllToGroup)
                        LogEvent("Warning: Hub requested to assign all to group to an individual shared address");
                    // Replaces every assignment: a device in groups {2, 5} that gets Assign to
                    // Group 3 ends up in {3} only.
                    PeripheralConnectionStatus.AssignedGroups.ClearAllGroups();
                    PeripheralConnectionStatus.AssignedGroups.SetGroup(command.Group, true);
                    break;
                case Controls.GenericCommand.AssignToAdditionalGroup:
                case Controls.GenericCommand.AssignAllToAdditionalGroup:
                    if (command.Group == 0) { LogEvent("Invalid request from hub: cannot assign to Group 0"); return; }
                    // Adds without clearing: groups {2, 5} plus group 3 become {2, 3, 5}; a group
                    // already held is only logged.
                    if (!PeripheralConnectionStatus.AssignedGroups.IsAssignedToGroup(command.Group))
                    {
                        LogEvent(string.Format("Assigning to group {0}", command.Group));
                        PeripheralConnectionStatus.AssignedGroups.SetGroup(command.Group, true);
                    }
                    else
                    {
                        LogEvent(string.Format("Already assigned to group {0}", command.Group));
                    }
                    if (command.SharedAddress != 0 && command.CommandNumber == (ushort)Controls.GenericCommand.AssignAllToAdditionalGroup)
                        LogEvent("Warning: Hub requested to assign all to additional group to an individual shared address");
                    break;
                case Controls.GenericCommand.AssignToAllGroups:
                case Controls.GenericCommand.AssignAllToAllGroups:
                    LogEvent("Assigning to all groups");
                    if (command.SharedAddress != 0 && command.CommandNumber == (ushort)Controls.GenericCommand.AssignAllToAllGroups)
                        LogEvent("Warning: Hub requested to assign all to all groups to an individual shared address");
                    PeripheralConnectionStatus.AssignedGroups.AssignAllGroups();
                    break;
                case Controls.GenericCommand.ClearFromGroup:
                case Controls.GenericCommand.ClearAllFromGroup:
                    if (command.Group == 0) { LogEvent("Invalid request from hub: cannot unassign from Group 0"); return; }
                    // Removing a group the device is not in only logs it.
                    if (PeripheralConnectionStatus.AssignedGroups.IsAssignedToGroup(command.Group))
                    {
                        LogEvent(string.Format("Unassigning device from group {0}", command.Group));
                        PeripheralConnectionStatus.AssignedGroups.SetGroup(command.Group, false);
                    }
                    else
                    {
                        LogEvent(string.Format("Device not assigned to group {0}", command.Group));
                    }
                    if (command.SharedAddress != 0 && command.CommandNumber == (ushort)Controls.GenericCommand.ClearAllFromGroup)
                        LogEvent("Warning: Hub requested to clear all from group to an individual shared address");
                    break;
                case Controls.GenericCommand.ClearFromAllGroups:
                case Controls.GenericCommand.ClearAllGroups:
                    LogEvent("Unassigning device from all groups");
                    if (command.SharedAddress != 0 && command.CommandNumber == (ushort)Controls.GenericCommand.ClearAllGroups)
                        LogEvent("Warning: Hub requested to clear all groups to an individual shared address");
                    // Leaves the device in no groups, so from then on only group 0 and group
                    // commands pass the filter in `HandleSharedPage`.
                    PeripheralConnectionStatus.AssignedGroups.ClearAllGroups();
                    break;
                default:
                    // Reached for a value inside the group-command range that matches none of the
                    // cases above.
                    LogEvent("Invalid Group Command");
                    break;
            }
        }
    }
}
