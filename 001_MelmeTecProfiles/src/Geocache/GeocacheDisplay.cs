namespace MelmeTec.Profiles.Geocache
{
    using ANT_Managed_Library;
    using MelmeTec.Profiles.Common;
    using MelmeTec.Profiles.Components;
    using MelmeTec.Types;
    using MelmeTec.Utils;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

    /// <summary>
    /// A geocache display device.
    /// </summary>
    [ProfileInformation(Version = "1.0", Icon = "GeocacheIcon132.png")]
    [DisplayName("Geocache Display")]
    public class GeocacheDisplay : Profile
    {
        #region Members

        private const uint defaultSerialNumber = 12345;
        private const uint defaultPin = 452367;

        private readonly ANT_Channel antChannel;
        private readonly BroadcastAntSlave<ushort> slaveChannel;
        private readonly PageParser pageParser;
        private readonly PageSenderSlave pageSender;

        private ReceivedHintBuilder hintBuilder;

        private uint extendedDeviceNumber = 0;

        private List<byte> receivedPages;
        private List<byte> missingPages;

        private bool isRequestMissingPagesEnabled;

        /// <summary>
        /// Flag indicating if the AllGeocachePagesReceived event has fired
        /// </summary>
        /// <remarks>
        /// It is possible for all pages to be received, but then the first page gets lost for some reason and has to be requested. At this point the page count
        /// will already be equal to the total pages expected so, event would fire a second time. This prevents that.
        /// </remarks>
        private bool hasAllPagesReceivedEventFired;

        private byte trackableIdPageReceivedCounter;

        private uint displayPin;
        private uint displaySerialNumber;

        private bool authorizationRequested;

        private ManufacturerIdentificationPage manufacturerIdentification;
        private ProductInformationPage productInformation;
        private BatteryStatusPage batteryStatus;
        private TrackableIdDataPage trackableId;
        private PinDataPage pin;

        private LatitudeData latitude;
        private LongitudeData longitude;
        private HintData hint;
        private LoggedVisitsData loggedVisits;

        private AuthenticationResponsePage authenticationResponse;

        private ushort nonce;

        #endregion

        #region Properties

        /// <summary>
        /// Channel parameters used by this instance.
        /// </summary>
        [Browsable(false)]
        public override byte[] ChannelNumbers
        {
            get { return new byte[] { this.antChannel.getChannelNum() }; }
        }

        /// <summary>
        /// The configuration of the currently open channel.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Channel Parameters")]
        [Category("ANT Channel Configuration")]
        public SlaveChannelParameters<ushort> ChannelParameters { get; private set; }

        /// <summary>
        /// PIN programmed into the device.
        /// </summary>
        [Category("Display Configuration")]
        [DisplayName("PIN")]
        public uint DisplayPin
        {
            get { return this.displayPin; }
            set { this.Set(ref this.displayPin, value, "DisplayPin"); }
        }

        /// <summary>
        /// Serial number programmed into the device.
        /// </summary>
        [DisplayName("Serial Number")]
        [Category("Display Configuration")]
        public uint DisplaySerialNumber
        {
            get { return this.displaySerialNumber; }
            set { this.Set(ref this.displaySerialNumber, value, "DisplaySerialNumber"); }
        }

        #region Display Pages

        #region Configuration Data Pages

        /// <summary>
        /// Access the data on this page using the properties in this class.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [DisplayName("Manufacturer ID")]
        [Category("Common Pages")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerIdentification
        {
            get { return this.manufacturerIdentification; }
            private set { this.Set(ref this.manufacturerIdentification, value, "ManufacturerIdentification"); }
        }

        /// <summary>
        /// Access the data on this page using the properties in this class.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [Category("Common Pages")]
        [ExpandableObject]
        [DisplayName("Product Information")]
        public ProductInformationPage ProductInformation
        {
            get { return this.productInformation; }
            private set { this.Set(ref this.productInformation, value, "ProductInformation"); }
        }

        /// <summary>
        /// Access the data on this page using the properties in this class.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [Category("Common Pages")]
        [DisplayName("Battery Status")]
        [ExpandableObject]
        public BatteryStatusPage BatteryStatus
        {
            get { return this.batteryStatus; }
            private set { this.Set(ref this.batteryStatus, value, "BatteryStatus"); }
        }

        #endregion

        #region Geocache Data Pages

        /// <summary>
        /// Access the data on this page using the properties in this class.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [Category("Received Data")]
        [ExpandableObject]
        [DisplayName("Trackable ID")]
        public TrackableIdDataPage TrackableID
        {
            get { return this.trackableId; }
            private set { this.Set(ref this.trackableId, value, "TrackableID"); }
        }

        /// <summary>
        /// Access the data on this page using the properties in this class.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [DisplayName("PIN")]
        [ExpandableObject]
        [Category("Received Data")]
        public PinDataPage PIN
        {
            get { return this.pin; }
            private set { this.Set(ref this.pin, value, "PIN"); }
        }

        #endregion

        #region Programmable Data Pages

        /// <summary>
        /// Access the data on this page using the properties in this class.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [Category("Received Data")]
        [ExpandableObject]
        [DisplayName("Next Stage Latitude")]
        public LatitudeData Latitude
        {
            get { return this.latitude; }
            private set { this.Set(ref this.latitude, value, "Latitude"); }
        }

        /// <summary>
        /// Access the data on this page using the properties in this class.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [ExpandableObject]
        [DisplayName("Next Stage Longitude")]
        [Category("Received Data")]
        public LongitudeData Longitude
        {
            get { return this.longitude; }
            private set { this.Set(ref this.longitude, value, "Longitude"); }
        }

        /// <summary>
        /// Access the data on this page using the properties in this class.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [DisplayName("Next Stage Hint")]
        [ExpandableObject]
        [Category("Received Data")]
        public HintData Hint
        {
            get { return this.hint; }
            private set { this.Set(ref this.hint, value, "Hint"); }
        }

        /// <summary>
        /// Access the data on this page using the properties in this class.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [ExpandableObject]
        [DisplayName("Logged Visits")]
        [Category("Received Data")]
        public LoggedVisitsData LoggedVisits
        {
            get { return this.loggedVisits; }
            private set { this.Set(ref this.loggedVisits, value, "LoggedVisits"); }
        }

        /// <summary>
        /// Access the data on this page using the properties in this class.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [DisplayName("Authentication Response")]
        [Category("Received Data")]
        [ExpandableObject]
        public AuthenticationResponsePage AuthenticationResponse
        {
            get { return this.authenticationResponse; }
            private set { this.Set(ref this.authenticationResponse, value, "AuthenticationResponse"); }
        }

        #endregion

        #endregion

        /// <summary>
        /// Setting this flag to true will cause the client to automatically request missing pages.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [DisplayName("Automatically Request Missing Pages")]
        [Category("Display Configuration")]
        public bool RequestMissingPagesEnabled
        {
            get { return this.isRequestMissingPagesEnabled; }
            set { this.Set(ref this.isRequestMissingPagesEnabled, value, "RequestMissingPagesEnabled"); }
        }

        /// <summary>
        /// Extended transmission type and device number from transmitting device.
        /// It must be the same transmission type and device number as the extended assignment from the display device.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [DisplayName("Extended Device Number")]
        [Category("Calculated Data")]
        public uint ExtendedDeviceNumber
        {
            get { return this.extendedDeviceNumber; }
            private set { this.Set(ref this.extendedDeviceNumber, value, "ExtendedDeviceNumber"); }
        }

        #region Events

        /// <summary>
        /// Occurs after receiving a message that contains a device number and transmission type.
        /// </summary>
        public event Action<ushort, byte> GeocacheDeviceFound = delegate { };

        /// <summary>
        /// Occurs when the channel status of the underlying ANT channel changes.
        /// </summary>
        public event Action<ChannelStatus> ChannelStatusChanged
        {
            add { this.slaveChannel.ChannelStatusChanged += value; }
            remove { this.slaveChannel.ChannelStatusChanged -= value; }
        }

        /// <summary>
        /// Occurs when the display has received a data page.
        /// </summary>
        public event Action<DataPage> DataPageReceived = delegate { };

        /// <summary>
        /// Occurs when the display has received the Manufacturer ID page.
        /// </summary> 
        public event Action<ManufacturerIdentificationPage> ManufacturerIdentificationPageReceived = delegate { };

        /// <summary>
        /// Occurs when the display has received the Product Information page.
        /// </summary> 
        public event Action<ProductInformationPage> ProductInformationPageReceived = delegate { };

        /// <summary>
        /// Occurs when the display has received the Battery Status page.
        /// </summary> 
        public event Action<BatteryStatusPage> BatteryStatusPageReceived = delegate { };

        /// <summary>
        /// Occurs when the display has received the Trackable ID Data page.
        /// </summary>
        public event Action<TrackableIdDataPage> TrackableIdDataPageReceived = delegate { };

        /// <summary>
        /// Occurs when the display receives a PIN Data page.
        /// </summary>
        public event Action<PinDataPage, bool> PinDataPageReceived = delegate { };

        /// <summary>
        /// Occurs when the program receives a PIN data page with a PIN of 0xFFFFFFFF.
        /// </summary>
        public event Action UnprogrammedDeviceDetected = delegate { };

        /// <summary>
        /// Occurs when the display receives an Authentication Response Page.
        /// </summary>
        public event Action<AuthenticationResponsePage, bool> AuthenticationResponsePageReceived = delegate { };

        /// <summary>
        /// Occurs when the display receives a Programmable Data Page.
        /// </summary>
        public event Action<ProgrammableData> ProgrammableDataReceived = delegate { };

        /// <summary>
        /// Occurs when the display receives a Next Stage Latitude page.
        /// </summary>
        public event Action<LatitudeData> LatitudeDataReceived = delegate { };

        /// <summary>
        /// Occurs when the display receives a Next Stage Longitude page.
        /// </summary>
        public event Action<LongitudeData> LongitudeDataReceived = delegate { };

        /// <summary>
        /// Occurs when the display receives a Next Stage Hint page.
        /// </summary>
        public event Action<HintData> HintDataReceived = delegate { };

        /// <summary>
        /// Occurs when the display receives a partial hint message.
        /// </summary>
        public event Action<HintData, byte[]> PartialHintDataReceived = delegate { };
        
        /// <summary>
        /// Occurs when the display receives a Logged Visits Data page.
        /// </summary>
        public event Action<LoggedVisitsData> LoggedVisitsDataReceived = delegate { };

        /// <summary>
        /// Occurs when the display has received all geocache pages.
        /// </summary> 
        public event Action AllGeocachePagesReceived = delegate { };

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Create an instance of a Geocache Display device.
        /// </summary>
        /// <param name="channel">The channel to be used to communicate with this profile.</param>
        /// <param name="network">The network the channel is assigned to.</param>
        public GeocacheDisplay(ANT_Channel channel, Network network)
        {
            this.antChannel = channel;
            this.ChannelParameters = new SlaveChannelParameters<ushort>();
            // The channel period is in units of 1/32768 s, so 8192 gives four messages per second.
            ChannelParameters.ChannelPeriod = 8192;
            ChannelParameters.DeviceType = Geocache.DeviceType;
            ChannelParameters.RadioFrequency = network.RadioFrequency;

            this.slaveChannel = new BroadcastAntSlave<ushort>(this.ChannelParameters, this.antChannel, network);
            this.LogSources.Add(this.slaveChannel);

            this.slaveChannel.ReceivedDataPacket += HandleReceiveMessage;
            this.slaveChannel.SensorFound += HandleSensorFound;

            this.pageParser = new PageParser();
            this.pageParser.AddPage(new ManufacturerIdentificationPage());
            this.pageParser.AddPage(new ProductInformationPage());
            this.pageParser.AddPage(new BatteryStatusPage());
            this.pageParser.AddPage(new TrackableIdDataPage());
            this.pageParser.AddPage(new PinDataPage());
            this.pageParser.AddPage(new AuthenticationResponsePage());

            this.pageSender = new PageSenderSlave(this.slaveChannel);
            this.LogSources.Add(this.pageSender);

            // create a random nonce
            var randomizer = new Random();
            // Random.Next(0xFFFF) excludes its upper bound, so the nonce lies in 0 to 0xFFFE.
            this.nonce = (ushort)randomizer.Next(0xFFFF);


            DisplayPin = defaultPin;
            DisplaySerialNumber = defaultSerialNumber;

            this.hintBuilder = new ReceivedHintBuilder();
            this.hintBuilder.HintBuildSuccess += HintBuilderSuccess;
            this.hintBuilder.HintBuildPartialSuccess += HintBuilderPartialSuccess;
            this.hintBuilder.HintBuildFailure += HintBuilderFailure;

            this.authorizationRequested = false;

            this.receivedPages = new List<byte>();
            this.missingPages = new List<byte>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Start searching for geocaches.
        /// </summary>
        public void TurnOn()
        {
            this.slaveChannel.Open();
        }

        /// <summary>
        /// Stop searching for geocaches.
        /// </summary>
        public void TurnOff()
        {
            this.slaveChannel.Close();
        }

        /// <summary>
        /// Closes the channel and releases all resources being used by this instance.
        /// </summary>
        internal override void Close()
        {
            // The channel is closed before disposing it, so the wireless link is shut down before
            // its resources are released.
            this.TurnOff();
            this.slaveChannel.Dispose();
        }
        
        /// <summary>
        /// Allows the client to request a specific data page from a paired Geocache Device.
        /// </summary>
        /// <param name="requestPage">DataPage information about the page being requested.</param>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [PropertyDefaultValue(typeof(RequestDataPage), "UseAck", false)]
        [PropertyDefaultValue(typeof(RequestDataPage), "SlaveSerialNumber", (ushort)12345)]
        [PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 1)]
        public void SendDataPageRequest(RequestDataPage requestPage)
        {
            this.LogEvent(String.Format("Requesting page {0}", requestPage.RequestedPageNumber));

            // send the request page
            this.pageSender.SendPage(requestPage, true, 8, true, true, null);
        }

        /// <summary>
        /// Allows the client to send an authentication request to a paired Geocache Device. This request
        /// will include a 2-byte number used only once (nonce) generated by the display.
        /// </summary>
        /// <param name="requestPage">the authentication request page being sent</param>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [PropertyDefaultValue(typeof(AuthenticationRequestPage), "SerialNumber", (uint)12345)]
        public void SendAuthenticationRequest(AuthenticationRequestPage requestPage)
        {
            this.LogEvent(String.Format("Requesting authentication", new object[0]));

            requestPage.Nonce = this.nonce;
            // send the request page
            this.pageSender.SendPage(requestPage, true, 8, true, true, null);

            this.authorizationRequested = true;
        }

        /// <summary>
        /// Allows the client to erase a paired Geocache’s trackable information. This method will erase a paired
        /// geocache's entire page data.
        /// </summary>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        public void EraseGeocache()
        {
            //  Erase existing data pages 0x00 and 0x01 (for HW geocache)
            //  erase by writing the default (erased) values for these pages
            TrackableIdDataPage trackableIdPage = new TrackableIdDataPage();
            PinDataPage pinPage = new PinDataPage { Pin = PinDataPage.UnprogrammedPin };

            // A default trackable ID page and a PIN page with the unprogrammed PIN put the erased
            // values into the trackable ID and PIN pages.
            this.pageSender.SendPage(trackableIdPage, true, 8, true, false, null);
            this.pageSender.SendPage(pinPage, true, 8, true, false, null);

            //  Erase existing data pages 0x02 - 0x1F (for HW geocache)
            //  erase by writing the default (erased) values for these pages
            // This covers every programmable page, 2 to 0x1F (30 pages). Each send gets its own
            // page, because queued pages are encoded only when their turn comes.
            for (byte i = 2; i <= 0x1F; i++)
            {
                ProgrammableDataPage pdPage = new ProgrammableDataPage(i);

                this.pageSender.SendPage(pdPage, true, 8, true, false, null);
            }
        }

        /// <summary>
        /// Allows the client to send a Trackable ID page to a paired Geocache Device.
        /// </summary>
        /// <param name="page">the Trackable ID page being sent</param>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        public void SendTrackableIdPage(TrackableIdDataPage page)
        {
            this.LogEvent(String.Format("Sending Trackable ID Page with Geocache ID: {0}.", page.TrackableID));

            // send the page
            this.pageSender.SendPage(page, true, 8, true, false, null);
        }

        /// <summary>
        /// Allows the client to send a PIN page to a paired Geocache Device.
        /// </summary>
        /// <param name="page">the PIN page being sent</param>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [PropertyDefaultValue(typeof(PinDataPage), "Pin", (uint)452367)]
        public void SendPinPage(PinDataPage page)
        {
            this.LogEvent(String.Format("Sending PIN Page with PIN: {0} and Total Page Count: {1}.", page.Pin, page.TotalPages));

            // send the page
            this.pageSender.SendPage(page, true, 8, true, false, null);
        }

        /// <summary>
        /// Allows the client to send a Programmable Data page to a paired Geocache Device.
        /// </summary>
        /// <param name="page">buffer defining the information for the page being sent</param>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [PropertyDefaultValue(typeof(ProgrammableDataPage), "DataPageNumber", (byte)0x02)]
        public void SendProgrammableDataPage(ProgrammableDataPage page)
        {
            this.LogEvent(String.Format("Sending programmable data page with page number: {0}", page.ProgrammableDataPageNumber));

            // send the page
            this.pageSender.SendPage(page, true, 8, true, false, null);
        }

        /// <summary>
        /// Allows the client to send a Next Stage Latitude page to a paired Geocache Device.
        /// </summary>
        /// <param name="data">buffer defining the information for the page being sent</param>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [PropertyDefaultValue(typeof(LatitudeData), "DataPageNumber", (byte)0x02)]
        public void SendLatitudeData(LatitudeData data)
        {
            this.LogEvent(String.Format("Sending page {0} with latitude: {1} semicircles", data.DataPageNumber, data.Semicircles));

            // send the page
            this.pageSender.SendPage(data.Page, true, 8, true, false, null);
        }

        /// <summary>
        /// Allows the client to send a Next Stage Longitude page to a paired Geocache Device.
        /// </summary>
        /// <param name="data">buffer defining the information for the page being sent</param>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [PropertyDefaultValue(typeof(LongitudeData), "DataPageNumber", (byte)0x02)]
        public void SendLongitudeData(LongitudeData data)
        {
            this.LogEvent(String.Format("Sending page {0} with longitude: {1} semicircles", data.DataPageNumber, data.Semicircles));

            // send the page
            this.pageSender.SendPage(data.Page, true, 8, true, false, null);
        }

        /// <summary>
        /// Allows the client to send a Next Stage Hint page to a paired Geocache Device.
        /// </summary>
        /// <param name="data">buffer defining the information for the page being sent</param>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [PropertyDefaultValue(typeof(HintData), "FirstPageNumber", (byte)0x02)]
        public void SendHintData(HintData data)
        {
            this.LogEvent(String.Format("Sending hint: {0}.", data.Hint));

            // walk the number of pages required to send this hint and send it
            data.ProgramData();
            // ProgramData must run first because it fills Pages. IndexOf is used only to number
            // the log line, and with duplicate page objects it would report the first match.
            foreach (var page in data.Pages)
            {
                this.LogEvent(String.Format("Sending hint page {0} of {1}.",
                    data.Pages.IndexOf(page) + 1, data.NumberOfRequiredPages));

                this.pageSender.SendPage(page, true, 8, true, false, null);
            }
        }

        /// <summary>
        /// Allows the client to send a Next Stage Logged Visits page to a paired Geocache Device.
        /// </summary>
        /// <param name="data">buffer defining the information for the page being sent</param>
        /// <remarks>
        /// Applies only to Display Device.
        /// </remarks>
        [PropertyDefaultValue(typeof(LoggedVisitsData), "DataPageNumber", (byte)0x02)]
        public void SendLoggedVisitsData(LoggedVisitsData data)
        {
            this.LogEvent(String.Format("Sending page {0} with logged visit count: {1} ", data.DataPageNumber, data.LoggedVisitCount));

            // send the page
            this.pageSender.SendPage(data.Page, true, 8, true, false, null);
        }

        #endregion

        #region Event Handlers

        private bool isProgrammablePage(Byte[] rxBuffer)
        {
            if ((rxBuffer[0] >= 2) && (rxBuffer[0] <= 31))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private ProgrammableData Parse(Byte[] rxBuffer)
        {
            // The stored data object is created on first use and then decoded in place, so the
            // same instance is kept across updates and subscribers already holding it see the new
            // values.
            switch ((ProgrammableData.ID)rxBuffer[1])
            {
                case ProgrammableData.ID.Latitude:

                    if (this.Latitude == null) { this.Latitude = new LatitudeData(); }
                    this.Latitude.Decode(rxBuffer);

                    return this.Latitude;

                case ProgrammableData.ID.Longitude:

                    if (this.Longitude == null) { this.Longitude = new LongitudeData(); }
                    this.Longitude.Decode(rxBuffer);

                    return this.Longitude;

                case ProgrammableData.ID.LoggedVisits:

                    if (this.LoggedVisits == null) { this.LoggedVisits = new LoggedVisitsData(); }
                    this.LoggedVisits.Decode(rxBuffer);

                    return this.LoggedVisits;

                // Hint pages are assembled by the hint builder rather than decoded here, so null
                // is returned for them.
                case ProgrammableData.ID.Hint:
                default:

                    // we'll handle these later
                    return null;
            }

        }

        private void HandleReceiveMessage(Byte[] rxBuffer)
        {
            try
            {
                // The sender sends its next copy or queued page on each packet received.
                this.pageSender.HandleReceive(rxBuffer);

                // Tracking runs before parsing so that a page which later fails to parse still
                // counts as received.
                this.TrackReceivedPages(rxBuffer[0]);

                if (this.RequestMissingPagesEnabled)
                {
                    // A request goes out on every received message while pages are still missing,
                    // so the lowest missing page is asked for repeatedly until it arrives and is
                    // removed from the list.
                    this.RequestNextMissingPage();
                }

                // Every message is fed to the hint builder, including non-hint pages. The builder
                // picks out and reassembles hint fragments itself.
                this.hintBuilder.ReceiveMessage(rxBuffer);

                // programmable data pages
                if (this.isProgrammablePage(rxBuffer))
                {
                    switch ((ProgrammableData.ID)rxBuffer[1])
                    {
                        case ProgrammableData.ID.Invalid:

                            // still programmable, but we don't know what to do with it
                            var invalidProgrammableData = new ProgrammableDataPage();
                            invalidProgrammableData.Decode(rxBuffer);

                            this.DataPageReceived(invalidProgrammableData);

                            break;

                        case ProgrammableData.ID.Hint:

                            // handled by the ReceivedHintBuilder class
                            var hintProgrammableData = new ProgrammableDataPage();
                            hintProgrammableData.Decode(rxBuffer);

                            this.DataPageReceived(hintProgrammableData);

                            break;

                        case ProgrammableData.ID.Latitude:
                        case ProgrammableData.ID.Longitude:
                        case ProgrammableData.ID.LoggedVisits:

                            // handle the received data
                            dynamic receivedData = this.Parse(rxBuffer);

                            this.HandleData(receivedData);
                            this.ProgrammableDataReceived(receivedData);
                            this.DataPageReceived(receivedData.Page);

                            break;
                    }
                }
                else
                {
                    // common or geocache page
                    dynamic receivedPage = this.pageParser.Parse(rxBuffer);

                    // raise the event for this page
                    this.HandlePage(receivedPage);
                    this.DataPageReceived(receivedPage);
                }
            }
            catch (Exception ex)
            {
                // This will prevent the exception from leaving this event handler on a separate thread and crashing the program
                this.LogEvent("Error: " + ex.Message);
            }
        }

        private void HandleSensorFound(UInt16 deviceNumber, byte txType)
        {
            // The extended number is built from the two device number bytes, with the high nibble
            // of the transmission type as the third byte and zero as the top byte. For example,
            // device 0x1234 with txType 0x55 gives 0x00051234.
            this.ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0(deviceNumber),
                BitManipulation.GetByte1(deviceNumber), BitManipulation.GetHighNibble(txType), 0x00);

            this.GeocacheDeviceFound(deviceNumber, txType);
        }

        private void TrackReceivedPages(byte receivedPageNumber)
        {
            byte pageCount = 0;

            // trackable ID message mean user erased geocache data
            if (receivedPageNumber == 0)
            {
                // A single trackable ID page is ordinary traffic. Only more than three in a row
                // (the fourth consecutive page 0) are taken to mean the cache was erased, and in
                // that case all received pages are discarded and completion tracking starts over.
                if (++this.trackableIdPageReceivedCounter > 3)
                {
                    ResetReceivedPages();
                    return;
                }
            }
            else
            {
                // reset counter
                this.trackableIdPageReceivedCounter = 0;
            }

            // Pages 80 and 32 are never added to the received list, so they cannot affect the
            // completion count or gap detection.
            if (receivedPageNumber != 80 && receivedPageNumber != 32)
            {
                // remove this page from the missing pages list
                this.missingPages.Remove(receivedPageNumber);

                // add this pages
                if (!this.receivedPages.Contains(receivedPageNumber))
                {
                    this.receivedPages.Add(receivedPageNumber);
                }
                else
                {
                    // sort the pages
                    receivedPages.Sort();

                    // check for retry
                    byte lastPage = 0;
                    foreach (var page in this.receivedPages)
                    {
                        byte nextPage = (byte)(lastPage + 1);
                        // A gap is only recorded for pages up to 0x1F, and only one page per gap
                        // is added on each pass. With pages {0,1,4}, page 2 is added as missing
                        // while 3 is not. Page 3 is added on a later pass, after page 2 has
                        // arrived. A page missing from the end of the list is never detected this
                        // way.
                        if (!this.missingPages.Contains(nextPage) && page <= 0x1F && page - lastPage > 1)
                        {
                            this.missingPages.Add(nextPage);

                            lastPage = nextPage;
                        }
                        else
                        {
                            lastPage = page;
                        }
                    }
                }
            }

            // count the number of pages excluding Geocache identifier page
            foreach (var page in this.receivedPages)
            {
                if (page <= 0x1F)
                {
                    pageCount++;
                }
            }

            // check to see if all pages are received
            if (this.PIN != null && pageCount == this.PIN.TotalPages && this.hasAllPagesReceivedEventFired == false)
            {
                this.LogEvent("All data pages received from geocache device");

                this.AllGeocachePagesReceived();

                this.hasAllPagesReceivedEventFired = true;
            }
        }

        private void RequestNextMissingPage()
        {
            // request the first missing page
            if (this.missingPages.Count > 0)
            {
                // request next missing page
                var requestPage = new RequestDataPage();
                requestPage.CommandType = Common.CommandType.RequestDataPage;
                // The cache is asked to send the requested page four times, to improve the chance
                // that one copy arrives.
                requestPage.RequestedNumberTx = 4;
                requestPage.UseAck = false;

                // sort the pages so lower pages are found first
                this.missingPages.Sort();

                // After the sort, the lowest missing page is asked for first.
                requestPage.RequestedPageNumber = this.missingPages[0];

                this.SendDataPageRequest(requestPage);
            }
        }

        private void HandleData(LongitudeData receivedData)
        {
            this.LogEvent(String.Format("Received Longitude Data with value {0} semicircles.", receivedData.Semicircles));
            this.LongitudeDataReceived(receivedData);
        }

        private void HandleData(LatitudeData receivedData)
        {
            this.LogEvent(String.Format("Received Latitude Data with value {0} semicircles.", receivedData.Semicircles));
            this.LatitudeDataReceived(receivedData);
        }

        private void HandleData(LoggedVisitsData receivedData)
        {
            this.LogEvent(String.Format("Received Logged Visits Data. Timestamp: {0} seconds. Visits: {1}.",
                receivedData.Timestamp, receivedData.LoggedVisitCount));
            this.LoggedVisitsDataReceived(receivedData);
        }

        private void HandlePage(ManufacturerIdentificationPage receivedPage)
        {
            this.LogEvent("Received Manufacturer ID page");

            // save common page
            this.ManufacturerIdentification = receivedPage;

            // raise the event
            this.ManufacturerIdentificationPageReceived(this.ManufacturerIdentification);
        }

        private void HandlePage(ProductInformationPage receivedPage)
        {
            this.LogEvent("Received Product Information page");

            // save common page
            this.ProductInformation = receivedPage;

            // raise the event
            this.ProductInformationPageReceived(this.ProductInformation);
        }

        private void HandlePage(BatteryStatusPage receivedPage)
        {
            this.LogEvent("Received Battery Status page");

            // save common page
            this.BatteryStatus = receivedPage;

            // raise the event
            this.BatteryStatusPageReceived(this.BatteryStatus);
        }

        private void HandlePage(TrackableIdDataPage receivedPage)
        {
            this.LogEvent(String.Format("Received Trackable ID page with ID: {0}", receivedPage.TrackableID));

            // A different trackable ID means a different cache, so pages collected from the
            // previous one must not count toward completion.
            if (this.TrackableID != null && this.TrackableID.TrackableID != receivedPage.TrackableID)
            {
                ResetReceivedPages();
            }

            this.TrackableID = receivedPage;

            // raise the event
            this.TrackableIdDataPageReceived(this.TrackableID);
        }

        private void ResetReceivedPages()
        {
            this.receivedPages.Clear();
            this.trackableIdPageReceivedCounter = 0;
            this.missingPages.Clear();
            this.hasAllPagesReceivedEventFired = false; // Reset this so we can return more events if new pages come in
        }

        private void HandlePage(PinDataPage receivedPage)
        {
            // A changed PIN means the cache was reprogrammed or replaced, so earlier pages are
            // discarded.
            if (this.PIN != null && this.PIN.Pin != receivedPage.Pin)
            {
                // PIN changed so clear all received pages
                ResetReceivedPages();
            }

            // save page
            this.PIN = receivedPage;

            // check to see if unprogrammed
            if (this.PIN.Pin == PinDataPage.UnprogrammedPin ||
                this.PIN.TotalPages == PinDataPage.UnprogrammedTotalPages)
            {
                // display device is unprogrammed
                this.UnprogrammedDeviceDetected();

                // display device is unprogrammed
                this.LogEvent(String.Format("Received PIN page with PIN: UNPROGRAMMED. Total Pages: {0}.",
                    this.PIN.TotalPages));
            }
            else
            {
                // check to see if PIN is correct
                if (this.PIN.Pin != this.DisplayPin)
                {
                    this.LogEvent(String.Format("Received PIN page with unmatching PIN: {0}. Total Pages: {1}.",
                        this.PIN.Pin, this.PIN.TotalPages));
                    
                    // PIN does NOT match
                    this.PinDataPageReceived(this.PIN, false);
                }
                else
                {
                    this.LogEvent(String.Format("Received PIN page with matching PIN: {0}. Total Pages: {1}.",
                        this.PIN.Pin, this.PIN.TotalPages));

                    // PIN does match
                    this.PinDataPageReceived(this.PIN, true);
                }
            }
        }

        internal void HandlePage(AuthenticationResponsePage receivedPage)
        {
            this.LogEvent(String.Format("Received Authentication Response page with token {0}",
                DebugUtils.GetStringFromBindableByteArray(receivedPage.AuthenticationToken)));

            // save the page
            this.AuthenticationResponse = receivedPage;

            // raise the event
            this.AuthenticationResponsePageReceived(this.AuthenticationResponse, this.authorizationRequested);
        }

        private void HintBuilderSuccess(string completedHint)
        {
            // save the page
            if (this.Hint == null) { this.Hint = new HintData(); }
            this.Hint.Hint = completedHint;

            this.LogEvent(String.Format("Received Hint: {0}.", this.Hint.Hint));

            // raise the event
            this.HintDataReceived(this.Hint);
        }

        private void HintBuilderPartialSuccess(string partialHint, byte[] missedPages)
        {
            // The partial text goes out in its own HintData, so a complete hint held earlier
            // stays.
            var partialHintData = new HintData { Hint = partialHint };

            this.LogEvent(String.Format("Received partial Hint: {0}.", partialHintData.Hint));

            // raise the event for the partial hint
            this.PartialHintDataReceived(partialHintData, missedPages);
        }

        private void HintBuilderFailure(string partialHint)
        {
            // A failed build is reported as a partial hint, with a single missed page entry of
            // zero.
            this.HintBuilderPartialSuccess(partialHint, new byte[] { 0x00 });
        }

        #endregion
    }
}
