/*
 * Simulates the transmitting side of a bike power sensor that broadcasts power-only data pages
 * over an ANT channel. On each transmit event, UpdateDataContent advances a simulated event engine
 * and updates the page counters. Then either the page sender finishes a pending send, or the
 * scheduler supplies the next main or supplementary page, which is encoded into 8 bytes and
 * broadcast. Received messages are parsed into typed pages and dispatched through dynamic overload
 * resolution to the HandlePage overloads. These raise events, answer page requests through the
 * requestee, update auto-zero state and replace the stored crank parameters. Property setters keep
 * the scheduler's supplementary pages in step with the enable flags, and property-changed handlers
 * keep cumulative operating time and the auto-response auto-zero status consistent with the
 * editable pages.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using ANT_Managed_Library;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using ANT_ReferenceLibrary = ANT_Managed_Library.ANT_ReferenceLibrary;

namespace MelmeTec.Profiles.BikePower
{
    /// <summary>
    /// Implements the Bike Power (Power Only) profile.
    /// </summary>
    [ProfileInformation(Version = "4.0", Icon = "BikePowerIcon132.png")]
    [DisplayName("Bike Power Sensor (Power-Only)")]
    public class BikePowerOnlySensor : BaseBikePowerSensor
    {
        /// <summary>
        /// Started by TurnOn and stopped by TurnOff; each transmit event asks it, for a given
        /// message rate, how many events and how much time have elapsed.
        /// </summary>
        private readonly EventSimulatorEngine powerSimulatorEngine;
        /// <summary>
        /// Built in the constructor with StandardPowerOnly as its main page; the enable-flag
        /// setters add and remove its supplementary pages.
        /// </summary>
        private readonly TransmissionScheduler txScheduler;
        /// <summary>
        /// Turns received byte buffers into the page objects registered in the constructor, so
        /// HandleReceive can dispatch on their runtime type.
        /// </summary>
        private readonly PageParser dataPageParser;
        /// <summary>
        /// Owns the DataPageRequestEnabled flag that the DataPageRequestsEnabled property reads and
        /// writes by reference, and decides which page, if any, answers a request.
        /// </summary>
        private readonly PageRequestee requestee;
        /// <summary>
        /// While it reports IsBusy, HandleTransmit hands each transmit slot to it instead of
        /// sending a scheduled broadcast page.
        /// </summary>
        private readonly PageSenderMaster pageSender;

        private byte cadence;
        /// <summary>
        /// Converted to a message rate in UpdateDataContent as 1000 divided by this value; zero is
        /// handled there as a special case.
        /// </summary>
        private double sensorTimeInterval;
        private bool batteryStatusPageEnabled;
        private bool autoZeroSupportPageEnabled;
        private bool tepsPageEnabled;
        /// <summary>
        /// Passed to the scheduler as the TE/PS page interval whenever that page is enabled or its
        /// interval changes while enabled.
        /// </summary>
        private byte tepsPageInterval;
        private bool autoCalResponse;
        /// <summary>
        /// Running total of the engine's ElapsedTime, converted into
        /// BatteryStatus.CumulativeOperatingTime with a divisor of 2000 or 16000.
        /// CumulativeValuesChanged performs the reverse conversion.
        /// </summary>
        private double cumulativeOperatingTime;

        /// <summary>
        /// Gets the standard power-only data page.
        /// </summary>
        /// <value>The standard power-only data page.</value>
        [Category("Data Pages")]
        [DisplayName("Standard - Power Only")]
        [ExpandableObject]
        public StandardPowerOnlyPage StandardPowerOnly { get; private set; }

        /// <summary>
        /// Gets the torque effectiveness and pedal smoothness page.
        /// </summary>
        /// <value>The torque effectiveness and pedal smoothness page.</value>
        [Category("Data Pages")]
        [DisplayName("Torque Effectiveness and Pedal Smoothness")]
        [ExpandableObject]
        public TorqueEffectivenessAndPedalSmoothnessPage TorqueEffectivenessAndPedalSmoothness { get; private set; }

        /// <summary>
        /// Gets the auto zero support page.
        /// </summary>
        /// <value>The auto zero support page.</value>
        [Category("Data Pages")]
        [DisplayName("Auto Zero Support")]
        [ExpandableObject]
        public AutoZeroSupportPage AutoZeroSupport { get; private set; }

        /// <summary>
        /// Gets the get set crank parameters page.
        /// </summary>
        /// <value>The get set crank parameters page.</value>
        [Category("Data Pages")]
        [ExpandableObject]
        public GetSetCrankParametersPage CrankParameters { get; private set; }

        /// <summary>
        /// Gets the manufacturer ID page.
        /// </summary>
        /// <value>The man ID.</value>
        [Category("Common Data")]
        [DisplayName("Manufacturer Identification")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerID { get; private set; }

        /// <summary>
        /// Gets the product information page.
        /// </summary>
        /// <value>The product ID.</value>
        [Category("Common Data")]
        [DisplayName("Product Information")]
        [ExpandableObject]
        public ProductInformationPage ProductInformation { get; private set; }

        /// <summary>
        /// Gets the battery status page.
        /// </summary>
        /// <value>The battery status page.</value>
        [Category("Common Data")]
        [DisplayName("Battery Status")]
        [ExpandableObject]
        public BatteryStatusPage BatteryStatus { get; private set; }

        /// <summary>
        /// Gets or sets the cadence.
        /// </summary>
        /// <value>The cadence.</value>
        [Category("Configuration")]
        [DisplayName("Cadence (rpm)")]
        public byte Cadence
        {
            get
            {
                return this.cadence;
            }
            set
            {
                // Stores the value through the base Set helper with the property name, so the
                // property grid can be notified of the change.
                this.Set(ref this.cadence, value, "Cadence");
            }
        }

        /// <summary>
        /// Gets or sets the sensor time interval.
        /// </summary>
        /// <value>The sensor time interval.</value>
        [Category("Configuration")]
        [DisplayName("Sensor Time Interval (Hz)")]
        public double SensorTimeInterval
        {
            get
            {
                return this.sensorTimeInterval;
            }
            set
            {
                this.Set(ref this.sensorTimeInterval, value, "SensorTimeInterval");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [data page requests enabled].
        /// </summary>
        /// <value><c>true</c> if [data page requests enabled]; otherwise, <c>false</c>.</value>
        [Category("Transmission Pattern")]
        [DisplayName("Data Page Requests Enabled")]
        public bool DataPageRequestsEnabled
        {
            get
            {
                return this.requestee.DataPageRequestEnabled;
            }
            set
            {
                // Passes the requestee's own field by reference, so the flag lives only in the
                // requestee and takes effect on its next HandleRequest without any copying.
                this.Set(ref this.requestee.DataPageRequestEnabled, value, "DataPageRequestsEnabled");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [battery status page enabled].
        /// </summary>
        /// <value><c>true</c> if [battery status page enabled]; otherwise, <c>false</c>.</value>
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
                this.Set(ref this.batteryStatusPageEnabled, value, "BatteryStatusPageEnabled");
                // Reads the value back after Set, so the scheduler follows whatever value was
                // actually stored.
                if (this.BatteryStatusPageEnabled)
                {
                    // The battery page joins the rotation at the fixed BatteryStatusPageInterval.
                    // The requestee predicate registered in the constructor also reads this flag.
                    this.txScheduler.AddSupplementaryPage(this.BatteryStatus, BikePower.BatteryStatusPageInterval);
                }
                else
                {
                    this.txScheduler.RemoveSupplementaryPage(this.BatteryStatus);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [auto zero support page enabled].
        /// </summary>
        /// <value><c>true</c> if [auto zero support page enabled]; otherwise, <c>false</c>.</value>
        [Category("Transmission Pattern")]
        [DisplayName("Auto Zero Support Page Enabled")]
        public bool AutoZeroSupportPageEnabled
        {
            get
            {
                return this.autoZeroSupportPageEnabled;
            }
            set
            {
                this.Set(ref this.autoZeroSupportPageEnabled, value, "AutoZeroSupportPageEnabled");
                // Same add/remove pattern as the battery flag, using the fixed
                // AutoZeroPageInterval.
                if (this.AutoZeroSupportPageEnabled)
                {
                    this.txScheduler.AddSupplementaryPage(this.AutoZeroSupport, BikePower.AutoZeroPageInterval);
                }
                else
                {
                    this.txScheduler.RemoveSupplementaryPage(this.AutoZeroSupport);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [te/ps page enabled].
        /// </summary>
        /// <value><c>true</c> if [te/ps page enabled]; otherwise, <c>false</c>.</value>
        [Category("Transmission Pattern")]
        [DisplayName("TE/PS Page Enabled")]
        public bool TepsPageEnabled
        {
            get
            {
                return this.tepsPageEnabled;
            }
            set
            {
                this.Set(ref this.tepsPageEnabled, value, "TepsPageEnabled");
                // Uses the current TepsPageInterval, which is why the constructor sets the
                // interval before it enables this page.
                if (this.TepsPageEnabled)
                {
                    this.txScheduler.AddSupplementaryPage(this.TorqueEffectivenessAndPedalSmoothness, this.TepsPageInterval);
                }
                else
                {
                    this.txScheduler.RemoveSupplementaryPage(this.TorqueEffectivenessAndPedalSmoothness);
                }
            }
        }

        /// <summary>
        /// Gets or sets the te/ps page interval.
        /// </summary>
        /// <value>The te/ps page interval.</value>
        [Category("Transmission Pattern")]
        [DisplayName("TE/PS Page Interval")]
        public byte TepsPageInterval
        {
            get
            {
                return this.tepsPageInterval;
            }
            set
            {
                this.Set(ref this.tepsPageInterval, value, "TepsPageInterval");
                // The scheduler is given the interval only when a page is added, so a new interval
                // is applied by removing and re-adding the page. When the page is disabled, the
                // new value is only stored and is used on the next enable.
                if (this.TepsPageEnabled)
                {
                    this.txScheduler.RemoveSupplementaryPage(this.TorqueEffectivenessAndPedalSmoothness);
                    this.txScheduler.AddSupplementaryPage(this.TorqueEffectivenessAndPedalSmoothness, this.TepsPageInterval);
                }
            }
        }

        /// <summary>
        /// Gets or sets the calibration response parameter.
        /// </summary>
        /// <value>The calibration response parameter.</value>
        [Category("Calibration")]
        [DisplayName("Auto Response Enabled")]
        public bool AutoResponseEnabled
        {
            get
            {
                return this.autoCalResponse;
            }
            set
            {
                // Read by the general calibration request and auto-zero configuration handlers to
                // decide whether to reply with AutoResponseParameters automatically.
                this.Set(ref this.autoCalResponse, value, "AutoResponseEnabled");
            }
        }

        /// <summary>
        /// Gets the auto response parameters.
        /// </summary>
        /// <value>The auto response parameters.</value>
        [Category("Calibration")]
        [DisplayName("Auto Response Parameters")]
        [ExpandableObject]
        public BikePower.CalibrationResponseParameters AutoResponseParameters { get; private set; }

        /// <summary>
        /// Called before an ANT data page is encoded and transmitted.
        /// </summary>
        /// <example>
        /// <code>
        /// PreEncode += delegate()
        /// {
        ///     AutoZeroSupport.CalibrationData = (ushort)new Random().Next(0x1000);
        /// };
        /// </code>
        /// </example>
        public event Action PreEncode = delegate { };

        /// <summary>
        /// Called before an ANT broadcast message is transmitted.
        /// </summary>
        /// <example>
        /// <code>
        /// PreSendBroadcast += delegate(byte[] messageContent)
        /// {
        ///     // Output the message content to a debug console.
        ///     Debug.WriteLine(BitConverter.ToString(messageContent));
        /// };
        /// </code>
        /// </example>
        public event Action<byte[]> PreSendBroadcast = delegate { };

        /// <summary>
        /// Called when any ANT message has been received.
        /// </summary>
        /// <example>
        /// <code>
        /// DataPageReceived += delegate(DataPage obj)
        /// {
        ///     // Output internal data pages to a debug console.
        ///     if (obj.DataPageType == DataPageType.Internal)
        ///     {
        ///         Debug.WriteLine(obj.ToString());
        ///     }
        /// };
        /// </code>
        /// </example>
        public event Action<DataPage> DataPageReceived = delegate { };

        /// <summary>
        /// Called when a manufacturer specific page has been received.
        /// </summary>
        /// <example>
        /// <code>
        /// ManufacturerSpecificPageReceived += delegate(ManufacturerSpecificPage page)
        /// {
        ///     // Output the page number to a debug console.
        ///     Debug.WriteLine("Page: 0x" + page.DataPageNumber.ToString("X"));
        /// };
        /// </code>
        /// </example>
        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = delegate { };

        /// <summary>
        /// The events below are raised from the matching HandlePage overloads. Like the events
        /// above, each starts as an empty delegate, so it can be invoked without a null check.
        /// </summary>
        public event Action<RequestDataPage> RequestDataPageReceived = delegate { };

        public event Action<AutoZeroConfigurationPage> AutoZeroConfigurationPageReceived = delegate { };

        public event Action<GeneralCalibrationRequestPage> GeneralCalibrationRequestPageReceived = delegate { };

        public event Action<RequestCustomCalibrationParameterPage> RequestCustomCalibrationParameterPageReceived = delegate { };

        public event Action<SetCustomCalibrationParameterPage> SetCustomCalibrationParameterPageReceived = delegate { };

        public event Action<StandardCalibrationPage> StandardCalibrationPageReceived = delegate { };

        public event Action<GetSetCrankParametersPage> GetSetCrankParametersDataPageReceived = delegate { };

        /// <summary>
        /// Initializes a new instance of the <see cref="BikePowerOnlySensor"/> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="network">The network.</param>
        public BikePowerOnlySensor(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            // The page objects must exist before the scheduler and requestee are built, because
            // both hold references to these instances.
            this.StandardPowerOnly = new StandardPowerOnlyPage();
            this.TorqueEffectivenessAndPedalSmoothness = new TorqueEffectivenessAndPedalSmoothnessPage();
            this.AutoZeroSupport = new AutoZeroSupportPage();
            this.CrankParameters = new GetSetCrankParametersPage();
            this.ManufacturerID = new ManufacturerIdentificationPage();
            this.ProductInformation = new ProductInformationPage();
            this.BatteryStatus = new BatteryStatusPage();

            // Manufacturer and product pages are always scheduled. The other supplementary pages
            // are added through their property setters, so the flags and the scheduler start out
            // in agreement.
            this.txScheduler = new TransmissionScheduler(1);
            this.txScheduler.SetMainPage(this.StandardPowerOnly);
            this.txScheduler.AddSupplementaryPage(this.ManufacturerID, BikePower.ManufacturerInformationPageInterval);
            this.txScheduler.AddSupplementaryPage(this.ProductInformation, BikePower.ProductInformationPageInterval);
            this.BatteryStatusPageEnabled = true;
            this.AutoZeroSupportPageEnabled = true;
            // Set before TepsPageEnabled, because that setter reads the interval when it adds the
            // page.
            this.TepsPageInterval = BikePower.TorqueEfficiencyPedalSmoothnessPageInterval;
            this.TepsPageEnabled = true;

            // Plain pages are matched by page number alone. Indexed pages are additionally told
            // apart by the index value given with each registration, for example 0x01 for the
            // crank parameters page.
            this.dataPageParser = new PageParser();
            this.dataPageParser.AddPage(new RequestDataPage());
            this.dataPageParser.AddPage(new StandardCalibrationPage());
            this.dataPageParser.AddPage(new GetSetParametersPage());
            this.dataPageParser.AddIndexPage(new GeneralCalibrationRequestPage(), 0xAA);
            this.dataPageParser.AddIndexPage(new AutoZeroConfigurationPage(), 0xAB);
            this.dataPageParser.AddIndexPage(new RequestCustomCalibrationParameterPage(), 0xBA);
            this.dataPageParser.AddIndexPage(new SetCustomCalibrationParameterPage(), 0xBC);
            this.dataPageParser.AddIndexPage(new GetSetCrankParametersPage(), 0x01);
            // Lets unregistered manufacturer-specific pages through as ManufacturerSpecificPage
            // objects, which reach the matching HandlePage overload.
            this.dataPageParser.AllowManufacturerSpecificPages = true;

            this.requestee = new PageRequestee();
            this.LogSources.Add(this.requestee);
            this.requestee.AddPage(this.ManufacturerID);
            this.requestee.AddPage(this.ProductInformation);
            // The predicate is checked at request time, so a request for the battery or auto-zero
            // page is only honoured while that page's enable flag is set.
            this.requestee.AddPage(this.BatteryStatus, () => this.BatteryStatusPageEnabled);
            this.requestee.AddPage(this.AutoZeroSupport, () => this.AutoZeroSupportPageEnabled);
            // Answers a request for the crank parameters page number only when the first byte is
            // 1; for any other value the lambda returns null and no reply is sent. It reads
            // this.CrankParameters when called, so it returns the object most recently stored by
            // HandlePage.
            this.requestee.AddProfileSpecificRequest(this.CrankParameters.DataPageNumber, (db1, db2) => db1 != 1 ? null : this.CrankParameters);
            this.DataPageRequestsEnabled = true;

            // Sends go out on the same master channel as the scheduled broadcasts, and
            // HandleTransmit chooses between the two.
            this.pageSender = new PageSenderMaster(this.MasterChannel);
            this.LogSources.Add(this.pageSender);

            this.powerSimulatorEngine = new EventSimulatorEngine();

            // Set some defaults, so that we output something reasonable when the device is switched on.
            this.Cadence = 0x5A;
            // 0x011B is 283; InstantaneousPower is declared on the base class.
            this.InstantaneousPower = 0x011B;
            this.SensorTimeInterval = 2;
            // Created before the handler at 415 is attached. Because of that, the auto-zero flags
            // set below do not update its AutoZeroStatus, which keeps its default until the
            // auto-zero page changes after construction.
            this.AutoResponseParameters = new BikePower.CalibrationResponseParameters();

            this.AutoZeroSupport.AutoZeroEnabled = false;
            this.AutoZeroSupport.AutoZeroOn = false;

            // Lets edits to the battery page's operating time, made while not tracking, reset the
            // internal accumulator.
            this.BatteryStatus.PropertyChanged +=
                this.CumulativeValuesChanged;

            // Keeps AutoResponseParameters.AutoZeroStatus matched to the auto-zero page's enabled
            // and on flags.
            this.AutoZeroSupport.PropertyChanged +=
                this.AutoZeroConfigChanged;
        }

        /// <summary>
        /// Turns the simulator on.
        /// </summary>
        public override void TurnOn()
        {
            base.TurnOn();

            // Drops any unfinished send, so it cannot take over transmit slots once the channel is
            // running again, before the engine starts producing events.
            this.pageSender.CancelPendingSends();
            this.powerSimulatorEngine.Start();
        }

        /// <summary>
        /// Turns the simulator off.
        /// </summary>
        public override void TurnOff()
        {
            base.TurnOff();

            // Stopping the engine halts event and time accumulation; the counters keep their
            // values for the next TurnOn.
            this.powerSimulatorEngine.Stop();
        }

        /// <summary>
        /// Sends the calibration message.
        /// </summary>
        /// <param name="page">The page.</param>
        /// <param name="numberTx">The number tx.</param>
        [Browsable(false)]
        public void SendCalibrationMessage(StandardCalibrationPage page, byte numberTx = 0x01)
        {
            // Sent with the acknowledged flag false and numberTx repetitions (default 1), through
            // the same sender that answers page requests.
            this.LogEvent(string.Format("Sending calibration message: {0}", page.CalibrationID));
            this.pageSender.SendPage(page, false, numberTx);
        }

        /// <summary>
        /// Sends the general calibration response.
        /// </summary>
        /// <param name="responseParameters">The response parameters.</param>
        /// <param name="numberTx">The number tx.</param>
        public void SendGeneralCalibrationResponse(BikePower.CalibrationResponseParameters responseParameters, byte numberTx = 0x01)
        {
            StandardCalibrationPage page;

            // Success chooses the success page type and failure the fail page type. Both carry the
            // same AutoZeroStatus and CalibrationData copied from the parameters.
            if (responseParameters.Success)
            {
                page = new GeneralCalibrationResponseSuccessPage
                {
                    AutoZeroStatus = responseParameters.AutoZeroStatus,
                    CalibrationData = responseParameters.CalibrationData
                };
            }
            else
            {
                page = new GeneralCalibrationResponseFailPage
                {
                    AutoZeroStatus = responseParameters.AutoZeroStatus,
                    CalibrationData = responseParameters.CalibrationData
                };
            }

            // Logged and sent the same way as SendCalibrationMessage, unacknowledged and repeated
            // numberTx times.
            this.LogEvent(string.Format("Sending calibration message: {0}", page.CalibrationID));
            this.pageSender.SendPage(page, false, numberTx);
        }

        /// <summary>
        /// Sends the measurement output.
        /// </summary>
        /// <param name="page">The page.</param>
        /// <param name="numberTx">The number tx.</param>
        public void SendMeasurementOutput(MeasurementOutputPage page, byte numberTx = 0x01)
        {
            // Logs the data type with its scaled value, then sends unacknowledged numberTx times
            // like the calibration sends.
            this.LogEvent(string.Format("Sending Measurement Output: {0} ({1})", page.DataType, page.ScaledMeasurementValue));
            this.pageSender.SendPage(page, false, numberTx);
        }

        internal override void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                // dynamic makes the call below pick the HandlePage overload for the parsed page's
                // runtime type. A parse failure, or a type with no matching overload, throws and
                // is logged by the catch, and in that case DataPageReceived is not raised.
                dynamic page = this.dataPageParser.Parse(rxBuffer);
                this.HandlePage(page);

                // Raised only after the specific handler has run, so subscribers see any state
                // changes that handler made.
                this.DataPageReceived(page);
            }
            catch (Exception ex)
            {
                this.LogEvent("Error: " + ex.Message + ex.StackTrace);
            }
        }

        private void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            this.LogEvent(string.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));
            this.ManufacturerSpecificPageReceived(receivedPage);
        }

        private void HandlePage(RequestDataPage request)
        {
            this.RequestDataPageReceived(request);

            // Returns null when requests are disabled, the page is not registered, its predicate
            // is false, or a profile-specific lambda declines; in each of these cases nothing is
            // sent.
            var page = this.requestee.HandleRequest(request);
            if (page != null)
            {
                // Honours the requester's acknowledgement choice and transmission count. The third
                // flag is true only when acknowledgement is requested together with a count of
                // zero.
                this.pageSender.SendPage(page, request.UseAck, request.RequestedNumberTx, request.UseAck && request.RequestedNumberTx == 0, true);
            }
        }

        private void HandlePage(GeneralCalibrationRequestPage calRequest)
        {
            this.LogEvent("General Calibration Request received");
            this.GeneralCalibrationRequestPageReceived(calRequest);

            // The reply uses AutoResponseParameters, whose AutoZeroStatus is kept in step with the
            // auto-zero page by AutoZeroConfigChanged.
            if (this.AutoResponseEnabled)
            {
                this.SendGeneralCalibrationResponse(this.AutoResponseParameters);
            }
        }

        private void HandlePage(AutoZeroConfigurationPage calRequest)
        {
            this.LogEvent(string.Format("Auto Zero Configuration received: {0}", calRequest.AutoZeroStatus));
            this.AutoZeroConfigurationPageReceived(calRequest);
            // The requested state is applied only when auto zero is supported. Status values other
            // than On and Off leave AutoZeroOn unchanged.
            if (this.AutoZeroSupport.AutoZeroEnabled)
            {
                if (calRequest.AutoZeroStatus == BikePower.AutoZeroStatus.On)
                {
                    // When this change is reported, AutoZeroConfigChanged sets the response status
                    // to On before the reply at 559. For example, an On request with support
                    // enabled produces a response that carries On.
                    this.AutoZeroSupport.AutoZeroOn = true;
                }
                else if (calRequest.AutoZeroStatus == BikePower.AutoZeroStatus.Off)
                {
                    this.AutoZeroSupport.AutoZeroOn = false;
                }

            }
            else
            {
                this.LogEvent(string.Format("Auto Zero not supported.  Ignoring configuration request."));
            }

            // A reply is sent even when the request was ignored; in that case it reports whatever
            // status AutoResponseParameters currently holds.
            if (this.AutoResponseEnabled)
            {
                this.SendGeneralCalibrationResponse(this.AutoResponseParameters);
            }
        }

        private void HandlePage(RequestCustomCalibrationParameterPage calPage)
        {
            this.LogEvent("Request for Custom Calibration Parameter received");
            this.RequestCustomCalibrationParameterPageReceived(calPage);
        }

        private void HandlePage(SetCustomCalibrationParameterPage calPage)
        {
            this.LogEvent("Set Custom Calibration Parameter received");
            this.SetCustomCalibrationParameterPageReceived(calPage);
        }

        private void HandlePage(StandardCalibrationPage calPage)
        {
            this.LogEvent(string.Format("Calibration Message with ID {0} received", calPage.CalibrationID));
            this.StandardCalibrationPageReceived(calPage);
        }

        private void HandlePage(GetSetParametersPage receivedPage)
        {
            this.LogEvent(string.Format("Received General Get/Set Parameters page with unsupported subpage {0}", receivedPage.SubpageNumber));
        }

        private void HandlePage(GetSetCrankParametersPage setPage)
        {
            this.CrankParameters.CrankLengthValue = setPage.CrankLengthValue;
            // Derived from the raw value as value × 0.5 + 110; for example, 100 gives 160 mm. The
            // numeric sum is formed before " mm" is appended. The two special values below
            // overwrite this text.
            string clVal = setPage.CrankLengthValue * 0.5 + 110 + " mm";
            // The status is written on the incoming page, and that page becomes the stored
            // CrankParameters below.
            if (setPage.CrankLengthValue == BikePower.InvalidCrankLength)
            {
                setPage.Status.CrankLengthStatus = BikePower.CrankLengthStatus.Invalid;
                clVal = "Invalid";
            }
            else if (setPage.CrankLengthValue == BikePower.AutoCrank)
            {
                setPage.Status.CrankLengthStatus = BikePower.CrankLengthStatus.Auto;
                clVal = "Auto Crank";
            }
            else
            {
                setPage.Status.CrankLengthStatus = BikePower.CrankLengthStatus.Manual;
            }
            // Logs the derived length text, or "Invalid" or "Auto Crank" for the two special
            // values.
            this.LogEvent(string.Format("Set Crank Parameters received.\n   Full Crank Length = {0}", clVal));
            // The incoming page, with the status written on it above, replaces the stored
            // CrankParameters object, so later requests return that status.
            this.CrankParameters = setPage;
            // Raised after the replacement, so subscribers reading CrankParameters see the new
            // page.
            this.GetSetCrankParametersDataPageReceived(setPage);
        }

        internal override void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            try
            {
                // Runs on every transmit event, even while the sender is busy, so event counts and
                // operating time keep advancing during acknowledged or repeated sends.
                this.UpdateDataContent();

                if (this.pageSender.IsBusy)
                {
                    this.pageSender.HandleTransmit(eventID);
                }
                else
                {
                    // The scheduler alternates the main power page with the enabled supplementary
                    // pages at their intervals.
                    var page = this.txScheduler.NextPage();
                    var messageContent = new byte[8];
                    // Raised before encoding, so handlers can still change page fields that end up
                    // in this message.
                    this.PreEncode();
                    page.Encode(messageContent);
                    // Receives the encoded array itself before it is sent, so a handler can
                    // inspect or alter the bytes that go out.
                    this.PreSendBroadcast(messageContent);
                    this.MasterChannel.SendBroadcastData(messageContent);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so a failing page or handler affects
                // only this one transmit event.
                this.LogEvent("Error: " + ex.Message + ex.StackTrace);
            }
        }

        private void UpdateDataContent()
        {
            double messageRate;

            // For example, an interval of 2 gives a rate of 500. Zero instead maps to the fixed
            // rate of 600000.
            if (this.sensorTimeInterval != 0)
            {
                messageRate = 1000 / this.sensorTimeInterval;
            }
            else
            {
                messageRate = 600000; // Set artificially high if sensor time interval is set to zero
            }

            // The engine reports how many events and how much time have elapsed since the previous
            // call, at the given rate.
            var results = this.powerSimulatorEngine.Next(messageRate);

            this.StandardPowerOnly.InstantaneousCadence = this.Cadence;
            this.StandardPowerOnly.InstantaneousPower = this.InstantaneousPower;

            // Cast to byte, so only the low 8 bits of the elapsed event count are used.
            var elapsedEvents = (byte)results.ElapsedEvents;
            this.StandardPowerOnly.EventCount += elapsedEvents;
            // The TE/PS page shares the power page's event count, so both pages report the same
            // update counter.
            this.TorqueEffectivenessAndPedalSmoothness.UpdateEventCounter = this.StandardPowerOnly.EventCount;
            // Each elapsed event adds one instantaneous power reading; for example, 1 event at 283
            // adds 283. The product is cast to ushort before it is added.
            this.StandardPowerOnly.AccumulatedPower += (ushort)(elapsedEvents * this.InstantaneousPower);

            this.cumulativeOperatingTime += results.ElapsedTime;

            // Resolution 0 divides by 2000, any other value by 16000; for example, an accumulator
            // of 10000 gives 5 or 0. The uint cast drops the fraction, while the accumulator
            // itself keeps it.
            if ((byte)this.BatteryStatus.CumulativeOperatingTimeResolution == 0)
            {
                this.BatteryStatus.CumulativeOperatingTime = (uint)(cumulativeOperatingTime / 2000);
            }
            else
            {
                this.BatteryStatus.CumulativeOperatingTime = (uint)(cumulativeOperatingTime / 16000);
            }
        }

        /// <summary>
        /// Reverse of the conversion in UpdateDataContent: with resolution 0, a page value of 5
        /// sets the accumulator to 10000. While the channel is tracking, this also ignores the
        /// writes made by UpdateDataContent, which would otherwise reset the accumulator to the
        /// truncated page value and lose its fraction.
        /// </summary>
        private void CumulativeValuesChanged(object sender, PropertyChangedEventArgs args)
        {
            // Ignore incoming changes if the channel is broadcasting.
            if (this.MasterChannel.ChannelState == BroadcastAntMaster<ushort>.State.Tracking)
            {
                return;
            }

            switch (args.PropertyName)
            {
                case "CumulativeOperatingTime":
                case "CumulativeOperatingTimeResolution":
                    if ((byte)this.BatteryStatus.CumulativeOperatingTimeResolution == 0)
                    {
                        this.cumulativeOperatingTime = this.BatteryStatus.CumulativeOperatingTime * 2000.0;
                    }
                    else
                    {
                        this.cumulativeOperatingTime = this.BatteryStatus.CumulativeOperatingTime * 16000.0;
                    }
                    break;
            }
        }
        /// <summary>
        /// Maps the page's two flags to a single response status. Not enabled gives NotSupported
        /// whatever AutoZeroOn holds; enabled with on gives On; enabled with off gives Off.
        /// </summary>
        private void AutoZeroConfigChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "AutoZeroEnabled":
                case "AutoZeroOn":
                    if (!this.AutoZeroSupport.AutoZeroEnabled)
                    {
                        this.AutoResponseParameters.AutoZeroStatus = BikePower.AutoZeroStatus.NotSupported;
                    }
                    else if (this.AutoZeroSupport.AutoZeroOn)
                    {
                        this.AutoResponseParameters.AutoZeroStatus = BikePower.AutoZeroStatus.On;
                    }
                    else
                    {
                        this.AutoResponseParameters.AutoZeroStatus = BikePower.AutoZeroStatus.Off;
                    }
                    break;
            }
        }

    }
}
