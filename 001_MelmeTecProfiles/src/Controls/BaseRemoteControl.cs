/*
 * Runs an ANT broadcast slave channel for a remote control. The remote answers data page requests
 * with its own manufacturer, product and battery pages, and sends time, burst and high-density
 * command pages to the controllable device it pairs with. Every received buffer goes through
 * HandleReceive, which does five things in order: it refreshes the pending time command's
 * timestamp and the battery operating time, passes the buffer to PageSender, parses it, and
 * dispatches it by runtime type to a HandlePage overload before raising DataPageReceived. Pages
 * from the paired device are kept in the ControllableDevice properties and raised through typed
 * events. Operating time comes from a stopwatch that runs between TurnOn and TurnOff, plus an
 * offset that can only be rebased while the channel is closed.
 */
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using ANT_Managed_Library;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Microsoft.CSharp.RuntimeBinder;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// A base profile for remotely controllable devices such as camera remotes, light controls, etc.
    /// </summary>
    public abstract class BaseRemoteControl : Profile
    {
        #region Fields and Properties

        /// <summary>
        /// The raw channel handed to the constructor. Only its channel number is read directly.
        /// Opening, closing and receiving all go through slaveChannel, which wraps it.
        /// </summary>
        private readonly ANT_Channel antChannel;
        /// <summary>
        /// Wraps antChannel and is the source of every received buffer and of the sensor-found
        /// callback. Its ChannelState decides whether CumulativeValuesChanged may rebase the
        /// operating time.
        /// </summary>
        private readonly BroadcastAntSlave<ushort> slaveChannel;
        /// <summary>
        /// Stays 0 until HandleSensorFound runs for a found device.
        /// </summary>
        private uint extendedDeviceNumber;
        private bool batteryStatusEnabled;
        /// <summary>
        /// The last page built by SendTimeCommand, which is null until the first call. It is
        /// guarded by timeCmdLock because HandleReceive rewrites its timestamp on every received
        /// packet, possibly on another thread.
        /// </summary>
        private TimeCommandPage timeCommand;

        /// <summary>
        /// Turns raw buffers into typed pages, limited to the page types registered in the
        /// constructor plus manufacturer-specific pages.
        /// </summary>
        internal readonly PageParser PageParser;
        /// <summary>
        /// Holds this remote's own pages and builds the response to a matching data page request.
        /// </summary>
        internal readonly PageRequestee Requestee;
        /// <summary>
        /// Sends pages over slaveChannel and is handed every received buffer before it is parsed.
        /// </summary>
        internal readonly PageSenderSlave PageSender;

        /// <summary>
        /// A byte counter shared by the burst senders, so it wraps from 255 to 0. The shared-format
        /// burst advances it once per call and the high-density sequence advances it once per
        /// command. The timestamped sequence leaves it unchanged.
        /// </summary>
        internal byte SequenceNumber;

        /// <summary>
        /// These three hold the paired device's pages and are set only from received pages, so each
        /// one is null until that page type arrives.
        /// </summary>
        private ManufacturerIdentificationPage controllableDeviceManufacturerID;
        private ProductInformationPage controllableDeviceProductInformation;
        private BatteryStatusPage controllableDeviceBatteryStatus;

        /// <summary>
        /// Null until the first DeviceAvailabilityPage arrives. HandlePage uses that null state to
        /// log the capability list only once.
        /// </summary>
        private DeviceAvailabilityPage deviceAvailability;

        [Browsable(false)]
        public override Byte[] ChannelNumbers
        {
            // Builds a new one-element array on each read, holding the number of the single
            // channel this profile uses.
            get { return new[] { antChannel.getChannelNum() }; }
        }

        /// <summary>
        /// Object containing the channel period, device number, etc
        /// </summary>
        [Category("ANT Channel Configuration")]
        [ExpandableObject]
        [DisplayName("Channel Parameters")]
        public SlaveChannelParameters<ushort> ChannelParameters { get; private set; }

        /// <summary>
        /// True to allow the remote to receive and send command pages. False to prevent interference and for cases other than remote-to-remote interactions
        /// </summary>
        [DisplayName("Data Page Requests Enabled")]
        [Category("Configuration")]
        public bool DataPageRequestsEnabled
        {
            // The flag itself lives on Requestee, and this property reads it and passes that field
            // by ref to Set. No copy of it is kept in this class.
            get { return Requestee.SlaveDataPageRequestEnabled; }
            set
            {
                this.Set(ref Requestee.SlaveDataPageRequestEnabled, value, "DataPageRequestsEnabled");
            }
        }

        /// <summary>
        /// True to use battery status page. On by default
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Battery Status Enabled")]
        public bool BatteryStatusEnabled
        {
            get { return batteryStatusEnabled; }
            set
            {
                this.Set(ref batteryStatusEnabled, value, "BatteryStatusEnabled");
            }
        }

        /// <summary>
        /// Manufacturer information about this device. Use to set the ID and other manufacturer-related info.
        /// </summary>
        [Category("Common Data")]
        [DisplayName("Manufacturer Identification")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerID { get; private set; }

        /// <summary>
        /// Product info such as serial number. Use to set the serial number.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Product Information")]
        [Category("Common Data")]
        public ProductInformationPage ProductInformation { get; private set; }

        /// <summary>
        /// Battery data about this remote. Use to set battery status and time since last charge.
        /// </summary>
        [Category("Common Data")]
        [DisplayName("Battery Status")]
        [ExpandableObject]
        public BatteryStatusPage BatteryStatus { get; private set; }

        /// <summary>
        /// Reports the Manufacturer ID of the Controllable Device paired to this device
        /// </summary>
        [DisplayName("Controllable Device Manufacturer ID")]
        [Category("Data Pages")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ControllableDeviceManufacturerID
        {
            get { return controllableDeviceManufacturerID; }
            private set
            {
                this.Set(ref controllableDeviceManufacturerID, value, "ControllableDeviceManufacturerID");
            }
        }

        /// <summary>
        /// Reports the Product Information of the Controllable Device paired to this device
        /// </summary>
        [DisplayName("Controllable Device Product Information")]
        [Category("Data Pages")]
        [ExpandableObject]
        public ProductInformationPage ControllableDeviceProductInformation
        {
            get { return controllableDeviceProductInformation; }
            private set
            {
                this.Set(ref controllableDeviceProductInformation, value, "ControllableDeviceProductInformation");
            }
        }

        /// <summary>
        /// Reports the Battery Status of the Controllable Device paired to this device
        /// </summary>
        [ExpandableObject]
        [DisplayName("Controllable Device Battery Status")]
        [Category("Data Pages")]
        public BatteryStatusPage ControllableDeviceBatteryStatus
        {
            get { return controllableDeviceBatteryStatus; }
            private set
            {
                this.Set(ref controllableDeviceBatteryStatus, value, "ControllableDeviceBatteryStatus");
            }
        }

        /// <summary>
        /// Reports the Device Availability of the device paired to this remote
        /// </summary>
        [DisplayName("Device Availability")]
        [ExpandableObject]
        [Category("Data Pages")]
        public DeviceAvailabilityPage DeviceAvailability
        {
            get { return deviceAvailability; }
            private set
            {
                this.Set(ref deviceAvailability, value, "DeviceAvailability");
            }
        }

        /// <summary>
        /// The combined device number of this device
        /// </summary>
        [DisplayName("Extended Device Number")]
        [Category("Calculated Data")]
        public uint ExtendedDeviceNumber
        {
            // Derived in HandleSensorFound from the found device number and transmission type. It
            // has no public setter.
            get { return extendedDeviceNumber; }
            private set
            {
                this.Set(ref extendedDeviceNumber, value, "ExtendedDeviceNumber");
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Starts as a no-op lambda that no outside code can reference or remove. Because of that,
        /// HandleSensorFound can call Invoke with no null check even after every subscriber has
        /// unsubscribed.
        /// </summary>
        private Action<ushort, byte> controllableDeviceFound = (param0, param1) => { return; };
        public event Action<ushort, byte> ControllableDeviceFound
        {
            add
            {
                Action<ushort, byte> comparand;
                Action<ushort, byte> value2;

                // This is a lock-free add. It snapshots the current delegate and builds the
                // combined list, and CompareExchange stores that list only if the field still
                // holds the snapshot. If another thread changed the field in between,
                // CompareExchange returns the newer delegate, so the loop retries against it and
                // neither subscription is lost.
                comparand = controllableDeviceFound;
                do
                {
                    value2 = comparand;
                    var value3 = (Action<ushort, byte>)Delegate.Combine(value2, value);
                    comparand = Interlocked.CompareExchange(ref controllableDeviceFound, value3, value2);
                } while (comparand != value2);
            }

            remove
            {
                Action<ushort, byte> comparand;
                Action<ushort, byte> value2;

                // This is a lock-free remove using the same retry loop. Removing a handler that
                // was never added makes Delegate.Remove return the same list, so the exchange
                // succeeds at once and nothing changes.
                comparand = controllableDeviceFound;
                do
                {
                    value2 = comparand;
                    var value3 = (Action<ushort, byte>)Delegate.Remove(value2, value);
                    comparand = Interlocked.CompareExchange(ref controllableDeviceFound, value3, value2);
                } while (comparand != value2);
            }
        }

        /// <summary>
        /// Notifies you when the channel status changes, such as when it is opened, closed, etc
        /// </summary>
        public event Action<ChannelStatus> ChannelStatusChanged
        {
            // Forwarded straight to slaveChannel, so this class keeps no delegate of its own for
            // status changes.
            add { slaveChannel.ChannelStatusChanged += value; }
            remove { slaveChannel.ChannelStatusChanged -= value; }
        }

        /// <summary>
        /// Raised by HandleReceive for every buffer that parses and passes its type-specific
        /// HandlePage without throwing. It uses the same no-op start and CompareExchange add/remove
        /// loop as ControllableDeviceFound.
        /// </summary>
        private Action<DataPage> _DataPageReceived = (param0) => { return; };
        /// <summary>
        /// Notifies you when any data page is received
        /// </summary>
        public event Action<DataPage> DataPageReceived
        {
            add
            {
                Action<DataPage> action;
                Action<DataPage> action2 = _DataPageReceived;
                do
                {
                    action = action2;
                    Action<DataPage> value2 = (Action<DataPage>)Delegate.Combine(action, value);
                    action2 = Interlocked.CompareExchange(ref _DataPageReceived, value2, action);
                }
                while (action2 != action);
            }
            remove
            {
                Action<DataPage> action;
                Action<DataPage> action2 = _DataPageReceived;
                do
                {
                    action = action2;
                    Action<DataPage> value2 = (Action<DataPage>)Delegate.Remove(action, value);
                    action2 = Interlocked.CompareExchange(ref _DataPageReceived, value2, action);
                }
                while (action2 != action);
            }
        }

        /// <summary>
        /// Raised only from HandlePage(ManufacturerSpecificPage), after the page number has been
        /// logged.
        /// </summary>
        private Action<ManufacturerSpecificPage> _ManufacturerSpecificPageReceived = (param0) => { return; };
        /// <summary>
        /// Notifies you when a manufacturer specific page is received
        /// </summary>
        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived
        {
            add
            {
                Action<ManufacturerSpecificPage> action;
                Action<ManufacturerSpecificPage> action2 = _ManufacturerSpecificPageReceived;
                do
                {
                    action = action2;
                    Action<ManufacturerSpecificPage> value2 = (Action<ManufacturerSpecificPage>)Delegate.Combine(action, value);
                    action2 = Interlocked.CompareExchange(ref _ManufacturerSpecificPageReceived, value2, action);
                }
                while (action2 != action);
            }
            remove
            {
                Action<ManufacturerSpecificPage> action;
                Action<ManufacturerSpecificPage> action2 = _ManufacturerSpecificPageReceived;
                do
                {
                    action = action2;
                    Action<ManufacturerSpecificPage> value2 = (Action<ManufacturerSpecificPage>)Delegate.Remove(action, value);
                    action2 = Interlocked.CompareExchange(ref _ManufacturerSpecificPageReceived, value2, action);
                }
                while (action2 != action);
            }
        }

        /// <summary>
        /// Raised after ControllableDeviceManufacturerID has been replaced, so handlers can read
        /// either the argument or the property.
        /// </summary>
        private Action<ManufacturerIdentificationPage> _ManufacturerIdentificationPageReceived = (param0) => { return; };
        /// <summary>
        /// Notifies you when the Manufacturer ID page of the controllableDevice is received
        /// </summary>
        public event Action<ManufacturerIdentificationPage> ManufacturerIdentificationPageReceived
        {
            add
            {
                Action<ManufacturerIdentificationPage> action;
                Action<ManufacturerIdentificationPage> action2 = _ManufacturerIdentificationPageReceived;
                do
                {
                    action = action2;
                    Action<ManufacturerIdentificationPage> value2 = (Action<ManufacturerIdentificationPage>)Delegate.Combine(action, value);
                    action2 = Interlocked.CompareExchange(ref _ManufacturerIdentificationPageReceived, value2, action);
                }
                while (action2 != action);
            }
            remove
            {
                Action<ManufacturerIdentificationPage> action;
                Action<ManufacturerIdentificationPage> action2 = _ManufacturerIdentificationPageReceived;
                do
                {
                    action = action2;
                    Action<ManufacturerIdentificationPage> value2 = (Action<ManufacturerIdentificationPage>)Delegate.Remove(action, value);
                    action2 = Interlocked.CompareExchange(ref _ManufacturerIdentificationPageReceived, value2, action);
                }
                while (action2 != action);
            }
        }

        /// <summary>
        /// Raised after ControllableDeviceProductInformation has been replaced with the received
        /// page.
        /// </summary>
        private Action<ProductInformationPage> _ProductInformationPageReceived = (param0) => { return; };
        /// <summary>
        /// Notifies you when the Product Information page of the controllable device is received
        /// </summary>
        public event Action<ProductInformationPage> ProductInformationPageReceived
        {
            add
            {
                Action<ProductInformationPage> action;
                Action<ProductInformationPage> action2 = _ProductInformationPageReceived;
                do
                {
                    action = action2;
                    Action<ProductInformationPage> value2 = (Action<ProductInformationPage>)Delegate.Combine(action, value);
                    action2 = Interlocked.CompareExchange(ref _ProductInformationPageReceived, value2, action);
                }
                while (action2 != action);
            }
            remove
            {
                Action<ProductInformationPage> action;
                Action<ProductInformationPage> action2 = _ProductInformationPageReceived;
                do
                {
                    action = action2;
                    Action<ProductInformationPage> value2 = (Action<ProductInformationPage>)Delegate.Remove(action, value);
                    action2 = Interlocked.CompareExchange(ref _ProductInformationPageReceived, value2, action);
                }
                while (action2 != action);
            }
        }

        /// <summary>
        /// Raised after ControllableDeviceBatteryStatus has been replaced. It carries the paired
        /// device's page, not this remote's BatteryStatus.
        /// </summary>
        private Action<BatteryStatusPage> _BatteryStatusPageReceived = (param0) => { return; };
        /// <summary>
        /// Notifies you when the Battery Status page of the controllable device is received
        /// </summary>
        public event Action<BatteryStatusPage> BatteryStatusPageReceived
        {
            add

            {
                Action<BatteryStatusPage> action;
                Action<BatteryStatusPage> action2 = _BatteryStatusPageReceived;
                do
                {
                    action = action2;
                    Action<BatteryStatusPage> value2 = (Action<BatteryStatusPage>)Delegate.Combine(action, value);
                    action2 = Interlocked.CompareExchange(ref _BatteryStatusPageReceived, value2, action);
                }
                while (action2 != action);
            }
            remove
            {
                Action<BatteryStatusPage> action;
                Action<BatteryStatusPage> action2 = _BatteryStatusPageReceived;
                do
                {
                    action = action2;
                    Action<BatteryStatusPage> value2 = (Action<BatteryStatusPage>)Delegate.Remove(action, value);
                    action2 = Interlocked.CompareExchange(ref _BatteryStatusPageReceived, value2, action);
                }
                while (action2 != action);
            }
        }

        /// <summary>
        /// Raised only for requests whose slave serial number matches this remote, and before the
        /// response page is built and sent.
        /// </summary>
        private Action<RequestDataPage> _RequestDataPageReceived = (param0) => { return; };
        /// <summary>
        /// Notifies you when the remote receives a request data page
        /// </summary>
        public event Action<RequestDataPage> RequestDataPageReceived
        {
            add
            {
                Action<RequestDataPage> action;
                Action<RequestDataPage> action2 = _RequestDataPageReceived;
                do
                {
                    action = action2;
                    Action<RequestDataPage> value2 = (Action<RequestDataPage>)Delegate.Combine(action, value);
                    action2 = Interlocked.CompareExchange(ref _RequestDataPageReceived, value2, action);
                }
                while (action2 != action);
            }
            remove
            {
                Action<RequestDataPage> action;
                Action<RequestDataPage> action2 = _RequestDataPageReceived;
                do
                {
                    action = action2;
                    Action<RequestDataPage> value2 = (Action<RequestDataPage>)Delegate.Remove(action, value);
                    action2 = Interlocked.CompareExchange(ref _RequestDataPageReceived, value2, action);
                }
                while (action2 != action);
            }
        }

        /// <summary>
        /// Raised for every availability page after DeviceAvailability has been updated, including
        /// pages after the first one.
        /// </summary>
        private Action<DeviceAvailabilityPage> _DeviceAvailabilityPageReceived = (param0) => { return; };
        /// <summary>
        /// Notifies you when a device availability page is received. Typically, remotes don't receive these, though some remotes with hub functionality do
        /// </summary>
        public event Action<DeviceAvailabilityPage> DeviceAvailabilityPageReceived
        {
            add
            {
                Action<DeviceAvailabilityPage> action;
                Action<DeviceAvailabilityPage> action2 = _DeviceAvailabilityPageReceived;
                do
                {
                    action = action2;
                    Action<DeviceAvailabilityPage> value2 = (Action<DeviceAvailabilityPage>)Delegate.Combine(action, value);
                    action2 = Interlocked.CompareExchange(ref _DeviceAvailabilityPageReceived, value2, action);
                }
                while (action2 != action);
            }
            remove
            {
                Action<DeviceAvailabilityPage> action;
                Action<DeviceAvailabilityPage> action2 = _DeviceAvailabilityPageReceived;
                do
                {
                    action = action2;
                    Action<DeviceAvailabilityPage> value2 = (Action<DeviceAvailabilityPage>)Delegate.Remove(action, value);
                    action2 = Interlocked.CompareExchange(ref _DeviceAvailabilityPageReceived, value2, action);
                }
                while (action2 != action);
            }
        }

        /// <summary>
        /// Notifies you when a command status page is received
        /// </summary>
        private Action<CommandStatusPage> _CommandStatusPageReceived = (param0) => { return; };
        /// <summary>
        /// Raised after the status, sequence number and first four data bytes have been logged.
        /// </summary>
        public event Action<CommandStatusPage> CommandStatusPageReceived
        {
            add
            {
                Action<CommandStatusPage> action;
                Action<CommandStatusPage> action2 = _CommandStatusPageReceived;
                do
                {
                    action = action2;
                    Action<CommandStatusPage> value2 = (Action<CommandStatusPage>)Delegate.Combine(action, value);
                    action2 = Interlocked.CompareExchange(ref _CommandStatusPageReceived, value2, action);
                }
                while (action2 != action);
            }
            remove
            {
                Action<CommandStatusPage> action;
                Action<CommandStatusPage> action2 = _CommandStatusPageReceived;
                do
                {
                    action = action2;
                    Action<CommandStatusPage> value2 = (Action<CommandStatusPage>)Delegate.Remove(action, value);
                    action2 = Interlocked.CompareExchange(ref _CommandStatusPageReceived, value2, action);
                }
                while (action2 != action);
            }
        }

        #endregion

        /// <summary>
        /// Runs only between TurnOn and TurnOff. Stop keeps the elapsed time, so a later TurnOn
        /// resumes counting instead of restarting.
        /// </summary>
        private readonly Stopwatch operatingTime = new Stopwatch();
        /// <summary>
        /// Preset operating time added to the stopwatch, so the reported cumulative time continues
        /// from whatever BatteryStatus was set to while the channel was closed.
        /// </summary>
        private TimeSpan offset = TimeSpan.FromSeconds(0);
        /// <summary>
        /// Serialises SendTimeCommand's rebuild of timeCommand against HandleReceive's timestamp
        /// refresh.
        /// </summary>
        private readonly Object timeCmdLock = new Object();

        /// <summary>
        /// The base constructor for a remote control
        /// </summary>
        /// <param name="channel">The channel for this sensor. Make sure no other channel overlaps with this one</param>
        /// <param name="network">The network that this radio is on. Generally use ANT_Network.Public</param>
        protected BaseRemoteControl(ANT_Channel channel, Types.Network network)
        {
            // The channel has to be stored before anything else, because ChannelNumbers and the
            // slave channel both depend on it.
            antChannel = channel;

            // Built before the slave channel because BroadcastAntSlave takes it as an argument.
            // Period and device type come from Controls, and only the radio frequency depends on
            // the network.
            ChannelParameters = new SlaveChannelParameters<ushort>
                {
                    ChannelPeriod = Controls.ChannelPeriod,
                    DeviceType = Controls.DeviceType,
                    RadioFrequency = network.RadioFrequency
                };
            slaveChannel = new BroadcastAntSlave<ushort>(ChannelParameters, antChannel, network);
            LogSources.Add(slaveChannel);

            ManufacturerID = new ManufacturerIdentificationPage();
            ProductInformation = new ProductInformationPage();
            BatteryStatus = new BatteryStatusPage();

            // Only page types registered here can be parsed into their own classes. That decides
            // which HandlePage overload HandleReceive can reach for a received buffer.
            PageParser = new PageParser();
            PageParser.AddPage(new DeviceAvailabilityPage());
            PageParser.AddPage(new AudioUpdateDataPage());
            PageParser.AddPage(new VideoUpdateDataPage());
            PageParser.AddPage(new ManufacturerIdentificationPage());
            PageParser.AddPage(new ProductInformationPage());
            PageParser.AddPage(new BatteryStatusPage());
            PageParser.AddPage(new RequestDataPage());
            PageParser.AddPage(new CommandStatusPage());
            PageParser.AllowManufacturerSpecificPages = true;

            // Registers this remote's own pages as answers to data page requests.
            Requestee = new PageRequestee();
            LogSources.Add(Requestee);
            Requestee.AddPage(ManufacturerID);
            Requestee.AddPage(ProductInformation);
            // The battery page is passed with a delegate instead of a fixed flag, so
            // BatteryStatusEnabled is read each time the requestee calls it, and toggling the
            // property needs no re-registration.
            Requestee.AddPage(
                BatteryStatus, () => BatteryStatusEnabled
                );
            // Set after the pages are added, so request handling starts enabled with all three
            // pages already available.
            DataPageRequestsEnabled = true;

            PageSender = new PageSenderSlave(slaveChannel);
            LogSources.Add(PageSender);

            // Hooked only after the parser, requestee and sender exist, because HandleReceive and
            // the HandlePage overloads use all three.
            slaveChannel.ReceivedDataPacket += HandleReceive;
            slaveChannel.SensorFound += HandleSensorFound;

            // Lets edits to BatteryStatus's cumulative time or resolution rebase the stopwatch and
            // offset, which CumulativeValuesChanged does only while the channel is closed.
            BatteryStatus.PropertyChanged += CumulativeValuesChanged;

            // Set last, so the property's Set call runs after every handler and component has been
            // created.
            BatteryStatusEnabled = true;
        }

        /// <summary>
        /// Begins operation of this remote control
        /// </summary>
        public void TurnOn()
        {
            // The stopwatch starts before the channel opens, so operating time counts from the
            // moment the remote is switched on.
            operatingTime.Start();
            slaveChannel.Open();
        }

        /// <summary>
        /// Stops operation of this remote control, pauses battery status counter. Alternately, just use Close when finished with the remote.
        /// </summary>
        public void TurnOff()
        {
            // Stopping without Reset keeps the elapsed time. Closing the channel makes
            // CumulativeValuesChanged apply edits to BatteryStatus again.
            operatingTime.Stop();
            slaveChannel.Close();
        }

        /// <summary>
        /// Don't use this
        /// </summary>
        internal override void Close()
        {
            // Turns the remote off before disposing the slave channel, so the stopwatch stops and
            // the channel is closed first.
            TurnOff();
            slaveChannel.Dispose();
        }

        /// <summary>
        /// Request a page from the controllable device
        /// </summary>
        /// <param name="requestPage">Use RequestDataPage to request pages.</param>
        [PropertyDefaultValue(typeof(RequestDataPage), "UseAck", false)]
        [PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 82)]
        public void SendDataPageRequest(RequestDataPage requestPage)
        {
            // A null requestPage throws here, before anything is sent.
            LogEvent(string.Format("Requesting page {0}", requestPage.RequestedPageNumber));

            PageSender.SendPage(requestPage);
        }

        /// <summary>
        /// Sends the current date/time to the controllable device
        /// </summary>
        /// <param name="useLocalTime">True to send the local time, false to send UTC time</param>
        public void SendTimeCommand(bool useLocalTime = false)
        {
            long localToUtcOffset;
            lock (timeCmdLock)
            {
                // The cast keeps only the low 16 bits of the serial number, so a serial of 70000
                // is sent as 4464. HandlePage(RequestDataPage) compares incoming requests against
                // the same truncated value.
                timeCommand = new TimeCommandPage
                    {
                        SerialNumber = (ushort)ProductInformation.SerialNumber
                    };
                if (useLocalTime)
                {
                    timeCommand.TimeQualifier = Controls.TimeQualifier.SetLocalTime;

                    timeCommand.CurrentTimestamp = Timestamp.LocalNow();
                    // The local timestamp minus the UTC one, treated as seconds when logged. A
                    // clock at UTC+2 gives 7200, which is logged as 02:00:00.
                    localToUtcOffset = timeCommand.CurrentTimestamp.Value - Timestamp.Now().Value;
                    LogEvent(string.Format("Sending time command: Local Offset {0}", new TimeSpan(0, 0, ((int)localToUtcOffset))));
                }
                else
                {
                    timeCommand.TimeQualifier = Controls.TimeQualifier.SetUtcTime;

                    timeCommand.CurrentTimestamp = Timestamp.Now();
                    LogEvent(string.Format("Sending time command: {0}", timeCommand.CurrentTimestamp));
                }
            }

            // Sent outside the lock. timeCommand keeps referring to this page after the send, so
            // HandleReceive goes on refreshing its timestamp on every packet that follows.
            PageSender.SendPage(timeCommand);
        }

        /// <summary>
        /// Sends a group of IR commands in a large burst. Recommend checking your remotes command library before using this, as there are already many IR commands 
        /// </summary>
        /// <param name="commands">The table of shared format ir commands. You may have up to 6 commands</param>
        [Browsable(false)]
        public void SendSharedFormatBurstCommand(ICommandSharedPage[] commands)
        {
            // Allows at most six commands, and an empty array passes and sends a page with no
            // commands. A null array throws NullReferenceException on the Length check.
            if (commands.Length > 6)
                throw new ArgumentException("Number of commands exceeds burst length");

            var page = new SharedFormatCommandPage();
            foreach (var command in commands)
            {
                // Every command in one burst carries the same sequence number, and the counter
                // moves on once after the loop. For example, with a counter at 9, all commands get
                // 9 and the next burst uses 10.
                command.SequenceNumber = SequenceNumber;
                page.AddCommand(command);
            }
            // All three burst senders stamp the page with this remote's manufacturer, model and
            // serial number.
            page.SlaveManufacturerID = ManufacturerID.ManufacturerIdentification;
            page.SlaveProductID = ManufacturerID.ModelNumber;
            page.SlaveSerialNumber = ProductInformation.SerialNumber;

            // The page's own sequence number is the fixed value 0xFF, independent of the
            // per-command numbers.
            page.SequenceNumber = 0xFF;

            SequenceNumber++;

            PageSender.SendPage(page);
        }

        /// <summary>
        /// Send a 48 bit HD IR command. Recommended to use the remote command library instead of manually sending commands
        /// </summary>
        /// <param name="commands">Array of up to 12 commands</param>
        [Browsable(false)]
        public void SendHighDensityCommandSequence(ushort[] commands)
        {
            // Allows at most twelve commands. An empty array adds nothing, gets no padding, and
            // still sends the page.
            if (commands.Length > 12)
                throw new ArgumentException("Number of commands exceeds burst length");

            var page = new HighDensityCommandSequencePage();
            foreach (var command in commands)
            {
                // Each command gets its own sequence number. Starting from 5 with three commands,
                // they get 5, 6 and 7, and the counter ends at 8.
                page.AddCommand(command, SequenceNumber);
                SequenceNumber++;
            }
            // An odd count is padded with 0xFFFF so the page holds an even number of entries. The
            // filler reuses the last command's number, which is 7 in the example above. If the
            // counter has just wrapped to 0, the byte cast gives 255, which still matches the last
            // command.
            if (commands.Length % 2 != 0)
            {
                page.AddCommand(0xFFFF, (byte)(SequenceNumber - 1));
            }

            page.SlaveManufacturerID = ManufacturerID.ManufacturerIdentification;
            page.SlaveProductID = ManufacturerID.ModelNumber;
            page.SlaveSerialNumber = ProductInformation.SerialNumber;

            page.SequenceNumber = 0xFF;

            PageSender.SendPage(page);
        }

        /// <summary>
        /// Send a 48 bit HD IR command with a separate following time. Recommended to use the remote command library instead of manually sending commands
        /// </summary>
        /// <param name="commands">The commands to execute and their offset times Array of up to 12 commands</param>
        [Browsable(false)]
        public void SendHighDensityTimestampedCommandSequence(TimestampedCommand[] commands)
        {
            if (commands.Length > 12)
                throw new ArgumentException("Number of commands exceeds burst length");

            // Unlike the other senders, this one neither reads nor advances SequenceNumber,
            // because each command carries its own timestamp.
            var page = new HighDensityTimestampedCommandSequencePage();
            foreach (TimestampedCommand command in commands)
            {
                page.AddCommand(command.CommandNumber, command.Timestamp);
            }
            if (commands.Length % 2 != 0)
            {
                // The filler entry for an odd count copies the last command's timestamp. An empty
                // array has length 0, which is even, so this index is never read then.
                page.AddCommand(0xFFFF, commands[commands.Length - 1].Timestamp);
            }

            page.SlaveManufacturerID = ManufacturerID.ManufacturerIdentification;
            page.SlaveProductID = ManufacturerID.ModelNumber;
            page.SlaveSerialNumber = ProductInformation.SerialNumber;

            page.SequenceNumber = 0xFF;

            PageSender.SendPage(page);
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(GenericCommandStatusPage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(AudioVideoCommandStatusPage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(KeypadCommandStatusPage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(VideoUpdateDataPage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(AudioUpdateDataPage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(PeripheralVideoUpdatePage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(PeripheralAudioUpdatePage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(PeripheralWarningsPage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(PeripheralDeviceInformationPage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(PeripheralDeviceIdPage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(PeripheralDeviceCapabilitiesPage page)
        {
        }

        /// <summary>
        /// internal method for custom pages
        /// </summary>
        internal virtual void HandlePage(PeripheralConnectionStatusPage page)
        {
        }

        #region Private event handlers

        /// <summary>
        /// Runs for every buffer slaveChannel receives. Any exception is caught and logged, so a
        /// bad buffer cannot propagate out of the channel's receive event. A parsed type with no
        /// matching HandlePage overload makes the runtime binder throw, which also lands in the
        /// catch, and DataPageReceived is then not raised.
        /// </summary>
        private void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                lock (timeCmdLock)
                {
                    // Refreshes the pending time command to the moment of this packet. It uses
                    // UtcNow or Now to match the qualifier chosen in SendTimeCommand, and does
                    // nothing before the first SendTimeCommand call.
                    if (timeCommand != null)
                    {
                        if (timeCommand.TimeQualifier == Controls.TimeQualifier.SetUtcTime)
                        {
                            timeCommand.CurrentTimestamp = new Timestamp(DateTime.UtcNow);
                        }
                        else
                        {
                            timeCommand.CurrentTimestamp = new Timestamp(DateTime.Now);
                        }
                    }
                }
                // Converts operating time into BatteryStatus units. With 90 s elapsed and a 10 s
                // offset, the total is 100000 ms, which gives 50 in two-second units or 6 in the
                // coarser 16-second units (100000 / 16000 = 6.25, truncated).
                if (BatteryStatus.CumulativeOperatingTimeResolution == Common.Common.Resolution.TwoSeconds)
                {
                    BatteryStatus.CumulativeOperatingTime = (uint)(operatingTime.Elapsed.Add(offset).TotalMilliseconds / 2000);
                }
                else
                {
                    BatteryStatus.CumulativeOperatingTime = (uint)(operatingTime.Elapsed.Add(offset).TotalMilliseconds / 16000);
                }
                // The sender sees the raw buffer before it is parsed, even when parsing later
                // throws.
                PageSender.HandleReceive(rxBuffer);

                // Typed as dynamic so the page's runtime type picks the most specific HandlePage
                // overload, including the private and virtual ones in this class. A
                // BatteryStatusPage therefore reaches HandlePage(BatteryStatusPage).
                dynamic receivedPage = PageParser.Parse(rxBuffer);

                HandlePage(receivedPage);

                // Raised only after the type-specific handler returns, so the stored properties
                // and typed events are already updated.
                _DataPageReceived(receivedPage);
            }
            catch (Exception e)
            {
                // Logs the message and stack trace together. The exception is not rethrown.
                LogEvent("Error: " + e.Message + e.StackTrace);
            }
        }

        private void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            // Manufacturer-specific pages reach this handler only because the parser was set to
            // allow them.
            LogEvent(String.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));
            _ManufacturerSpecificPageReceived.Invoke(receivedPage);
        }

        private void HandlePage(DeviceAvailabilityPage page)
        {
            // The capability list is logged only while no availability page has been stored. Later
            // pages just replace the property and raise the event.
            if (DeviceAvailability == null)
            {
                String logString = String.Format("Receiving device availability page");
                if (page.DeviceCapabilities.GenericControlSupported)
                {
                    logString += "\n   Generic control supported";
                }
                if (page.DeviceCapabilities.BurstCommandSupported)
                {
                    logString += "\n   Burst command supported";
                }
                if (page.DeviceCapabilities.VideoControlSupported)
                {
                    logString += "\n   Video control supported";
                }
                if (page.DeviceCapabilities.AudioControlSupported)
                {
                    logString += "\n   Audio control supported";
                }
                if (page.DeviceCapabilities.KeypadControlSupported)
                {
                    logString += "\n   Keypad control supported";
                }
                if (page.DeviceCapabilities.CallControlSupported)
                {
                    logString += "\n  Call control supported";
                }
                if (page.DeviceCapabilities.TextControlSupported)
                {
                    logString += "\n   Text control supported";
                }
                if (page.DeviceCapabilities.HubFunctionalitySupported)
                {
                    logString += "\n   Hub Functionality supported";
                }

                LogEvent(logString);
            }
            // Always replaced with the newest page, whether or not the log was written.
            DeviceAvailability = page;
            _DeviceAvailabilityPageReceived(page);
        }

        private void HandlePage(RequestDataPage request)
        {
            // Requests are matched on the low 16 bits of this remote's serial number. With a
            // serial of 70000, only requests carrying 4464 pass, and any other request is logged
            // and dropped before any event or response.
            if (request.SlaveSerialNumber != (ushort)ProductInformation.SerialNumber)
            {
                LogEvent(String.Format("Data page request is for slave serial number {0}, not a match. Ignoring request", request.SlaveSerialNumber));
                return;
            }
            _RequestDataPageReceived.Invoke(request);

            // A null response sends nothing. The request event has already been raised by then.
            DataPage responsePage = Requestee.HandleRequest(request);
            if (responsePage != null)
            {
                // The ack flag and repeat count come straight from the request. The fourth
                // argument is true only when UseAck is set and RequestedNumberTx is 0.
                PageSender.SendPage(responsePage, request.UseAck, request.RequestedNumberTx, ((request.UseAck) && (request.RequestedNumberTx == 0)), true);
            }
        }

        private void HandlePage(BatteryStatusPage page)
        {
            LogEvent(String.Format("Received Battery Status page"));
            // Stored as the paired device's battery page, separate from this remote's own
            // BatteryStatus that the requestee answers with.
            ControllableDeviceBatteryStatus = page;
            _BatteryStatusPageReceived.Invoke(page);
        }

        private void HandlePage(ProductInformationPage page)
        {
            LogEvent(String.Format("Received Product Information page"));
            ControllableDeviceProductInformation = page;
            _ProductInformationPageReceived.Invoke(page);
        }

        private void HandlePage(ManufacturerIdentificationPage page)
        {
            LogEvent(String.Format("Received Manufacturer ID page"));
            ControllableDeviceManufacturerID = page;
            _ManufacturerIdentificationPageReceived(page);
        }

        private void HandlePage(CommandStatusPage page)
        {
            // Reads Data[0] to Data[3], so the page must carry at least four data entries or this
            // throws, and the catch in HandleReceive logs that exception.
            LogEvent(String.Format("Received Command Status page:\n   Command Page: {0}\tCommand Status: {1}\n   Sequence Number: {2}\tData: [{3}][{4}][{5}][{6}]",
                page.LastReceivedCommandID,
                page.Status,
                page.SequenceNumber,
                page.Data[0],
                page.Data[1],
                page.Data[2],
                page.Data[3]));
            _CommandStatusPageReceived.Invoke(page);
        }

        private void CumulativeValuesChanged(Object sender, PropertyChangedEventArgs args)
        {
            // Only acts while the channel is closed. While it is open, HandleReceive writes
            // CumulativeOperatingTime on every packet, and handling those writes here would reset
            // the stopwatch and rebase the offset on each one.
            if (slaveChannel.ChannelState != ChannelStatus.Closed)
            {
                return;
            }
            switch (args.PropertyName)
            {
                case "CumulativeOperatingTime":
                case "CumulativeOperatingTimeResolution":
                // Moves the stored cumulative value into the offset and clears the stopwatch. A
                // value of 50 gives an offset of 100 s at two-second resolution and 800 s at
                // sixteen-second resolution, so changing the resolution reinterprets the same
                // count in the new unit.
                operatingTime.Reset();
                if (BatteryStatus.CumulativeOperatingTimeResolution == Common.Common.Resolution.TwoSeconds)
                {
                    offset = TimeSpan.FromSeconds(BatteryStatus.CumulativeOperatingTime * 2);
                }
                else
                {
                    offset = TimeSpan.FromSeconds(BatteryStatus.CumulativeOperatingTime * 16);
                }
                break;
            }
        }

        private void HandleSensorFound(ushort deviceNumber, byte txType)
        {
            // Combines the two bytes of deviceNumber and the high nibble of txType through
            // GetUint, with 0 as the last argument.
            ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0(deviceNumber), BitManipulation.GetByte1(deviceNumber), BitManipulation.GetHighNibble(txType), 0);
            // Raised after ExtendedDeviceNumber has been updated, so handlers already see the new
            // value.
            controllableDeviceFound.Invoke(deviceNumber, txType);
        }

        #endregion
    }
}
