using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.MuscleOxygen
{
    /// <summary>
    /// Supports communications with ANT+ Muscle Oxygen Display
    /// </summary>
    ///
    [ProfileInformation(Version = "1.0", Icon = "MuscleOxygenIcon132.png")]
    [DisplayName("Muscle Oxygen Display")]
    public class MuscleOxygenDisplay : Profile
    {
        #region Private

        #region Variables

        /// <summary>
        /// The channel number reported by ChannelNumbers is read from this channel on every call.
        /// </summary>
        private readonly ANT_Managed_Library.ANT_Channel antChannel;
        private readonly BroadcastAntSlave<ushort> slaveChannel;

        #endregion

        #region Properties

        private uint extendedDeviceNumber;
        /// <summary>
        /// Gets 4 bytes representing Batt ID, TX Type, and 2-byte Device Number
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Extended Device Number")]
        public uint ExtendedDeviceNumber
        {
            get { return extendedDeviceNumber; }
            private set { Set(ref extendedDeviceNumber, value); }
        }
        /// <summary>
        /// Gets the number of the ANT channel in use
        /// </summary>
        [Browsable(false)]
        public override byte[] ChannelNumbers
        {
            get { return new byte[] { antChannel.getChannelNum() }; }
        }

        private MuscleOxygenDataPage muscleOxygenData;
        /// <summary>
        /// Gets object representing 0x10 page
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Muscle Oxygen Data Page")]
        [ExpandableObject]
        public MuscleOxygenDataPage MuscleOxygenData
        {
            get { return muscleOxygenData; }
            private set { Set(ref muscleOxygenData, value); }
        }
        private ManufacturerIdentificationPage manufacturerID;
        /// <summary>
        /// Gets object representing 0x50 page
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Manufacturer ID")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerID
        {
            get { return manufacturerID; }
            private set { Set(ref manufacturerID, value); }
        }
        private ProductInformationPage productInformation;
        /// <summary>
        /// Gets object representing 0x51 page
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Product Information")]
        [ExpandableObject]
        public ProductInformationPage ProductInformation
        {
            get { return productInformation; }
            private set { Set(ref productInformation, value); }
        }
        private BatteryStatusPage batteryStatus;
        /// <summary>
        /// Gets object representing 0x52 page
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Battery Status")]
        [ExpandableObject]
        public BatteryStatusPage BatteryStatus
        {
            get { return batteryStatus; }
            private set { Set(ref batteryStatus, value); }
        }
        private bool autoSetTimeEnabled;
        /// <summary>
        /// Toggles automatically setting the sensor's time when the 'UTC TIME REQ' flag is set
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Auto Set Time Enabled")]
        public bool AutoSetTimeEnabled
        {
            get { return autoSetTimeEnabled; }
            set {
                Set(ref autoSetTimeEnabled, value);
            }
        }

        /// <summary>
        /// Gets or sets encapsulated channel parameters
        /// </summary>
        [Category("ANT Channel Configuration")]
        [DisplayName("Channel Parameters")]
        [ExpandableObject]
        public SlaveChannelParameters<ushort> ChannelParameters { get; private set; }
        #endregion

        #region Methods

        private readonly PageParser pageParser;       // Reads messages
        private readonly PageSenderSlave pageSender;  // Sends messages
        private CommandsPage timeCmd;

        /// <summary>
        /// Constructor with channel parameters
        /// </summary>
        /// <param name="channel">ANT channel to control</param>
        /// <param name="network">ANT Network to open channel on</param>
        public MuscleOxygenDisplay(ANT_Channel channel, Network network)
        {
            // Get channel
            antChannel = channel;

            // Get ANT settings
            ChannelParameters = new SlaveChannelParameters<ushort>();
            // Period and device type come from the profile constants; only the radio frequency is
            // taken from the network, so the same network object must be used when the channel is
            // opened.
            ChannelParameters.ChannelPeriod = MuscleOxygen.ChannelPeriod;
            ChannelParameters.DeviceType = MuscleOxygen.DeviceType;
            ChannelParameters.RadioFrequency = network.RadioFrequency;

            // Initialize messaging objects
            slaveChannel = new BroadcastAntSlave<ushort>(ChannelParameters, antChannel, network);
            LogSources.Add(slaveChannel);

            pageParser = new PageParser();
            
            // Only pages registered here are parsed into their own types; HandlePage overloads
            // exist for exactly these four plus manufacturer-specific pages.
            pageParser.AddPage(new MuscleOxygenDataPage());            // Initialize default display pages
            pageParser.AddPage(new ManufacturerIdentificationPage());
            pageParser.AddPage(new ProductInformationPage());
            pageParser.AddPage(new BatteryStatusPage());
            // Lets pages from the manufacturer-specific range reach the ManufacturerSpecificPage
            // overload of HandlePage instead of being dropped.
            pageParser.AllowManufacturerSpecificPages = true;

            pageSender = new PageSenderSlave(slaveChannel);
            LogSources.Add(pageSender);

            // Register event handlers
            slaveChannel.ReceivedDataPacket += HandleReceive; ;
            slaveChannel.SensorFound += HandleSensorFound ;
        }

        /// <summary>
        /// Binds to channel and starts operating
        /// </summary>
        public void TurnOn()
        {
            operatingTime.Start();
            slaveChannel.Open();
        }
        /// <summary>
        /// Unbinds from channel and stops operating
        /// </summary>
        public void TurnOff()
        {
            operatingTime.Stop();
            slaveChannel.Close();
        }

       /// <summary>
       /// Sends CommandsPage to sensor
       /// </summary>
       /// <param name="page">CommandsPage requesting action</param>
        public void SendCommandsPage(CommandsPage page)
        {
            // Only a SetTime command is remembered, so that every received packet can refresh its
            // timestamp before a retry; any other command clears it, so a later retry of that
            // command never gets a time written into it.
            lock(timeCmdLock)
            {
                if (page.CommandID == MuscleOxygen.CommandID.SetTime)
                {
                    timeCmd = page;
                }
                else
                {
                    timeCmd = null;
                }
            }

            LogEvent(string.Format("Sending command: {0}", page.CommandID));
            // Both commands and requests go out with the same settings: acknowledged, up to 8
            // transmissions.
            pageSender.SendPage(page, true, 8, true);
        }

        /// <summary>
        /// Turns off and disposes resources
        /// </summary>
        internal override void Close()
        {
            this.TurnOff();
            this.slaveChannel.Dispose();
        }

        /// <summary>
        /// Requests a CommonDataPage by page number or AntFS request.
        /// Will return one page if requested with acknowledged messaging (automatic),
        /// will return many pages with broadcast messaging
        /// </summary>
        /// <param name="requestPage">DataPage with request info</param>
        [PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 0x52)]
        [PropertyDefaultValue(typeof(RequestDataPage), "UseAck", false)]
        public void SendDataPageRequest(RequestDataPage requestPage)
        {
            if (requestPage.CommandType ==  Common.Common.CommandType.RequestAntFs){
                LogEvent("Requesting ANT-FS session");
            }else{
                LogEvent(string.Format("Requesting page {0}", requestPage.RequestedPageNumber));
            }
            pageSender.SendPage(requestPage, true, 8, true);
        }

        /// <summary>
        /// Decodes received data and updates components
        /// </summary>
        /// <param name="rxBuffer">8 byte data payload from ANT stack</param>
        private void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                // This runs before the sender handles the packet, so a retransmitted time command
                // carries the time of the latest packet rather than the time it was first queued.
                lock (timeCmdLock)
                {
                    if (this.timeCmd != null)
                    {
                        this.timeCmd.CurrentTimestamp = Timestamp.Now();
                    }
                }

                // The sender sees every packet first, including ones the parser does not know,
                // since it may be waiting on a reply to a sent page.
                pageSender.HandleReceive(rxBuffer);

                // The result is dynamic so the overload of HandlePage matching the parsed page's
                // runtime type is chosen. A type with no overload, or a null result, throws and is
                // only logged below, so DataPageReceived is then not raised for that packet.
                dynamic receivedPage = pageParser.Parse(rxBuffer);
                HandlePage(receivedPage);
                DataPageReceived(receivedPage);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so that one bad packet does not stop the receive
                // handler from being called again.
                LogEvent("Error: " + e.Message + e.StackTrace);
            }
        }
        // Handle pages from parser in order to get non-standard types
        private void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            LogEvent(string.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));
            ManufacturerSpecificPageReceived(receivedPage);
        }
        private void HandlePage(MuscleOxygenDataPage page)
        {
            // The first page received is noted because the property is still null until then.
            if (MuscleOxygenData == null)
            {
                LogEvent("Receiving muscle oxygen data page");
            }
            // Each data page that still carries the flag sends another time command, so commands
            // repeat until the sensor clears the flag.
            if (page.Notifications.UtcTimeRequired && AutoSetTimeEnabled)
            {
                LogEvent("UTC time required at sensor.  Will set time");
                this.SendCommandsPage(new CommandsPage());
            }

            // The property is set before the event is raised, so handlers reading MuscleOxygenData
            // see the new page.
            MuscleOxygenData = page;
            MuscleOxygenDataPageReceived(page);
        }
        private void HandlePage(BatteryStatusPage page)
        {
            LogEvent("Received Battery Status page");
            BatteryStatus = page;
            BatteryStatusPageReceived(page);
        }
        private void HandlePage(ProductInformationPage page)
        {
            LogEvent("Received Product Information page");
            ProductInformation = page;
            ProductInformationPageReceived(page);
        }
        private void HandlePage(ManufacturerIdentificationPage page)
        {
            LogEvent("Received Manufacturer ID page");
            ManufacturerID = page;
            ManufacturerIdentificationPageReceived(page);
        }

        private void HandleSensorFound(ushort deviceNumber, byte txType)
        {
            // Packs the values as a little-endian uint: device number in the low two bytes, the
            // high nibble of the transmission type in the third byte, zero in the top byte. Device
            // number 0x1234 with transmission type 0x51 gives 0x00051234.
            ExtendedDeviceNumber = BitManipulation.GetUint(deviceNumber.GetByte0(), deviceNumber.GetByte1(), txType.GetHighNibble(), 0);
            MuscleOxygenMonitorFound(deviceNumber, txType);
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised when muscle oxygen sensor found
        /// </summary>
        public event Action<ushort, byte> MuscleOxygenMonitorFound = delegate { };

        /// <summary>
        /// Notify parent form that channel status changed
        /// </summary>
        public event Action<ChannelStatus> ChannelStatusChanged
        {
            // Subscriptions are passed straight to the channel, so handlers stay attached to that
            // channel rather than to this object.
            add { slaveChannel.ChannelStatusChanged += value; }
            remove { slaveChannel.ChannelStatusChanged -= value; }
        }

        /// <summary>
        /// Event raised that contains decoded data
        /// </summary>
        public event Action<DataPage> DataPageReceived = delegate { };  // All pages call this event
        /// <summary>
        /// Manufacturer specific pages call this event with parsed page.  Messages for manufacturer pages that aren't handled are dropped
        /// </summary>
        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = delegate { }; // Unknown manufacturer page

        /// <summary>
        /// Raised when manufacturer info page received
        /// </summary>
        public event Action<ManufacturerIdentificationPage> ManufacturerIdentificationPageReceived = delegate { };
        /// <summary>
        /// Raised when product info page received
        /// </summary>
        public event Action<ProductInformationPage> ProductInformationPageReceived = delegate { };
        /// <summary>
        /// Raised when battery status page received
        /// </summary>
        public event Action<BatteryStatusPage> BatteryStatusPageReceived = delegate { };

        /// <summary>
        /// Raised when 0x10 page received
        /// </summary>
        public event Action<MuscleOxygenDataPage> MuscleOxygenDataPageReceived = delegate { };
        #endregion

        #region Operating Time

        /// <summary>
        /// Started and stopped only by TurnOn and TurnOff, so it counts only the time the channel
        /// is open.
        /// </summary>
        private readonly Stopwatch operatingTime = new Stopwatch(); // Stopwatch used to monitor operating time
        private TimeSpan offset = TimeSpan.FromSeconds(0);
        /// <summary>
        /// Guards timeCmd, which is written on the caller's thread and read on the receive thread.
        /// </summary>
        private object timeCmdLock = new object();
        #endregion

        #endregion
    }
}
