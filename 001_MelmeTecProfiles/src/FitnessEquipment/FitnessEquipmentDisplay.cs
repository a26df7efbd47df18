using System;
using System.ComponentModel;
using System.Linq;
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;
namespace MelmeTec.Profiles.FitnessEquipment
{
	/// <summary>
	/// This class implements a FitnessEquipment Profile Display profile class to parse received profile data messages, send profile configuration and control messages.
	/// </summary>
	[Serializable]
    [ProfileInformation(Version = "4.0 M.001",Icon = "FitnessEquipmentContolIcon132.png")]
    [DisplayName("Fitness Equipment Display")]
    public class FitnessEquipmentDisplay : Profile
    {
        #region member variables

        readonly ANT_Channel antChannel;
        readonly BroadcastAntSlave<ushort> slaveChannel;
        readonly PageParser pageParser;
        readonly PageSenderSlave pageSender;
        uint extendedDeviceNumber;
        bool lapToggle;
        ManufacturerIdentificationPage manufacturerIdentification;
        ProductInformationPage productInformation;
        GeneralFePage generalFe;
        GeneralFeSettingsPage generalFeSettings;
        GeneralFeMetabolicPage generalFeMetabolic;
        SpecificTrainerPage specificTrainer;
        SpecificTrainerTorquePage specificTrainerTorque;
        CalibrationPage calibrationResponse;
        CalibrationProgressPage calibrationProgress;
        FeCapabilitiesPage feCapabilities;
        CommandStatusPage commandStatus;
        /// <summary>
        /// The one-byte and two-byte fields roll over on the device. These accumulators keep
        /// running totals and per-page deltas across the wrap.
        /// </summary>
        readonly Accumulator<byte> elapsedTimeAccumulator = new Accumulator<byte>();
        readonly Accumulator<byte> distanceTravelledAccumulator = new Accumulator<byte>(); 
        readonly Accumulator<byte> caloriesBurnedAccumulator = new Accumulator<byte>();
        readonly Accumulator<byte> eventCountAccumulator = new Accumulator<byte>();
        readonly Accumulator<UInt16> powerAccumulator = new Accumulator<ushort>();
        readonly Accumulator<byte> trainerTorqueEventCountAccumulator = new Accumulator<byte>();
        readonly Accumulator<byte> wheelTicksAccumulator = new Accumulator<byte>();
        readonly Accumulator<ushort> wheelPeriodAccumulator = new Accumulator<ushort>();
        readonly Accumulator<UInt16> trainerTorqueAccumulator = new Accumulator<ushort>();

        double totalElapsedTime;
        double totalDistanceTravelled;
        double speed;
        double heartRate;
        double accumulatedCaloriesBurned;
        double instantaneousMets;
        double instantaneousCaloricBurnRate;
        ulong totalEventCountSpecificTrainer;
        double averagePowerSpecificTrainer;
        ulong totalUpdateEventCountTrainerTorque;
        double averagePowerTrainerTorque;
        ulong totalWheelTicks;
        ulong totalAccumulatedWheelPeriod;
        double averageTorqueTrainerTorque;
        double averageAngularVelocityTrainerTorque;
        double averageSpeedTrainerTorque;
        double totalDistanceTrainerTorque;
        /// <summary>
        /// This is in centimetres and feeds only the torque-page speed and distance figures. A
        /// value of 0 makes those figures 0.
        /// </summary>
        double wheelDiameter = 70; //cm
        /// <summary>
        /// The key counts packets parsed since the last reset and tags every event raised for the
        /// same packet.
        /// </summary>
        uint key;
        /// <summary>
        ///     This event is called whenever a sensor is found.
        /// </summary>
        public event Action<ushort, byte> SensorFound = (param0, param1) => {};
        /// <summary>
        ///     This event is called when the channel is opened or closed.
        /// </summary>
        public event Action<ChannelStatus> ChannelStatusChanged
        {
            add { slaveChannel.ChannelStatusChanged += value; }
            remove { slaveChannel.ChannelStatusChanged -= value; }
        }
        /// <summary>
        ///     This event is called whenever a data page is received.
        /// </summary>
        public event Action<DataPage, uint> DataPageReceived = (param0, param1) => {};
        /// <summary>
		///     This event is called whenever Any device sends a read page request message
		/// </summary>
		public event Action<RequestDataPage, uint> RequestDataPageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a manufacturer data page is received.
        /// </summary>
        public event Action<ManufacturerSpecificPage, uint> ManufacturerSpecificPageReceived = (param0, param1) => {};
		/// <summary>
		///     This event is called whenever a Manufacturer Identification Page is received
		/// </summary>
		public event Action<ManufacturerIdentificationPage, uint> ManufacturerIdentificationPageReceived = (param0, param1) => {};
		/// <summary>
		///     This event is called whenever a Product Information Page is received
		/// </summary>
		public event Action<ProductInformationPage, uint> ProductInformationPageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a Command Status Page is received
        /// </summary>
        public event Action<CommandStatusPage, uint> CommandStatusPageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a Calibration Response page is received
        /// </summary>
        public event Action<CalibrationPage, uint> CalibrationResponseReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a Calibration Progress page is received
        /// </summary>
        public event Action<CalibrationProgressPage, uint> CalibrationProgressReceived = (param0, param1) => {};
		/// <summary>
		///     This event is called whenever a temperature sub page is received
		/// </summary>
		public event Action<TemperatureSubPage, uint> TemperatureSubPageReceived = (param0, param1) => {};
		/// <summary>
		///     This event is called whenever a barometric pressure sub page is received
		/// </summary>
		public event Action<BarometricPressureSubPage, uint> BarometricPressureSubPageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a general fitness equipment page is received
        /// </summary>
        public event Action<GeneralFePage, uint> GeneralFePageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a general fitness equipment settings page is received
        /// </summary>
        public event Action<GeneralFeSettingsPage, uint> GeneralFeSettingsPageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a general fitness equipment metabolic page is received
        /// </summary>
        public event Action<GeneralFeMetabolicPage, uint> GeneralFeMetabolicPageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a Specific Trainer page is received
        /// </summary>
        public event Action<SpecificTrainerPage, uint> SpecificTrainerPageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a Specific Trainer Torque page is received
        /// </summary>
        public event Action<SpecificTrainerTorquePage, uint> SpecificTrainerTorquePageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a Specific Stationary Bike page is received
        /// </summary>
        public event Action<SpecificStationaryBikePage, uint> SpecificStationaryBikePageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a Fe Capabilities page is received
        /// </summary>
        public event Action<FeCapabilitiesPage, uint> FeCapabilitiesPageReceived = (param0, param1) => {};
        /// <summary>
        ///     This event is called whenever a control basic resistance page is received
        /// </summary>
        public event Action<ControlBasicResistancePage> ControlBasicResistancePageReceived = (param0) => {};
        /// <summary>
        ///     This event is called whenever a control target power page is received
        /// </summary>
        public event Action<ControlTargetPowerPage> ControlTargetPowerPageReceived = (param0) => {};
        /// <summary>
        ///     This event is called whenever a wind resistance page is received
        /// </summary>
        public event Action<ControlWindResistancePage> ControlWindResistancePageReceived = (param0) => {};
        /// <summary>
        ///     This event is called whenever a track resistance page is received
        /// </summary>
        public event Action<ControlTrackResistancePage> ControlTrackResistancePageReceived = (param0) => {};
        FeType feType = FeType.Treadmill;
        FeState feState = FeState.Asleep;
        #endregion

        #region properties

        /// <summary>
		///     Contains the messaging period and radio frequency parameters.
		///     </summary>
		[Category("ANT Channel Configuration")]
        [DisplayName("Channel Parameters")]
        [ExpandableObject]
        public SlaveChannelParameters<UInt16> ChannelParameters { get; private set; }

        /// <summary>
		///     Contains the assigned channel numbers for this profile.
		///     </summary>
		[Browsable(false)]
        public override byte[] ChannelNumbers
        {
            // A new one-element array is built on each call, holding this profile's single channel
            // number.
            get { return new[] { antChannel.getChannelNum() }; }
        }

        /// <summary>
        ///     Contains the persistent manufacturer identification page, null if nothing has been received.
        /// </summary>
        [Category("Common Pages")]
        [DisplayName("Manufacturer ID")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerIdentification
        {
            get { return manufacturerIdentification; }
            private set { Set(ref manufacturerIdentification, value); }
        }

        /// <summary>
        ///     Contains the persistent product information page, null if nothing has been received.
        /// </summary>
        [Category("Common Pages")]
        [DisplayName("Product Information")]
        [ExpandableObject]
        public ProductInformationPage ProductInformation
        {
            get { return productInformation; }
            private set { Set(ref productInformation, value); }
        }

        /// <summary>
        ///     Contains the persistent command status page, nul if nothing has been received.
        /// </summary>
        [Category("Common Pages")]
        [DisplayName("Command Status")]
        [ExpandableObject]
        public CommandStatusPage CommandStatus
        {
            get { return this.commandStatus; }
            private set { Set(ref commandStatus, value); }
        }

        /// <summary>
        ///     Contains the persistent general fitness equipment page, null if nothing has been received.
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("General FE")]
        [ExpandableObject]
        public GeneralFePage GeneralFe
        {
            get { return generalFe; }
            private set { Set(ref generalFe, value); }
        }

        /// <summary>
        ///     Contains the persistent general fitness equipment settings page, null if nothing has been received.
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("General FE Settings")]
        [ExpandableObject]
        public GeneralFeSettingsPage GeneralFeSettings
        {
            get { return generalFeSettings; }
            private set { Set(ref generalFeSettings, value); }
        }

        /// <summary>
        ///     Contains the persistent general fitness equipment metabolic page, null if nothing has been received.
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("General FE Metabolic")]
        [ExpandableObject]
        public GeneralFeMetabolicPage GeneralFeMetabolic
        {
            get { return generalFeMetabolic; }
            private set { Set(ref generalFeMetabolic, value); }
        }

        /// <summary>
        ///     Contains the persistent specific trainer page, null if nothing has been received.
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Specific Trainer")]
        [ExpandableObject]
        public SpecificTrainerPage SpecificTrainer
        {
            get { return specificTrainer; }
            private set { Set(ref specificTrainer, value); }
        }

        /// <summary>
        ///     Contains the persistent specific trainer torque page, null if nothing has been received.
        /// </summary>
        [Category("Data Pages")]
        [DisplayName("Specific Torque Trainer")]
        [ExpandableObject]
        public SpecificTrainerTorquePage SpecificTrainerTorque
        {
            get { return specificTrainerTorque; }
            private set { Set(ref specificTrainerTorque, value); }
        }

        /// <summary>
        ///     Contains the persistent Fe Capabilities page, null if nothing has been received.
        /// </summary>
        [Category("Configuration Pages")]
        [DisplayName("FE Capabilities")]
        [ExpandableObject]
        public FeCapabilitiesPage FeCapabilities
        {
            get { return feCapabilities; }
            private set { Set(ref feCapabilities, value); }
        }

        /// <summary>
        ///     Contains the persistent calibration response page, null if nothing has been received.
        /// </summary>
        [Category("Calibration Pages")]
        [DisplayName("Calibration Response")]
        [ExpandableObject]
        public CalibrationPage CalibrationResponse
        {
            get { return calibrationResponse; }
            private set { Set(ref calibrationResponse, value); }
        }

        /// <summary>
        ///     Contains the persistent calibration progress page, null if nothing has been received.
        /// </summary>
        [Category("Calibration Pages")]
        [DisplayName("Calibration Progress")]
        [ExpandableObject]
        public CalibrationProgressPage CalibrationProgress
        {
            get { return calibrationProgress; }
            private set { Set(ref calibrationProgress, value); }
        }

        /// <summary>
        ///     Contains the total elapsed time in seconds.
        /// </summary>
        [Category("Calculated Data - General FE")]
        [DisplayName("Total Elapsed Time (s)")]
        public double TotalElapsedTime
        {
            get { return totalElapsedTime; }
            private set { Set(ref totalElapsedTime, value); }
        }

        /// <summary>
        ///     Contains the total distance travelled in meters.
        /// </summary>
        [Category("Calculated Data - General FE")]
        [DisplayName("Total Distance Travelled (m)")]
        public double TotalDistanceTravelled
        {
            get { return totalDistanceTravelled; }
            private set { Set(ref totalDistanceTravelled, value); }
        }

        /// <summary>
        ///     Gets the Speed in m/s
        /// </summary>
        [Category("Calculated Data - General FE")]
        [DisplayName("Speed (m/s)")]
        public double Speed
        {
            get { return speed; }
            private set { Set(ref speed, value); }
        }

        /// <summary>
        ///     Contains the measured Heart rate in beats/min, computed from the measured heart rate value in the general FE page.
        /// </summary>
        [Category("Calculated Data - General FE")]
        [DisplayName("Heart Rate (bpm)")]
        public double HeartRate
        {
            get { return heartRate; }
            private set { Set(ref heartRate, value); }
        }

        
        /// <summary>
        ///     Contains the Instantaneous METs of the FE device in METs.
        /// </summary>
        [Category("Calculated Data - General FE Metabolic")]
        [DisplayName("Instantaneous METs")]
        public double InstantaneousMets
        {
            get { return instantaneousMets; }
            private set { Set(ref instantaneousMets, value); }
        }

        /// <summary>
        ///     Contains the Instantaneous Caloric burn rate of the FE device in kcal/hr.
        /// </summary>
        [Category("Calculated Data - General FE Metabolic")]
        [DisplayName("Instantaneous Caloric Burn Rate (kCal/hr)")]
        public double InstantaneousCaloricBurnRate
        {
            get { return instantaneousCaloricBurnRate; }
            private set { Set(ref instantaneousCaloricBurnRate, value); }
        }
        
        /// <summary>
        ///     Contains the total accumulated calories burned of the FE device in kCal.
        /// </summary>
        [Category("Calculated Data - General FE Metabolic")]
        [DisplayName("Accumulated Calories Burned (kCal)")]
        public double AccumulatedCaloriesBurned
        {
            get { return accumulatedCaloriesBurned; }
            private set { Set(ref accumulatedCaloriesBurned, value); }
        }

        /// <summary>
        ///     Contains the average power in Watts (Specific Trainer).
        /// </summary>
        [Category("Calculated Data - Specific Trainer")]
        [DisplayName("Average Power (W)")]
        public double AveragePowerSpecificTrainer
        {
            get { return averagePowerSpecificTrainer; }
            private set { Set(ref averagePowerSpecificTrainer, value); }
        }

        /// <summary>
        ///     Contains the total event count (Specific Trainer).
        /// </summary>
        [Category("Calculated Data - Specific Trainer")]
        [DisplayName("Total Event Count")]
        public ulong TotalEventCountSpecificTrainer
        {
            get { return totalEventCountSpecificTrainer; }
            private set { Set(ref totalEventCountSpecificTrainer, value); }
        }

        /// <summary>
        ///     Contains the total updated event counts (Trainer Torque).
        /// </summary>
        [Category("Calculated Data - Trainer Torque")]
        [DisplayName("Total Update Event Count")]
        public ulong TotalUpdateEventCountTrainerTorque
        {
            get { return totalUpdateEventCountTrainerTorque; }
            private set { Set(ref totalUpdateEventCountTrainerTorque, value); }
        }

        /// <summary>
        ///     Contains the total wheel tics (Trainer Torque).
        /// </summary>
        [Category("Calculated Data - Trainer Torque")]
        [DisplayName("Total Wheel Ticks")]
        public ulong TotalWheelTicks
        {
            get { return totalWheelTicks; }
            private set { Set(ref totalWheelTicks, value); }
        }

        /// <summary>
        ///     Contains the total accumulative wheel period (Trainer Torque).
        /// </summary>
        [Category("Calculated Data - Trainer Torque")]
        [DisplayName("Total Accumulated Wheel Period")]
        public ulong TotalAccumulatedWheelPeriod
        {
            get { return totalAccumulatedWheelPeriod; }
            private set { Set(ref totalAccumulatedWheelPeriod, value); }
        }

        /// <summary>
        ///     Contains the average torque (Trainer Torque).
        /// </summary>
        [Category("Calculated Data - Trainer Torque")]
        [DisplayName("Average Torque (Nm)")]
        public double AverageTorqueTrainerTorque
        {
            get { return averageTorqueTrainerTorque; }
            private set { Set(ref averageTorqueTrainerTorque, value); }
        }

        /// <summary>
        ///     Contains the average power (Trainer Torque).
        /// </summary>
        [Category("Calculated Data - Trainer Torque")]
        [DisplayName("Average Power (W)")]
        public double AveragePowerTrainerTorque
        {
            get { return averagePowerTrainerTorque; }
            private set { Set(ref averagePowerTrainerTorque, value); }
        }

        /// <summary>
        ///     A wheel diamater must be defined in order to calculate speed and distance, by default the wheelDiamater is set to 70cm.
        /// </summary>
        [Category("Configuration")]
        [DisplayName("Wheel Diameter (cm)")]
        public double WheelDiameter
        {
            get { return wheelDiameter; }
            set { Set(ref wheelDiameter, value); }
        }
        /// <summary>
        ///     Contains the Fitness Equipment type device as obtained by the General FE Page, has no effect if setting device type explicitly
        /// </summary>
        [Category("Device Information")]
        [DisplayName("FE Device Type")]
        public FeType FeType
        {
            get { return feType; }
            private set { Set(ref feType, value); }
        }

        /// <summary>
        ///     Contains the Fitness Equipment State as obtained by the General FE Page
        /// </summary>
        [Category("Device Information")]
        [DisplayName("FE State")]
        public FeState FeState
        {
            get { return feState; }
            private set { Set(ref feState, value); }
        }
        /// <summary>
        ///     Contains the bit indicating whether the device is in lap mode, as obtained by the General FE Page
        /// </summary>
        [Category("Device Information")]
        [DisplayName("Lap Toggle")]
        public bool LapToggle
        {
            get { return lapToggle; }
            private set { Set(ref lapToggle, value); }
        }

        /// <summary>
        /// Contains the Extended device number (Slave Device Number) combined from ANT Message ID 0x87 and Type Byte 
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Extended Device Number")]
        public uint ExtendedDeviceNumber
        {
            get { return extendedDeviceNumber; }
            private set { Set(ref extendedDeviceNumber, value); }
        }
        #endregion

        /// <summary>
		///     The FitnessEquipmentDisplay constructor.
		/// </summary>
		/// <param name="channel" type="ANT_Channel">
		///     <para>
		///         Channel class from the ANT .NET wrapper.
		///     </para>
		/// </param>
		/// <param name="network" type="Network">
		///     <para>
		///         Initialized ANT Network class used by this channel.
		///     </para>
		/// </param>
		public FitnessEquipmentDisplay(ANT_Channel channel, Network network)
        {
            antChannel = channel;
            ChannelParameters = new SlaveChannelParameters<ushort>();
            // 8192 is the channel period in 1/32768 s ticks, which is 4 messages per second.
            ChannelParameters.ChannelPeriod = 8192;
            ChannelParameters.DeviceType = FitnessEquipment.DeviceType;
            ChannelParameters.RadioFrequency = network.RadioFrequency;
            slaveChannel = new BroadcastAntSlave<ushort>(ChannelParameters, antChannel, network);
            LogSources.Add(slaveChannel); // Add the slave channel as a log source

            slaveChannel.ReceivedDataPacket += HandleReceiveMessage;
            slaveChannel.SensorFound += HandleSensorFound;

            pageSender = new PageSenderSlave(slaveChannel);
            LogSources.Add(pageSender); // Add the page sender as a log source

            pageParser = new PageParser();
            pageParser.AddPage(new ManufacturerIdentificationPage());
            pageParser.AddPage(new ProductInformationPage());
            pageParser.AddPage(new CommandStatusPage());
            pageParser.AddPage(new RequestDataPage());
            pageParser.AddPage(new CalibrationPage());
            pageParser.AddPage(new CalibrationProgressPage());
            pageParser.AddPage(new GeneralFePage());
            pageParser.AddPage(new GeneralFeSettingsPage());
            pageParser.AddPage(new GeneralFeMetabolicPage());
            pageParser.AddPage(new SpecificTrainerPage());
            pageParser.AddPage(new SpecificTrainerTorquePage());
            pageParser.AddPage(new SpecificStationaryBikePage());
            pageParser.AddPage(new FeCapabilitiesPage());
            pageParser.AddPage(new ControlBasicResistancePage());
            pageParser.AddPage(new ControlTargetPowerPage());
            pageParser.AddPage(new ControlWindResistancePage());
            pageParser.AddPage(new ControlTrackResistancePage());
            // Page 84 is registered as a sub-paged page before its sub pages, so that the sub page
            // registrations below have a parent to attach to.
            pageParser.AddSubPagedDataPage(84);
            pageParser.AddSubPage(84, new TemperatureSubPage());
            pageParser.AddSubPage(84, new BarometricPressureSubPage());

            // Manufacturer-specific pages are let through, so they reach the
            // ManufacturerSpecificPage handler instead of failing to parse.
            pageParser.AllowManufacturerSpecificPages = true;
            // This is set before ResetCalculations. The reset does not touch type or state, so
            // these stay as the starting values until a page arrives.
            FeType = FeType.General;
            FeState = FeState.Ready;
            // This starts every cached page at null and every accumulator empty. The first-use log
            // messages in the handlers rely on the null start.
            ResetCalculations();
        }

        /// <summary>
        ///     Starts the search/track as a slave.
        /// </summary>
        public void TurnOn()
        {
            // Queued sends from a previous session are dropped before reopening, so stale commands
            // are not sent to a new device.
            pageSender.CancelPendingSends();
            // The reset comes before Open, so no page from the new session is merged into totals
            // from the last one.
            ResetCalculations();
            slaveChannel.Open();
        }

        /// <summary>
        ///     Stops search/track as a slave.
        /// </summary>
        public void TurnOff()
        {
            slaveChannel.Close();
        }

        /// <summary>
        ///     Sends a calibration request messages to the specified device.
        /// </summary>
        /// <param name="request"></param>
        public void SendCalibrationRequest(CalibrationPage request)
        {
            LogEvent("Sending calibration request: \n Zero Offset Requested:" + request.CalibrationRequestResponse.ZeroOffsetCalibration + " \n Spin-down Requested:" + request.CalibrationRequestResponse.SpindownCalibration);
            pageSender.SendPage(request);
        }
        /// <summary>
        ///     Sends a user configuration page to the specified device.
        /// </summary>
        /// <param name="page"></param>
        [PropertyDefaultValue(typeof(UserConfigurationPage), "BikeWeight", 200)]
        [PropertyDefaultValue(typeof(UserConfigurationPage), "GearRatio", 0)]
        [PropertyDefaultValue(typeof(UserConfigurationPage), "UserWeight", 7500)]
        [PropertyDefaultValue(typeof(UserConfigurationPage), "WheelDiameter", 70)]
        public void SendUserConfiguration(UserConfigurationPage page)
        {
            // The user weight counts in 0.01 kg units and the bike weight in 0.05 kg units, so the
            // defaults of 7500 and 200 become 75 kg and 10 kg. The gear ratio counts in 0.03
            // units. The wheel diameter is logged as it stands.
            LogEvent("Sending User Configuration Page\n User Weight: " + (page.UserWeight * 0.01).ToString() +" kg\n Bike Weight: " + (page.BikeWeight * 0.05).ToString() + " kg\n Wheel Diamter: " + page.WheelDiameter.ToString() + " cm\n Gear Ratio: " + (page.GearRatio * 0.03));
            pageSender.SendPage(page);
        }
        /// <summary>
        ///     Sends a Data Page Request message to the specified device 
        /// </summary>
        /// <param name="request"></param>
        [PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 71)]
        [PropertyDefaultValue(typeof(RequestDataPage), "SlaveSerialNumber", 65535)]
        [PropertyDefaultValue(typeof(RequestDataPage), "DescriptorByte1", 255)]
        [PropertyDefaultValue(typeof(RequestDataPage), "CommandType", MelmeTec.Profiles.Common.Common.CommandType.RequestDataPage)]
        [PropertyDefaultValue(typeof(RequestDataPage), "DescriptorByte2", 255)]
        [PropertyDefaultValue(typeof(RequestDataPage), "UseAck", false)]
        public void SendDataPageRequest(RequestDataPage request)
        {
            LogEvent("Requesting page: " + request.RequestedPageNumber);
            pageSender.SendPage(request);
        }

        /// <summary>
        ///     Sends a Basic Resistance message to the FE device.
        /// </summary>
        /// <param name="command"></param>
        public void SendBasicResistance(ControlBasicResistancePage command)
        {
            LogEvent("Sending Basic Resistance Command");
            pageSender.SendPage(command);
        }

        /// <summary>
        ///     Sends a Target Power message to the FE device.
        /// </summary>
        /// <param name="command"></param>
        public void SendTargetPower(ControlTargetPowerPage command)
        {
            LogEvent("Sending Target Power Command");
            pageSender.SendPage(command);
        }

        /// <summary>
        ///     Sends a Wind Resistance message to the FE device.
        /// </summary>
        /// <param name="command"></param>
        [PropertyDefaultValue(typeof(ControlWindResistancePage), "DraftingFactor", 100)]
        [PropertyDefaultValue(typeof(ControlWindResistancePage), "WindSpeed", 127)]
        [PropertyDefaultValue(typeof(ControlWindResistancePage), "WindResistanceCoefficient", 51)]
        public void SendWindResistance(ControlWindResistancePage command)
        {
            LogEvent("Sending Wind Resistance Command");
            pageSender.SendPage(command);
        }

        /// <summary>
        ///     Sends a Track Resistance message to the FE device.
        /// </summary>
        /// <param name="command"></param>
        [PropertyDefaultValue(typeof(ControlTrackResistancePage), "RollingResistanceCoefficient", 80)]
        [PropertyDefaultValue(typeof(ControlTrackResistancePage), "Grade", 20000)]
        public void SendTrackResistance(ControlTrackResistancePage command)
        {
            LogEvent("Sending Track Resistance Command");
            pageSender.SendPage(command);
        }

        internal override void Close()
        {
            TurnOff();
            // The channel is closed before it is disposed.
            slaveChannel.Dispose();
        }

        #region handle data

        void HandleSensorFound(ushort deviceNumber, byte txType)
        {
            // The extended number packs the two device number bytes with the high nibble of the
            // transmission type as byte 2, and byte 3 is 0. Example: device 0x1234 with type 0x55
            // gives 0x00051234.
            ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0(deviceNumber), BitManipulation.GetByte1(deviceNumber), BitManipulation.GetHighNibble(txType), 0);
            // The property above is set before subscribers are raised, so handlers already see the
            // new extended number.
            SensorFound(deviceNumber, txType);
        }
        void HandleReceiveMessage(byte[] rxBuffer)
        {
            try
            {
                // The sender sees every packet first, since it sends its next copy or queued page
                // on each one received.
                pageSender.HandleReceive(rxBuffer);
                // The page's runtime type chooses the HandlePage overload through dynamic
                // dispatch. A page type with no matching overload throws, and the catch below logs
                // it.
                dynamic receivedPage = pageParser.Parse(rxBuffer);
                // The key is bumped once per parsed packet before any handler runs. Every event
                // raised for this packet therefore carries the same key.
                key++;
                HandlePage(receivedPage);
                // The generic event is raised after the specific handling, so its subscribers see
                // the derived properties already updated.
                DataPageReceived(receivedPage, key);
            }
            catch (Exception ex)
            {
                // Parse or handler failures are logged and swallowed, so one bad packet does not
                // stop reception. Any exception thrown by a subscriber is swallowed the same way.
                LogEvent("Error: " + ex.Message);
            }
        }
        void HandlePage(ManufacturerSpecificPage receivedPage)
        {
			LogEvent("Received manufacturer specific page " + receivedPage.DataPageNumber);
			ManufacturerSpecificPageReceived(receivedPage, key);
        }

        void HandlePage(SubPagedDataPage receivedPage)
        {
			// Each sub page is dispatched by its runtime type. Either slot may be null when the
			// page carries only one sub page, so each is checked on its own.
			dynamic subPage1 = receivedPage.SubPage1;
			dynamic subPage2 = receivedPage.SubPage2;
			if (subPage1 != null)
				HandleSubPage(subPage1);
			if (subPage2 != null)
				HandleSubPage(subPage2);
        }

        void HandleSubPage(TemperatureSubPage receivedSubPage)
        {
            LogEvent("Received Temperature Sub Page  (SubField Data Common Page)");
            LogEvent("Temperature : " + receivedSubPage.Temperature + " degrees Celsius");
            TemperatureSubPageReceived(receivedSubPage, key);
        }

        void HandleSubPage(BarometricPressureSubPage receivedSubPage)
        {
            LogEvent("Received Barometric Pressure Sub Page (SubField Data Common Page)");
            LogEvent("Barometric Pressure: " + receivedSubPage.BarometricPressure + " kPA");
            BarometricPressureSubPageReceived(receivedSubPage, key);
        }

        void HandlePage(RequestDataPage receivedPage)
        {
            LogEvent("Received request for page " + receivedPage.RequestedPageNumber);
            RequestDataPageReceived(receivedPage, key);
        }

        void HandlePage(ManufacturerIdentificationPage receivedPage)
        {
            LogEvent("Received Manufacturer ID page");
            ManufacturerIdentification = receivedPage;
            ManufacturerIdentificationPageReceived(ManufacturerIdentification, key);
        }

        void HandlePage(ProductInformationPage receivedPage)
        {
            LogEvent("Received Product Information page");
            ProductInformation = receivedPage;
            ProductInformationPageReceived(ProductInformation, key);
        }

        void HandlePage(CommandStatusPage receivedPage)
        {
            LogEvent("Received Command Status page\n Last Received Command ID: " +receivedPage.LastReceivedCommandID);
            CommandStatus = receivedPage;
            CommandStatusPageReceived(CommandStatus, key);
        }

        void HandlePage(CalibrationPage receivedPage)
        {
            CalibrationResponse = receivedPage;
            CalibrationResponseReceived(CalibrationResponse, key);
            LogEvent("Calibration Response Received \n Zero Offset Success:" + receivedPage.CalibrationRequestResponse.ZeroOffsetCalibration + " \n Spin-down Success:" + receivedPage.CalibrationRequestResponse.SpindownCalibration);
        }

        void HandlePage(CalibrationProgressPage receivedPage)
        {
            CalibrationProgress = receivedPage;
            CalibrationProgressReceived(CalibrationProgress, key);
            LogEvent("Calibration in Progress Page Received \n Zero Offset Requested:" + receivedPage.CalibrationStatus.ZeroOffsetCalibration + " \n Spin-down Requested:" + receivedPage.CalibrationStatus.SpindownCalibration);
        }

        void HandlePage(FeCapabilitiesPage receivedPage)
        {
            FeCapabilities = receivedPage;
            FeCapabilitiesPageReceived(FeCapabilities, key);
            LogEvent("Received FE Capabilities Page\n Maximum Resistance: " + FeCapabilities.MaximumResistance + "N\n Basic Resistance Mode Support: " + FeCapabilities.FeCapabilities.BasicResistanceModeSupported.ToString() +
                "\n Target Power Mode Support: " + FeCapabilities.FeCapabilities.TargetPowerModeSupported.ToString() + "\n Simulation Mode Support: " + FeCapabilities.FeCapabilities.SimulationModeSupported.ToString() + "\n");  
        }

        void HandlePage(GeneralFePage receivedPage)
        {
            // A null cached page means this is the first General FE page since the last reset, so
            // the usage is logged only once per session.
            if (GeneralFe == null)
            {
                LogEvent("FE is using the General FE page");  
            }
            GeneralFe = receivedPage;
            // The calculations run before the event, so subscribers read this page's values.
            UpdateGeneralFeCalculations(GeneralFe);
            GeneralFePageReceived(GeneralFe, key);
        }

        void HandlePage(GeneralFeSettingsPage receivedPage)
        {
            LogEvent("Received General FE Settings Page");
            GeneralFeSettings = receivedPage;
            UpdateGeneralFeSettingsCalculations(GeneralFeSettings);
            GeneralFeSettingsPageReceived(GeneralFeSettings, key);
        }

        void HandlePage(GeneralFeMetabolicPage receivedPage)
        {
            if (GeneralFeMetabolic == null)
            {
                LogEvent("FE is using the General FE Metabolic page");
            }
            GeneralFeMetabolic = receivedPage;
            UpdateGeneralFeMetabolicCalculations(receivedPage);
            GeneralFeMetabolicPageReceived(GeneralFeMetabolic, key);
        }

        void HandlePage(SpecificTrainerPage receivedPage)
        {
            if (SpecificTrainer == null)
            {
                LogEvent("FE is using the Specific Trainer page");
            }
            SpecificTrainer = receivedPage;
            UpdateSpecificTrainerCalculations(receivedPage);
            SpecificTrainerPageReceived(SpecificTrainer, key);
        }

        void HandlePage(SpecificTrainerTorquePage receivedPage)
        {
            if (SpecificTrainerTorque == null)
            {
                LogEvent("FE is using the Specific Trainer Torque page");
            }
            SpecificTrainerTorque = receivedPage;
            UpdateSpecificTrainerTorqueCalculations(receivedPage);
            SpecificTrainerTorquePageReceived(SpecificTrainerTorque, key);
        }

        void HandlePage(SpecificStationaryBikePage receivedPage)
        {
            LapToggle = receivedPage.Lap;
            FeState = receivedPage.State;
            SpecificStationaryBikePageReceived(receivedPage, key);
        }

        void HandlePage(ControlBasicResistancePage receivedPage)
        {
            ControlBasicResistancePageReceived(receivedPage);
            // Total resistance counts in 0.5 % units. For example, 200 becomes 100 %.
            double totalResistance = receivedPage.TotalResistance * 0.5;
            LogEvent("Received Basic Resistance Page");
            LogEvent("Total Resistance: " + totalResistance + "%");
        }

        void HandlePage(ControlTargetPowerPage receivedPage)
        {
            ControlTargetPowerPageReceived(receivedPage);
            // Target power counts in 0.25 W units. For example, 800 becomes 200 W.
            double targetPower = receivedPage.TargetPower * 0.25;
            LogEvent("Received Target Power Page");
            LogEvent("Target Power: " + targetPower + "W");
        }

        void HandlePage(ControlWindResistancePage receivedPage)
        {
            ControlWindResistancePageReceived(receivedPage);
            // The coefficient counts in 0.01 kg/m units, so the send default of 51 becomes 0.51
            // kg/m.
            double windResistanceCoefficient = receivedPage.WindResistanceCoefficient * 0.01;
            // Wind speed is offset by 127, so the send default of 127 means 0 km/h, and 0 means
            // -127 km/h.
            double windSpeed = receivedPage.WindSpeed - 127;
            // The drafting factor counts in 0.01 units, so the send default of 100 means 1.00.
            double draftingFactor = receivedPage.DraftingFactor * 0.01;
            LogEvent("Received Wind Resistance Page");
            LogEvent("Received Wind Resistance page: \n Wind Resistance Coefficient: " + windResistanceCoefficient + "kg/m \n Wind Speed: " + windSpeed + "km/hr \n Drafting Factor: " + draftingFactor);
        }

        void HandlePage(ControlTrackResistancePage receivedPage)
        {
            ControlTrackResistancePageReceived(receivedPage);
            // Grade counts in 0.01 % units offset by -200 %. For example, the send default of
            // 20000 means 0 %.
            double grade = receivedPage.Grade * 0.01 - 200;
            // Rolling resistance counts in 5e-5 units. For example, the send default of 80 becomes
            // 0.004.
            double rollingResistanceCoefficient = receivedPage.RollingResistanceCoefficient * 5e-05;
            LogEvent("Received Track Resistance page:\n Grade: " + grade + "%\n Rolling Resistance Coefficient: " + rollingResistanceCoefficient);
        }

        void UpdateGeneralFeCalculations(GeneralFePage receivedPage)
        {
            distanceTravelledAccumulator.Accumulate(receivedPage.DistanceTraveled);
            elapsedTimeAccumulator.Accumulate(receivedPage.ElapsedTime);

            // Elapsed time counts in 0.25 s units. For example, 400 accumulated units become 100
            // s. The accumulator extends the one-byte field past its wrap at 255.
            TotalElapsedTime = elapsedTimeAccumulator.Value * 0.25;
            // Distance is taken as the accumulated metre count with no scaling. It keeps growing
            // across wraps of the byte field.
            TotalDistanceTravelled = distanceTravelledAccumulator.Value;

            // Speed counts in 0.001 m/s units. For example, 5000 becomes 5.0 m/s.
            Speed = receivedPage.Speed * 0.001;
            HeartRate = receivedPage.HeartRate;

            // The equipment type is overwritten on every General FE page. This replaces the
            // General value that the constructor sets.
            FeType = receivedPage.EquipmentType;
            LapToggle = receivedPage.LapToggle;
            FeState = receivedPage.State;
        }

        void UpdateGeneralFeSettingsCalculations(GeneralFeSettingsPage receivedPage)
        {
            LapToggle = receivedPage.LapToggle;
            FeState = receivedPage.State;
        }

        void UpdateGeneralFeMetabolicCalculations(GeneralFeMetabolicPage receivedPage)
        {
            caloriesBurnedAccumulator.Accumulate(receivedPage.Calories);

            // The value shown includes this page's calories.
            if (receivedPage.Capabilities.AccumulatedCalories)
            {
                AccumulatedCaloriesBurned = caloriesBurnedAccumulator.Value;
            }
            else
            {
                // When the device reports that it does not accumulate calories, the total is
                // forced to 0. The accumulator is still fed above.
                AccumulatedCaloriesBurned = 0;  
            }

            // The METs field counts in 0.01 units. For example, 1000 becomes 10.0 METs.
            InstantaneousMets = receivedPage.MetabolicEquivalents * 0.01;
            // The caloric burn rate counts in 0.1 kcal/h units. For example, 3500 becomes 350
            // kcal/h.
            InstantaneousCaloricBurnRate = receivedPage.CaloricBurnRate * 0.1;

            LapToggle = receivedPage.LapToggle;
            FeState = receivedPage.State;
        }

        void UpdateSpecificTrainerCalculations(SpecificTrainerPage receivedPage)
        {
            eventCountAccumulator.Accumulate(receivedPage.EventCount);
            powerAccumulator.Accumulate(receivedPage.AccumulatedPower);

            // The average is computed only when the event count has advanced. Repeated pages with
            // the same count would otherwise divide by zero and lose the last good value.
            if (eventCountAccumulator.Delta != 0)
            {
                // Mean power per event over the interval, using the rollover-aware deltas.
                // Example: power delta 500 W over 2 events gives 250 W.
                AveragePowerSpecificTrainer = (double)powerAccumulator.Delta / (double)eventCountAccumulator.Delta;
            }

            TotalEventCountSpecificTrainer = eventCountAccumulator.Value;

            LapToggle = receivedPage.LapToggle;
            FeState = receivedPage.State;
        }

        void UpdateSpecificTrainerTorqueCalculations(SpecificTrainerTorquePage receivedPage)
        {
            trainerTorqueEventCountAccumulator.Accumulate(receivedPage.EventCount);
            wheelTicksAccumulator.Accumulate(receivedPage.WheelTicks);
            wheelPeriodAccumulator.Accumulate(receivedPage.WheelPeriod);
            trainerTorqueAccumulator.Accumulate(receivedPage.AccumulatedTorque);

            // The wheel ticks delta is what gates all four averages. A page with no new ticks
            // keeps the previous averages rather than dropping them to zero.
            if (wheelTicksAccumulator.Delta != 0)
            {
                // Average speed over the interval in which the wheel ticked. The wheel period
                // counts in 1/2048 s units, so 2048 turns it into seconds, and dividing by 1000
                // rescales the product. Example: diameter 70, one event, period delta 2048 gives
                // 113.097 * 70 * 2048 / 2048000 ≈ 7.92. The result only goes into a private field
                // that no property exposes.
                averageSpeedTrainerTorque = 113.09733552923255 * WheelDiameter * 2048d * trainerTorqueEventCountAccumulator.Delta / ((wheelPeriodAccumulator.Delta)*1000); 
                // Angular velocity from event count delta over wheel period delta. Example: one
                // event and a period delta of 2048 give about 6.28 rad/s, one full turn per
                // second. A period delta of 0 with a nonzero tick delta makes this Infinity or
                // NaN, because double division does not throw.
                averageAngularVelocityTrainerTorque = 12867.963509103793 * trainerTorqueEventCountAccumulator.Delta / (wheelPeriodAccumulator.Delta);
                // Accumulated torque counts in 1/32 Nm units, so torque delta divided by 32 times
                // event delta gives the mean torque per event. Example: torque delta 640 over 2
                // events gives 640 / 64 = 10 Nm. This runs only when the wheel ticks delta is
                // nonzero, so the last value stays in place while the wheel is stopped.
                AverageTorqueTrainerTorque = (trainerTorqueAccumulator.Delta)/(32d * trainerTorqueEventCountAccumulator.Delta);
                // Power is torque times angular velocity, with the 2048 period scale and the 1/32
                // torque scale folded into one constant. Example: torque delta 640 with period
                // delta 2048 gives 402.12 * 640 / 2048 ≈ 125.7 W.
                AveragePowerTrainerTorque = 402.1238596594935 * trainerTorqueAccumulator.Delta / wheelPeriodAccumulator.Delta;
            }
            TotalWheelTicks = wheelTicksAccumulator.Value;
            TotalUpdateEventCountTrainerTorque = trainerTorqueEventCountAccumulator.Value;
            TotalAccumulatedWheelPeriod = wheelPeriodAccumulator.Value;
            
           // Distance in metres is ticks times circumference in cm, then times 10 / 1000. For
           // example, 70 cm * π * 10 * 100 ticks / 1000 ≈ 219.9 m. The value is stored only in a
           // private field.
           totalDistanceTrainerTorque = wheelDiameter*Math.PI* 10*wheelTicksAccumulator.Value/1000;
        }
        #endregion

        void ResetCalculations()
        {
            // Restarting the key at 0 means the first packet after a reset gets key 1.
            key = 0;
            // common pages
            ManufacturerIdentification = null;
            ProductInformation = null;
            CalibrationResponse = null;
            CalibrationProgress = null;

            // config pages
            FeCapabilities = null;

            // data pages
            GeneralFe = null;
            GeneralFeMetabolic = null;
            GeneralFeSettings = null;
            SpecificTrainer = null;
            SpecificTrainerTorque = null;
            CommandStatus = null;

            // general fe
            TotalElapsedTime = 0;
            TotalDistanceTravelled = 0;
            Speed = 0;
            HeartRate = 0;
            elapsedTimeAccumulator.Reset();
            distanceTravelledAccumulator.Reset();

            // metabolic
            InstantaneousMets = 0;
            InstantaneousCaloricBurnRate=0;
            AccumulatedCaloriesBurned = 0;
            caloriesBurnedAccumulator.Reset();

            // specific trainer
            AveragePowerSpecificTrainer = 0;
            TotalEventCountSpecificTrainer = 0;
            eventCountAccumulator.Reset();
            powerAccumulator.Reset();

            // trainer torque
            TotalUpdateEventCountTrainerTorque = 0;
            // These fields have no property setter, so they are cleared directly and raise no
            // change notice.
            averageSpeedTrainerTorque = 0;
            totalDistanceTrainerTorque = 0;
            TotalWheelTicks = 0;
            TotalAccumulatedWheelPeriod = 0;
            wheelTicksAccumulator.Reset();
            wheelPeriodAccumulator.Reset();
            averageAngularVelocityTrainerTorque = 0;
            AverageTorqueTrainerTorque = 0;
            AveragePowerTrainerTorque = 0;
            trainerTorqueEventCountAccumulator.Reset();
            trainerTorqueAccumulator.Reset();
        }
    }
}
