/*
 * Receives bike power sensor broadcasts on one ANT slave channel and turns each packet into a
 * typed page. It keeps the latest page of most kinds, derives power, speed, cadence and torque
 * from the sensor's rolling counters, and sends calibration, configuration and data-request pages
 * back. Each received buffer goes from BroadcastAntSlave to HandleReceiveMessage, which shows it
 * to PageSenderSlave, has PageParser build a page, bumps a per-session key and dispatches on the
 * page's runtime type to one HandlePage overload. That overload stores the page, runs the matching
 * calculation for measurement pages and raises its event, and DataPageReceived then fires with the
 * same key. Accumulators, totals and stored pages carry over from packet to packet, so TurnOn
 * clears them through ResetCalculations before opening the channel, while TurnOff leaves them
 * visible.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using ANT_Managed_Library;

namespace MelmeTec.Profiles.BikePower
{
    /// <summary>
    ///     Bike Power Display Profile Implementation.
    /// </summary>
    [Serializable]
    [ProfileInformation(Version = "4.0", Icon = "BikePowerIcon132.png")]
    [DisplayName("Bike Power Display")]
    public class BikePowerDisplay : Profile
    {
        #region Constructors and destructors

        /// <summary>
        /// Builds the whole receive and send pipeline for the given channel, but does not open it;
        /// the channel only opens in TurnOn. The ANT channel period and device type come from
        /// BikePower constants, while the radio frequency is taken from the network passed in.
        /// </summary>
        public BikePowerDisplay(ANT_Channel channel, Network network)
        {
            this.antChannel = channel;

            //Setup slave channel, we'll call it sensor because it's easier to understand.
            this.ChannelParameters = new SlaveChannelParameters<ushort>();
            this.ChannelParameters.ChannelPeriod = BikePower.ChannelPeriod;
            this.ChannelParameters.DeviceType = BikePower.DeviceType;
            this.ChannelParameters.RadioFrequency = network.RadioFrequency;

            // The slave receives the same ChannelParameters instance that the property exposes,
            // since SlaveChannelParameters is a class and only its reference is passed.
            this.slaveChannel = new BroadcastAntSlave<ushort>(this.ChannelParameters, this.antChannel, network);
            this.LogSources.Add(this.slaveChannel);
            // Both handlers are attached once here and never detached; Close disposes the slave
            // instead.
            this.slaveChannel.ReceivedDataPacket += this.HandleReceiveMessage;
            this.slaveChannel.SensorFound += this.HandleSensorFound;

            // The sender transmits through the same slave channel that receives, and
            // HandleReceiveMessage hands it every received buffer before parsing.
            this.pageSender = new PageSenderSlave(this.slaveChannel);
            this.LogSources.Add(this.pageSender);

            this.pageParser = new PageParser();

            // Every page type registered with the parser needs a HandlePage or HandleSubPage
            // overload below, because pages are dispatched with dynamic on their runtime type; a
            // parsed type with no matching overload makes the runtime binder throw, and
            // HandleReceiveMessage then only logs the error.
            this.pageParser.AddPage(new ManufacturerIdentificationPage());
            this.pageParser.AddPage(new ProductInformationPage());
            this.pageParser.AddPage(new BatteryStatusPage());

            this.pageParser.AddPage(new GetSetParametersPage());
            // Registered as index 1; SendGetCrankParametersRequest puts the same number in
            // descriptor byte 1 of its request, so the reply can be parsed into this page type.
            this.pageParser.AddIndexPage(new GetSetCrankParametersPage(), 1);

            this.pageParser.AddPage(new MeasurementOutputPage());

            // Page 84 carries two subpages, and each subpage type added under it must have its own
            // HandleSubPage overload.
            this.pageParser.AddSubPagedDataPage(84);
            this.pageParser.AddSubPage(84, new TemperatureSubPage());
            this.pageParser.AddSubPage(84, new BarometricPressureSubPage());

            this.pageParser.AddPage(new StandardPowerOnlyPage());
            this.pageParser.AddPage(new StandardWheelTorquePage());
            this.pageParser.AddPage(new StandardCrankTorquePage());
            this.pageParser.AddPage(new TorqueEffectivenessAndPedalSmoothnessPage());
            this.pageParser.AddPage(new CrankTorqueFrequencyPage());

            this.pageParser.AddPage(new StandardCalibrationPage());
            // The calibration responses are told apart by an index under the calibration page: 18,
            // 172, 175, 187 and 189 here, and the two CTF responses by the pairs 16/1 and 16/172
            // below.
            this.pageParser.AddIndexPage(new AutoZeroSupportPage(), 18);
            this.pageParser.AddIndexPage(new GeneralCalibrationResponseSuccessPage(), 172);
            this.pageParser.AddIndexPage(new GeneralCalibrationResponseFailPage(), 175);
            this.pageParser.AddIndexPage(new CustomCalibrationParameterResponsePage(), 187);
            this.pageParser.AddIndexPage(new SetCustomParameterResponseSuccessPage(), 189);
            this.pageParser.AddSubIndexPage(new CtfCalibrationResponsePage(), 16, 1);
            this.pageParser.AddSubIndexPage(new CtfCalibrationAcknowledgementResponsePage(), 16, 172);

            // Set so that manufacturer specific pages can be parsed and passed to the
            // ManufacturerSpecificPage overload of HandlePage.
            this.pageParser.AllowManufacturerSpecificPages = true;
        }

        #endregion

        #region Events

        /// <summary>
        /// Backing delegate for SensorFound. Starting from an empty delegate lets HandleSensorFound
        /// invoke it with no null check, even after every subscriber has removed itself, since the
        /// empty delegate cannot be removed.
        /// </summary>
        private Action<ushort, byte> SensorFoundInternal = delegate { };

        /// <summary>
        ///     Triggered when a device is paired with this channel.
        /// </summary>
        public event Action<ushort, byte> SensorFound
        {
            add { this.SensorFoundInternal += value; }
            remove { this.SensorFoundInternal -= value; }
        }

        /// <summary>
        ///     Triggered when the channel state changes.
        /// </summary>
        public event Action<MelmeTec.Profiles.Components.ChannelStatus> ChannelStatusChanged
        {
            // Subscriptions are stored on the slave channel itself, so status changes reach
            // subscribers straight from the slave and never pass through this class.
            add { this.slaveChannel.ChannelStatusChanged += value; }
            remove { this.slaveChannel.ChannelStatusChanged -= value; }
        }

        /// <summary>
        ///     Triggered when any valid device data page is received.
        /// </summary>
        public event Action<DataPage, uint> DataPageReceived = delegate { };

        /// <summary>
        ///     Triggered when a manufacturer specific data page is received.
        /// </summary>
        public event Action<ManufacturerSpecificPage, uint> ManufacturerSpecificPageReceived = delegate { };

        /// <summary>
        ///     Triggered when manufacturer identification page is received.
        /// </summary>
        public event Action<ManufacturerIdentificationPage, uint> ManufacturerIdentificationPageReceived = delegate { };

        /// <summary>
        ///     Triggered when a product information page is received.
        /// </summary>
        public event Action<ProductInformationPage, uint> ProductInformationPageReceived = delegate { };

        /// <summary>
        ///     Triggered when a battery status page is received.
        /// </summary>
        public event Action<BatteryStatusPage, uint> BatteryStatusPageReceived = delegate { };

        /// <summary>
        ///     Triggered when a standard calibration page is received.
        /// </summary>
        public event Action<StandardCalibrationPage, uint> StandardCalibrationPageReceived = delegate { };

        /// <summary>
        ///     Triggered when a general parameter get/set configuration request/response is received.
        /// </summary>
        public event Action<GetSetParametersPage, uint> GetSetParametersPageReceived = delegate { };

        /// <summary>
        ///     Triggered when a crank get/set configuration request/response is received.
        /// </summary>
        public event Action<GetSetCrankParametersPage, uint> GetSetCrankParametersPageReceived = delegate { };

        /// <summary>
        ///     Triggered when a measurement output request/response page is received.
        /// </summary>
        public event Action<MeasurementOutputPage, uint> MeasurementOutputPageReceived = delegate { };

        /// <summary>
        ///     Triggered when temperature subpage is received.
        /// </summary>
        public event Action<TemperatureSubPage, uint> TemperatureSubPageReceived = delegate { };

        /// <summary>
        ///     Triggered when barometric pressure subpage is received.
        /// </summary>
        public event Action<BarometricPressureSubPage, uint> BarometricPressureSubPageReceived = delegate { };
        
        /// <summary>
        ///     Triggered when device standard power only data is received.
        /// </summary>
        public event Action<StandardPowerOnlyPage, uint> StandardPowerOnlyPageReceived = delegate { };
        
        /// <summary>
        ///     Triggered when device standard wheel torque data is received.
        /// </summary>
        public event Action<StandardWheelTorquePage, uint> StandardWheelTorquePageReceived = delegate { };

        /// <summary>
        ///     Triggered when device standard crank torque data is received.
        /// </summary>
        public event Action<StandardCrankTorquePage, uint> StandardCrankTorquePageReceived = delegate { };
        
        /// <summary>
        ///     Triggered when sensor torque effectiveness and pedal smoothness data is received.
        /// </summary>
        public event Action<TorqueEffectivenessAndPedalSmoothnessPage, uint> TorqueEffectivenessAndPedalSmoothnessPageReceived = delegate { };
        
        /// <summary>
        ///     Triggered when sensor crank torque frequency data is received.
        /// </summary>
        public event Action<CrankTorqueFrequencyPage, uint> CrankTorqueFrequencyPageReceived = delegate { };

        /// <summary>
        ///     Triggered when auto zero support page is received.
        /// </summary>
        public event Action<AutoZeroSupportPage, uint> AutoZeroSupportPageReceived = delegate { };

        /// <summary>
        ///     Triggered when a calibration response success page is received.
        /// </summary>
        public event Action<GeneralCalibrationResponseSuccessPage, uint> GeneralCalibrationResponseSuccessReceived = delegate { };

        /// <summary>
        ///     Triggered when a calibration response fail page is received.
        /// </summary>
        public event Action<GeneralCalibrationResponseFailPage, uint> GeneralCalibrationResponseFailPageReceived = delegate { };

        /// <summary>
        ///     Triggered when custom calibration parameter response page is received.
        /// </summary>
        public event Action<CustomCalibrationParameterResponsePage, uint> CalibrationCustomParameterResponsePageReceived = delegate { };

        /// <summary>
        ///     Triggered when set custom calibration parameter response page is received.
        /// </summary>
        public event Action<SetCustomParameterResponseSuccessPage, uint> SetCustomParameterResponseSuccessPageReceived = delegate { };

        /// <summary>
        ///     Triggered when CTF calibration response page is received.
        /// </summary>
        public event Action<CtfCalibrationResponsePage, uint> CtfCalibrationResponsePageReceived = delegate { };

        /// <summary>
        ///     Triggered when CTF calibration acknowledgement response page.
        /// </summary>
        public event Action<CtfCalibrationAcknowledgementResponsePage, uint> CtfCalibrationAcknowledgementResponsePageReceived = delegate { };

        #endregion
        
        #region Properties

        /// <summary>
        ///     Raw Ant channels being used by this profile.
        /// </summary>
        /// <remarks>Can be used to enumerate channels being used by this profile.</remarks>
        [Browsable(false)]
        public override byte[] ChannelNumbers
        {
            get
            {
                // A new one-element array is built on each read, because the profile owns exactly
                // one ANT channel.
                return new[] {this.antChannel.getChannelNum()};
            }
        }
        
        /// <summary>
        ///     Properties used to create the ANT channel.
        /// </summary>
        /// <remarks>These parameters will take effect the next time the profile is turned on.</remarks>
        [DisplayName("Channel Parameters")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("ANT Channel Configuration")]
        public SlaveChannelParameters<ushort> ChannelParameters { get; private set; }

        /// <summary>
        ///     Manufacturer Identification data from the common pages.
        /// </summary>
        [DisplayName("Manufacturer ID")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Common Pages")]
        public ManufacturerIdentificationPage ManufacturerIdentification
        {
            get
            {
                return this.manufacturerIdentification;
            }
            private set
            {
                // Set receives the property name as a string literal, so renaming the property
                // means updating this literal by hand. The setter is private, so only the page
                // handlers and ResetCalculations assign this value.
                this.Set(ref this.manufacturerIdentification, value, "ManufacturerIdentification");
            }
        }

        /// <summary>
        ///     Product Information from the common pages.
        /// </summary>
        [DisplayName("Product Information")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Common Pages")]
        public ProductInformationPage ProductInformation
        {
            get
            {
                return this.productInformation;
            }
            private set
            {
                this.Set(ref this.productInformation, value, "ProductInformation");
            }
        }

        /// <summary>
        ///     Battery status from the common pages.
        /// </summary>
        [DisplayName("Battery Status")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Common Pages")]
        public BatteryStatusPage BatteryStatus
        {
            get { return this.batteryStatus; }
            // Replaced by each battery status page and cleared to null by ResetCalculations.
            private set { this.Set(ref this.batteryStatus, value, "BatteryStatus"); }
        }

        /// <summary>
        /// Replaced by every measurement output page. It is only stored and reported, and no
        /// calculation reads it.
        /// </summary>
        [DisplayName("Measurement Output")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Data Pages")]
        public MeasurementOutputPage MeasurementOutput { get { return this.measurementOutput; } private set { this.Set(ref this.measurementOutput, value, "MeasurementOutput"); } }

        /// <summary>
        /// Null until the first power-only page of a session. HandlePage checks that null to log
        /// once per session which page kind the sensor uses.
        /// </summary>
        [DisplayName("Standard - Power Only")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Data Pages")]
        public StandardPowerOnlyPage StandardPowerOnly { get { return this.standardPowerOnly; } private set { this.Set(ref this.standardPowerOnly, value, "StandardPowerOnly"); } }

        /// <summary>
        /// Null until the first wheel torque page of a session, like StandardPowerOnly; the derived
        /// wheel values come from the accumulators, not from this page.
        /// </summary>
        [DisplayName("Standard - Wheel Torque")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Data Pages")]
        public StandardWheelTorquePage StandardWheelTorque { get { return this.standardWheelTorque; } private set { this.Set(ref this.standardWheelTorque, value, "StandardWheelTorque"); } }

        /// <summary>
        /// Null until the first crank torque page of a session; the stored page is the raw last
        /// one, while the averages below span the last two pages.
        /// </summary>
        [DisplayName("Standard - Crank Torque ")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Data Pages")]
        public StandardCrankTorquePage StandardCrankTorque { get { return this.standardCrankTorque; } private set { this.Set(ref this.standardCrankTorque, value, "StandardCrankTorque"); } }

        /// <summary>
        /// Only stored and announced; no derived value is computed from this page.
        /// </summary>
        [DisplayName("Torque Effectiveness and Pedal Smoothness")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Data Pages")]
        public TorqueEffectivenessAndPedalSmoothnessPage TorqueEffectivenessAndPedalSmoothness { get { return this.torqueEffectivenessAndPedalSmoothness; } private set { this.Set(ref this.torqueEffectivenessAndPedalSmoothness, value, "TorqueEffectivenessAndPedalSmoothness"); } }

        /// <summary>
        /// Holds the raw last CTF page, whose Slope is also read directly by UpdateCtfCalculations.
        /// </summary>
        [DisplayName("Crank Torque Frequency")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Data Pages")]
        public CrankTorqueFrequencyPage CrankTorqueFrequency { get { return this.crankTorqueFrequency; } private set { this.Set(ref this.crankTorqueFrequency, value, "CrankTorqueFrequency"); } }

        /// <summary>
        /// Holds the last crank parameters reply as received; the crank length is turned into
        /// millimetres only for the log line.
        /// </summary>
        [DisplayName("Get/Set Crank Parameters")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Get/Set Parameter Pages")]
        public GetSetCrankParametersPage GetSetCrankParameters { get { return this.getSetCrankParameters; } private set { this.Set(ref this.getSetCrankParameters, value, "GetSetCrankParameters"); } }

        /// <summary>
        /// Replaced by each auto zero support page, and reported through
        /// AutoZeroSupportPageReceived.
        /// </summary>
        [DisplayName("Auto Zero Support")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Calibration Pages")]
        public AutoZeroSupportPage AutoZeroSupport { get { return this.autoZeroSupport; } private set { this.Set(ref this.autoZeroSupport, value, "AutoZeroSupport"); } }

        [DisplayName("Calibration Response : Success")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Calibration Pages")]
        public GeneralCalibrationResponseSuccessPage GeneralCalibrationResponseSuccess { get { return this.generalCalibrationResponseSuccess; } private set { this.Set(ref this.generalCalibrationResponseSuccess, value, "GeneralCalibrationResponseSuccess"); } }

        [DisplayName("Calibration Response : Fail")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Calibration Pages")]
        public GeneralCalibrationResponseFailPage GeneralCalibrationResponseFail { get { return this.generalCalibrationResponseFail; } private set { this.Set(ref this.generalCalibrationResponseFail, value, "GeneralCalibrationResponseFail"); } }

        /// <summary>
        /// Its six manufacturer specific bytes are logged one by one by the handler before the page
        /// is stored here.
        /// </summary>
        [DisplayName("Calibration Response : Custom Parameters")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Calibration Pages")]
        public CustomCalibrationParameterResponsePage CustomCalibrationParameterResponse { get { return this.customCalibrationParameterResponse; } private set { this.Set(ref this.customCalibrationParameterResponse, value, "CustomCalibrationParameterResponse"); } }

        [DisplayName("Calibration Response : Set Custom Parameters Successful")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("Calibration Pages")]
        public SetCustomParameterResponseSuccessPage SetCustomParameterResponseSuccess { get { return this.setCustomParameterResponseSuccess; } private set { this.Set(ref this.setCustomParameterResponseSuccess, value, "SetCustomParameterResponseSuccess"); } }

        /// <summary>
        /// Arrival of this page also copies its offset into Offset, which the CTF torque
        /// calculation subtracts.
        /// </summary>
        [DisplayName("Calibration Response : CTF Offset Response")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("CTF Calibration Pages")]
        public CtfCalibrationResponsePage CtfCalibrationResponse { get { return this.ctfCalibrationResponse; } private set { this.Set(ref this.ctfCalibrationResponse, value, "CtfCalibrationResponse"); } }

        [DisplayName("Calibration Response : CTF Acknowledgement Response")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        [Category("CTF Calibration Pages")]
        public CtfCalibrationAcknowledgementResponsePage CtfCalibrationAcknowledgementResponse { get { return this.ctfCalibrationAcknowledgementResponse; } private set { this.Set(ref this.ctfCalibrationAcknowledgementResponse, value, "CtfCalibrationAcknowledgementResponse"); } }

        /// <summary>
        /// Calculated values from here on are written by the Update...Calculations methods and
        /// zeroed by ResetCalculations. Only WheelCircumference and Offset have public setters.
        /// </summary>
        [DisplayName("Average Power (Watts)")]
        [Category("Calculated Data - Standard Power Only")]
        public double AveragePowerStandardPowerOnly { get { return this.averagePowerStandardPowerOnly; } private set { this.Set(ref this.averagePowerStandardPowerOnly, value, "AveragePowerStandardPowerOnly"); } }

        /// <summary>
        /// Copied from powerAccumulator.Value after every power-only page, so it grows past the
        /// range of the page's own ushort counter.
        /// </summary>
        [DisplayName("Total Accumulated Power")]
        [Category("Calculated Data - Standard Power Only")]
        public ulong TotalAccumulatedPower { get { return this.totalAccumulatedPower; } private set { this.Set(ref this.totalAccumulatedPower, value, "TotalAccumulatedPower"); } }

        [DisplayName("Total Event Count")]
        [Category("Calculated Data - Standard Power Only")]
        public ulong TotalEventCount { get { return this.totalEventCount; } private set { this.Set(ref this.totalEventCount, value, "TotalEventCount"); } }
        
        /// <summary>
        /// Depends on WheelCircumference at the moment each wheel torque page arrives, so changing
        /// the circumference changes later speeds but not the current value.
        /// </summary>
        [DisplayName("Average Speed (km/h)")]
        [Category("Calculated Data - Wheel Torque")]
        public double AverageSpeedWheelTorque { get { return this.averageSpeedWheelTorque; } private set { this.Set(ref this.averageSpeedWheelTorque, value, "AverageSpeedWheelTorque"); } }

        /// <summary>
        /// Recomputed from the whole tick total on every wheel torque page, so a new
        /// WheelCircumference rescales the entire distance. For example, 500 ticks at 2200 mm give
        /// 1100 m.
        /// </summary>
        [DisplayName("Total distance (m)")]
        [Category("Calculated Data - Wheel Torque")]
        public double TotalDistanceWheelTorque { get { return this.totalDistanceWheelTorque; } private set { this.Set(ref this.totalDistanceWheelTorque, value, "TotalDistanceWheelTorque"); } }

        [DisplayName("Total Update Event Count")]
        [Category("Calculated Data - Wheel Torque")]
        public ulong TotalWheelTorqueEventCount { get { return this.totalWheelTorqueEventCount; } private set { this.Set(ref this.totalWheelTorqueEventCount, value, "TotalWheelTorqueEventCount"); } }

        /// <summary>
        /// Public and editable, in millimetres, and defaults to 2200. ResetCalculations leaves it
        /// alone, so it survives TurnOff and TurnOn.
        /// </summary>
        [DisplayName("Wheel circumference (mm)")]
        [Category("Configuration")]
        public ushort WheelCircumference { get { return this.wheelCircumference; } set { this.Set(ref this.wheelCircumference, value, "WheelCircumference"); } }

        [DisplayName("Total Accumulated Wheel Period")]
        [Category("Calculated Data - Wheel Torque")]
        public ulong TotalAccumulatedWheelPeriod { get { return this.totalAccumulatedWheelPeriod; } private set { this.Set(ref this.totalAccumulatedWheelPeriod, value, "TotalAccumulatedWheelPeriod"); } }

        /// <summary>
        /// Written only from crank torque pages, using the crank period and event deltas between
        /// two successive pages.
        /// </summary>
        [DisplayName("Average Cadence (rpm)")]
        [Category("Calculated Data - Crank Torque")]
        public double AverageCadenceCrankTorque { get { return this.averageCadenceCrankTorque; } private set { this.Set(ref this.averageCadenceCrankTorque, value, "AverageCadenceCrankTorque"); } }

        [DisplayName("Total Crank Torque Event Count")]
        [Category("Calculated Data - Crank Torque")]
        public ulong TotalCrankTorqueEventCount { get { return this.totalCrankTorqueEventCount; } private set { this.Set(ref this.totalCrankTorqueEventCount, value, "TotalCrankTorqueEventCount"); } }

        [DisplayName("Total Accumulated Crank Period")]
        [Category("Calculated Data - Crank Torque")]
        public ulong TotalAccumulatedCrankPeriod { get { return this.totalAccumulatedCrankPeriod; } private set { this.Set(ref this.totalAccumulatedCrankPeriod, value, "TotalAccumulatedCrankPeriod"); } }

        /// <summary>
        /// Both wheel torque and crank torque pages write these three standard torque values, so
        /// they show whichever of the two page kinds arrived last.
        /// </summary>
        [DisplayName("Average Angular Velocity (radian/s)")]
        [Category("Calculated Data - Standard Torque")]
        public double AverageAngularVelocityStandardTorque { get { return this.averageAngularVelocityStandardTorque; } private set { this.Set(ref this.averageAngularVelocityStandardTorque, value, "AverageAngularVelocityStandardTorque"); } }

        [DisplayName("Average Torque (Nm)")]
        [Category("Calculated Data - Standard Torque")]
        public double AverageTorqueStandardTorque { get { return this.averageTorqueStandardTorque; } private set { this.Set(ref this.averageTorqueStandardTorque, value, "AverageTorqueStandardTorque"); } }

        [DisplayName("Average Power (W)")]
        [Category("Calculated Data - Standard Torque")]
        public double AveragePowerStandardTorque { get { return this.averagePowerStandardTorque; } private set { this.Set(ref this.averagePowerStandardTorque, value, "AveragePowerStandardTorque"); } }

        /// <summary>
        /// Time per crank event over the span between two CTF pages, in seconds.
        /// </summary>
        [DisplayName("Cadence Period (s)")]
        [Category("Calculated Data - CTF")]
        public double CadencePeriodCtf { get { return this.cadencePeriodCtf; } private set { this.Set(ref this.cadencePeriodCtf, value, "CadencePeriodCtf"); } }

        [DisplayName("Cadence (rpm)")]
        [Category("Calculated Data - CTF")]
        public double CadenceCtf { get { return this.cadenceCtf; } private set { this.Set(ref this.cadenceCtf, value, "CadenceCtf"); } }

        [DisplayName("Torque Frequency (Hz)")]
        [Category("Calculated Data - CTF")]
        public double TorqueFrequencyCtf { get { return this.torqueFrequencyCtf; } private set { this.Set(ref this.torqueFrequencyCtf, value, "TorqueFrequencyCtf"); } }

        [DisplayName("Torque (Nm)")]
        [Category("Calculated Data - CTF")]
        public double TorqueCtf { get { return this.torqueCtf; } private set { this.Set(ref this.torqueCtf, value, "TorqueCtf"); } }

        [DisplayName("Power (W)")]
        [Category("Calculated Data - CTF")]
        public double PowerCtf { get { return this.powerCtf; } private set { this.Set(ref this.powerCtf, value, "PowerCtf"); } }

        [DisplayName("Total CTF Event Count")]
        [Category("Calculated Data - CTF")]
        public ulong TotalCtfEventCount { get { return this.totalCtfEventCount; } private set { this.Set(ref this.totalCtfEventCount, value, "TotalCtfEventCount"); } }

        /// <summary>
        /// Set by every CTF offset response and also editable by hand, but TurnOn zeroes it, so an
        /// offset has to be supplied again each session.
        /// </summary>
        [DisplayName("Offset (Set by CTF Calibration Page)")]
        [Category("Calculated Data - CTF")]
        public ushort Offset { get { return this.offset; } set { this.Set(ref this.offset, value, "Offset"); } }

        /// <summary>
        /// Built in HandleSensorFound when a sensor pairs. ResetCalculations does not clear it, so
        /// it shows the last paired sensor until another one is found.
        /// </summary>
        [DisplayName("Extended Device Number")]
        [Category("Calculated Data")]
        public uint ExtendedDeviceNumber { get { return this.extendedDeviceNumber; } private set { this.Set(ref this.extendedDeviceNumber, value, "ExtendedDeviceNumber"); } }

        #endregion

        #region Private fileds

        /// <summary>
        /// The ANT channel handed in by the caller, kept here only to report its number through
        /// ChannelNumbers.
        /// </summary>
        private readonly ANT_Channel antChannel;
        /// <summary>
        /// The slave raises ReceivedDataPacket and SensorFound into this class and is disposed by
        /// Close.
        /// </summary>
        private readonly BroadcastAntSlave<ushort> slaveChannel;
        /// <summary>
        /// Filled in the constructor; the runtime type of what Parse returns decides which
        /// HandlePage overload runs.
        /// </summary>
        private readonly PageParser pageParser;
        private readonly PageSenderSlave pageSender;

        private uint extendedDeviceNumber;
        private ushort offset;
        private double averagePowerStandardPowerOnly;
        private double averageAngularVelocityStandardTorque;
        private double averageTorqueStandardTorque;
        private double averagePowerStandardTorque;
        private double averageSpeedWheelTorque;
        private double totalDistanceWheelTorque;
        private double averageCadenceCrankTorque;
        private double cadencePeriodCtf;
        private double cadenceCtf;
        private double torqueFrequencyCtf;
        private double torqueCtf;
        private double powerCtf;
        private ManufacturerIdentificationPage manufacturerIdentification;
        private ProductInformationPage productInformation;
        private BatteryStatusPage batteryStatus;
        private GetSetCrankParametersPage getSetCrankParameters;
        private MeasurementOutputPage measurementOutput;
        private StandardPowerOnlyPage standardPowerOnly;
        private StandardWheelTorquePage standardWheelTorque;
        private StandardCrankTorquePage standardCrankTorque;
        private TorqueEffectivenessAndPedalSmoothnessPage torqueEffectivenessAndPedalSmoothness;
        private CrankTorqueFrequencyPage crankTorqueFrequency;
        private AutoZeroSupportPage autoZeroSupport;
        private GeneralCalibrationResponseSuccessPage generalCalibrationResponseSuccess;
        private GeneralCalibrationResponseFailPage generalCalibrationResponseFail;
        private CustomCalibrationParameterResponsePage customCalibrationParameterResponse;
        private SetCustomParameterResponseSuccessPage setCustomParameterResponseSuccess;
        private CtfCalibrationResponsePage ctfCalibrationResponse;
        private CtfCalibrationAcknowledgementResponsePage ctfCalibrationAcknowledgementResponse;

        /// <summary>
        /// Totals mirror the Value of the matching accumulators and are refreshed after each page
        /// of their kind.
        /// </summary>
        private ulong totalEventCount;       
        private ulong totalAccumulatedPower;
        private ulong totalWheelTorqueEventCount;
        private ulong totalAccumulatedWheelPeriod;
        private ulong totalCrankTorqueEventCount;
        private ulong totalAccumulatedCrankPeriod;
        private ulong totalCtfEventCount;

        /// <summary>
        /// Default wheel circumference in millimetres, used until a caller sets WheelCircumference.
        /// </summary>
        private ushort wheelCircumference = 2200;

        /// <summary>
        /// One accumulator per rolling sensor counter, fed from the page field of the same name.
        /// The code reads Delta as the change between the last two pages and Value as the running
        /// total, and the generic argument gives the counter width each works in.
        /// </summary>
        private readonly Accumulator<byte> eventCountAccumulator = new Accumulator<byte>();
        private readonly Accumulator<ushort> powerAccumulator = new Accumulator<ushort>();
        private readonly Accumulator<byte> wheelTorqueEventCountAccumulator = new Accumulator<byte>();
        private readonly Accumulator<byte> wheelTicksAccumulator = new Accumulator<byte>();
        private readonly Accumulator<ushort> wheelPeriodAccumulator = new Accumulator<ushort>();
        private readonly Accumulator<byte> crankTorqueEventCountAccumulator = new Accumulator<byte>();
        private readonly Accumulator<ushort> crankPeriodAccumulator = new Accumulator<ushort>();
        /// <summary>
        /// Shared by the wheel torque and crank torque calculations, because both page kinds carry
        /// an AccumulatedTorque field.
        /// </summary>
        private readonly Accumulator<ushort> standardTorqueAccumulator = new Accumulator<ushort>();
        private readonly Accumulator<byte> ctfEventCountAccumulator = new Accumulator<byte>();
        private readonly Accumulator<ushort> ctfTimeStampAccumulator = new Accumulator<ushort>();
        private readonly Accumulator<ushort> ctfTorqueTicksStampAccumulator = new Accumulator<ushort>();

        /// <summary>
        /// Counts parsed packets in the current session and is passed with every event so
        /// subscribers can match a specific event to its DataPageReceived call.
        /// </summary>
        private uint key;

        #endregion
        
        #region Public methods

        /// <summary>
        /// Starts a fresh session on the channel.
        /// </summary>
        public void TurnOn()
        {
            // Drops anything queued before this call, so no earlier request goes out in the new
            // session.
            this.pageSender.CancelPendingSends();
            // Resetting before Open means the first packets of the session meet zeroed
            // accumulators, null pages and a key of zero.
            this.ResetCalculations();
            this.slaveChannel.Open();
        }

        /// <summary>
        /// Only closes the channel. All stored pages and derived values stay readable until the
        /// next TurnOn resets them.
        /// </summary>
        public void TurnOff()
        {
            this.slaveChannel.Close();
        }

        /// <summary>
        /// Hidden from property browsers by Browsable(false), as are the next two send methods.
        /// </summary>
        [Browsable(false)]
        public void SendCalibrationMessage(StandardCalibrationPage page)
        {
            this.LogEvent(string.Format("Sending calibration message with ID {0}", page.CalibrationID));
            // Every send in this class passes the same SendPage arguments, and only the page
            // differs, so they all share one sending behaviour.
            this.pageSender.SendPage(page, true, 0, true, false, null);
        }

        [Browsable(false)]
        public void SendCustomCalibrationParameterRequest(RequestCustomCalibrationParameterPage request)
        {
            this.LogEvent(string.Format("Sending Custom Calibration Parameter Request Page"));
            this.pageSender.SendPage(request, true, 0, true, false, null);
        }

        [Browsable(false)]
        public void SendSetCustomCalibrationParameterPage(SetCustomCalibrationParameterPage request)
        {
            this.LogEvent(string.Format("Sending Set Custom Calibration Paramater Page"));
            this.pageSender.SendPage(request, true, 0, true, false, null);
        }

        /// <summary>
        /// Forwards the caller's request page unchanged; its reply arrives as a success or fail
        /// calibration response page.
        /// </summary>
        public void SendGeneralCalibrationRequest(GeneralCalibrationRequestPage request)
        {
            this.LogEvent(string.Format("Sending general calibration request"));
            this.pageSender.SendPage(request, true, 0, true, false, null);
        }

        /// <summary>
        /// Forwards the caller's auto zero configuration page unchanged through the shared sender.
        /// </summary>
        public void SendAutoZeroConfiguration(AutoZeroConfigurationPage request)
        {
            this.LogEvent(string.Format("Sending auto zero configuration"));
            this.pageSender.SendPage(request, true, 0, true, false, null);
        }

        /// <summary>
        /// Forwards the CTF slope request as given; this class does not copy the slope anywhere,
        /// since UpdateCtfCalculations reads Slope from each received CTF page.
        /// </summary>
        public void SendCtfCalibrationSlopeRequest(CtfCalibrationSlopeRequestPage request)
        {
            this.LogEvent(string.Format("Sending CTF calibration slope request"));
            this.pageSender.SendPage(request, true, 0, true, false, null);
        }

        /// <summary>
        /// Forwards the CTF serial number request as given through the shared sender.
        /// </summary>
        public void SendCtfCalibrationSerialNumberRequest(CtfCalibrationSerialNumberRequestPage request)
        {
            this.LogEvent(string.Format("Sending CTF calibration serial number request"));
            this.pageSender.SendPage(request, true, 0, true, false, null);
        }

        public void SendSetCrankParameter(GetSetCrankParametersPage request)
        {
            // Logs CrankLengthValue as the raw field value, not converted to millimetres as the
            // receive handler does.
            this.LogEvent(string.Format("Sending Set Crank Parameters Page: Set Crank Length: {0}", request.CrankLengthValue));
            this.pageSender.SendPage(request, true, 0, true, false, null);
        }

        /// <summary>
        /// Builds the request itself; requestedNumberTx, 4 by default, is copied into
        /// RequestedNumberTx.
        /// </summary>
        public void SendGetCrankParametersRequest(byte requestedNumberTx=4)
        {
            var requestPage = new RequestDataPage();
            // Page 2 with descriptor byte 1 set to 1 is the same index that the constructor
            // registered GetSetCrankParametersPage under.
            requestPage.RequestedPageNumber = 2;
            requestPage.DescriptorByte1 = 1;
            // UseAck is turned off in the page itself, before it is handed to the sender.
            requestPage.UseAck = false;
            requestPage.RequestedNumberTx = requestedNumberTx;
            requestPage.CommandType = Common.Common.CommandType.RequestDataPage;

            this.LogEvent(string.Format("Sending request for Get Crank Parameters Page"));
            this.pageSender.SendPage(requestPage, true, 0, true, false, null);  
        }

        /// <summary>
        /// These attributes declare starting values for the RequestDataPage properties, such as
        /// page 82 and descriptor bytes of 255; the method itself sends the page exactly as given.
        /// </summary>
        [PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 82)]
        [PropertyDefaultValue(typeof(RequestDataPage), "CommandType", Common.Common.CommandType.RequestDataPage)]
        [PropertyDefaultValue(typeof(RequestDataPage), "SlaveSerialNumber", 65535)]
        [PropertyDefaultValue(typeof(RequestDataPage), "DescriptorByte2", 255)]
        [PropertyDefaultValue(typeof(RequestDataPage), "UseAck", false)]
        [PropertyDefaultValue(typeof(RequestDataPage), "DescriptorByte1", 255)]
        public void SendDataPageRequest(RequestDataPage request)
        {
            // Only the requested page number is logged; the other request fields go out without
            // being logged.
            this.LogEvent(string.Format("Requesting page: {0}", request.RequestedPageNumber));
            this.pageSender.SendPage(request, true, 0, true, false, null);
        }
                
        #endregion
        #region Internal methods

        /// <summary>
        /// Closes the channel before disposing the slave, so the dispose does not happen while the
        /// channel is still open.
        /// </summary>
        internal override void Close()
        {
            this.TurnOff();
            this.slaveChannel.Dispose();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs when the slave pairs with a sensor, before subscribers of SensorFound are told.
        /// </summary>
        private void HandleSensorFound(ushort deviceNumber, byte txType)
        {
            // Built by BitManipulation.GetUint from the device number's two bytes, the high nibble
            // of the transmission type and a zero fourth byte.
            this.ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0(deviceNumber), BitManipulation.GetByte1(deviceNumber),
                                                                BitManipulation.GetHighNibble(txType), 0);
            // Subscribers get the raw device number and transmission type, not the extended
            // number.
            this.SensorFoundInternal(deviceNumber, txType);
        }

        /// <summary>
        /// Runs once for each packet the slave receives. Every exception inside is caught and
        /// logged, so one bad packet cannot stop reception of the next.
        /// </summary>
        private void HandleReceiveMessage(byte[] rxBuffer)
        {
            try
            {
                // The sender gets every raw packet first, so it can pace its pending sends.
                this.pageSender.HandleReceive(rxBuffer);
                // Held as dynamic so the HandlePage call below picks its overload from the page's
                // runtime type, not from the parser's declared return type.
                dynamic receivedPage = this.pageParser.Parse(rxBuffer);
                // Incremented before any handler runs, so the first page after TurnOn carries key
                // 1; in an unchecked context a uint wraps to 0 after 4294967295.
                this.key += 1;

                // If this dispatch or a handler throws, control jumps to the catch, and
                // DataPageReceived does not fire for that packet.
                this.HandlePage(receivedPage);
                // Fires after the specific event, with the same key, for every page that the
                // handlers accepted.
                this.DataPageReceived(receivedPage, this.key);
            }
            catch (Exception e)
            {
                // Only the message is logged; the packet is dropped and counting goes on with the
                // next one.
                LogEvent("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Not stored in any property, only logged and forwarded with the current key.
        /// </summary>
        private void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            LogEvent(string.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));
            this.ManufacturerSpecificPageReceived(receivedPage, this.key);
        }

        /// <summary>
        /// Reached only for get/set parameter pages the parser did not build as the crank index
        /// page, so the subpage is logged as unsupported. The page is forwarded but not stored.
        /// </summary>
        private void HandlePage(GetSetParametersPage receivedPage)
        {
            LogEvent(string.Format("Received General Get/Set Parameters page with unsupported subpage {0}", receivedPage.SubpageNumber));
            this.GetSetParametersPageReceived(receivedPage, this.key);
        }

        private void HandlePage(GetSetCrankParametersPage receivedIndexPage)
        {
            // The raw value counts half millimetres above 110 mm, so a value of 130 gives 130 *
            // 0.5 + 110 = 175 mm.
            var crankLength = String.Format("{0} mm", ((receivedIndexPage.CrankLengthValue*0.5)+110));
            // The two sentinel values replace the computed text, so they are never shown as
            // lengths.
            if (receivedIndexPage.CrankLengthValue == BikePower.InvalidCrankLength)
            {
                crankLength = "Invalid";
            }
            else if (receivedIndexPage.CrankLengthValue == BikePower.AutoCrank)
            {
                crankLength = "Auto Crank";
            }

            LogEvent(string.Format("Get Crank Parameters received.\n   Full Crank Length = {0}", crankLength));
            
            // The page is stored before its event fires, so subscribers reading the
            // GetSetCrankParameters property see this page.
            this.GetSetCrankParameters = receivedIndexPage;
          
            this.GetSetCrankParametersPageReceived(this.GetSetCrankParameters, this.key);
        }

        private void HandlePage(MeasurementOutputPage receivedPage)
        {
            LogEvent("Received Measurement Output page");
            LogEvent(string.Format("Number of Data Types: {0}", receivedPage.NumberDataTypes));
            LogEvent(string.Format("Data Type: {0}", receivedPage.DataType));
            LogEvent(string.Format("Scaled Measurement Value: {0}", receivedPage.ScaledMeasurementValue));
            // Stored after logging, then announced with the current key.
            this.MeasurementOutput = receivedPage;
            this.MeasurementOutputPageReceived(this.MeasurementOutput, this.key);
        }

        /// <summary>
        /// The container page itself is neither stored nor announced by its own event; only its
        /// subpages raise events.
        /// </summary>
        private void HandlePage(SubPagedDataPage receivedPage)
        {
            // dynamic again, so each subpage reaches the HandleSubPage overload for its runtime
            // type.
            dynamic subPage1 = receivedPage.SubPage1;
            dynamic subPage2 = receivedPage.SubPage2;

            // Either slot may be null and is then skipped. If the first subpage throws, the second
            // is not handled.
            if (subPage1 != null)
            {
                this.HandleSubPage(subPage1);
            }
            if (subPage2 != null)
            {
                this.HandleSubPage(subPage2);
            }
        }

        /// <summary>
        /// Temperature is only logged and forwarded; no property keeps it.
        /// </summary>
        private void HandleSubPage(TemperatureSubPage receivedSubPage)
        {
            LogEvent("Received Temperature Sub Page  (SubField Data Common Page)");
            LogEvent(string.Format("Temperature : {0} degrees Celsius", receivedSubPage.Temperature));
            this.TemperatureSubPageReceived(receivedSubPage, this.key);
        }

        /// <summary>
        /// Pressure is only logged and forwarded; no property keeps it.
        /// </summary>
        private void HandleSubPage(BarometricPressureSubPage receivedSubPage)
        {
            LogEvent("Received Barometric Pressure Sub Page (SubField Data Common Page)");
            LogEvent(string.Format("Barometric Pressure: {0} kPA", receivedSubPage.BarometricPressure));
            this.BarometricPressureSubPageReceived(receivedSubPage, this.key);
        }

        /// <summary>
        /// Stores the page, updates the power figures and only then raises the event, so
        /// subscribers already see the averages computed from this page.
        /// </summary>
        private void HandlePage(StandardPowerOnlyPage receivedPage)
        {
            // Null only for the first page of this kind since TurnOn, so the log line appears once
            // per session.
            if (this.StandardPowerOnly == null)
            {
                LogEvent("Sensor is using the Standard Power only page");  
            }

            this.StandardPowerOnly = receivedPage;
            this.UpdatePowerCalculations(receivedPage);
            this.StandardPowerOnlyPageReceived(this.StandardPowerOnly, this.key);
        }

        /// <summary>
        /// Unlike the power-only handler, this one raises its event before the calculations run, so
        /// subscribers still see the averages from the previous page.
        /// </summary>
        private void HandlePage(StandardWheelTorquePage receivedPage)
        {
            if (this.StandardWheelTorque == null)
            {
                LogEvent("Sensor is using the Standard Wheel Torque page");
            }

            this.StandardWheelTorque = receivedPage;
            this.StandardWheelTorquePageReceived(this.StandardWheelTorque, this.key);
            this.UpdateWheelTorqueCalculations(receivedPage);
        }

        /// <summary>
        /// Raises its event before UpdateCrankTorqueCalculations runs, so cadence and torque
        /// properties read inside a handler lag by one page.
        /// </summary>
        private void HandlePage(StandardCrankTorquePage receivedPage)
        {
            if (this.StandardCrankTorque == null)
            {
                LogEvent("Sensor is using the Standard Crank Torque page");
            }

            this.StandardCrankTorque = receivedPage;
            this.StandardCrankTorquePageReceived(this.StandardCrankTorque, this.key);
            this.UpdateCrankTorqueCalculations(receivedPage);
        }

        /// <summary>
        /// This page only updates its property and raises its event; no derived values depend on
        /// it.
        /// </summary>
        private void HandlePage(TorqueEffectivenessAndPedalSmoothnessPage receivedPage)
        {
            if (this.TorqueEffectivenessAndPedalSmoothness == null)
            {
                LogEvent("Sensor is using the Torque Effectiveness and Pedal Smoothness page");
            }

            this.TorqueEffectivenessAndPedalSmoothness = receivedPage;
            this.TorqueEffectivenessAndPedalSmoothnessPageReceived(this.TorqueEffectivenessAndPedalSmoothness, this.key);
        }

        /// <summary>
        /// Also raises the event before the CTF calculations, so handlers see the previous cadence,
        /// torque and power.
        /// </summary>
        private void HandlePage(CrankTorqueFrequencyPage receivedPage)
        {
            if (this.CrankTorqueFrequency == null)
            {
                LogEvent("Sensor is using the Crank Torque Frequency page");
                
            }

            this.CrankTorqueFrequency = receivedPage;
            this.CrankTorqueFrequencyPageReceived(this.CrankTorqueFrequency, this.key);
            this.UpdateCtfCalculations(receivedPage);
        }

        /// <summary>
        /// Each of the next three common pages replaces its property and then raises its event with
        /// that stored page.
        /// </summary>
        private void HandlePage(ManufacturerIdentificationPage receivedPage)
        {
            LogEvent("Received Manufacturer ID page");
            this.ManufacturerIdentification = receivedPage;
            this.ManufacturerIdentificationPageReceived(this.ManufacturerIdentification, this.key);
        }

        private void HandlePage(ProductInformationPage receivedPage)
        {
            LogEvent("Received Product Information page");
            this.ProductInformation = receivedPage;
            this.ProductInformationPageReceived(this.ProductInformation, this.key);
        }

        private void HandlePage(BatteryStatusPage receivedPage)
        {
            LogEvent("Received Battery Status page");
            this.BatteryStatus = receivedPage;
            this.BatteryStatusPageReceived(this.BatteryStatus, this.key);
        }

        /// <summary>
        /// Not stored in any property; subscribers get it only through
        /// StandardCalibrationPageReceived.
        /// </summary>
        private void HandlePage(StandardCalibrationPage receivedPage)
        {
            LogEvent("Received Calibration Page (Calibration ID:" + receivedPage.CalibrationID.ToString() + ")");
            this.StandardCalibrationPageReceived(receivedPage, this.key);
        }

        /// <summary>
        /// Both auto zero fields are logged, then the page is stored and announced.
        /// </summary>
        private void HandlePage(AutoZeroSupportPage receivedIndexPage)
        {
            LogEvent("Received Calibration Page: Auto Zero Support");
            LogEvent(string.Format("Auto Zero Support Calibration Page: Auto Zero Supported: {0}", receivedIndexPage.AutoZeroEnabled));
            LogEvent(string.Format("Auto Zero Support Calibration Page: Status: {0}", receivedIndexPage.AutoZeroOn));

            this.AutoZeroSupport = receivedIndexPage;
            this.AutoZeroSupportPageReceived(this.AutoZeroSupport, this.key);
        }

        /// <summary>
        /// Each success response replaces the previous one. The fail response below is stored in a
        /// separate property, so both can be set at the same time.
        /// </summary>
        private void HandlePage(GeneralCalibrationResponseSuccessPage receivedIndexPage)
        {
            LogEvent(string.Format("Received Calibration Page: Success Response  {0}", receivedIndexPage.CalibrationID.ToString()));
            LogEvent(string.Format("Calibration Success Response: Auto Zero Status: {0}", receivedIndexPage.AutoZeroStatus));
            LogEvent(string.Format("Calibration Success Response: Calibration Data: {0}", receivedIndexPage.CalibrationData));
            this.GeneralCalibrationResponseSuccess = receivedIndexPage;
            this.GeneralCalibrationResponseSuccessReceived(this.GeneralCalibrationResponseSuccess, this.key);
        }

        /// <summary>
        /// Stored separately from the success response, and neither handler clears the other.
        /// </summary>
        private void HandlePage(GeneralCalibrationResponseFailPage receivedIndexPage)
        {
            LogEvent("Received Calibration Page: Fail Response");
            LogEvent(string.Format("Calibration Fail Response: Auto Zero Status: {0}", receivedIndexPage.AutoZeroStatus));
            LogEvent(string.Format("Calibration Fail Response: Calibration Data: {0}", receivedIndexPage.CalibrationData));
             
            this.GeneralCalibrationResponseFail = receivedIndexPage;
            this.GeneralCalibrationResponseFailPageReceived(this.GeneralCalibrationResponseFail, this.key);
        }

        /// <summary>
        /// The log reads ManufacturerSpecificData[0] to [5], so an array with fewer than six
        /// entries throws, and the page is then neither stored nor announced.
        /// </summary>
        private void HandlePage(CustomCalibrationParameterResponsePage receivedIndexPage)
        {
            LogEvent("Received Calibration Page: Custom Parameter Response");
            LogEvent(string.Format("Calibration Custom Parameter Response: Manufacturer Specific Data:[{0}] [{1}] [{2}] [{3}] [{4}] [{5}]", 
                                                                            receivedIndexPage.ManufacturerSpecificData[0],
                                                                            receivedIndexPage.ManufacturerSpecificData[1],
                                                                            receivedIndexPage.ManufacturerSpecificData[2],
                                                                            receivedIndexPage.ManufacturerSpecificData[3],
                                                                            receivedIndexPage.ManufacturerSpecificData[4],
                                                                            receivedIndexPage.ManufacturerSpecificData[5]));
            this.CustomCalibrationParameterResponse = receivedIndexPage;
            this.CalibrationCustomParameterResponsePageReceived(this.CustomCalibrationParameterResponse, this.key);
        }

        /// <summary>
        /// Same six-entry read as the custom parameter response above, with the same effect on a
        /// shorter array.
        /// </summary>
        private void HandlePage(SetCustomParameterResponseSuccessPage receivedIndexPage)
        {
            LogEvent("Received Calibration Page: Set Custom Parameter Successful Response");
            LogEvent(string.Format("Calibration Set Custom Parameter Response: Manufacturer Specific Data:[{0}] [{1}] [{2}] [{3}] [{4}] [{5}]",
                                                            receivedIndexPage.ManufacturerSpecificData[0],
                                                            receivedIndexPage.ManufacturerSpecificData[1],
                                                            receivedIndexPage.ManufacturerSpecificData[2],
                                                            receivedIndexPage.ManufacturerSpecificData[3],
                                                            receivedIndexPage.ManufacturerSpecificData[4],
                                                            receivedIndexPage.ManufacturerSpecificData[5]));
            this.SetCustomParameterResponseSuccess = receivedIndexPage;
            this.SetCustomParameterResponseSuccessPageReceived(this.SetCustomParameterResponseSuccess, this.key);
        }

        /// <summary>
        /// The offset is applied before anything else, so every later CTF page is computed with it
        /// even if a handler of this event throws.
        /// </summary>
        private void HandlePage(CtfCalibrationResponsePage receivedSubIndexPage)
        {
            this.UpdateOffset(receivedSubIndexPage);

            LogEvent("Received Calibration Page: CTF Offset Response");
            LogEvent(string.Format("CTF OFfset Response: Offset: {0}", receivedSubIndexPage.Offset));

            this.CtfCalibrationResponse = receivedSubIndexPage;
            this.CtfCalibrationResponsePageReceived(this.CtfCalibrationResponse, this.key);
        }

        /// <summary>
        /// Logged, stored and announced; no value is taken from this page.
        /// </summary>
        private void HandlePage(CtfCalibrationAcknowledgementResponsePage receivedSubIndexPage)
        {
            LogEvent("Received Calibration Page: CTF Acknowledgement Response");

            this.CtfCalibrationAcknowledgementResponse = receivedSubIndexPage;
            this.CtfCalibrationAcknowledgementResponsePageReceived(this.CtfCalibrationAcknowledgementResponse, this.key);
        }

        /// <summary>
        /// Average power is the change in accumulated power divided by the change in event count
        /// between this page and the previous one.
        /// </summary>
        private void UpdatePowerCalculations(StandardPowerOnlyPage page)
        {
            this.eventCountAccumulator.Accumulate(page.EventCount);
            this.powerAccumulator.Accumulate(page.AccumulatedPower);
           
            // A repeated page has an event delta of 0, and the average then keeps its previous
            // value instead of dividing by zero.
            if (this.eventCountAccumulator.Delta != 0)
            {
                // For example, accumulated power going from 1000 to 1500 while the event count
                // goes from 10 to 12 gives 500 / 2 = 250 W.
                this.AveragePowerStandardPowerOnly = (double)this.powerAccumulator.Delta / (double)this.eventCountAccumulator.Delta;
            }

            // This is the right-pedal flag combined with a percentage of 127. It rewrites the
            // stored page as PedalPowerNotUsed. The stored page is the same object that HandlePage
            // assigned just before this call, so StandardPowerOnly is never null here.
            // StandardPowerOnlyPageReceived fires after this call, so its handlers see the
            // rewritten flag.
            if (page.PedalDifferentiation == BikePower.PedalDifferentiation.RightPedal && page.PedalPowerPercent == 127)
            {
                this.StandardPowerOnly.PedalDifferentiation = BikePower.PedalDifferentiation.PedalPowerNotUsed;
            }

            // The totals are refreshed even when the event delta is 0.
            this.TotalEventCount = (ulong)this.eventCountAccumulator.Value;
            this.TotalAccumulatedPower = (ulong)this.powerAccumulator.Value;

        }

        /// <summary>
        /// Derives speed, angular velocity, torque and power from the deltas between this page and
        /// the previous one; periods count in 1/2048 s and torque in 1/32 Nm.
        /// </summary>
        private void UpdateWheelTorqueCalculations(StandardWheelTorquePage page)
        {
            this.wheelTorqueEventCountAccumulator.Accumulate(page.WheelTorqueEventCount);
            this.wheelTicksAccumulator.Accumulate(page.AccumulatedWheelTicks);
            this.wheelPeriodAccumulator.Accumulate(page.AccumulatedWheelPeriod);
            // Feeds the accumulator shared with the crank torque page, so the torque delta spans
            // the last page of either kind.
            this.standardTorqueAccumulator.Accumulate(page.AccumulatedTorque);

            // Only the event delta is checked, so a repeated page keeps all four previous
            // averages.
            if (this.wheelTorqueEventCountAccumulator.Delta != 0)
            {
                // With a 2200 mm wheel, 1 event and a period delta of 1024 (0.5 s): 3.6 * 2200 *
                // 2048 / 1024000 = 15.84 km/h, which is 2.2 m in 0.5 s.
                this.AverageSpeedWheelTorque = (3.6 * this.WheelCircumference * 2048d * this.wheelTorqueEventCountAccumulator.Delta) / (this.wheelPeriodAccumulator.Delta * 1000);
                // The same example gives 2 * pi * 2048 / 1024, about 12.57 rad/s, one wheel turn
                // per half second.
                this.AverageAngularVelocityStandardTorque = (2d * Math.PI * 2048 * this.wheelTorqueEventCountAccumulator.Delta) / this.wheelPeriodAccumulator.Delta;
                // A torque delta of 640 over 1 event gives 640 / 32 = 20 Nm.
                this.AverageTorqueStandardTorque = this.standardTorqueAccumulator.Delta / (32d * this.wheelTorqueEventCountAccumulator.Delta);
                // This is torque times angular velocity: with the values above, 20 Nm * 12.57
                // rad/s is about 251 W.
                this.AveragePowerStandardTorque = ((1 / 32d) * 2 * Math.PI * 2048 * this.standardTorqueAccumulator.Delta) / this.wheelPeriodAccumulator.Delta;
            }

            // Both totals come straight from the accumulators and have no zero-delta guard.
            this.TotalWheelTorqueEventCount = this.wheelTorqueEventCountAccumulator.Value;
            this.TotalAccumulatedWheelPeriod = this.wheelPeriodAccumulator.Value;
            // Millimetres times ticks, divided by 1000, gives metres using the circumference in
            // force now.
            this.TotalDistanceWheelTorque = (double)this.WheelCircumference * this.wheelTicksAccumulator.Value / 1000d;
        }

        /// <summary>
        /// Same method as the wheel torque update, but the crank period and event count replace the
        /// wheel ones, and cadence replaces speed.
        /// </summary>
        private void UpdateCrankTorqueCalculations(StandardCrankTorquePage page)
        {
            this.crankTorqueEventCountAccumulator.Accumulate(page.CrankTorqueEventCount);
            this.crankPeriodAccumulator.Accumulate(page.AccumulatedCrankPeriod);
            // Shared with the wheel torque update, so mixing both page kinds in one session puts
            // both kinds of torque into one delta.
            this.standardTorqueAccumulator.Accumulate(page.AccumulatedTorque);

            // A repeated page with no new crank event keeps the previous values.
            if (this.crankTorqueEventCountAccumulator.Delta != 0)
            {
                // 60 * 2048 * events / period gives rpm: 1 event over a period delta of 1365 is
                // about 90 rpm.
                this.AverageCadenceCrankTorque = (60 * 2048d * this.crankTorqueEventCountAccumulator.Delta) / this.crankPeriodAccumulator.Delta;
                // The same example gives 2 * pi * 2048 / 1365, about 9.43 rad/s.
                this.AverageAngularVelocityStandardTorque = (2d * Math.PI * 2048d * this.crankTorqueEventCountAccumulator.Delta) / this.crankPeriodAccumulator.Delta;
                this.AverageTorqueStandardTorque = this.standardTorqueAccumulator.Delta / (32d * this.crankTorqueEventCountAccumulator.Delta);
                // Torque from the shared accumulator times angular velocity, in watts, as in the
                // wheel torque calculation.
                this.AveragePowerStandardTorque = ((1 / 32d) * 2d * Math.PI * 2048d * this.standardTorqueAccumulator.Delta) / this.crankPeriodAccumulator.Delta;
            }

            // The totals are refreshed even when the event delta is 0.
            this.TotalCrankTorqueEventCount = this.crankTorqueEventCountAccumulator.Value;
            this.TotalAccumulatedCrankPeriod = this.crankPeriodAccumulator.Value;
        }

        /// <summary>
        /// CTF timestamps count in 0.0005 s steps. Cadence comes from timestamp and event deltas,
        /// and torque from torque ticks per second minus Offset, scaled by the page's Slope.
        /// </summary>
        private void UpdateCtfCalculations(CrankTorqueFrequencyPage page)
        {
            this.ctfEventCountAccumulator.Accumulate(page.CtfEventCount);
            this.ctfTimeStampAccumulator.Accumulate(page.TimeStamp);
            this.ctfTorqueTicksStampAccumulator.Accumulate(page.TorqueTicksStamp);

            // A repeated page, with an event delta of 0, leaves every CTF value as it was.
            if (this.ctfEventCountAccumulator.Delta != 0)
            {
                // A timestamp delta of 1500 over 1 event gives 0.75 s per crank turn. A timestamp
                // delta of 0 with a nonzero event delta gives 0 here and an infinite cadence
                // below.
                this.CadencePeriodCtf = ((0.0005d)*this.ctfTimeStampAccumulator.Delta)/this.ctfEventCountAccumulator.Delta;
                // 60 / 0.75 s = 80 rpm for the example above.
                this.CadenceCtf = 60d/this.CadencePeriodCtf;

                // The same timestamp delta in seconds, so ticks per second come out in Hz.
                double actualTime = this.ctfTimeStampAccumulator.Delta*0.0005;
                double ticks = this.ctfTorqueTicksStampAccumulator.Delta;

                // 450 ticks in 0.75 s is 600 Hz; with an Offset of 500 this gives 100 Hz.
                this.TorqueFrequencyCtf = (ticks/actualTime) - this.Offset;
                // The numerator is a double, so a zero Slope gives an infinite or NaN torque
                // rather than an exception. With a Slope of 100, the example gives 100 * 10 / 100
                // = 10 Nm.
                this.TorqueCtf = (this.TorqueFrequencyCtf * 10) / page.Slope;

                // pi / 30 turns rpm into rad/s, so 10 Nm at 80 rpm is about 83.8 W.
                this.PowerCtf = this.TorqueCtf*this.CadenceCtf*Math.PI/30;
            }

            this.TotalCtfEventCount = this.ctfEventCountAccumulator.Value;
        }

        /// <summary>
        /// Goes through the Offset property, so the new value is set in the same way as a manual
        /// edit.
        /// </summary>
        private void UpdateOffset(CtfCalibrationResponsePage page)
        {
            this.Offset = page.Offset;
        }

        /// <summary>
        /// Returns the profile to its start-of-session state; TurnOn calls it before opening the
        /// channel.
        /// </summary>
        private void ResetCalculations()
        {
            // Zeroed so the first packet of the new session gets key 1.
            this.key = 0;

            this.AveragePowerStandardPowerOnly = 0d;
            this.TotalEventCount = 0;
            this.TotalAccumulatedPower = 0;
            this.eventCountAccumulator.Reset();
            this.powerAccumulator.Reset();

            this.AverageAngularVelocityStandardTorque = 0;
            this.AverageTorqueStandardTorque = 0;
            this.AveragePowerStandardTorque = 0;
            // The shared torque accumulator is reset once, here, and serves both the wheel torque
            // and crank torque groups.
            this.standardTorqueAccumulator.Reset();

            this.AverageSpeedWheelTorque = 0;
            this.TotalDistanceWheelTorque = 0;
            this.TotalWheelTorqueEventCount = 0;
            this.TotalAccumulatedWheelPeriod = 0;
            this.wheelTorqueEventCountAccumulator.Reset();
            this.wheelTicksAccumulator.Reset();
            this.wheelPeriodAccumulator.Reset();

            this.AverageCadenceCrankTorque = 0d;
            this.TotalCrankTorqueEventCount = 0;
            this.TotalAccumulatedCrankPeriod = 0;

            this.crankTorqueEventCountAccumulator.Reset();
            this.crankPeriodAccumulator.Reset();

            this.CadencePeriodCtf = 0;
            this.CadenceCtf = 0;
            this.TorqueCtf = 0;
            this.PowerCtf = 0;
            this.TotalCtfEventCount = 0;
            this.TorqueFrequencyCtf = 0;
            this.ctfEventCountAccumulator.Reset();
            this.ctfTimeStampAccumulator.Reset();
            this.ctfTorqueTicksStampAccumulator.Reset();
            // Any offset from an earlier CTF calibration or manual edit is discarded here.
            this.Offset = 0;

            // Clearing the data pages makes each HandlePage log its "Sensor is using ..." line
            // again on the first page of the new session. The calibration response pages are
            // cleared too, so no response from the previous session stands.
            this.ManufacturerIdentification = null;
            this.ProductInformation = null;
            this.BatteryStatus = null;
            this.StandardPowerOnly = null;
            this.StandardWheelTorque = null;
            this.StandardCrankTorque = null;
            this.TorqueEffectivenessAndPedalSmoothness = null;
            this.CrankTorqueFrequency = null;
            this.GetSetCrankParameters = null;
            this.GeneralCalibrationResponseSuccess = null;
            this.GeneralCalibrationResponseFail = null;
            this.CustomCalibrationParameterResponse = null;
            this.SetCustomParameterResponseSuccess = null;
            this.CtfCalibrationResponse = null;
            this.CtfCalibrationAcknowledgementResponse = null;
            
            // The parser is reset last, after all of this profile's state has been cleared.
            this.pageParser.ResetToggle();
        }

        #endregion
    }
}
