/*
 * Simulates an ANT geocache device as a broadcast master channel. On each transmit event it
 * refreshes the simulated battery operating time and sends either the trackable ID page alone in
 * low power or the next page in the sequencer's rotation while active; a pending page request or
 * acknowledged send takes priority. On each received message it switches to the active state,
 * feeds the hint builder, and routes the message either as a programmable data page (numbers 2 to
 * 31, keyed by data ID) or as a common page parsed and dispatched by runtime type. The dictionary
 * programmablePageNumbers records which data ID occupies each programmable page number, and
 * enabling, disabling or renumbering latitude, longitude, logged visits or hint data rebuilds that
 * map and the sequencer through UpdateTxScheduler. A one-second timer drops the device back to low
 * power after about 30 seconds without received data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;

using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Geocache
{
    [ProfileInformation(Version = "1.0", Icon = "GeocacheIcon132.png")]
    [DisplayName("Geocache Device")]
    public class GeocacheDevice : Profile
    {
        /// <summary>
        /// Off is the state until TurnOn and after TurnOff; LowPower uses the slow channel period
        /// and sends only the main page; Active uses the fast period and the full page rotation.
        /// </summary>
        public enum DeviceState : byte
        {
            [Description("Off")]
            Off = 0,
            [Description("Low Power")]
            LowPower = 1,
            [Description("Active")]
            Active = 2,
        }

        private readonly ANT_Channel antChannel;
        
        internal readonly BroadcastAntMaster<ushort> MasterChannel;
        private readonly EventSimulatorEngine geocacheSimulatorEngine;
        private readonly TransmissionSequencer txSequencer;
        private readonly PageParser dataPageParser;
        private readonly PageRequestee requestee;
        /// <summary>
        /// Set when a page request has been handled, so that the next transmit event, if the page
        /// sender is not busy, sends no broadcast; HandleTransmit clears it after every transmit
        /// event.
        /// </summary>
        private bool isProcessingPageRequest;
        private readonly PageSenderMaster pageSender;

        /// <summary>
        /// Maps each programmable page number to the data ID currently sent on it, with Invalid
        /// marking a free number; key 0 is never present, so the page-search methods return 0 to
        /// mean that nothing was found.
        /// </summary>
        private Dictionary<byte, ProgrammableData.ID> programmablePageNumbers;
        private ReceivedHintBuilder hintBuilder;

        private uint extendedDeviceNumber;
        private DeviceState state;
        /// <summary>
        /// Number of timer ticks, one per second, that the device stays active after the last
        /// received message before returning to low power.
        /// </summary>
        private const byte activeCountdown = 30;
        private byte stateCountdown = activeCountdown;
        private Timer stateTimer;
        private byte pageCount = 1;
        private bool isBatteryStatusPageEnabled;
        /// <summary>
        /// True only while ConfigurationChanged runs, so the nested property changes raised while
        /// it re-schedules data do not log a second update message.
        /// </summary>
        private bool isEnablingData;
        /// <summary>
        /// Running operating time in milliseconds; BatteryStatus holds the same value converted
        /// down to 2 or 16 second counts.
        /// </summary>
        private double cumulativeOperatingTime;

        [Browsable(false)]
        public override byte[] ChannelNumbers { get { return new[] { antChannel.getChannelNum() }; } }

        [DisplayName("Channel Parameters")]
        [Category("ANT Channel Configuration")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public MasterChannelParameters<ushort> ChannelParameters { get; private set; }

        [Category("Data Pages")]
        [DisplayName("Trackable Id")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public TrackableIdDataPage TrackableID { get; private set; }

        [DisplayName("PIN")]
        [Category("Data Pages")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public PinDataPage Pin { get; private set; }

        [DisplayName("Configuration")]
        [Category("Programmable Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public ProgrammableDataConfiguration DataConfiguration { get; private set; }

        [DisplayName("Next Stage Latitude")]
        [Category("Programmable Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public LatitudeData Latitude { get; private set; }

        [DisplayName("Next Stage Longitude")]
        [Category("Programmable Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public LongitudeData Longitude { get; private set; }

        [DisplayName("Next Stage Hint")]
        [Category("Programmable Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public HintData Hint { get; private set; }

        [DisplayName("Logged Visits")]
        [Category("Programmable Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public LoggedVisitsData LoggedVisits { get; private set; }

        [DisplayName("Authentication Response")]
        [Category("Authentication")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public AuthenticationResponsePage AuthenticationResponse { get; private set; }

        [DisplayName("Manufacturer Identification")]
        [Category("Common Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerID { get; private set; }

        [DisplayName("Product Information")]
        [Category("Common Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public ProductInformationPage ProductInformation { get; private set; }

        [DisplayName("Battery Status")]
        [Category("Common Data")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public BatteryStatusPage BatteryStatus { get; private set; }

        [DisplayName("Battery Status Page Enabled")]
        [Category("Transmission Pattern")]
        public bool BatteryStatusPageEnabled
        {
            get
            {
                return isBatteryStatusPageEnabled;
            }

            set
            {
                // Runs on every set, not only when the value changes, so the sequencer is updated
                // before the backing field and its change notification.
                if (value) { txSequencer.AddSupplementaryPage(BatteryStatus); }
                else { txSequencer.RemoveSupplementaryPage(BatteryStatus); }

                Set(ref isBatteryStatusPageEnabled, value);
            }
        }

        [DisplayName("Data Page Requests Enabled")]
        [Category("Transmission Pattern")]
        public bool DataPageRequestsEnabled { get { return requestee.DataPageRequestEnabled; } set { Set(ref requestee.DataPageRequestEnabled, value); } }

        [DisplayName("Extended Device Number")]
        [Category("Calculated Data")]
        public uint ExtendedDeviceNumber { get { return extendedDeviceNumber; } private set { Set(ref extendedDeviceNumber, value); } }

        /// <summary>
        /// Raised just before the chosen page is encoded, so a handler can still change page
        /// contents for this transmission.
        /// </summary>
        public event Action PreEncode = () => { };
        /// <summary>
        /// Receives the encoded 8-byte buffer just before it is sent; the same array is then
        /// broadcast, so changes made by a handler are sent.
        /// </summary>
        public event Action<byte[]> PreSendBroadcast = (param0) => { };

        /// <summary>
        /// Every event starts with an empty handler, so it can be raised without a null check even
        /// when nothing has subscribed.
        /// </summary>
        public event Action<DataPage> DataPageReceived = (param0) => { };
        public event Action<RequestDataPage> RequestDataPageReceived = (param0) => { };
        public event Action<AuthenticationRequestPage> AuthenticationRequestPageReceived = (param0) => { };
        public event Action<PinDataPage> PinDataPageReceived = (param0) => { };
        public event Action<TrackableIdDataPage> TrackableIdDataPageReceived = (param0) => { };
        public event Action<ProgrammableData> ProgrammableDataReceived = (param0) => { };
        public event Action<LatitudeData> LatitudeDataReceived = (param0) => { };
        public event Action<LongitudeData> LongitudeDataReceived = (param0) => { };
        public event Action<HintData> HintDataReceived = (param0) => { };
        public event Action<HintData, byte[]> PartialHintDataReceived = (param0, param1) => { };
        public event Action<LoggedVisitsData> LoggedVisitsDataReceived = (param0) => { };

        /// <summary>
        /// Order matters here: the sequencer must exist before BatteryStatusPageEnabled is set, and
        /// the default page numbers are assigned before the PropertyChanged handlers are attached,
        /// so those initial values do not reach UpdateTxScheduler.
        /// </summary>
        public GeocacheDevice(ANT_Channel channel, Network network)
        {
            antChannel = channel;

            ChannelParameters = new MasterChannelParameters<ushort>();
            ChannelParameters.DeviceType = Geocache.DeviceType;
            ChannelParameters.LowerTransmissionType = Geocache.LowerTransmissionType;
            ChannelParameters.RadioFrequency = network.RadioFrequency;
            ChannelParameters.DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber(channel);
            // ANT channel periods count in units of 1/32768 second, so 65535 gives about one
            // message every 2 seconds (the low power rate) and 8192 gives 4 messages per second
            // (the active rate).
            ChannelParameters.ChannelPeriod = 65535;
            
            MasterChannel = new BroadcastAntMaster<ushort>(ChannelParameters, antChannel, network);
            MasterChannel.ReloadTransmitBuffer += HandleTransmit;
            MasterChannel.ReceivedDataPacket += HandleReceive;
            LogSources.Add(MasterChannel);

            // Packs the two low bytes of the device number, then the upper transmission type, then
            // a zero byte into one 32-bit number; UpdateExtendedDeviceNumber repeats this same
            // calculation later.
            ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)ChannelParameters.DeviceNumber),
                                                           BitManipulation.GetByte1((uint)ChannelParameters.DeviceNumber),
                                                           ChannelParameters.UpperTransmissionType, 0);

            programmablePageNumbers = new Dictionary<byte, ProgrammableData.ID>();
            // Because the loop bound is inclusive, the map gets MaximumTotalProgrammablePages + 1
            // entries, with keys starting at 2; each starts as Invalid, meaning free.
            for (byte i = 0; i <= Geocache.MaximumTotalProgrammablePages; i++)
            {
                programmablePageNumbers.Add((byte)(i + 2), ProgrammableData.ID.Invalid);
            }

            TrackableID = new TrackableIdDataPage();
            
            Pin = new PinDataPage();
            Pin.Pin = PinDataPage.UnprogrammedPin;
            Pin.TotalPages = PinDataPage.UnprogrammedTotalPages;

            AuthenticationResponse = new AuthenticationResponsePage();

            ManufacturerID = new ManufacturerIdentificationPage();
            ProductInformation = new ProductInformationPage();
            BatteryStatus = new BatteryStatusPage();

            txSequencer = new TransmissionSequencer();
            txSequencer.SetMainPage(TrackableID);
            txSequencer.AddSupplementaryPage(Pin);
            txSequencer.AddSupplementaryPage(ManufacturerID);
            txSequencer.AddSupplementaryPage(ProductInformation);
            // Going through the property rather than the field adds the battery page to the
            // sequencer's rotation.
            BatteryStatusPageEnabled = true;

            DataConfiguration = new ProgrammableDataConfiguration();
            Latitude = new LatitudeData();
            Longitude = new LongitudeData();
            Hint = new HintData();
            LoggedVisits = new LoggedVisitsData();
            
            // Default numbering is latitude on page 2, longitude on 3, logged visits on 4 and the
            // hint from 5 onward; none of these are marked in programmablePageNumbers until the
            // data is enabled.
            byte pageNumber = 2;
            Latitude.DataPageNumber = pageNumber++;
            Longitude.DataPageNumber = pageNumber++;
            LoggedVisits.DataPageNumber = pageNumber++;
            Hint.FirstPageNumber = pageNumber;
            
            DataConfiguration.PropertyChanged += ConfigurationChanged;
            Latitude.PropertyChanged += ProgrammableDataChanged;
            Longitude.PropertyChanged += ProgrammableDataChanged;
            Hint.PropertyChanged += ProgrammableDataChanged;
            LoggedVisits.PropertyChanged += ProgrammableDataChanged;
            ChannelParameters.PropertyChanged += UpdateExtendedDeviceNumber;

            dataPageParser = new PageParser();
            // Only these four page types are parsed from received common pages, and each has a
            // HandlePage overload below that HandleReceive dispatches to.
            dataPageParser.AddPage(new RequestDataPage());
            dataPageParser.AddPage(new TrackableIdDataPage());
            dataPageParser.AddPage(new PinDataPage());
            dataPageParser.AddPage(new AuthenticationRequestPage());

            requestee = new PageRequestee();
            LogSources.Add(requestee);
            requestee.AddPage(TrackableID);
            requestee.AddPage(Pin);
            requestee.AddPage(AuthenticationResponse);
            requestee.AddPage(ManufacturerID);
            requestee.AddPage(ProductInformation);
            // The battery page is served on request only while its broadcast is enabled, because
            // the lambda reads the property at the time of each request.
            requestee.AddPage(BatteryStatus, () => BatteryStatusPageEnabled);
            DataPageRequestsEnabled = true;
            isProcessingPageRequest = false;
            
            pageSender = new PageSenderMaster(MasterChannel);
            LogSources.Add(pageSender);
            
            geocacheSimulatorEngine = new EventSimulatorEngine();
            BatteryStatus.PropertyChanged += CumulativeValuesChanged;

            // The timer runs from construction onward, but HandleTimerTick acts only in the Active
            // state, so ticks while Off or LowPower do nothing.
            stateTimer = new Timer(1000);
            stateTimer.AutoReset = true;
            stateTimer.Elapsed += HandleTimerTick;
            stateTimer.Start();

            hintBuilder = new ReceivedHintBuilder();
            hintBuilder.HintBuildSuccess += HintBuilderSuccess;
            hintBuilder.HintBuildPartialSuccess += HintBuilderPartialSuccess;
            hintBuilder.HintBuildFailure += HintBuilderFailure;

            state = DeviceState.Off;
        }
        
        #region Private Methods

        /// <summary>
        /// Counts down once per second while active: starting from 30, after 30 ticks the countdown
        /// reaches 0 and the 31st tick switches to low power. SwitchToActiveState and each
        /// successful receive reset the countdown.
        /// </summary>
        private void HandleTimerTick(object sender, ElapsedEventArgs e)
        {
            if (state == DeviceState.Active)
            {
                switch (stateCountdown)
                {
                    case 0:
                        SwitchToLowPower();
                        break;
                    default:
                        stateCountdown--;
                        break;
                }
            }
        }

        /// <summary>
        /// Byte 0 of a message is its page number; 2 to 31 inclusive is the programmable range, the
        /// same range HandlePage(RequestDataPage) checks.
        /// </summary>
        private bool isProgrammablePage(byte[] rxBuffer)
        {
            return (rxBuffer[0] >= 2 && rxBuffer[0] <= 31);
        }

        /// <summary>
        /// Chooses the decoder from the data ID in byte 1. Hint data and unknown IDs give null, so
        /// the caller skips them; hint text is put together separately by hintBuilder from every
        /// received message.
        /// </summary>
        private ProgrammableData Parse(byte[] rxBuffer)
        {
            switch ((ProgrammableData.ID)rxBuffer[1])
            {
                case ProgrammableData.ID.Latitude:
                    LatitudeData latitude = new LatitudeData();
                    latitude.Decode(rxBuffer);
                    return latitude;
                case ProgrammableData.ID.Longitude:
                    LongitudeData longitude = new LongitudeData();
                    longitude.Decode(rxBuffer);
                    return longitude;
                case ProgrammableData.ID.LoggedVisits:
                    LoggedVisitsData loggedVisits = new LoggedVisitsData();
                    loggedVisits.Decode(rxBuffer);
                    return loggedVisits;
                case ProgrammableData.ID.Hint:
                    return null; //Hint messages are handled by hintBuilder
                case ProgrammableData.ID.Invalid:
                    InvalidData invalidData = new InvalidData();
                    invalidData.Decode(rxBuffer);
                    return invalidData;
                default:
                    return null;
            }
        }

        #endregion

        #region Internal Methods

        #region ANT Event Handlers
        
        internal void HandleReceive(byte[] rxBuffer)
        {
            // Any received message, valid or not, makes the device active and restarts the
            // 30-second countdown.
            SwitchToActiveState();

            try
            {
                // Every message goes to the hint builder first, whatever its page number, and the
                // builder raises its success, partial or failure events when it finishes a hint.
                hintBuilder.ReceiveMessage(rxBuffer);

                if (isProgrammablePage(rxBuffer))
                {
                    // Declared dynamic so that HandleData below binds to the overload for the
                    // decoded type at run time.
                    dynamic programmablePage = Parse(rxBuffer);

                    if (programmablePage != null)
                    {
                        ProgrammableDataReceived(programmablePage);
                        DataPageReceived(programmablePage.Page);

                        switch ((ProgrammableData.ID)programmablePage.DataID)
                        {
                            case ProgrammableData.ID.Hint:
                                // Handled by hintBuilder 
                                return;
                            case ProgrammableData.ID.Latitude:
                            case ProgrammableData.ID.Longitude:
                            case ProgrammableData.ID.LoggedVisits:
                                // Enabling comes before HandleData because HandleData changes
                                // DataPageNumber, which reaches UpdateTxScheduler; that method
                                // drops the data and adds it back only if the data is enabled.
                                DataConfiguration.SetEnable(programmablePage.DataID, true);
                                HandleData((dynamic)programmablePage);
                                break;
                            case ProgrammableData.ID.Invalid:
                                // An Invalid page marks its page number as cleared, so the ID
                                // currently mapped to that number is found and disabled, and its
                                // pages are freed.
                                ProgrammableData.ID disablingID = programmablePageNumbers[programmablePage.DataPageNumber];
                                DataConfiguration.SetEnable(disablingID, false);
                                RemoveProgrammableDataByID(disablingID);
                                break;
                            default:
                                LogEvent($"Programmable Data Page received with invalid Data ID: {(byte)programmablePage.DataID}.");
                                break;
                        }
                    }
                }
                else
                {
                    var dataPage = dataPageParser.Parse(rxBuffer);
                    // The overload is chosen from the parsed page's runtime type; a page with no
                    // matching overload fails binding, and the catch below logs it.
                    HandlePage((dynamic)dataPage);
                    DataPageReceived?.Invoke(dataPage);
                }

                stateCountdown = activeCountdown;
            }

            catch (Exception e) { LogEvent("Error: " + e.Message + e.StackTrace); }
        }

        #region Handlers for Receipt of Each Page/Data Type

        private void HandleData(LatitudeData receivedData)
        {
            LogEvent($"Received Latitude Data with value {receivedData.Semicircles} semicircles.");
            // Setting DataPageNumber on the device's own object raises PropertyChanged, which
            // moves the sequencer entry to the number the other device used.
            Latitude.DataPageNumber = receivedData.DataPageNumber;
            Latitude.Semicircles = receivedData.Semicircles;
            LatitudeDataReceived(receivedData);
        }

        private void HandleData(LongitudeData receivedData)
        {
            LogEvent($"Received Longitude Data with value {receivedData.Semicircles} semicircles.");
            Longitude.DataPageNumber = receivedData.DataPageNumber;
            Longitude.Semicircles = receivedData.Semicircles;
            LongitudeDataReceived(receivedData);
        }

        private void HandleData(LoggedVisitsData receivedData)
        {
            LogEvent($"Received Logged Visits Data. Timestamp: {receivedData.Timestamp} seconds. Visits: {receivedData.LoggedVisitCount}.");
            // The page number is copied first and the values after it; each assignment goes
            // through the data object's own property setter.
            LoggedVisits.DataPageNumber = receivedData.DataPageNumber;
            LoggedVisits.Timestamp = receivedData.Timestamp;
            LoggedVisits.LoggedVisitCount = receivedData.LoggedVisitCount;
            LoggedVisitsDataReceived(receivedData);
        }

        /// <summary>
        /// Setting Hint.Hint reschedules the hint onto newly assigned pages if it is already
        /// enabled; SetEnable then makes sure it is enabled, which also schedules it through
        /// ConfigurationChanged.
        /// </summary>
        private void HintBuilderSuccess(string completedHint)
        {
            LogEvent($"Received Hint: {completedHint}.");
            Hint.Hint = completedHint;
            DataConfiguration.SetEnable(Hint.DataID, true);
            HintDataReceived(Hint);
        }

        /// <summary>
        /// The partial text goes into a new HintData rather than the device's Hint, so nothing is
        /// rescheduled; missedPageNumbers lists the pages the builder did not get.
        /// </summary>
        private void HintBuilderPartialSuccess(string partialHint, byte[] missedPageNumbers)
        {
            LogEvent($"Received partial Hint: {partialHint}.");
            HintData partialHintPage = new HintData();
            partialHintPage.Hint = partialHint;
            PartialHintDataReceived(partialHintPage, missedPageNumbers);
        }

        /// <summary>
        /// Also reported through PartialHintDataReceived, but with null in place of the missed page
        /// list, which is how subscribers can tell failure from partial success.
        /// </summary>
        private void HintBuilderFailure(string partialHint)
        {
            LogEvent($"Received partial Hint: {partialHint}.");
            HintData partialHintPage = new HintData();
            partialHintPage.Hint = partialHint;
            PartialHintDataReceived(partialHintPage, null);
        }

        /// <summary>
        /// The event is raised even when requests are disabled; the page is built and sent only
        /// when they are enabled.
        /// </summary>
        private void HandlePage(RequestDataPage request)
        {
            dynamic requestedPage = null;
            RequestDataPageReceived(request);

            if (DataPageRequestsEnabled)
            {
                isProcessingPageRequest = true;
                byte requestedPageNumber = request.RequestedPageNumber;

                // Programmable page numbers are looked up in the device's own map; every other
                // number is passed to the requestee, which holds the common pages registered in
                // the constructor.
                if (requestedPageNumber >= 2 && requestedPageNumber <= 31)
                {
                    var requestedDataPageID = programmablePageNumbers[requestedPageNumber];
                    switch (requestedDataPageID)
                    {
                        case ProgrammableData.ID.Hint:
                            // A hint covers several pages, so the page whose number was requested
                            // is picked out of them.
                            foreach (var page in Hint.Pages)
                            {
                                if (page.ProgrammableDataPageNumber == requestedPageNumber)
                                {
                                    requestedPage = page;
                                    break;
                                }
                            }
                            break;
                        case ProgrammableData.ID.Latitude:
                            requestedPage = Latitude.Page;
                            break;
                        case ProgrammableData.ID.Longitude:
                            requestedPage = Longitude.Page;
                            break;
                        case ProgrammableData.ID.LoggedVisits:
                            requestedPage = LoggedVisits.Page;
                            break;
                        case ProgrammableData.ID.Invalid:
                            // A free page number is answered with an empty programmable page
                            // carrying that number, which is what tells the other device the page
                            // is cleared.
                            requestedPage = new ProgrammableDataPage();
                            requestedPage.ProgrammableDataPageNumber = requestedPageNumber;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    requestedPage = requestee.HandleRequest(request);
                }

                if (requestedPage != null)
                {
                    // The fourth argument is true only when an acknowledged send was requested
                    // with a transmission count of zero.
                    pageSender.SendPage(requestedPage, request.UseAck, request.RequestedNumberTx, request.UseAck && request.RequestedNumberTx == 0, true);
                }
            }
        }

        private void HandlePage(AuthenticationRequestPage authPage)
        {
            LogEvent($"Received Authentication page with Serial Number: {authPage.SerialNumber} and Nonce: {authPage.Nonce}.");
            AuthenticationRequestPageReceived(authPage);
        }

        private void HandlePage(TrackableIdDataPage idPage)
        {
            LogEvent($"Retrieved trackable ID data page. ID: {idPage.TrackableID}.");
            // An erased or invalid page decodes to its marker text, which is not an ID to copy.
            if (idPage.TrackableID == "UNPROGRAMMED") { TrackableID.SetUnprogrammed(); }
            else if (idPage.TrackableID == "INVALID") { TrackableID.SetInvalid(); }
            else { TrackableID.TrackableID = idPage.TrackableID; }
            TrackableIdDataPageReceived(idPage);
        }

        private void HandlePage(PinDataPage pinPage)
        {
            LogEvent($"Received PIN data page. PIN: {pinPage.Pin}. Total Pages: {pinPage.TotalPages}.");
            Pin.Pin = pinPage.Pin;
            Pin.TotalPages = pinPage.TotalPages;
            PinDataPageReceived(pinPage);
        }

        #endregion

        /// <summary>
        /// Called for each transmit event from the master channel. Priority runs: the page sender's
        /// queued page first, then nothing if a request was just handled, then the normal
        /// broadcast.
        /// </summary>
        internal void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            try
            {
                // Runs on every transmit event, so the simulated operating time moves forward even
                // while the page sender is busy.
                UpdateDataContent();

                if (pageSender.IsBusy) { pageSender.HandleTransmit(eventID); }

                else if (!isProcessingPageRequest)
                {
                    DataPage nextPage;
                    // In low power only the main page, the trackable ID, is broadcast; the
                    // supplementary pages rotate only while active.
                    if (state == DeviceState.LowPower) { nextPage = txSequencer.GetMainPage(); }
                    else { nextPage = txSequencer.NextPage(); }

                    var txBuffer = new byte[8];
                    PreEncode();
                    nextPage.Encode(txBuffer);
                    PreSendBroadcast(txBuffer);
                    MasterChannel.SendBroadcastData(txBuffer);
                }

                isProcessingPageRequest = false;
            }
            catch (Exception e) { LogEvent("Error: " + e.Message + e.StackTrace); }
        }

        #endregion

        /// <summary>
        /// Adds the simulator's elapsed milliseconds and converts the total down to the battery
        /// page's count. For example, 5000 ms gives 5000 / 2000 = 2 at 2-second resolution and 5000
        /// / 16000 = 0 at 16-second resolution, with the remainder cut off.
        /// </summary>
        private void UpdateDataContent()
        {
            UpdatePageCount();

            // The simulator is always told that one second has passed, whatever the real time
            // between transmit events.
            var secondSinceLastUpdate = 1.0;
            EventSimulatorEngine.SimulatorResults result = geocacheSimulatorEngine.Next(secondSinceLastUpdate);
            cumulativeOperatingTime += result.ElapsedTime;
            if ((byte)BatteryStatus.CumulativeOperatingTimeResolution == 0)
            {
                BatteryStatus.CumulativeOperatingTime = (uint)(cumulativeOperatingTime / 2000); //convert from miliseconds to 2 second counts
            }
            else
            {
                BatteryStatus.CumulativeOperatingTime = (uint)(cumulativeOperatingTime / 16000); //convert from miliseconds to 16 second counts
            }
        }
        
        /// <summary>
        /// Names other than these two are ignored, so other parameter changes do not recompute the
        /// number.
        /// </summary>
        private void UpdateExtendedDeviceNumber(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber"))
            {
                ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)ChannelParameters.DeviceNumber),
                                                               BitManipulation.GetByte1((uint)ChannelParameters.DeviceNumber),
                                                               ChannelParameters.UpperTransmissionType, 0);
            }
        }

        /// <summary>
        /// Low power is set before the channel opens, so the first broadcasts use the 2-second
        /// period and the main page only.
        /// </summary>
        public void TurnOn()
        {
            SwitchToLowPower();
            MasterChannel.Open();
            geocacheSimulatorEngine.Start();
        }

        /// <summary>
        /// The state timer keeps running, but HandleTimerTick does nothing outside the Active
        /// state.
        /// </summary>
        public void TurnOff()
        {
            state = DeviceState.Off;
            MasterChannel.Close();
            geocacheSimulatorEngine.Stop();
        }

        /// <summary>
        /// The period is written both to the parameters object shown to the user and to the live
        /// ANT channel, so the two stay in step.
        /// </summary>
        public void SwitchToLowPower()
        {
            LogEvent("Switching to Low Power state");
            state = DeviceState.LowPower;
            ChannelParameters.ChannelPeriod = 65535;
            antChannel.setChannelPeriod(65535);
        }

        /// <summary>
        /// Logs only on a real change of state, but resets the countdown and period on every call,
        /// so each received message extends the active time.
        /// </summary>
        public void SwitchToActiveState()
        {
            if (state != DeviceState.Active) { LogEvent("Switching to Active state"); }

            stateCountdown = activeCountdown;
            state = DeviceState.Active;
            ChannelParameters.ChannelPeriod = 8192;
            antChannel.setChannelPeriod(8192);
        }

        [Browsable(false)]
        public void SendAuthenticationResponse(AuthenticationResponsePage authResponse)
        {
            this.LogEvent($"Sending Authentication Response with Token: {authResponse.AuthenticationToken}");
            // Sent four times, with no acknowledgement.
            pageSender.SendPage(authResponse, false, 4, false, false);
        }

        internal override void Close()
        {
            TurnOff();
            MasterChannel.Dispose();
        }

        #endregion
        #region Data Page Tx Scheduling

        /// <summary>
        /// Returns the key of a page number whose entry is Invalid, or 0 when every number is
        /// taken; callers keep the current page number on 0.
        /// </summary>
        private byte GetNextFreePageNumber()
        {
            foreach (var page in programmablePageNumbers)
            {
                if (page.Value == ProgrammableData.ID.Invalid) { return page.Key; }
            }
            return 0;
        }

        /// <summary>
        /// Finds the first run of requiredNumberOfPages free numbers in a row. For example, with 3
        /// pages needed, 5 and 6 free and 7 taken, the run starting at 5 stops at i = 2, the start
        /// moves to 7, and the loop's increment makes the next try 8. The first free start too
        /// close to 31 to fit the run throws, and UpdateTxScheduler's catch logs that.
        /// </summary>
        private byte GetNextFreePageNumber(int requiredNumberOfPages)
        {
            bool enoughConsecutivePagesFree = false;
            byte i = 0;
            for (byte startSearchNumber = 2; startSearchNumber < programmablePageNumbers.Count + 2; startSearchNumber++)
            {
                if (programmablePageNumbers[startSearchNumber] == ProgrammableData.ID.Invalid)
                {
                    if (startSearchNumber + requiredNumberOfPages - 1 > 31)
                    {
                        throw new Exception("There aren't enough free programmable pages to hold this data");
                    }

                    for (i = 0; i < requiredNumberOfPages; i++)
                    {
                        if (programmablePageNumbers[(byte)(startSearchNumber + i)] != ProgrammableData.ID.Invalid)
                        {
                            enoughConsecutivePagesFree = false;
                            break;
                        }
                        enoughConsecutivePagesFree = true;
                    }
                    if (enoughConsecutivePagesFree) { return startSearchNumber; }
                    startSearchNumber += i;
                }
            }
            return 0;
        }

        private void RemoveProgrammableDataByID(ProgrammableData.ID dataID)
        {
            txSequencer.RemoveProgrammableDataByID(dataID);
            // The bound of Count + 2 reaches the highest key, Count + 1; the ContainsKey check
            // skips 0 and 1, which are not keys.
            for (byte i = 0; i < programmablePageNumbers.Count + 2; i++)
            {
                if (programmablePageNumbers.ContainsKey(i) && programmablePageNumbers[i] == dataID)
                {
                    // Every number mapped to the ID is freed, which covers all the pages of a
                    // multi-page hint.
                    programmablePageNumbers[i] = ProgrammableData.ID.Invalid;
                }
            }
        }

        /// <summary>
        /// Only page-number changes, and a change to the hint text, affect scheduling; other value
        /// changes are only logged. New hint text gets newly assigned pages because its page count
        /// may have changed.
        /// </summary>
        private void ProgrammableDataChanged(object sender, PropertyChangedEventArgs args)
        {
            var progData = (ProgrammableData)sender;

            switch (progData.DataID)
            {
                case ProgrammableData.ID.Latitude:
                case ProgrammableData.ID.Longitude:
                case ProgrammableData.ID.LoggedVisits:
                    switch (args.PropertyName)
                    {
                        case "DataPageNumber":
                            UpdateTxScheduler(progData, false);
                            break;
                        default:
                            break;
                    }
                    break;
                case ProgrammableData.ID.Hint:
                    switch (args.PropertyName)
                    {
                        case "Hint":
                            UpdateTxScheduler(progData, true);
                            break;
                        case "FirstPageNumber":
                            UpdateTxScheduler(progData, false);
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }

            // Logged only for enabled data, and not while ConfigurationChanged is running, since
            // that method logs its own enable or disable message.
            if (DataConfiguration.IsEnabled(progData.DataID) && !isEnablingData)
            {
                LogEvent($"Updated {args.PropertyName} of {progData.GetSummaryString()}");
            }
        }

        /// <summary>
        /// Maps the enable flag that changed to its data object; any other property of the
        /// configuration is ignored.
        /// </summary>
        private void ConfigurationChanged(object sender, PropertyChangedEventArgs args)
        {
            ProgrammableData progData;
            switch (args.PropertyName)
            {
                case "LatitudeDataEnabled":
                    progData = Latitude; break;
                case "LongitudeDataEnabled":
                    progData = Longitude; break;
                case "LoggedVisitsDataEnabled":
                    progData = LoggedVisits; break;
                case "HintDataEnabled":
                    progData = Hint; break;
                default:
                    return;
            }
            isEnablingData = true;
            // Passing true lets newly enabled data take a free page number instead of keeping the
            // default one from the constructor.
            UpdateTxScheduler(progData, true);
            if (DataConfiguration.IsEnabled(progData.DataID))
            {
                LogEvent($"Enabled {progData.GetSummaryString()}");
            }
            else
            {
                LogEvent($"Disabled {progData.DataID.ToString()} data.");
            }
            isEnablingData = false;
        }

        /// <summary>
        /// Always clears the data's current page numbers first, so re-scheduling never leaves it on
        /// two sets of numbers, and disabled data ends up removed. Its own old numbers are free
        /// again during the search for new ones.
        /// </summary>
        private void UpdateTxScheduler(ProgrammableData data, bool assignNewPage)
        {
            RemoveProgrammableDataByID(data.DataID);

            if (DataConfiguration.IsEnabled(data.DataID))
            {
                if (data.GetType() == typeof(HintData))
                {
                    var hint = (HintData)data;

                    try
                    {
                        if (assignNewPage)
                        {
                            var pageNum = GetNextFreePageNumber(hint.NumberOfRequiredPages);
                            // A zero result means that no page number was found, so the hint keeps
                            // the first page number it already had.
                            if (pageNum != 0) { hint.FirstPageNumber = pageNum; }
                        }

                        // The hint is programmed after its first page number is set; the page
                        // numbers it produces are then recorded in the map and added to the
                        // rotation.
                        hint.ProgramData();

                        foreach (var page in hint.Pages)
                        {
                            programmablePageNumbers[page.ProgrammableDataPageNumber] = hint.DataID;
                        }

                        foreach (var page in Hint.Pages)
                        {
                            txSequencer.AddSupplementaryPage(page);
                        }
                    }
                    catch (Exception e)
                    {
                        LogEvent("Error: " + e.Message + e.StackTrace);
                    }
                }
                else
                {
                    if (assignNewPage)
                    {
                        var pageNum = GetNextFreePageNumber();
                        // Setting DataPageNumber here raises PropertyChanged, so
                        // ProgrammableDataChanged runs UpdateTxScheduler again with assignNewPage
                        // false for the new number.
                        if (pageNum != 0) { data.DataPageNumber = pageNum; }
                    }

                    // Marks the number as taken before the page goes into the rotation, so later
                    // searches skip it.
                    programmablePageNumbers[data.DataPageNumber] = data.DataID;
                    txSequencer.AddSupplementaryPage(data.Page);
                }
            }
        }

        /// <summary>
        /// Counts 2, plus one for each taken programmable number, plus 2, plus 1 if the battery
        /// page is on. For example, 3 taken numbers with the battery page on gives 2 + 3 + 2 + 1 =
        /// 8.
        /// </summary>
        private void UpdatePageCount()
        {
            pageCount = 2;
            foreach (var progPage in programmablePageNumbers)
            {
                if (progPage.Value != ProgrammableData.ID.Invalid) { pageCount++; }
            }
            pageCount += 2;

            if (BatteryStatusPageEnabled) { pageCount++; }
        }

        private void CumulativeValuesChanged(object sender, PropertyChangedEventArgs args)
        {
            // While the channel is tracking, changes are ignored, so the per-transmit updates from
            // UpdateDataContent do not feed back into the millisecond total.
            if (MasterChannel.ChannelState == BroadcastAntMaster<ushort>.State.Tracking) { return; }

            switch (args.PropertyName)
            {
                case "CumulativeOperatingTime":
                case "CumulativeOperatingTimeResolution":
                    if ((byte)BatteryStatus.CumulativeOperatingTimeResolution == 0)
                    {
                        // This turns a count back into milliseconds, so an edited operating time
                        // carries on from the new value; for example, a 16-second count of 3
                        // becomes 48000 ms.
                        cumulativeOperatingTime = BatteryStatus.CumulativeOperatingTime * 2.0 * 1000; //convert from 2 second counts to miliseconds
                    }
                    else
                    {
                        cumulativeOperatingTime = BatteryStatus.CumulativeOperatingTime * 16.0 * 1000; //convert from 16 second counts to miliseconds
                    }
                    break;
                default:
                    break;
            }
        }

        #endregion
    }
}
