/*
 * Simulates a crank-torque bike power sensor on an ANT master channel. It broadcasts scheduled
 * pages and answers pages it receives. The constructor wires four collaborators: a transmission
 * scheduler, a page parser, a page requestee and a page sender. The scheduler has
 * StandardCrankTorque as its main page and rotates supplementary pages in at set intervals. The
 * parser maps received bytes to pages, the requestee picks pages to return on request, and the
 * page sender handles one-off sends. On each transmit event HandleTransmit derives a pedal period
 * from Cadence and advances the pedal simulator. It folds the elapsed events and time into the
 * page counters, then either lets the page sender finish a pending send or encodes the scheduler's
 * next page. Received buffers are parsed and dispatched at runtime to the matching HandlePage
 * overload, which logs, raises an event and may change state or reply.
 */
using System;
using System.ComponentModel;
using MelmeTec;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles;
using ANT_Managed_Library;
using MelmeTec.Types;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.BikePower
{
    /// <summary>
    /// The class attributes, and the Category, DisplayName and ExpandableObject attributes on the
    /// properties below, set how the profile and its settings are labelled, grouped and expanded in
    /// a property grid.
    /// </summary>
    [DisplayName("Bike Power Sensor (Crank Torque)")]
    [ProfileInformation(Icon = "BikePowerIcon132.png", Version = "4.0")]
    public class BikePowerCrankTorqueSensor : BaseBikePowerSensor
    {
        #region Fields

        internal readonly EventSimulatorEngine crankTorqueSimulatorEngine;
        /// <summary>
        /// Supplies event timing: HandleTransmit gives it the current pedal period and gets back
        /// elapsed events and elapsed time. It is started in TurnOn and stopped in TurnOff.
        /// </summary>
        internal readonly EventSimulatorEngine pedalSimulatorEngine;


        /// <summary>
        /// Picks the page for each broadcast slot. StandardCrankTorque is the main page, and the
        /// others are supplementary pages added with an interval. The enable and interval setters
        /// below add and remove pages, so the scheduler must exist before those setters first run.
        /// </summary>
        internal readonly TransmissionScheduler txScheduler;
        /// <summary>
        /// Turns received payloads into page objects. Pages are registered by page number, and
        /// index pages also carry a second key value.
        /// </summary>
        internal readonly PageParser dataPageParser;
        /// <summary>
        /// Answers Request Data Page messages with the pages registered in the constructor. Some of
        /// those pages are gated by a predicate.
        /// </summary>
        internal readonly PageRequestee requestee;
        /// <summary>
        /// Sends one-off pages (calibration, measurement output, request responses) on the master
        /// channel. While it is busy, HandleTransmit passes it the transmit event instead of
        /// broadcasting a scheduled page.
        /// </summary>
        internal readonly PageSenderMaster pageSender;

        private byte cadence;
        /// <summary>
        /// Running crank event count. As a byte it wraps from 255 back to 0, like the on-air field
        /// it feeds.
        /// </summary>
        private byte crankTicks;
        /// <summary>
        /// Running crank period in 1/2048 s ticks, wrapping at 65536. At 90 rpm one revolution is
        /// 666.67 ms, which adds 666.67 × 2048 / 1000 = 1365 ticks.
        /// </summary>
        private UInt16 crankPeriod;
        private double crankTorque;
        private double crankLength;
        private double transmittedCadence;
        bool batteryStatusPageEnabled;
        bool autoZeroSupportPageEnabled;
        bool tepsPageEnabled;
        byte tepsPageInterval;
        byte standardPowerOnlyPageInterval;
        private bool autoCalResponse;
        /// <summary>
        /// Operating time kept in milliseconds at full precision. The battery page gets it
        /// converted to 2 s or 16 s units.
        /// </summary>
        private double cumulativeOperatingTime;
        /// <summary>
        /// Backing field so the CrankParameters setter can go through Set. The whole page is
        /// replaced when a Get/Set Crank Parameters page arrives.
        /// </summary>
        private GetSetCrankParametersPage crankParameters;


        #endregion

        #region Data Page Content

        /// <summary>
        /// Standard - Power Content
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Standard - Power Only")]
        [ExpandableObject]
        public StandardPowerOnlyPage StandardPowerOnly { get; private set; }

        /// <summary>
        /// Standard - Crank Torque Content
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Standard - Crank Torque")]
        [ExpandableObject]
        public StandardCrankTorquePage StandardCrankTorque { get; private set; }

        /// <summary>
        /// TE/PS Content
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Torque Effectiveness and Pedal Smoothness")]
        [ExpandableObject]
        public TorqueEffectivenessAndPedalSmoothnessPage TorqueEffectivenessAndPedalSmoothness { get; private set; }

        /// <summary>
        /// AutoZero Support Content
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Auto Zero Support")]
        [ExpandableObject]
        public AutoZeroSupportPage AutoZeroSupport { get; private set; }

        /// <summary>
        /// Get/Set Crank Parameters Content
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Get/Set Crank Parameters")]
        [ExpandableObject]
        public GetSetCrankParametersPage CrankParameters 
        { 
            get { return crankParameters; }
            // The setter is private: the value is only replaced in the constructor and by the
            // received-page handler.
            private set { Set(ref crankParameters, value); }
        }
        
        #endregion

        #region Common Data Content

        /// <summary>
        /// Manufacturer Identification Content
        /// </summary>
        [Category("Common Data")]
        [DisplayName("Manufacturer Identification")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerID { get; private set; }

        /// <summary>
        /// Product Information Content
        /// </summary>
        [Category("Common Data")]
        [DisplayName("Product Information")]
        [ExpandableObject]
        public ProductInformationPage ProductInformation { get; private set; }

        /// <summary>
        /// Battery Status Content parameter
        /// </summary>
        [Category("Common Data")]
        [DisplayName("Battery Status")]
        [ExpandableObject]
        public BatteryStatusPage BatteryStatus { get; private set; }

        #endregion

        #region Configuration

        /// <summary>
        /// Gets or sets the instantaneous cadence of crank revolutions.
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Cadence (rpm)")]
        public byte Cadence { get { return cadence; } set { Set(ref cadence, value); } }

        /// <summary>
        /// Gets or sets the instantaneous torque applied to the crank.
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Crank Torque (Nm)")]
        public double CrankTorque { get { return crankTorque; } set { Set(ref crankTorque, value); } }

        /// <summary>
        /// Gets or sets the length of the crank. 
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Crank Length (mm)")]
        public double CrankLength { get { return crankLength; } set { Set(ref crankLength, value); } }

        #endregion

        #region Calculated Data Content

        /// <summary>
        /// Gets the transmitted average cadence of crank revolutions. 
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Average Cadence (rpm)")]
        public double TransmittedCadence { get { return transmittedCadence; } protected set { Set(ref transmittedCadence, value); } }

        #endregion

        #region Transmission Pattern Control content

        /// <summary>
        /// Enable response to data page requests message
        /// </summary>
        [Category("Transmission Pattern")]
        [DisplayName("Data Page Requests Enabled")]
        public bool DataPageRequestsEnabled 
        { 
            // The flag lives on the requestee, so the getter reads it there and the setter hands
            // Set a ref to that same field.
            get{return requestee.DataPageRequestEnabled;} 
            set{Set(ref requestee.DataPageRequestEnabled, value);}
        }

        /// <summary>
        /// Gets or sets the inclusion of the battery status common data page.
        /// </summary>
        [Category("Transmission Pattern")]
        [DisplayName("Battery Status Page Enabled")]
        public bool BatteryStatusPageEnabled
        {
            get { return batteryStatusPageEnabled; }
            set
            {
                // The new value is stored before the check, so the getter below and the requestee
                // predicate registered in the constructor both see it.
                Set(ref batteryStatusPageEnabled, value);
                if (BatteryStatusPageEnabled == true)
                {
                    // Enabling puts the battery page into the rotation at the fixed battery
                    // interval, and disabling takes it out. The requestee predicate reads the same
                    // flag, so a disabled page is not served on request either.
                    txScheduler.AddSupplementaryPage(BatteryStatus, BikePower.BatteryStatusPageInterval);
                }
                else
                {
                    txScheduler.RemoveSupplementaryPage(BatteryStatus);
                }
            }
        }

        /// <summary>
        /// Gets or sets the inclusion of the autozero support page.
        /// </summary>
        [Category("Transmission Pattern")]
        [DisplayName("Auto Zero Support Page Enabled")]
        public bool AutoZeroSupportPageEnabled
        {
            get { return autoZeroSupportPageEnabled; }
            set
            {
                // Unlike the neighbouring setters, this one passes the property name to Set
                // explicitly.
                Set(ref autoZeroSupportPageEnabled, value, "AutoZeroSupportPageEnabled");
                if (AutoZeroSupportPageEnabled == true)
                {
                    // The requestee predicate for AutoZeroSupport reads this flag too, so
                    // scheduling and request answers stay in step.
                    txScheduler.AddSupplementaryPage(AutoZeroSupport, BikePower.AutoZeroPageInterval);
                }
                else
                {
                    txScheduler.RemoveSupplementaryPage(AutoZeroSupport);
                }
            }
        }

        /// <summary>
        /// Gets or sets the inclusion of the TEPS page.
        /// </summary>
        [Category("Transmission Pattern")]
        [DisplayName("TE/PS Page Enabled")]
        public bool TepsPageEnabled
        {
            get { return tepsPageEnabled; }
            set
            {
                Set(ref tepsPageEnabled, value);
                if (TepsPageEnabled == true)
                {
                    // The page is added with the current TepsPageInterval. The constructor
                    // therefore sets the interval before enabling the page.
                    txScheduler.AddSupplementaryPage(TorqueEffectivenessAndPedalSmoothness, TepsPageInterval);
                }
                else
                {
                    txScheduler.RemoveSupplementaryPage(TorqueEffectivenessAndPedalSmoothness);
                }
            }
        }

        /// <summary>
        /// Gets or sets the interval of the TEPS page.
        /// </summary>
        [Category("Transmission Pattern")]
        [DisplayName("TE/PS Page Interval")]
        public byte TepsPageInterval
        {
            get { return tepsPageInterval; }
            set
            {
                // The stored value only takes effect while the page is scheduled. When disabled,
                // it is used the next time TepsPageEnabled is set to true.
                Set(ref tepsPageInterval, value);
                if (TepsPageEnabled == true)
                {
                    // The page is removed and added again so the scheduler takes up the new
                    // interval.
                    txScheduler.RemoveSupplementaryPage(TorqueEffectivenessAndPedalSmoothness);
                    txScheduler.AddSupplementaryPage(TorqueEffectivenessAndPedalSmoothness, TepsPageInterval);
                }
            }
        }

        /// <summary>
        /// Gets or sets the interval of the standard power only page.
        /// </summary>
        [Category("Transmission Pattern")]
        [DisplayName("Standard Power Only Page Interval")]
        public byte StandardPowerOnlyPageInterval
        {
            // This page has no enable flag: it stays in the rotation and only its interval
            // changes.
            get { return standardPowerOnlyPageInterval; }
            set
            {
                Set(ref standardPowerOnlyPageInterval, value);
                // Each assignment removes the page and adds it back at the new interval. The first
                // assignment, in the constructor, is what puts the page into the rotation.
                txScheduler.RemoveSupplementaryPage(StandardPowerOnly);
                txScheduler.AddSupplementaryPage(StandardPowerOnly, StandardPowerOnlyPageInterval);
            }
        }
        #endregion

        #region Calibration

        /// <summary>
        /// Enable sending responses to calibration messages automatically.
        /// </summary>
        [Category("Calibration")]
        [DisplayName("Auto Response Enabled")]
        public bool AutoResponseEnabled
        {
            // When true, GeneralCalibrationRequest and AutoZeroConfiguration handlers reply on
            // their own using AutoResponseParameters.
            get { return autoCalResponse; }
            set { Set(ref autoCalResponse, value); }
        }

        /// <summary>
        /// Set the parameters to be included in automatic calibration responses.
        /// </summary>
        [Category("Calibration")]
        [DisplayName("Auto Response Parameters")]
        [ExpandableObject]
        public BikePower.CalibrationResponseParameters AutoResponseParameters { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// PreEncode fires before the scheduled page is encoded, so subscribers can change page
        /// content in time. PreSendBroadcast gets the encoded 8-byte buffer just before it is sent.
        /// The empty delegates mean raising an event never meets null.
        /// </summary>
        public event Action PreEncode = delegate { };
        public event Action<byte[]> PreSendBroadcast = delegate { };

        /// <summary>
        /// Raised for every parsed page, after its type-specific handler has run.
        /// </summary>
        public event Action<DataPage> DataPageReceived = delegate { };
        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = delegate { };
        public event Action<RequestDataPage> RequestDataPageReceived = delegate { };
        public event Action<AutoZeroConfigurationPage> AutoZeroConfigurationPageReceived = delegate { };
        public event Action<GeneralCalibrationRequestPage> GeneralCalibrationRequestPageReceived = delegate { };
        public event Action<RequestCustomCalibrationParameterPage> RequestCustomCalibrationParameterPageReceived = delegate { };
        public event Action<SetCustomCalibrationParameterPage> SetCustomCalibrationParameterPageReceived = delegate { };
        public event Action<StandardCalibrationPage> StandardCalibrationPageReceived = delegate { };
        public event Action<GetSetCrankParametersPage> GetSetCrankParametersPageReceived = delegate { };
        public event Action<GetSetParametersPage> GetSetParametersPageReceived = delegate { };

        #endregion



        /// <summary>
        /// Initializes a new instance of the BikePowerCrankTorqueSensor
        /// </summary>
        /// <param name="channel">An ANTChannel that this profile will use</param>
        public BikePowerCrankTorqueSensor(ANT_Channel channel, Network network)
            : base(channel, network)
        {           

            // The pages are created first because the scheduler, the requestee and the setters
            // further down all reference them.
            StandardPowerOnly = new StandardPowerOnlyPage();
            TorqueEffectivenessAndPedalSmoothness = new TorqueEffectivenessAndPedalSmoothnessPage();
            StandardCrankTorque = new StandardCrankTorquePage();
            AutoZeroSupport = new AutoZeroSupportPage();
            ManufacturerID          = new ManufacturerIdentificationPage();
            ProductInformation      = new ProductInformationPage();
            BatteryStatus           = new BatteryStatusPage();
            CrankParameters         = new GetSetCrankParametersPage();

            txScheduler             = new TransmissionScheduler(1);
            // StandardCrankTorque fills every slot that no supplementary page takes.
            txScheduler.SetMainPage(StandardCrankTorque);
            txScheduler.AddSupplementaryPage(ManufacturerID, BikePower.ManufacturerInformationPageInterval);
            txScheduler.AddSupplementaryPage(ProductInformation, BikePower.ProductInformationPageInterval);
            // These setters run here, after txScheduler exists, because each of them calls into
            // it. The TEPS interval is assigned before TepsPageEnabled, so the TEPS page is added
            // once with the intended interval; while the flag is still false the interval setter
            // does no scheduling.
            BatteryStatusPageEnabled = true;
            AutoZeroSupportPageEnabled = true;
            TepsPageInterval = BikePower.TorqueEfficiencyPedalSmoothnessPageInterval;
            StandardPowerOnlyPageInterval = BikePower.StandardPowerOnlyPageInterval;
            TepsPageEnabled = true;

            dataPageParser          = new PageParser();
            // Pages registered here are the ones the parser recognises. The value passed with each
            // index page tells apart pages that share a page number. Crank parameters use index 1,
            // the same value the profile-specific request handler below accepts.
            dataPageParser.AddPage(new RequestDataPage());
            dataPageParser.AddPage(new StandardCalibrationPage());
            dataPageParser.AddPage(new GetSetParametersPage());
            dataPageParser.AddIndexPage(new GetSetCrankParametersPage(), 1);
            dataPageParser.AddIndexPage(new GeneralCalibrationRequestPage(), 170);
            dataPageParser.AddIndexPage(new AutoZeroConfigurationPage(), 171);
            dataPageParser.AddIndexPage(new RequestCustomCalibrationParameterPage(), 186);
            dataPageParser.AddIndexPage(new SetCustomCalibrationParameterPage(), 188); 
            // Manufacturer-specific pages are parsed too and reach
            // HandlePage(ManufacturerSpecificPage).
            dataPageParser.AllowManufacturerSpecificPages = true;
    
            requestee               = new PageRequestee();
            // Registering the requestee and, below, the page sender as log sources puts their log
            // output with this profile's.
            LogSources.Add(requestee);
            requestee.AddPage(ManufacturerID);
            requestee.AddPage(ProductInformation);
            // Battery status and auto zero support are served on request only while their enable
            // flags are true.
            requestee.AddPage(BatteryStatus, () => { return BatteryStatusPageEnabled; });
            requestee.AddPage(AutoZeroSupport, () => { return AutoZeroSupportPageEnabled; });
            // Requests for the crank parameters page number are answered with the current
            // CrankParameters only when the first request byte is 1. Any other value returns null,
            // and HandlePage(RequestDataPage) sends nothing for null.
            requestee.AddProfileSpecificRequest(CrankParameters.DataPageNumber, (db1, db2) =>
                {
                    if (db1 != 1)
                    {
                        return null;
                    }
                    else
                    {
                        return CrankParameters;
                    }
                });
            // This must follow the requestee's creation, since the property writes straight into
            // its field.
            DataPageRequestsEnabled = true; // set some default
            // MasterChannel comes from the base class. Broadcasts and one-off sends share this
            // channel.
            pageSender              = new PageSenderMaster(MasterChannel);
            LogSources.Add(pageSender);

            crankTorqueSimulatorEngine = new EventSimulatorEngine();
            pedalSimulatorEngine    = new EventSimulatorEngine();

            // defaults
            Cadence = 90;
            // InstantaneousPower is not declared in this class. It feeds both the power-only page
            // and the accumulated power.
            InstantaneousPower = 283;
            CrankTorque = 15.0;
            CrankLength = 170;

            AutoResponseParameters = new BikePower.CalibrationResponseParameters();

            // The PropertyChanged handlers are attached only after these defaults. These
            // assignments therefore do not run AutoZeroConfigChanged, and AutoResponseParameters
            // keeps the AutoZeroStatus it was constructed with.
            AutoZeroSupport.AutoZeroEnabled = false;
            AutoZeroSupport.AutoZeroOn = false;

            // Edits to the battery page's operating time re-seed the millisecond total, and edits
            // to auto zero support update the calibration response status.
            BatteryStatus.PropertyChanged += CumulativeValuesChanged;
            AutoZeroSupport.PropertyChanged += AutoZeroConfigChanged;
        }   //  Constructor

        public override void TurnOn()
        {
            base.TurnOn();

            // Sends left pending from before are dropped, so they do not take slots from the
            // scheduled broadcasts.
            pageSender.CancelPendingSends();
            pedalSimulatorEngine.Start();        
        }   //  TurnOn

        public override void TurnOff()
        {
            base.TurnOff();
            // Stopping the engine after the base shutdown freezes the simulated time, so the
            // counters do not jump when the profile is turned back on.
            pedalSimulatorEngine.Stop();
        }   //  TurnOff
        /// <summary>
        /// Hidden from the property grid. The second SendPage argument is false here, where the
        /// request handler passes request.UseAck.
        /// </summary>
        [Browsable(false)]
        public void SendCalibrationMessage(StandardCalibrationPage page, byte numberTx = 1)
        {
            LogEvent(String.Format("Sending calibration message: {0}", page.CalibrationID));
            pageSender.SendPage(page, false, numberTx);
        }

        public void SendGeneralCalibrationResponse(BikePower.CalibrationResponseParameters responseParameters, byte numberTx = 1)
        {
            StandardCalibrationPage page;
            // Success picks between the success and fail page types. Both copy the same auto zero
            // status and calibration data from the parameters.
            if(responseParameters.Success)
            {
                page = new GeneralCalibrationResponseSuccessPage()
                {
                    AutoZeroStatus = responseParameters.AutoZeroStatus,
                    CalibrationData = responseParameters.CalibrationData
                };
            }
            else
            {
                page =  new GeneralCalibrationResponseFailPage()
                {
                    AutoZeroStatus = responseParameters.AutoZeroStatus,
                    CalibrationData = responseParameters.CalibrationData
                };
            }
            LogEvent(String.Format("Sending calibration message: {0}", page.CalibrationID));
            pageSender.SendPage(page, false, numberTx);
        }

        public void SendMeasurementOutput(MeasurementOutputPage page, byte numberTx = 1)
        {
            LogEvent(String.Format("Sending Measurement Output: {0} ({1})", page.DataType, page.ScaledMeasurementValue));
            // Sent through the same one-off path as calibration messages, so it takes over
            // broadcast slots until the sender is no longer busy.
            pageSender.SendPage(page, false, numberTx);
         }
        #region Overriden methods
        internal override void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                // The parser's result is typed dynamic, so the HandlePage overload is chosen at
                // runtime from the page's actual type. A page type with no overload throws a
                // binder exception, which the catch below logs, and DataPageReceived is then not
                // raised.
                dynamic parsedPage = dataPageParser.Parse(rxBuffer);
                HandlePage(parsedPage);
                DataPageReceived(parsedPage);
            }
            catch (Exception ex)
            {
                // Any failure in parsing, handling or an event subscriber is logged instead of
                // rethrown, so one bad message does not stop later receives.
                LogEvent("Error: " + ex.Message + ex.StackTrace);
            }
        }   //  HandleReceive

        internal void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            LogEvent(String.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));
            ManufacturerSpecificPageReceived(receivedPage);
        }

        internal void HandlePage(RequestDataPage request)
        {
            // Subscribers hear about the request before any response is queued.
            RequestDataPageReceived(request);

            // The requestee applies the enable flag, the per-page predicates and the
            // profile-specific handler, and returns null when nothing should be sent.
            var response = requestee.HandleRequest(request);
            if (response != null)
            {
                // The ack flag and transmission count come from the request. The fourth argument
                // is true only for an acknowledged request that asks for zero transmissions.
                pageSender.SendPage(response, request.UseAck, request.RequestedNumberTx, request.UseAck && request.RequestedNumberTx == 0, true);
            }
        }   //  HandlePage (request)

        internal void HandlePage(GeneralCalibrationRequestPage calRequest)
        {
            LogEvent("General Calibration Request received");
            GeneralCalibrationRequestPageReceived(calRequest);
            // With auto response off, replying is left to subscribers, who can call
            // SendGeneralCalibrationResponse themselves.
            if(AutoResponseEnabled)
            {
                SendGeneralCalibrationResponse(AutoResponseParameters);
            }
        }

        internal void HandlePage(AutoZeroConfigurationPage calRequest)
        {
            LogEvent(String.Format("Auto Zero Configuration received: {0}",calRequest.AutoZeroStatus));
            AutoZeroConfigurationPageReceived(calRequest);

            // A configuration request is applied only when auto zero is supported. Status values
            // other than On and Off leave AutoZeroOn unchanged. AutoZeroConfigChanged, subscribed
            // in the constructor, maps AutoZeroSupport changes onto
            // AutoResponseParameters.AutoZeroStatus, which the response below reads.
            if(AutoZeroSupport.AutoZeroEnabled)
            {
                if (calRequest.AutoZeroStatus == BikePower.AutoZeroStatus.On)
                {
                    AutoZeroSupport.AutoZeroOn = true;
                }
                else if (calRequest.AutoZeroStatus == BikePower.AutoZeroStatus.Off)
                {
                    AutoZeroSupport.AutoZeroOn = false;
                }
            }
            else
            {
                LogEvent("Auto Zero not supported.  Ignoring configuration request.");
            }

            // The auto response goes out whether or not the configuration was applied.
            if(AutoResponseEnabled)
            {
                SendGeneralCalibrationResponse(AutoResponseParameters);
            }
        }

        internal void HandlePage(RequestCustomCalibrationParameterPage calPage)
        {
            LogEvent("Request for Custom Calibration Parameter received");
            RequestCustomCalibrationParameterPageReceived(calPage);
        }

        internal void HandlePage(SetCustomCalibrationParameterPage calPage)
        {
            LogEvent("Set Custom Calibration Parameter received");
            SetCustomCalibrationParameterPageReceived(calPage);
        }

        internal void HandlePage(StandardCalibrationPage calPage)
        {
            LogEvent(String.Format("Calibration Message with ID {0} received", calPage.CalibrationID));
            StandardCalibrationPageReceived(calPage);
        }

        internal void HandlePage(GetSetParametersPage receivedPage)
        {
            // General Get/Set Parameters pages reach this handler only for index values not
            // registered as separate pages in the constructor.
            LogEvent(String.Format("Received General Get/Set Parameters page with unsupported subpage {0}", receivedPage.SubpageNumber));
            GetSetParametersPageReceived(receivedPage);
        }

        private void HandlePage(GetSetCrankParametersPage setPage)
        {
            // The wire value is in 0.5 mm steps starting from 110 mm. For example, 120 gives 120 *
            // 0.5 + 110 = 170 mm. CrankLength is only set for a real length, not for the invalid
            // and auto sentinel codes.
            string crankString = (setPage.CrankLengthValue * 0.5) + 110.0 + " mm";
            if (setPage.CrankLengthValue == BikePower.InvalidCrankLength)
            {
                setPage.Status.CrankLengthStatus = BikePower.CrankLengthStatus.Invalid;
                crankString = "Invalid";
            }
            else if (setPage.CrankLengthValue == BikePower.AutoCrank)
            {
                setPage.Status.CrankLengthStatus = BikePower.CrankLengthStatus.Auto;
                crankString = "Auto Crank";
            }
            else
            {
                setPage.Status.CrankLengthStatus = BikePower.CrankLengthStatus.Manual;
                CrankLength = (setPage.CrankLengthValue * 0.5) + 110.0;
            }

            LogEvent(String.Format("Set Crank Parameters received.\n   Full Crank Length = {0}", crankString));
            // Subscribers receive the page with the crank length status already written on it.
            GetSetCrankParametersPageReceived(setPage);
            // The incoming page, with the status written on it above, replaces CrankParameters.
            CrankParameters = setPage;
        }

        internal override void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            //  Send an ANT broadcast data message

            // compute the simulated sensor period
            double period;
            // Period is the time of one crank revolution in milliseconds. At 90 rpm it is 60 / 90
            // × 1000 = 666.67 ms.
            if (Cadence != 0)
            {
                period = ((60.0/Cadence) * 1000);
            }
            else
            {
                // Zero cadence would divide by zero. A 600000 ms period stands in, so the engine
                // yields almost no events.
                period = 60.0*1000 * 10; // a pedal stroke takes 10 minutes, roughly slow
            }

            try
            {
                // The simulator advances on every transmit event, even while the page sender is
                // busy, so the counters keep pace with real time.
                var pedalResults = pedalSimulatorEngine.Next(period);
                UpdateEventBasedDataContent(pedalResults);

                if (pageSender.IsBusy)
                {
                    // A pending one-off send takes this slot, and no scheduled page goes out.
                    pageSender.HandleTransmit(eventID);
                }
                else
                {
                    //  Get Next Data Page
                    DataPage page = txScheduler.NextPage();
                    //  Encode Data Page
                    byte[] txBuffer = new byte[8];
                    PreEncode();
                    page.Encode(txBuffer);
                    PreSendBroadcast(txBuffer);
                    MasterChannel.SendBroadcastData(txBuffer);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the next transmit event still runs.
                LogEvent("Error: " + ex.Message + ex.StackTrace);
            }
        
        }   //  HandleTransmit


        /// <summary>
        /// Folds one simulator step into the crank torque, power-only, TEPS and battery pages.
        /// Casting to byte and UInt16 truncates, and the page counters wrap at their type limits.
        /// At 90 rpm and 15 Nm, one event adds 283 to AccumulatedPower, 15 × 32 = 480 to
        /// AccumulatedTorque and about 1365 ticks to the crank period.
        /// </summary>
        private void UpdateEventBasedDataContent(EventSimulatorEngine.SimulatorResults results)
        {
            byte elapsedCadenceEvents = (byte)results.ElapsedEvents;
            // Milliseconds are converted to 1/2048 s ticks: 666.67 ms × 2048 / 1000 = 1365.
            UInt16 transmittedElapsedTime = (UInt16)(results.ElapsedTime * 2048.0/1000.0);
            crankTicks += elapsedCadenceEvents;
            crankPeriod += transmittedElapsedTime;

            //  Set StandardPowerOnly DP
            StandardPowerOnly.InstantaneousCadence = Cadence;
            StandardPowerOnly.InstantaneousPower = InstantaneousPower;
            StandardPowerOnly.EventCount += elapsedCadenceEvents;
            StandardPowerOnly.AccumulatedPower += (UInt16)(elapsedCadenceEvents * InstantaneousPower);
            //  Set CrankTorque DP
            StandardCrankTorque.CrankTorqueEventCount = crankTicks;
            StandardCrankTorque.InstantaneousCadence = Cadence;
            StandardCrankTorque.CrankTicks = crankTicks;
            StandardCrankTorque.AccumulatedTorque += (UInt16)(elapsedCadenceEvents * CrankTorque * 32.0);
            StandardCrankTorque.AccumulatedCrankPeriod = crankPeriod;
            //  Set TransmittedVelocity Profile Variables
            if (transmittedElapsedTime != 0)
            {
                // Guarded so that a step with no elapsed ticks keeps the last cadence. Worked
                // example: 1 event over 1365 ticks gives 60 × 1 × 2048 / 1365 ≈ 90.0 rpm.
                TransmittedCadence = (60.0 * results.ElapsedEvents * 2048.0)/transmittedElapsedTime;
            }
            //  Set TEPS Variables
            TorqueEffectivenessAndPedalSmoothness.UpdateEventCounter = StandardPowerOnly.EventCount;
            cumulativeOperatingTime += results.ElapsedTime;
            // The millisecond total goes to the battery page in its chosen resolution. For
            // example, 10000 ms is 5 two-second units, or 0 sixteen-second units after truncation.
            if(BatteryStatus.CumulativeOperatingTimeResolution == Common.Common.Resolution.TwoSeconds)
            {
                BatteryStatus.CumulativeOperatingTime = (UInt32)(cumulativeOperatingTime / 2000.0);
            }
            else
            {
                BatteryStatus.CumulativeOperatingTime = (UInt32)(cumulativeOperatingTime / 16000.0);
            }
        }   //  UpdateEventBasedDataContent

        /// <summary>
        /// A variant of the update that accumulates straight into the page fields, scaling crank
        /// revolutions from Cadence and elapsed ticks instead of using the running crankTicks and
        /// crankPeriod totals.
        /// </summary>
        private void UpdateTimeBasedDataContent(EventSimulatorEngine.SimulatorResults results, EventSimulatorEngine.SimulatorResults pedalResults)
        {
            byte elapsedCadenceEvents = (byte)results.ElapsedEvents;
            UInt16 transmittedElapsedTime = (UInt16)(results.ElapsedTime * 2048.0/1000.0);
            byte crankRevEventCount = (byte)(Cadence * transmittedElapsedTime / 29.296875);
            //  Set StandardPowerOnly DP
            StandardPowerOnly.InstantaneousCadence = Cadence;
            StandardPowerOnly.InstantaneousPower = InstantaneousPower;
            StandardPowerOnly.EventCount += elapsedCadenceEvents;
            StandardPowerOnly.AccumulatedPower += (UInt16)(elapsedCadenceEvents * InstantaneousPower);
            //  Set CrankTorque DP
            StandardCrankTorque.CrankTorqueEventCount += elapsedCadenceEvents;
            StandardCrankTorque.InstantaneousCadence = Cadence;
            StandardCrankTorque.CrankTicks += crankRevEventCount;
            StandardCrankTorque.AccumulatedTorque += (UInt16)(crankRevEventCount * CrankTorque * 32.0);
            // Adds the average period per counted revolution in 1/2048 s ticks.
            StandardCrankTorque.AccumulatedCrankPeriod += (UInt16)(transmittedElapsedTime / crankRevEventCount);
            //  Set TransmittedVelocity Profile Variables
            if (transmittedElapsedTime != 0)
            {
                TransmittedCadence = (60.0 * results.ElapsedEvents * 2048.0)/transmittedElapsedTime;
            }
            cumulativeOperatingTime += results.ElapsedTime;
            if(BatteryStatus.CumulativeOperatingTimeResolution == Common.Common.Resolution.TwoSeconds)
            {
                BatteryStatus.CumulativeOperatingTime = (UInt32)(cumulativeOperatingTime / 2000.0);
            }
            else
            {
                BatteryStatus.CumulativeOperatingTime = (UInt32)(cumulativeOperatingTime / 16000.0);
            }
        }   //  UpdateTimeBasedDataContent

        /// <summary>
        /// Re-seeds the millisecond total when the battery page's operating time or its resolution
        /// is edited. For example, 100 units at 16 s resolution gives 1,600,000 ms.
        /// </summary>
        internal void CumulativeValuesChanged(object sender, PropertyChangedEventArgs args)
        {
            // While tracking, the update routine writes CumulativeOperatingTime on every transmit.
            // Returning here keeps those writes from resetting the millisecond total to the
            // truncated page value.
            if (MasterChannel.ChannelState == BroadcastAntMaster<ushort>.State.Tracking)
            {
                return;
            }

            switch (args.PropertyName)
            {
                case "CumulativeOperatingTime":
                case "CumulativeOperatingTimeResolution":
                    if(BatteryStatus.CumulativeOperatingTimeResolution == Common.Common.Resolution.TwoSeconds)
                    {
                        cumulativeOperatingTime = BatteryStatus.CumulativeOperatingTime * 2000.0;
                    }
                    else
                    {
                        cumulativeOperatingTime = BatteryStatus.CumulativeOperatingTime * 16000.0;
                    }
                    break;
                default:
                    // Other battery properties do not touch the operating time.
                    return;
            }
        }   //  CumulativeValuesChanged

        /// <summary>
        /// Maps AutoZeroSupport onto the status used in automatic calibration responses. When auto
        /// zero is disabled the status is NotSupported whatever AutoZeroOn holds; otherwise
        /// AutoZeroOn chooses On or Off.
        /// </summary>
        internal void AutoZeroConfigChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case "AutoZeroEnabled":
                case "AutoZeroOn":
                    if(AutoZeroSupport.AutoZeroEnabled == false)
                    {
                        AutoResponseParameters.AutoZeroStatus = BikePower.AutoZeroStatus.NotSupported;
                    }
                    else if(AutoZeroSupport.AutoZeroOn == true)
                    {
                        AutoResponseParameters.AutoZeroStatus = BikePower.AutoZeroStatus.On;
                    }
                    else if(AutoZeroSupport.AutoZeroOn == false)
                    {
                        AutoResponseParameters.AutoZeroStatus = BikePower.AutoZeroStatus.Off;
                    }
                    break;
                default:
                    return;
            }
        }   //  AutoZeroConfigChanged
        #endregion




    }   //  class BikePowerCrankTorqueSensor
}   //  namespace MelmeTec.Profiles.BikePower
