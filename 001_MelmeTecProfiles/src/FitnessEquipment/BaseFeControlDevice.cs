/*
 * Models the fitness-equipment side that accepts control commands: received broadcast buffers are
 * parsed into typed pages, routed by runtime type to a HandlePage overload, and then announced
 * through events. Each control page stores the latest setpoint, switches the training mode and
 * rewrites a shared command status page whose sequence number grows with every command. Data page
 * requests are answered by looking the requested page up in the requestee and transmitting it
 * through the page sender on the master channel. Subclasses supply the handling of user
 * configuration and calibration pages. The extended device number is recomputed whenever the
 * channel's device number or transmission type changes.
 */
using System;
using System.ComponentModel;
using ANT_Managed_Library;
using MelmeTec.Profiles;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using CommandStatus = MelmeTec.Profiles.Common.CommandStatusPage;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;

namespace MelmeTec.Profiles.FitnessEquipment
{
    public abstract class BaseFeControlDevice : BaseFeDevice
    {
        #region Fields

        /// <summary>
        /// Written only by the control page handlers: basic resistance, target power, or simulation
        /// for both wind and track pages.
        /// </summary>
        TrainingMode _trainingMode;
        CalibrationPage _calibrationRequest;
        UserConfigurationPage _userConfiguration;
        ControlBasicResistancePage _controlBasicResistance;
        ControlTargetPowerPage _controlTargetPower;
        ControlTrackResistancePage _controlTrackResistance;
        ControlWindResistancePage _controlWindResistance;
        /// <summary>
        /// Cached value kept current by UpdateExtendedDeviceNumber; it is not recomputed on read.
        /// </summary>
        uint _extendedDeviceNumber;
        /// <summary>
        /// Incremented by UpdateCommandStatus before use. Only its low byte reaches the status page
        /// through the byte cast, so the page wraps every 256 commands while this counter keeps
        /// going.
        /// </summary>
        ushort _commandSequenceNumber;
        bool _autoCalibrationResponseEnabled;

        /// <summary>
        /// Knows the seven page types registered in the constructor plus manufacturer-specific
        /// pages; the concrete type it returns decides which HandlePage overload runs.
        /// </summary>
        internal readonly PageParser dataPageParser;
        /// <summary>
        /// Answers data page requests with the page instances registered through AddPage or
        /// AddProfileSpecificRequest. Because instances are registered rather than copies, later
        /// changes to them show up in replies.
        /// </summary>
        internal readonly PageRequestee requestee;
        /// <summary>
        /// Built on the base class's master channel; TurnOn cancels anything still queued in it.
        /// </summary>
        internal readonly PageSenderMaster pageSender;

        #endregion Fields

        #region Properties

        #region (Get/Set) Immediate Action

        [Category("Transmission Pattern")]
        [DisplayName("Data Page Requests Enabled")]
        public bool DataPageRequestsEnabled
        {
            // The property has no backing field of its own: Set writes by ref straight into the
            // requestee's flag, so the change notification and the requestee share one value.
            get { return requestee.DataPageRequestEnabled; }
            set { Set(ref requestee.DataPageRequestEnabled, value, "DataPageRequestsEnabled"); }
        }

        [Category("Control Operation")]
        [DisplayName("Training Mode")]
        public TrainingMode TrainingMode
        {
            get { return _trainingMode; }
            // Set from outside only by the control page handlers below.
            protected set { Set(ref _trainingMode, value, "TrainingMode"); }
        }

        [Category("Control Operation")]
        [DisplayName("Command Sequence Number")]
        public ushort CommandSequenceNumber
        {
            get { return _commandSequenceNumber; }
            protected set { Set(ref _commandSequenceNumber, value, "CommandSequenceNumber"); }
        }

        /// <summary>
        /// Created once in the constructor and registered with the requestee, so requests for it
        /// return this same instance; the private setter raises no change notification.
        /// </summary>
        [Category("Configuration (On Demand)")]
        [DisplayName("FE Capabilities")]
        [ExpandableObject]
        public FeCapabilitiesPage FeCapabilities { get; private set; }

        [Category("Configuration (On Demand)")]
        [DisplayName("User Configuration")]
        [ExpandableObject]
        public UserConfigurationPage UserConfiguration
        {
            get { return _userConfiguration; }
            protected set { Set(ref _userConfiguration, value, "UserConfiguration"); }
        }

        #endregion (Get/Set) Immediate Action

        #region Control Parameters

        [Category("Control")]
        [DisplayName("Basic Resistance")]
        [ExpandableObject]
        public ControlBasicResistancePage ControlBasicResistance
        {
            get { return _controlBasicResistance; }
            protected set { Set(ref _controlBasicResistance, value, "ControlBasicResistance"); }
        }

        [Category("Control")]
        [DisplayName("Target Power")]
        [ExpandableObject]
        public ControlTargetPowerPage ControlTargetPower
        {
            get { return _controlTargetPower; }
            protected set { Set(ref _controlTargetPower, value, "ControlTargetPower"); }
        }

        [Category("Control")]
        [DisplayName("Track Resistance")]
        [ExpandableObject]
        public ControlTrackResistancePage ControlTrackResistance
        {
            get { return _controlTrackResistance; }
            protected set { Set(ref _controlTrackResistance, value, "ControlTrackResistance"); }
        }

        [Category("Control")]
        [DisplayName("Wind Resistance")]
        [ExpandableObject]
        public ControlWindResistancePage ControlWindResistance
        {
            get { return _controlWindResistance; }
            protected set { Set(ref _controlWindResistance, value, "ControlWindResistance"); }
        }

        #endregion Control Parameters

        #region (Get/Set) Calibration

        [Category("Calibration")]
        [DisplayName("Auto Calibration Response Enabled")]
        public bool AutoCalibrationResponseEnabled
        {
            get { return _autoCalibrationResponseEnabled; }
            set { Set(ref _autoCalibrationResponseEnabled, value, "AutoCalibrationResponseEnabled"); }
        }

        [Category("Calibration")]
        [DisplayName("Calibration Request")]
        [ExpandableObject]
        public CalibrationPage CalibrationRequest
        {
            get { return _calibrationRequest; }
            protected set { Set(ref _calibrationRequest, value, "CalibrationRequest"); }
        }

        [Category("Calibration")]
        [DisplayName("Calibration Response")]
        [ExpandableObject]
        public CalibrationPage CalibrationResponse { get; private set; }

        /// <summary>
        /// Registered with the requestee in the constructor, so it can be requested like the
        /// configuration pages.
        /// </summary>
        [Category("Calibration")]
        [DisplayName("Calibration in Progress")]
        [ExpandableObject]
        public CalibrationProgressPage CalibrationProgress { get; private set; }

        #endregion (Get/Set) Calibration

        #region (Get/Set) Common FE Pages

        /// <summary>
        /// One instance for the object's lifetime: UpdateCommandStatus and the control handlers
        /// mutate it in place, and the requestee serves it directly.
        /// </summary>
        [Category("Common Data")]
        [DisplayName("Command Status")]
        [ExpandableObject]
        public CommandStatus CommandStatus { get; private set; }

        #endregion (Get/Set) Common FE Pages

        #region Calculated Data

        /// <summary>
        /// The full Device Number used in communication. This is calculated by combining the device number with transmission types.
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Extended Device Number")]
        public uint ExtendedDeviceNumber
        {
            get { return _extendedDeviceNumber; }
            private set { Set(ref _extendedDeviceNumber, value, "ExtendedDeviceNumber"); }
        }

        #endregion Calculated Data

        #endregion Properties

        #region Events

        #region Low level access

        /// <summary>
        /// Every event starts with an empty handler, so the HandlePage methods can raise them
        /// directly without a null check.
        /// </summary>
        public event Action PreEncode = delegate { };
        public event Action<Byte[]> PreSendBroadcast = delegate { };

        #endregion Low level access

        public event Action<DataPage> DataPageReceived = delegate { };
        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = delegate { };
        public event Action<RequestDataPage> RequestDataPageReceived = delegate { };

        public event Action<ControlBasicResistancePage> ControlBasicResistancePageReceived = delegate { };
        public event Action<ControlTargetPowerPage> ControlTargetPowerPageReceived = delegate { };
        public event Action<ControlWindResistancePage> ControlWindResistancePageReceived = delegate { };
        public event Action<ControlTrackResistancePage> ControlTrackResistancePageReceived = delegate { };
        public event Action<UserConfigurationPage> UserConfigurationPageReceived = delegate { };

        public event Action<CalibrationPage> CalibrationPageReceived = delegate { };

        #region Event Wrappers

        /// <summary>
        /// The wrappers are virtual so subclasses can intercept raising. The HandlePage methods in
        /// this class invoke the events directly instead of going through these wrappers.
        /// </summary>
        protected virtual void OnPreEncode()
        {
            if (PreEncode != null)
                PreEncode();
        }

        protected virtual void OnPreSendBroadcast(Byte[] txBuffer)
        {
            if (PreSendBroadcast != null)
                PreSendBroadcast(txBuffer);
        }

        protected virtual void OnDataPageReceived(DataPage page)
        {
            if (DataPageReceived != null)
                DataPageReceived(page);
        }

        protected virtual void OnManufacturerSpecificPageReceived(ManufacturerSpecificPage page)
        {
            if (ManufacturerSpecificPageReceived != null)
                ManufacturerSpecificPageReceived(page);
        }

        protected virtual void OnRequestDataPageReceived(RequestDataPage page)
        {
            if (RequestDataPageReceived != null)
                RequestDataPageReceived(page);
        }

        protected virtual void OnControlBasicResistancePageReceived(ControlBasicResistancePage page)
        {
            if (ControlBasicResistancePageReceived != null)
                ControlBasicResistancePageReceived(page);
        }

        protected virtual void OnControlTargetPowerPageReceived(ControlTargetPowerPage page)
        {
            if (ControlTargetPowerPageReceived != null)
                ControlTargetPowerPageReceived(page);
        }

        protected virtual void OnControlWindResistancePageReceived(ControlWindResistancePage page)
        {
            if (ControlWindResistancePageReceived != null)
                ControlWindResistancePageReceived(page);
        }

        protected virtual void OnControlTrackResistancePageReceived(ControlTrackResistancePage page)
        {
            if (ControlTrackResistancePageReceived != null)
                ControlTrackResistancePageReceived(page);
        }

        protected virtual void OnUserConfigurationPageReceived(UserConfigurationPage page)
        {
            if (UserConfigurationPageReceived != null)
                UserConfigurationPageReceived(page);
        }

        protected virtual void OnCalibrationPageReceived(CalibrationPage page)
        {
            if (CalibrationPageReceived != null)
                CalibrationPageReceived(page);
        }

        #endregion Event Wrappers

        #endregion Events

        #region Constructors

        /// <summary>
        /// The pages must exist before they are handed to the parser and the requestee, because
        /// both keep the given instances. ProductInformation, ManufacturerID and GeneralFeSettings
        /// come from the base device.
        /// </summary>
        public BaseFeControlDevice(ANT_Channel channel, Network network) : base(channel, network)
        {
            FeCapabilities = new FeCapabilitiesPage();
            CalibrationResponse = new CalibrationPage();
            CalibrationProgress = new CalibrationProgressPage();
            CommandStatus = new CommandStatus();

            dataPageParser = new PageParser();
            dataPageParser.AddPage(new RequestDataPage());
            dataPageParser.AddPage(new ControlBasicResistancePage());
            dataPageParser.AddPage(new ControlTargetPowerPage());
            dataPageParser.AddPage(new ControlWindResistancePage());
            dataPageParser.AddPage(new ControlTrackResistancePage());
            dataPageParser.AddPage(new UserConfigurationPage());
            dataPageParser.AddPage(new CalibrationPage());
            // Manufacturer-specific pages are accepted as well and end up in
            // HandlePage(ManufacturerSpecificPage).
            dataPageParser.AllowManufacturerSpecificPages = true;

            requestee = new PageRequestee();
            LogSources.Add(requestee);
            requestee.AddPage(ProductInformation);
            requestee.AddPage(ManufacturerID);
            requestee.AddPage(FeCapabilities);
            requestee.AddPage(GeneralFeSettings);
            requestee.AddPage(CalibrationProgress);
            requestee.AddPage(CommandStatus);

            pageSender = new PageSenderMaster(masterChannel);
            LogSources.Add(pageSender);

            // Assigned through the properties rather than the fields so listeners receive change
            // notifications for the initial values.
            DataPageRequestsEnabled = true;
            AutoCalibrationResponseEnabled = true;

            // Subscribes first and then computes the initial value, because the handler only
            // reacts to later changes. The value combines byte 0 and byte 1 of the device number,
            // the upper transmission type and a zero byte, in that order.
            ChannelParameters.PropertyChanged += UpdateExtendedDeviceNumber;
            ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)ChannelParameters.DeviceNumber),
                                                           BitManipulation.GetByte1((uint)ChannelParameters.DeviceNumber),
                                                           ChannelParameters.UpperTransmissionType, 0);

            FeState = FeState.InUse;
            // Starts at zero so the first command received is reported with sequence number 1.
            CommandSequenceNumber = 0;
        }

        #endregion Constructors

        #region Methods

        #region Virtual Methods

        /// <summary>
        /// Cancelling after the base class turns the channel on keeps pages queued before switching
        /// on from being sent afterwards.
        /// </summary>
        public override void TurnOn()
        {
            base.TurnOn();
            pageSender.CancelPendingSends();
        }

        public override void TurnOff()
        {
            base.TurnOff();
        }

        #endregion Virtual Methods
        
        #region Methods

        /// <summary>
        /// The three send helpers use the same arguments: unacknowledged, numberTx in the position
        /// where request replies pass RequestedNumberTx, and the same trailing flags as those
        /// replies.
        /// </summary>
        public void SendCalibrationResponseMessage(CalibrationPage page, byte numberTx = 1)
        {
            LogEvent("Sending calibration message");
            pageSender.SendPage(page, false, numberTx, false, true);
        }

        public void SendCalibrationProgressMessage(CalibrationProgressPage page, byte numberTx = 1)
        {
            LogEvent("Sending calibration in progress message");
            pageSender.SendPage(page, false, numberTx, false, true);
        }

        public void SendFECapabilities(FeCapabilitiesPage page, byte numberTx = 1)
        {
            LogEvent("Sending FE Capabilities");
            pageSender.SendPage(page, false, numberTx, false, true);
        }

        #endregion Methods

        #region Transmitter Methods

        /// <summary>
        /// Because the page is typed dynamic, the HandlePage overload is chosen at runtime from the
        /// parsed page's concrete type. A parse failure, a page type with no matching overload, or
        /// an exception thrown by a handler is caught and logged; in those cases DataPageReceived
        /// is not raised, because it comes only after handling succeeds.
        /// </summary>
        internal override void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                dynamic page = dataPageParser.Parse(rxBuffer);
                HandlePage(page);
                DataPageReceived(page);
            }
            catch (Exception e)
            {
                LogEvent("Error: " + e.Message + e.StackTrace);
            }
        }

        internal void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            LogEvent("Received manufacturer specific page " + receivedPage.DataPageNumber);
            ManufacturerSpecificPageReceived(receivedPage);
        }

        /// <summary>
        /// Subscribers see the request before it is answered. A null lookup result means the
        /// requestee has nothing to send, and the request goes unanswered.
        /// </summary>
        internal void HandlePage(RequestDataPage request)
        {
            RequestDataPageReceived(request);

            DataPage page = requestee.HandleRequest(request);
            if (page != null)
            {
                // Reply settings come from the request. For example, UseAck true with
                // RequestedNumberTx 0 sends (page, true, 0, true, true), and UseAck false with 3
                // sends (page, false, 3, false, true). The fourth argument is true only for
                // acknowledged requests asking for zero transmissions.
                pageSender.SendPage(page,
                                    request.UseAck,
                                    request.RequestedNumberTx,
                                    request.UseAck && request.RequestedNumberTx == 0,
                                    true);
            }
        }

        /// <summary>
        /// The order matters: UpdateCommandStatus resets all four status data bytes to the reserved
        /// value, so the resistance byte must be written after it or it would be wiped.
        /// </summary>
        internal virtual void HandlePage(ControlBasicResistancePage receivedPage)
        {
            ControlBasicResistance = receivedPage;
            ControlBasicResistancePageReceived(receivedPage);
            UpdateCommandStatus(receivedPage);
            CommandStatus.Data[3] = receivedPage.TotalResistance;
            TrainingMode = TrainingMode.BasicResistance;
            // Re-adding the status page and registering the command page makes both answerable
            // through data page requests from now on; a request answers the latest command.
            requestee.AddPage(CommandStatus);
            // The lambda reads the property rather than capturing receivedPage, so a later request
            // returns whichever basic resistance page was stored most recently.
            requestee.AddProfileSpecificRequest(receivedPage.DataPageNumber, (d1, d2) => ControlBasicResistance);
        }

        /// <summary>
        /// The target power is split across status bytes 2 and 3 using bytes 0 and 1 of the value;
        /// status bytes 0 and 1 stay at the reserved value set by UpdateCommandStatus.
        /// </summary>
        internal virtual void HandlePage(ControlTargetPowerPage receivedPage)
        {
            ControlTargetPower = receivedPage;
            ControlTargetPowerPageReceived(receivedPage);
            UpdateCommandStatus(receivedPage);
            CommandStatus.Data[2] = BitManipulation.GetByte0((uint)receivedPage.TargetPower);
            CommandStatus.Data[3] = BitManipulation.GetByte1((uint)receivedPage.TargetPower);
            TrainingMode = TrainingMode.TargetPower;
            requestee.AddProfileSpecificRequest(receivedPage.DataPageNumber, (d1, d2) => ControlTargetPower);
        }

        /// <summary>
        /// Wind and track pages both set the Simulation mode. Each fills status bytes 1 to 3 and
        /// leaves byte 0 reserved.
        /// </summary>
        internal virtual void HandlePage(ControlWindResistancePage receivedPage)
        {
            ControlWindResistance = receivedPage;
            ControlWindResistancePageReceived(receivedPage);
            UpdateCommandStatus(receivedPage);
            CommandStatus.Data[1] = receivedPage.WindResistanceCoefficient;
            CommandStatus.Data[2] = receivedPage.WindSpeed;
            CommandStatus.Data[3] = receivedPage.DraftingFactor;
            TrainingMode = TrainingMode.Simulation;
            requestee.AddProfileSpecificRequest(receivedPage.DataPageNumber, (d1, d2) => ControlWindResistance);
        }

        /// <summary>
        /// The grade is split across status bytes 1 and 2 using bytes 0 and 1 of its uint cast, and
        /// the rolling resistance coefficient goes into byte 3.
        /// </summary>
        internal virtual void HandlePage(ControlTrackResistancePage receivedPage)
        {
            ControlTrackResistance = receivedPage;
            ControlTrackResistancePageReceived(receivedPage);
            UpdateCommandStatus(receivedPage);
            CommandStatus.Data[1] = BitManipulation.GetByte0((uint)receivedPage.Grade);
            CommandStatus.Data[2] = BitManipulation.GetByte1((uint)receivedPage.Grade);
            CommandStatus.Data[3] = receivedPage.RollingResistanceCoefficient;
            TrainingMode = TrainingMode.Simulation;
            requestee.AddProfileSpecificRequest(receivedPage.DataPageNumber, (d1, d2) => ControlTrackResistance);
        }

        /// <summary>
        /// Subclasses decide how user configuration and calibration pages are applied; the dynamic
        /// dispatch in HandleReceive reaches their implementations.
        /// </summary>
        internal abstract void HandlePage(UserConfigurationPage receivedPage);

        internal abstract void HandlePage(CalibrationPage receivedPage);

        /// <summary>
        /// Always reports Pass and clears the four data bytes to the reserved value; callers then
        /// overwrite the bytes their command uses. The counter is incremented before it is copied,
        /// so after 256 commands the property reads 256 while the page carries sequence 0.
        /// </summary>
        internal virtual void UpdateCommandStatus(DataPage receivedPage)
        {
            CommandSequenceNumber++;
            CommandStatus.LastReceivedCommandID = receivedPage.DataPageNumber;
            CommandStatus.Status = Common.Common.CommandStatus.Pass;
            CommandStatus.SequenceNumber = (byte) CommandSequenceNumber;
            CommandStatus.Data[0] = DataPage.ReservedOnes;
            CommandStatus.Data[1] = DataPage.ReservedOnes;
            CommandStatus.Data[2] = DataPage.ReservedOnes;
            CommandStatus.Data[3] = DataPage.ReservedOnes;
        }

        #endregion Transmitter Methods

        #region Helper Methods

        /// <summary>
        /// Runs on every property change of ChannelParameters but recomputes only when the name is
        /// TransmissionType or DeviceNumber. Changes under other names are ignored, and the formula
        /// matches the constructor's.
        /// </summary>
        private void UpdateExtendedDeviceNumber(Object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber"))
                ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)ChannelParameters.DeviceNumber),
                                                               BitManipulation.GetByte1((uint)ChannelParameters.DeviceNumber),
                                                               ChannelParameters.UpperTransmissionType, 0);
        }

        #endregion Helper Methods

        #endregion Methods
    }
}
