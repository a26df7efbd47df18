/*
 * Simulates an ANT+ wheel-torque bike power sensor on a master channel. On each transmit event,
 * HandleTransmit turns BikeSpeed and WheelCircumference into a wheel revolution period, advances
 * the simulator engine, and folds the results into the cumulative fields of the data pages. It
 * then either lets the page sender continue a pending directed send, or encodes the scheduler's
 * next page and broadcasts it. Received buffers are parsed into page objects and dispatched at
 * runtime to the matching HandlePage overload, which raises events, answers page requests and can
 * auto-reply to calibration requests. The enable and interval properties add and remove
 * supplementary pages in the scheduler, so the constructor must create the scheduler and pages
 * before setting them.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using MelmeTec.Types;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;
using ANT_Managed_Library;
using static MelmeTec.Profiles.BikePower.BikePower;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.BikePower
{
    /// <summary> 
    /// ANT+ Standard Power Sensor, AKA: "Bike Power"
    /// </summary>
    [DisplayName("Bike Power Sensor (Wheel Torque)")]
    [ProfileInformation(Version = "4.0", Icon = "BikePowerIcon132.png")]
    public class BikePowerWheelTorqueSensor : BaseBikePowerSensor
    {
        #region Member variables

        /// <summary>
        /// Advanced once per transmit event with the current wheel period; TurnOn starts it and
        /// TurnOff stops it.
        /// </summary>
        internal readonly EventSimulatorEngine wheelTorqueSimulatorEngine;

        /// <summary>
        /// Chooses the page for each scheduled broadcast: the wheel torque page as main page, plus
        /// supplementary pages registered at intervals.
        /// </summary>
        internal readonly TransmissionScheduler txScheduler;

        /// <summary>
        /// Turns received 8-byte buffers into the page objects registered in the constructor.
        /// </summary>
        internal readonly PageParser dataPageParser;
        /// <summary>
        /// Answers RequestDataPage requests with its registered pages, some gated by the enable
        /// flags below.
        /// </summary>
        internal readonly PageRequestee requestee;
        /// <summary>
        /// Wraps MasterChannel for directed sends; while it is busy it takes over transmit events
        /// and scheduled broadcasts pause.
        /// </summary>
        internal readonly PageSenderMaster pageSender;

        #endregion

        #region Backing Variables & Event Consumer Methods

        #region Dynamic Backing Values

        private byte cadence;
        /// <summary>
        /// Running wheel revolution count; byte arithmetic wraps it modulo 256.
        /// </summary>
        private byte wheelTicks;
        /// <summary>
        /// Running event time in 1/2048 s units, wrapping modulo 65536, i.e. every 32 s.
        /// </summary>
        private ushort wheelPeriod;
        private double wheelTorque;
        /// <summary>
        /// Derived in UpdateDataContent from simulated events and elapsed time, so it can differ
        /// slightly from BikeSpeed.
        /// </summary>
        private double transmittedSpeed;
        private bool batteryStatusPageEnabled;
        private bool autoZeroSupportPageEnabled;
        private bool tepsPageEnabled;
        private byte tepsPageInterval;
        private byte standardPowerOnlyPageInterval;

        /// <summary>
        /// When true, general calibration requests and auto-zero configuration pages get an
        /// automatic reply built from AutoResponseParameters.
        /// </summary>
        private bool autoCalResponse;

        /// <summary>
        /// Operating time in milliseconds, kept at full precision; BatteryStatus only receives it
        /// in coarser 2 s or 16 s units.
        /// </summary>
        private double cumulativeOperatingTime;

        #endregion

        #region Event Definitions

        /// <summary>
        /// Raised just before the scheduled page is encoded, so subscribers can still change page
        /// fields for this broadcast.
        /// </summary>
        public event Action PreEncode
        {
            add { onPreEncode += value; }
            remove { onPreEncode -= value; }
        }

        /// <summary>
        /// Receives the encoded 8-byte buffer after encoding and before sending, so subscribers can
        /// alter the raw bytes; it is raised only for scheduled broadcasts, not for pageSender
        /// sends.
        /// </summary>
        public event Action<byte[]> PreSendBroadcast
        {
            add { onPreSendBroadcast += value; }
            remove { onPreSendBroadcast -= value; }
        }

        #endregion

        #region Initializers

        /// <summary>
        /// Starting from empty delegates lets the events be invoked without null checks, even after
        /// every subscriber has unsubscribed.
        /// </summary>
        private Action onPreEncode = () => { };
        private Action<byte[]> onPreSendBroadcast = delegate { };

        #endregion

        #endregion

        #region Transmitted Data

        /// <summary>
        /// Sent as a supplementary page at StandardPowerOnlyPageInterval; its counters are updated
        /// on every transmit event either way.
        /// </summary>
        [DisplayName("Standard - Power Only")]
        [Category("Data Pages")]
        [ExpandableObject]
        public StandardPowerOnlyPage StandardPowerOnly { get; private set; }

        /// <summary>
        /// Main page of the transmission scheduler; its counters are rebuilt from wheelTicks and
        /// wheelPeriod on every transmit event.
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Standard - Wheel Torque")]
        [ExpandableObject]
        public StandardWheelTorquePage StandardWheelTorque { get; private set; }

        [DisplayName("Torque Effectiveness and Pedal Smoothness")]
        [ExpandableObject]
        [Category("Data Pages")]
        public TorqueEffectivenessAndPedalSmoothnessPage TorqueEffectivenessAndPedalSmoothness { get; private set; }

        [DisplayName("Auto Zero Support")]
        [Category("Data Pages")]
        [ExpandableObject]
        public AutoZeroSupportPage AutoZeroSupport { get; private set; }

        [DisplayName("Manufacturer Identification")]
        [Category("Common Data")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerID { get; private set; }

        [ExpandableObject]
        [DisplayName("Product Information")]
        [Category("Common Data")]
        public ProductInformationPage ProductInformation { get; private set; }

        [ExpandableObject]
        [DisplayName("Battery Status")]
        [Category("Common Data")]
        public BatteryStatusPage BatteryStatus { get; private set; }

        #endregion

        #region Configuration Values

        [Category("Configuration")]
        [DisplayName("Cadence (rpm)")]
        public byte Cadence
        {
            get { return cadence; }
            set { Set(ref cadence, value); }
        }

        private double bikeSpeed = 30.0;
        [Category("Configuration")]
        [DisplayName("Bike Speed (km/h)")]
        public double BikeSpeed
        {
            get { return bikeSpeed; }
            // Values above 204.7 are rejected with ArgumentException. Zero is accepted and makes
            // HandleTransmit use a very long fixed period.
            set { if (value > 204.7) throw new ArgumentException(); Set(ref bikeSpeed, value);  }
        }

        [DisplayName("Wheel Torque (Nm)")]
        [Category("Configuration")]
        public double WheelTorque
        {
            get { return wheelTorque; }
            set { Set(ref wheelTorque, value); }
        }

        /// <summary>
        /// In millimetres; used both for the simulated revolution period and for TransmittedSpeed.
        /// </summary>
        private double wheelCircumference = 2200.0;
        [DisplayName("Wheel Circumference (mm)")]
        [Category("Configuration")]
        public double WheelCircumference
        {
            get { return wheelCircumference; }
            set { Set(ref wheelCircumference, value); }
        }

        #endregion

        #region Calculated Values

        [Category("Calculated Data"), DisplayName("Transmitted Speed (km/h)")]
        public double TransmittedSpeed
        {
            get { return transmittedSpeed; }
            protected set { Set(ref transmittedSpeed, value); }
        }

        #endregion

        #region Page Transmission Scheduling

        // Requests
        [DisplayName("Data Page Requests Enabled")]
        [Category("Transmission Pattern")]
        public bool DataPageRequestsEnabled
        {
            get { return requestee.DataPageRequestEnabled; }
            // The flag is a field on the requestee, so it can be passed by ref to Set and still
            // raise change notification here.
            set { Set(ref requestee.DataPageRequestEnabled, value); }
        }

        // Supplementary Pages

        [DisplayName("Battery Status Page Enabled")]
        [Category("Transmission Pattern")]
        public bool BatteryStatusPageEnabled
        {
            get { return batteryStatusPageEnabled; }
            set
            {
                Set(ref batteryStatusPageEnabled, value);
                // The property is read after Set so the scheduler follows the stored value;
                // disabling removes the page from the rotation.
                if (BatteryStatusPageEnabled) txScheduler.AddSupplementaryPage(BatteryStatus, BikePower.BatteryStatusPageInterval);
                else txScheduler.RemoveSupplementaryPage(BatteryStatus);
            }
        }

        [DisplayName("Auto Zero Support Page Enabled")]
        [Category("Transmission Pattern")]
        public bool AutoZeroSupportPageEnabled
        {
            get { return autoZeroSupportPageEnabled; }
            set {
                // Passes the property name explicitly instead of relying on the caller name.
                Set(ref autoZeroSupportPageEnabled, value, "AutoZeroSupportPageEnabled");
                if (AutoZeroSupportPageEnabled) txScheduler.AddSupplementaryPage(AutoZeroSupport, BikePower.AutoZeroPageInterval);
                else txScheduler.RemoveSupplementaryPage(AutoZeroSupport);
            }
        }

        [DisplayName("TE/PS Page Enabled")]
        [Category("Transmission Pattern")]
        public bool TepsPageEnabled
        {
            get { return tepsPageEnabled; }
            set {
                Set(ref tepsPageEnabled, value);
                // Registers with the current TepsPageInterval, so the interval has to be set
                // before enabling; the constructor does it in that order.
                if (TepsPageEnabled) txScheduler.AddSupplementaryPage(TorqueEffectivenessAndPedalSmoothness, TepsPageInterval);
                else txScheduler.RemoveSupplementaryPage(TorqueEffectivenessAndPedalSmoothness);
            }
        }

        [DisplayName("TE/PS Page Interval")]
        [Category("Transmission Pattern")]
        public byte TepsPageInterval
        {
            get { return tepsPageInterval; }
            set {
                Set(ref tepsPageInterval, value);
                // Re-registering applies the new interval at once; while the page is disabled, the
                // value is only stored and takes effect at the next enable.
                if (TepsPageEnabled)
                {
                    txScheduler.RemoveSupplementaryPage(TorqueEffectivenessAndPedalSmoothness);
                    txScheduler.AddSupplementaryPage(TorqueEffectivenessAndPedalSmoothness, TepsPageInterval); 
                }
            }
        }

        [DisplayName("Standard Power Only Page Interval")]
        [Category("Transmission Pattern")]
        public byte StandardPowerOnlyPageInterval
        {
            get { return standardPowerOnlyPageInterval; }
            set 
            {
                Set(ref standardPowerOnlyPageInterval, value); 
                // Removed and re-added unconditionally, so once this setter has run (the
                // constructor runs it), the power-only page is always in the rotation.
                txScheduler.RemoveSupplementaryPage(StandardPowerOnly);
                txScheduler.AddSupplementaryPage(StandardPowerOnly, StandardPowerOnlyPageInterval);
            }
        }

        #endregion

        #region Calibration Setup

        /// <summary>
        /// Enables automatic replies to general calibration requests and auto-zero configuration
        /// pages.
        /// </summary>
        [Category("Calibration")][DisplayName("Auto Response Enabled")]
        public bool AutoResponseEnabled
        {
            get { return autoCalResponse; }
            set { Set(ref autoCalResponse, value); }
        }

        /// <summary>
        /// Reply content for automatic responses; AutoZeroConfigChanged keeps its AutoZeroStatus in
        /// line with AutoZeroSupport.
        /// </summary>
        [Category("Calibration")][ExpandableObject][DisplayName("Auto Response Parameters")]
        public CalibrationResponseParameters AutoResponseParameters { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised for every successfully parsed page, after its specific HandlePage overload has
        /// run.
        /// </summary>
        public event Action<DataPage> DataPageReceived
        {
            add { onDataPageReceived += value; }
            remove { onDataPageReceived -= value; }
        }

        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived
        {
            add { onManufacturerSpecificPage += value; }
            remove { onManufacturerSpecificPage -= value; }
        }

        public event Action<RequestDataPage> RequestDataPageReceived
        {
            add { onRequestDataPage += value; }
            remove { onRequestDataPage -= value; }
        }

        public event Action<AutoZeroConfigurationPage> AutoZeroConfigurationPageReceived
        {
            add { onAutoZeroConfigurationPage += value; }
            remove { onAutoZeroConfigurationPage -= value; }
        }

        public event Action<GeneralCalibrationRequestPage> GeneralCalibrationRequestPageReceived
        {
            add { onGeneralCalibrationRequestPage += value; }
            remove { onGeneralCalibrationRequestPage -= value; }
        }

        public event Action<RequestCustomCalibrationParameterPage> RequestCustomCalibrationParameterPageReceived
        {
            add { onRequestCustomCalibrationParameterPage += value; }
            remove { onRequestCustomCalibrationParameterPage -= value; }
        }

        public event Action<SetCustomCalibrationParameterPage> SetCustomCalibrationParameterPageReceived
        {
            add { onSetCustomCalibrationParameterPage += value; }
            remove { onSetCustomCalibrationParameterPage -= value; }
        }

        public event Action<StandardCalibrationPage> StandardCalibrationPageReceived
        {
            add { onStandardCalibrationPage += value; }
            remove { onStandardCalibrationPage -= value; }
        }

        #region Initializers

        /// <summary>
        /// Empty delegates let the handlers be invoked without null checks.
        /// </summary>
        private Action<DataPage> onDataPageReceived = delegate { };
        private Action<ManufacturerSpecificPage> onManufacturerSpecificPage = delegate { };
        private Action<RequestDataPage> onRequestDataPage = delegate { };
        private Action<AutoZeroConfigurationPage> onAutoZeroConfigurationPage = delegate { };
        private Action<GeneralCalibrationRequestPage> onGeneralCalibrationRequestPage = delegate { };
        private Action<RequestCustomCalibrationParameterPage> onRequestCustomCalibrationParameterPage = delegate { };
        private Action<SetCustomCalibrationParameterPage> onSetCustomCalibrationParameterPage = delegate { };
        private Action<StandardCalibrationPage> onStandardCalibrationPage = delegate { };

        #endregion

        #endregion

        public BikePowerWheelTorqueSensor(ANT_Channel channel, Network network) : base(channel, network)
        {
            StandardPowerOnly = new StandardPowerOnlyPage();
            TorqueEffectivenessAndPedalSmoothness = new TorqueEffectivenessAndPedalSmoothnessPage();
            StandardWheelTorque = new StandardWheelTorquePage();
            AutoZeroSupport = new AutoZeroSupportPage();
            ManufacturerID = new ManufacturerIdentificationPage();
            ProductInformation = new ProductInformationPage();
            BatteryStatus = new BatteryStatusPage();

            // Setup default transmission pattern.
            txScheduler = new TransmissionScheduler(1);

            // The main page fills every broadcast slot not taken by a supplementary page.
            txScheduler.SetMainPage(StandardWheelTorque);

            // Manufacturer and product information stay in the rotation permanently; no property
            // removes them.
            txScheduler.AddSupplementaryPage(ManufacturerID, BikePower.ManufacturerInformationPageInterval);
            txScheduler.AddSupplementaryPage(ProductInformation, BikePower.ProductInformationPageInterval);

            // Going through the properties registers both pages with the scheduler, which is why
            // txScheduler and the page objects have to exist first.
            BatteryStatusPageEnabled = true;
            AutoZeroSupportPageEnabled = true;

            // Both intervals are set before TepsPageEnabled, so the TE/PS page is registered once
            // with its proper interval.
            TepsPageInterval = BikePower.TorqueEfficiencyPedalSmoothnessPageInterval;
            StandardPowerOnlyPageInterval = BikePower.StandardPowerOnlyPageInterval;
            TepsPageEnabled = true;

            // Create a default page parser
            dataPageParser = new PageParser();
            dataPageParser.AddPage(new RequestDataPage());
            dataPageParser.AddPage(new StandardCalibrationPage());
            dataPageParser.AddPage(new GetSetParametersPage());
            dataPageParser.AddIndexPage(new GeneralCalibrationRequestPage(), 170);
            dataPageParser.AddIndexPage(new AutoZeroConfigurationPage(), 171);
            dataPageParser.AddIndexPage(new RequestCustomCalibrationParameterPage(), 186);
            dataPageParser.AddIndexPage(new SetCustomCalibrationParameterPage(), 188);
            // Pages outside the registered set can also be parsed; HandleReceive sends them to the
            // ManufacturerSpecificPage overload.
            dataPageParser.AllowManufacturerSpecificPages = true;

            // Create the default page requestee
            requestee = new PageRequestee();
            // Adds the requestee's log output to the sensor's log.
            LogSources.Add(requestee);
            requestee.AddPage(ManufacturerID);
            requestee.AddPage(ProductInformation);
            // The lambdas read the enable flags when each request arrives, so disabled pages are
            // not served on request.
            requestee.AddPage(BatteryStatus, () => BatteryStatusPageEnabled);
            requestee.AddPage(AutoZeroSupport, () => AutoZeroSupportPageEnabled);
            // Set only after the requestee exists, because the property writes straight into its
            // field.
            DataPageRequestsEnabled = true;
            

            // Create a default page sender that decorats another master channel
            pageSender = new PageSenderMaster(MasterChannel);
            // Adds the page sender's log output to the sensor's log.
            LogSources.Add(pageSender);

            wheelTorqueSimulatorEngine = new EventSimulatorEngine();

            Cadence = 90;
            InstantaneousPower = 283;
            WheelTorque = 15;
            // Overrides the field initializer of 30 km/h. With the 2200 mm default, HandleTransmit
            // computes 2200 × 3.6 / 15 = 528 ms per revolution.
            BikeSpeed = 15;

            // Created before the auto-zero flags are set, because AutoZeroConfigChanged writes
            // into it.
            AutoResponseParameters = new CalibrationResponseParameters();

            // These assignments run before the PropertyChanged subscription below, so they do not
            // pass through AutoZeroConfigChanged.
            AutoZeroSupport.AutoZeroEnabled = false;
            AutoZeroSupport.AutoZeroOn = false;

            // Edits to the battery page's operating time re-seed the internal millisecond counter;
            // auto-zero flag changes update the auto-response status.
            BatteryStatus.PropertyChanged += CumulativeValuesChanged;
            AutoZeroSupport.PropertyChanged += AutoZeroConfigChanged;
        }

        #region TurnOn/Off

        public override void TurnOn()
        {
            // Base start-up runs first. Pending directed sends are then dropped, so a send queued
            // before a restart is not replayed.
            base.TurnOn();

            pageSender.CancelPendingSends();
            wheelTorqueSimulatorEngine.Start();
        }

        public override void TurnOff()
        {
            base.TurnOff();

            // Stopping the engine halts the simulated events after the base shutdown.
            wheelTorqueSimulatorEngine.Stop();
        }

        #endregion

        #region Send common data pages

        /// <summary>
        /// Hidden from the property grid. The page is queued on pageSender and goes out on later
        /// transmit events instead of scheduled broadcasts, repeated numberTx times.
        /// </summary>
        [Browsable(false)]
        public void SendCalibrationMessage(StandardCalibrationPage page, byte numberTx = 1)
        {
            LogEvent(string.Format("Sending calibration message: {0}", page.CalibrationID));
            pageSender.SendPage(page, false, numberTx);
        }

        /// <summary>
        /// Chooses the success or fail page class from responseParameters.Success; both carry the
        /// same AutoZeroStatus and CalibrationData.
        /// </summary>
        public void SendGeneralCalibrationResponse(CalibrationResponseParameters responseParameters, byte numberTx = 1)
        {
            StandardCalibrationPage page;
            if (responseParameters.Success) page = new GeneralCalibrationResponseSuccessPage
            {
                AutoZeroStatus = responseParameters.AutoZeroStatus,
                CalibrationData = responseParameters.CalibrationData
            };
            else page = new GeneralCalibrationResponseFailPage
            {
                AutoZeroStatus = responseParameters.AutoZeroStatus,
                CalibrationData = responseParameters.CalibrationData
            };
            LogEvent(string.Format("Sending calibration message: {0}", page.CalibrationID));
            pageSender.SendPage(page, false, numberTx);
        }

        /// <summary>
        /// Queued like the calibration messages, without acknowledgement.
        /// </summary>
        public void SendMeasurementOutput(MeasurementOutputPage page, byte numberTx = 1)
        {
            LogEvent(string.Format("Sending Measurement Output: {0} ({1})", page.DataType, page.ScaledMeasurementValue));
            pageSender.SendPage(page, false, numberTx);
        }

        #endregion
        
        #region Receive messages and dispatch

        internal override void HandleReceive(byte[] rxBuffer)
        {
            try {
                // The page is dynamic, so HandlePage resolves at runtime to the overload that best
                // matches its actual type. A type with no matching overload makes the runtime
                // binder throw into the catch, and DataPageReceived is then not raised.
                dynamic parsedPage = dataPageParser.Parse(rxBuffer);
                HandlePage(parsedPage);
                onDataPageReceived(parsedPage);
            } catch (Exception e) {
                // Receive errors are only logged, so a bad buffer never reaches the channel's
                // receive loop.
                LogEvent("Error: " + e.Message + e.StackTrace);
            }
        }

        #region Manufacturer specific pages

        internal void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            LogEvent(string.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));
            
            // No reply is sent; subscribers decide what to do with the page.
            onManufacturerSpecificPage(receivedPage);
        }

        #endregion

        #region Common pages

        internal void HandlePage(RequestDataPage request)
        {
            // Subscribers are notified first. A null result from the requestee means no reply is
            // sent.
            onRequestDataPage(request);
            var page = requestee.HandleRequest(request);

            // The fourth argument is true only when an acknowledged reply is requested with a
            // transmission count of zero.
            if (page != null) pageSender.SendPage(page, request.UseAck, request.RequestedNumberTx, request.UseAck && request.RequestedNumberTx == 0, true);
        }

        #endregion

        #region BaseBikePowerSensor Calibration pages

        internal void HandlePage(GeneralCalibrationRequestPage calRequest)
        {
            LogEvent("General Calibration Request received");

            // Handlers run synchronously before the automatic reply, so they can still adjust
            // AutoResponseParameters for it.
            onGeneralCalibrationRequestPage(calRequest);

            if (AutoResponseEnabled) SendGeneralCalibrationResponse(AutoResponseParameters);
        }

        #endregion

        #region BaseBikePowerSensor Auto-Zero Configuration pages

        internal void HandlePage(AutoZeroConfigurationPage calRequest)
        {
            LogEvent(string.Format("Auto Zero Configuration received: {0}", calRequest.AutoZeroStatus));

            onAutoZeroConfigurationPage(calRequest);

            // Statuses other than On and Off leave AutoZeroOn as it was. If AutoZeroSupport raises
            // PropertyChanged for the change, AutoZeroConfigChanged updates AutoResponseParameters
            // before the reply below is built.
            if (AutoZeroSupport.AutoZeroEnabled)
            {
                if (calRequest.AutoZeroStatus == AutoZeroStatus.On) AutoZeroSupport.AutoZeroOn = true;
                else if (calRequest.AutoZeroStatus == AutoZeroStatus.Off) AutoZeroSupport.AutoZeroOn = false;
            }
            else
            {
                LogEvent("Auto Zero not supported.  Ignoring configuration request.");
            }

            // The reply is sent even when the request was ignored; AutoResponseParameters then
            // reports the auto-zero status as not supported.
            if (AutoResponseEnabled) SendGeneralCalibrationResponse(AutoResponseParameters);
        }

        #endregion

        #region BaseBikePowerSensor Custom Calibration pages

        internal void HandlePage(RequestCustomCalibrationParameterPage calPage)
        {
            LogEvent("Request for Custom Calibration Parameter received");
            
            // Only logged and forwarded to subscribers; the sensor sends no reply of its own.
            onRequestCustomCalibrationParameterPage(calPage);
        }

        internal void HandlePage(SetCustomCalibrationParameterPage calPage)
        {
            LogEvent("Set Custom Calibration Parameter received");

            // Only logged and forwarded; no stored calibration value changes here.
            onSetCustomCalibrationParameterPage(calPage);
        }

        #endregion

        #region BaseBikePowerSensor Other Standard Calibration pages

        internal void HandlePage(StandardCalibrationPage calPage)
        {
            LogEvent(string.Format("Calibration Message with ID {0} received", calPage.CalibrationID));

            // Catches calibration IDs not handled by a more specific overload; subscribers decide
            // on a reply.
            onStandardCalibrationPage(calPage);
        }

        internal void HandlePage(GetSetParametersPage receivedPage)
        {
            // Only logged; no dedicated event is raised, only DataPageReceived.
            LogEvent(string.Format("Received General Get/Set Parameters page with unsupported subpage {0}", receivedPage.SubpageNumber));
        }

        #endregion

        #endregion

        #region Transmit new events

        internal override void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            double nextPeriod;
            
            // Revolution period in milliseconds: mm × 3.6 / (km/h). With 2200 mm at 30 km/h, that
            // is 2200 × 3.6 / 30 = 264 ms.
            if (BikeSpeed != 0) nextPeriod = (WheelCircumference * 3.6) / BikeSpeed;
            else nextPeriod = 600000;

            try
            {
                // The engine advances on every transmit event, even while pageSender is busy, so
                // counters keep moving during directed sends.
                EventSimulatorEngine.SimulatorResults results = wheelTorqueSimulatorEngine.Next(nextPeriod);

                UpdateDataContent(results);

                if (pageSender.IsBusy)
                {
                    // The busy sender uses this slot; the scheduler is not advanced, so no
                    // scheduled page is skipped.
                    pageSender.HandleTransmit(eventID);
                    return;
                }
                else
                {
                    DataPage page = txScheduler.NextPage();

                    // A fresh buffer each time, so bytes changed by PreSendBroadcast subscribers
                    // do not carry over.
                    byte[] txBuffer = new byte[8];

                    onPreEncode();
                    page.Encode(txBuffer);
                    onPreSendBroadcast(txBuffer);

                    MasterChannel.SendBroadcastData(txBuffer);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and the slot is skipped; the channel keeps running.
                LogEvent("Error: " + e.Message + e.StackTrace);
            }            
        }

        #region Data Update/Transmit Helpers

        private void UpdateDataContent(EventSimulatorEngine.SimulatorResults results)
        {
            // ElapsedTime is converted from milliseconds to 1/2048 s with truncation: 264 ms
            // becomes 540.67, stored as 540.
            byte newEvents = (byte)results.ElapsedEvents;
            ushort elapsedTimeFrac = (ushort)((results.ElapsedTime * 2048.0) / 1000.0);

            // Both accumulators wrap on overflow, matching rollover counters.
            wheelTicks += newEvents;
            wheelPeriod += elapsedTimeFrac;

            StandardPowerOnly.InstantaneousCadence = Cadence;
            StandardPowerOnly.InstantaneousPower = InstantaneousPower;
            StandardPowerOnly.EventCount += newEvents;
            // Adds power per event: one event at 283 W adds 283.
            StandardPowerOnly.AccumulatedPower += (ushort)(newEvents * InstantaneousPower);

            StandardWheelTorque.WheelTorqueEventCount = wheelTicks;
            StandardWheelTorque.InstantaneousCadence = Cadence;
            StandardWheelTorque.AccumulatedWheelTicks = wheelTicks;
            // Torque in 1/32 Nm units: one event at 15 Nm adds 480.
            StandardWheelTorque.AccumulatedTorque += (ushort)(newEvents * WheelTorque * 32.0);

            StandardWheelTorque.AccumulatedWheelPeriod = wheelPeriod;

            // Speed from ticks over time. With 2200 mm, one event and 540 units: 3.6 × 2200 × 2048
            // / 540000 ≈ 30.04 km/h. When no time elapsed, the division is skipped and the
            // previous speed stays.
            if (elapsedTimeFrac > 0) TransmittedSpeed = (3.6 * WheelCircumference * newEvents * 2048.0) / (elapsedTimeFrac * 1000);

            // The TE/PS page counts with the power-only page so the two stay matched.
            TorqueEffectivenessAndPedalSmoothness.UpdateEventCounter = StandardPowerOnly.EventCount;

            cumulativeOperatingTime += results.ElapsedTime;
            // The millisecond total is truncated to page units: 5000 ms gives 2 at 2 s resolution
            // and 0 at 16 s resolution.
            if (BatteryStatus.CumulativeOperatingTimeResolution == Common.Common.Resolution.TwoSeconds)
            {
                BatteryStatus.CumulativeOperatingTime = (uint)(cumulativeOperatingTime / 2000.0);
            }
            else
            {
                BatteryStatus.CumulativeOperatingTime = (uint)(cumulativeOperatingTime / 16000.0);
            }
        }

        #endregion

        internal void CumulativeValuesChanged(object sender, PropertyChangedEventArgs args)
        {
            // While tracking, UpdateDataContent writes CumulativeOperatingTime itself. Re-seeding
            // from that truncated value on each write would drop the sub-unit remainder and stall
            // the counter, so only edits made outside tracking are taken over.
            if (MasterChannel.ChannelState == BroadcastAntMaster<UInt16>.State.Tracking)
                return;

            switch (args.PropertyName)
            {
                default: return;
                case "CumulativeOperatingTime":
                case "CumulativeOperatingTimeResolution":
                    {
                        if (BatteryStatus.CumulativeOperatingTimeResolution == Common.Common.Resolution.TwoSeconds)
                        {
                            // Re-seeds milliseconds from page units: 3 units at 2 s resolution
                            // give 6000 ms, and at 16 s resolution 48000 ms. After a resolution
                            // change, the existing count is read in the new units.
                            cumulativeOperatingTime = BatteryStatus.CumulativeOperatingTime * 2000.0;
                        }
                        else
                        {
                            cumulativeOperatingTime = BatteryStatus.CumulativeOperatingTime * 16000.0;
                        }

                        break;
                    }
            }
        }

        internal void AutoZeroConfigChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any other property of the auto-zero page leaves the response parameters alone.
            switch (e.PropertyName)
            {
                default: return;

                case "AutoZeroEnabled":
                case "AutoZeroOn":

                    // Disabled support always reports NotSupported, whatever AutoZeroOn holds;
                    // only enabled support maps AutoZeroOn to On or Off.
                    if (AutoZeroSupport.AutoZeroEnabled == false)
                    {
                        AutoResponseParameters.AutoZeroStatus = AutoZeroStatus.NotSupported;
                    }
                    else
                    {
                        // If we're switching to on, use On, otherwise Off
                        // No matter what, it will be supported.
                        AutoResponseParameters.AutoZeroStatus = AutoZeroSupport.AutoZeroOn ? AutoZeroStatus.On : AutoZeroStatus.Off;
                    }

                    break;


            }
        }

        #endregion
    }
}
