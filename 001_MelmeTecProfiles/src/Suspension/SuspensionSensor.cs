using System;
using System.Linq;
using ANT_Managed_Library;
using System.Diagnostics;
using System.ComponentModel;

using MelmeTec;
using MelmeTec.Types;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Profiles.Common;
using static MelmeTec.Profiles.Suspension.Suspension;

namespace MelmeTec.Profiles.Suspension
{
    /// <summary>
    /// SuspensionSensor
    /// </summary>
    [DisplayName("Suspension Sensor"), ProfileInformation(Icon="SuspensionIcon132.png", Version = "1.0")]
    public class SuspensionSensor : Profile
    {
        private readonly BroadcastAntMaster<ushort> MasterChannel;
        private readonly PageSenderMaster PageSender;
        private readonly TransmissionScheduler TxScheduler;
        private readonly PageParser pageParser;
        private readonly PageRequestee Requestee;

        private ANT_Channel antChannel;

        private readonly Stopwatch operatingTime = new Stopwatch();
        private TimeSpan offset = TimeSpan.FromSeconds(0);

        private bool batteryStatusPageEnabled;
        private uint extendedDeviceNumber;

        private SuspensionDeviceSettings rearShockDeviceSettings;
        private SuspensionDeviceSettings forkDeviceSettings;
        private SuspensionDeviceConfigurationType suspensionDeviceConfiguration;

        [Browsable(false)]
        public override byte[] ChannelNumbers { get { return new byte[] { antChannel.getChannelNum() }; } }

        #region Properties

        /// <summary>
        /// Creates a new SuspensionSensor object based on the supplied
        /// ANT_Channel and ANT_Network.
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="network"></param>
        public SuspensionSensor(ANT_Channel channel, Network network)
        {
            antChannel = channel;

            ChannelParameters = new MasterChannelParameters<ushort>();
            ChannelParameters.DeviceType = Suspension.DeviceType;
            ChannelParameters.LowerTransmissionType = Suspension.LowerTransmissionType;
            ChannelParameters.RadioFrequency = network.RadioFrequency;
            ChannelParameters.DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber(channel);
            ChannelParameters.ChannelPeriod = Suspension.ChannelPeriod;

            MasterChannel = new BroadcastAntMaster<ushort>(ChannelParameters, antChannel, network);
            LogSources.Add(MasterChannel);

            // Initializing the datapages and necessary components
            SuspensionStatus = new SuspensionStatusDataPage();
            ManufacturerID = new ManufacturerIdentificationPage();
            ProductInformation = new ProductInformationPage();
            BatteryStatus = new BatteryStatusPage();

            // Initializing the device settings objects
            ForkDeviceSettings = new SuspensionDeviceSettings(SuspensionDeviceType.Fork);
            RearShockDeviceSettings = new SuspensionDeviceSettings(SuspensionDeviceType.RearShock);
            SuspensionDeviceConfiguration = SuspensionDeviceConfigurationType.OnlyFork;

            // Initializing the TransmissionScheduler and PageSender
            TxScheduler = new TransmissionScheduler(1);
            TxScheduler.SetMainPage(SuspensionStatus);
            TxScheduler.AddBackgroundPage(ManufacturerID);
            TxScheduler.AddBackgroundPage(ProductInformation);

            PageSender = new PageSenderMaster(MasterChannel);
            LogSources.Add(PageSender);

            pageParser = new PageParser();

            // Initializing pages that may receive a request
            pageParser.AddPage(new RequestDataPage());
            pageParser.AddPage(new DampingSettingsDataPage());

            Requestee = new PageRequestee();
            LogSources.Add(Requestee);
            Requestee.AddPage(ManufacturerID);
            Requestee.AddPage(ProductInformation);
            // The battery page can be requested only while its page is enabled, and this condition
            // is checked each time a request arrives.
            Requestee.AddPage(BatteryStatus, () => BatteryStatusPageEnabled);
            Requestee.AddPage(SuspensionStatus);
            Requestee.DataPageRequestEnabled = true;

            // Subscribing handlers
            MasterChannel.ReloadTransmitBuffer += HandleTransmit;
            MasterChannel.ReceivedDataPacket += HandleReceive;

            ChannelParameters.PropertyChanged += UpdateExtendedDeviceNumber;
            // The handler must be subscribed before the sensor starts transmitting. HandleTransmit
            // writes CumulativeOperatingTime on every message, and the handler relies on the
            // tracking check to ignore those writes.
            BatteryStatus.PropertyChanged += CumulativeValuesChanged;

            // The extended device number packs the low and high device number bytes and the upper
            // transmission type, with a zero high byte. For example, device number 0x1234 with
            // upper type 0x5 gives 0x00051234.
            ExtendedDeviceNumber = BitManipulation.GetUint(
                BitManipulation.GetByte0(ChannelParameters.DeviceNumber),
                BitManipulation.GetByte1(ChannelParameters.DeviceNumber),
                ChannelParameters.UpperTransmissionType,
                0x00);
        }

        /// <summary>
        /// Parameters for the ANT channel to be used with the SuspensionSensor.
        /// 
        /// No limitations are set for their values.
        /// </summary>
        [DisplayName("Channel Parameters"), Category("ANT Channel Configuration"), ExpandableObject]
        public MasterChannelParameters<ushort> ChannelParameters { get; private set; }

        /// <summary>
        /// Indicates the suspension device configuration.
        /// 
        /// Values are subject to change.
        /// </summary>
        [Category("Suspension Device Configuration"), DisplayName("Suspension Configuration Type")]
        public SuspensionDeviceConfigurationType SuspensionDeviceConfiguration
        {
            get { return suspensionDeviceConfiguration; }
            set { Set<SuspensionDeviceConfigurationType>(ref suspensionDeviceConfiguration, value, "SuspensionDeviceConfiguration"); }
        }

        /// <summary>
        /// Indicates the fork deive settings and configurations.
        /// This is complimentary with suspension configuration.
        /// 
        /// Values are subject to change.
        /// </summary>
        [Category("Suspension Device Configuration"), DisplayName("Fork Device Settings"), ExpandableObject]
        public SuspensionDeviceSettings ForkDeviceSettings
        {
            get { return forkDeviceSettings; }
            set { Set<SuspensionDeviceSettings>(ref forkDeviceSettings, value, "ForkDeviceSettings"); }
        }

        /// <summary>
        /// Indicates the rear shock device settings and configurations.
        /// This is complimentary with suspension configuration.
        /// 
        /// Values are subject to change.
        /// </summary>
        [Category("Suspension Device Configuration"), DisplayName("Rear Shock Device Settings"), ExpandableObject]
        public SuspensionDeviceSettings RearShockDeviceSettings
        {
            get { return rearShockDeviceSettings; }
            set { Set<SuspensionDeviceSettings>(ref rearShockDeviceSettings, value, "RearShockDeviceSettings"); }
        }

        /// <summary>
        /// The data page that describes Suspension Sensor Statuses.
        /// </summary>
        [Category("Data Pages"), DisplayName("Suspension Status"), ExpandableObject]
        public SuspensionStatusDataPage SuspensionStatus { get; private set; }

        /// <summary>
        /// The data page that describes Suspension Sensor ID.
        /// </summary>
        [Category("Common Data"), DisplayName("Manufacturer Identification"), ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerID { get; private set; }

        /// <summary>
        /// The data page that describes Suspension Sensor Product Information.
        /// </summary>
        [Category("Common Data"), DisplayName("Product Information"), ExpandableObject]
        public ProductInformationPage ProductInformation { get; private set; }

        /// <summary>
        /// The data page that describes the Suspension Sensor Battery Status.
        /// </summary>
        [Category("Common Data"), DisplayName("Battery Status"), ExpandableObject]
        public BatteryStatusPage BatteryStatus { get; private set; }

        /// <summary>
        /// Value from 1 to Byte.MaxValue.
        /// Represents how often a background page is sent.
        /// Every n messages a background page is sent, where
        /// n is the value of BackgroundPageInterval.
        /// </summary>
        [Category("Transmission Pattern"), DisplayName("Background Page Interval")]
        public byte BackgroundPageInterval
        {
            get { return TxScheduler.BackgroundInterval; }
            set { Set<byte>(ref TxScheduler.BackgroundInterval, value, "BackgroundPageInterval"); }
        }

        /// <summary>
        /// Indicts if the battery page should be sent.
        /// </summary>
        [Category("Transmission Pattern"), DisplayName("Battery Status Page Enabled")]
        public bool BatteryStatusPageEnabled
        {
            get { return batteryStatusPageEnabled; }
            set
            {
                Set<bool>(ref batteryStatusPageEnabled, value, "BatteryStatusPageEnabled");
                // The value is read back after Set, so adding or removing the battery page follows
                // the stored state. The add or remove also happens when the value is unchanged.
                if (BatteryStatusPageEnabled)
                {
                    TxScheduler.AddBackgroundPage(BatteryStatus);
                }
                else
                {
                    TxScheduler.RemoveBackgroundPage(BatteryStatus);
                }
            }
        }

        /// <summary>
        /// The extended device number, following the ANT+ guidelines for multiple sensors.
        /// </summary>
        [Category("Calculated Data"), DisplayName("Extended Device Number")]
        public uint ExtendedDeviceNumber
        {
            get { return extendedDeviceNumber; }
            private set { Set<uint>(ref extendedDeviceNumber, value, "ExtendedDeviceNumber"); }
        }

        #endregion

        #region Events

        /// <summary>
        /// This event is fired before a page is encoded.
        /// </summary>
        public event Action PreEncode = delegate { };

        /// <summary>
        /// This event is fired before a page is sent.
        /// </summary>
        public event Action<byte[]> PreSendBroadcast = delegate { };

        /// <summary>
        /// This event is fired after a Data Page is received.
        /// This event is fired AFTER parsing.
        /// </summary>
        public event Action<DataPage> DataPageReceived = delegate { };

        /// <summary>
        /// This event is fired after a ManufacturerSpecificPage is received.
        /// </summary>
        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = delegate { };

        /// <summary>
        /// This event is fired after a RequestDataPage is received.
        /// </summary>
        public event Action<RequestDataPage> RequestDataPageReceived = delegate { };

        /// <summary>
        /// This event is fired after a CommandsPage is received.
        /// </summary>
        public event Action<DampingSettingsDataPage> CommandsPageReceived = delegate { };

        #endregion

        #region Methods

        /// <summary>
        /// Turns on the Suspension Sensor.
        /// Opens the ANT Channel and starts
        /// sending the Main/Background Pattern.
        /// </summary>
        public virtual void TurnOn()
        {
            // The stopwatch only runs while the sensor is on, so time spent off is not counted
            // toward cumulative operating time.
            operatingTime.Start();
            // Any sends still queued from before the sensor was turned off are dropped, so the
            // pattern starts fresh.
            PageSender.CancelPendingSends();
            MasterChannel.Open();
        }

        /// <summary>
        /// Turns off the Suspension Sensor.
        /// Stops sending the Main/Background Pattern
        /// and closes the ANT Channel.
        /// </summary>
        public void TurnOff()
        {
            operatingTime.Stop();
            MasterChannel.Close();
        }

        private void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            try
            {
                if ((byte)BatteryStatus.CumulativeOperatingTimeResolution == 0) 
                { 
                    // With resolution 0 each count of cumulative operating time is 2 s, otherwise
                    // 16 s. For example, 100 s of run time plus a 60 s offset gives 160000 ms /
                    // 2000 = 80 counts, or 160000 / 16000 = 10 counts.
                    BatteryStatus.CumulativeOperatingTime = (uint)(operatingTime.Elapsed.Add(offset).TotalMilliseconds / 2000); 
                }
                else
                { 
                    BatteryStatus.CumulativeOperatingTime = (uint)(operatingTime.Elapsed.Add(offset).TotalMilliseconds / 16000); 
                }

                // The status page is refreshed on every transmit event, even when a requested page
                // goes out instead. This keeps the fork and rear-shock alternation moving forward
                // with each message.
                UpdateDataContent();

                // A page answering a request owns the channel until its sends are done. Only then
                // does the main/background pattern resume.
                if (PageSender.IsBusy)
                {
                    PageSender.HandleTransmit(eventID);
                }
                else
                {
                    DataPage transmittingPage = TxScheduler.NextPage();
                    // An ANT broadcast payload is always 8 bytes, and the encoders write indexes 0
                    // to 7.
                    byte[] txBuffer = new byte[8];
                    PreEncode();
                    transmittingPage.Encode(txBuffer);
                    PreSendBroadcast(txBuffer);
                    MasterChannel.SendBroadcastData(txBuffer);
                }
            }
            catch (Exception e) { LogEvent("Error: " + e.Message); }
        }

        private void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                // The parsed page is typed dynamic so that the call below binds at runtime to the
                // HandlePage overload that matches its actual type. A type with no overload
                // throws, and the catch below logs it, so DataPageReceived is not raised for that
                // page.
                dynamic page = pageParser.Parse(rxBuffer);

                HandlePage(page);

                DataPageReceived(page);
            }
            catch (Exception e) { LogEvent("Error: " + e.Message); }
        }

        private void HandlePage(RequestDataPage request)
        {
            RequestDataPageReceived(request);
            // A null result means this page is not answered, for example the battery page while
            // BatteryStatusPageEnabled is false.
            var page = Requestee.HandleRequest(request);
            if (page != null)
            {// If there is a DataPage to send in response
                PageSender.SendPage(page, request.UseAck,
                    request.RequestedNumberTx,
                    request.UseAck && request.RequestedNumberTx == 0, true);
            }
        }

        private void HandlePage(DampingSettingsDataPage page)
        {
            LogEvent(String.Format("Received damping settings page. Sequence number: {0}, Slave serial number: {1}",
                page.CommandSequenceNumber, page.SlaveSerialNumber));

            // A command for both parts falls into both blocks below, so the fork and the rear
            // shock each get the same setting.
            if (page.SuspensionDeviceType == SuspensionDeviceType.Fork || 
                page.SuspensionDeviceType == SuspensionDeviceType.BothForkAndRearShock) 
            {
                switch (page.Setting)
                {
                    case SuspensionSetting.SetDampingValue:
                        ForkDeviceSettings.DampingFactor = page.SettingValue;
                        break;
                    case SuspensionSetting.EnableDisableAutoUnlock:
                        // Only bit 0 of the setting value carries the auto-unlock flag, and the
                        // other bits are ignored.
                        ForkDeviceSettings.AutoUnlock = BitManipulation.GetBoolean(page.SettingValue, 0);
                        break;
                    // Other settings still raise CommandsPageReceived below, but they change no
                    // stored values.
                    default:
                        break;
                }
            }
               
            if (page.SuspensionDeviceType == SuspensionDeviceType.RearShock ||
                page.SuspensionDeviceType == SuspensionDeviceType.BothForkAndRearShock)
            { 
                switch (page.Setting)
                {
                    case SuspensionSetting.SetDampingValue:
                        RearShockDeviceSettings.DampingFactor = page.SettingValue;
                        break;
                    case SuspensionSetting.EnableDisableAutoUnlock:
                        RearShockDeviceSettings.AutoUnlock = BitManipulation.GetBoolean(page.SettingValue, 0);
                        break;
                    default:
                        break;
                }
            }

            CommandsPageReceived(page);
        }

        private void UpdateDataContent()
        {
            switch (SuspensionDeviceConfiguration)
            {
                case SuspensionDeviceConfigurationType.Both:
                    // When both parts report identical settings, one combined page stands for
                    // both. Otherwise the fork and rear shock are sent in turn, switching on each
                    // message according to the device type of the last page built.
                    if (ForkDeviceSettings.Equals(RearShockDeviceSettings))
                    {
                        SuspensionStatus.AutoUnlock = ForkDeviceSettings.AutoUnlock;
                        SuspensionStatus.DampingFactor = ForkDeviceSettings.DampingFactor;
                        SuspensionStatus.SuspensionDeviceType = SuspensionDeviceType.BothForkAndRearShock;

                        break;
                    }

                    // If the last page described the fork, or both parts, the rear shock is sent
                    // next. Otherwise the fork is sent. This makes the two alternate from one
                    // message to the next.
                    if (SuspensionStatus.SuspensionDeviceType == SuspensionDeviceType.Fork ||
                        SuspensionStatus.SuspensionDeviceType == SuspensionDeviceType.BothForkAndRearShock)
                    {
                        SuspensionStatus.AutoUnlock = RearShockDeviceSettings.AutoUnlock;
                        SuspensionStatus.DampingFactor = RearShockDeviceSettings.DampingFactor;
                        SuspensionStatus.SuspensionDeviceType = SuspensionDeviceType.RearShock;
                        break;
                    }

                    SuspensionStatus.AutoUnlock = ForkDeviceSettings.AutoUnlock;
                    SuspensionStatus.DampingFactor = ForkDeviceSettings.DampingFactor;
                    SuspensionStatus.SuspensionDeviceType = SuspensionDeviceType.Fork;
                    break;

                case SuspensionDeviceConfigurationType.OnlyFork:
                    SuspensionStatus.AutoUnlock = ForkDeviceSettings.AutoUnlock;
                    SuspensionStatus.DampingFactor = ForkDeviceSettings.DampingFactor;
                    SuspensionStatus.SuspensionDeviceType = SuspensionDeviceType.Fork;
                    break;

                case SuspensionDeviceConfigurationType.OnlyRearShock:
                    SuspensionStatus.AutoUnlock = RearShockDeviceSettings.AutoUnlock;
                    SuspensionStatus.DampingFactor = RearShockDeviceSettings.DampingFactor;
                    SuspensionStatus.SuspensionDeviceType = SuspensionDeviceType.RearShock;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        ///     Uses the most recently set values of cumulative operating time and resolution 
        ///     to determine the time at which the sensor becomes active.  Also stops the stopwatch
        ///     if either value is changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void CumulativeValuesChanged(Object sender, PropertyChangedEventArgs args)
        {
            // While the channel is tracking, changes to these values are ignored. This means the
            // per-message write of CumulativeOperatingTime in HandleTransmit cannot reset the
            // stopwatch or offset on every broadcast.
            if (MasterChannel.ChannelState == BroadcastAntMaster<ushort>.State.Tracking) { return; }
            switch (args.PropertyName)
            {
                case ("CumulativeOperatingTime"):
                case ("CumulativeOperatingTimeResolution"):
                    // Restarting the stopwatch from zero and carrying the entered count as an
                    // offset keeps later transmissions counting on from the value just set, rather
                    // than adding the time already run to it.
                    operatingTime.Reset();
                    if ((byte)BatteryStatus.CumulativeOperatingTimeResolution == 0)
                    { offset = TimeSpan.FromSeconds(BatteryStatus.CumulativeOperatingTime * 2); }
                    else
                    { offset = TimeSpan.FromSeconds(BatteryStatus.CumulativeOperatingTime * 16); }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Updates the value of the extended device number property using the device number 
        /// and transmit type ChannelParameters.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void UpdateExtendedDeviceNumber(Object sender, PropertyChangedEventArgs args)
        {
            // Only the device number and the transmission type affect the extended device number.
            // Changes to other channel parameters are ignored here.
            if (args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber"))
            {
                ExtendedDeviceNumber = BitManipulation.GetUint(
                BitManipulation.GetByte0(ChannelParameters.DeviceNumber),
                BitManipulation.GetByte1(ChannelParameters.DeviceNumber),
                ChannelParameters.UpperTransmissionType,
                0x00);
            }
        }

        internal override void Close()
        {
            TurnOff();
            // TurnOff runs first so the stopwatch stops and the channel closes before it is
            // disposed.
            MasterChannel.Dispose();
        }

        #endregion
    } 
    /// <summary>
    /// Main Data Page - 0x10
    /// 
    /// This page is a continuously transmitted page, but may be sent as fewer pages based on 
    /// the publisher's defined broadcasting pattern.
    /// </summary>
    public class SuspensionStatusDataPage : DataPage
    {
        #region Properties
        private byte dampingFactor;
        private bool autoUnlock;
        private SuspensionDeviceType suspensionDeviceType;

        /// <summary>
        /// The DataPageNumber of this DataPage.
        /// 
        /// Cannot be change.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 0x10; } }

        /// <summary>
        /// Indicates what devices in the Suspension Sensor Device are capable of being adjusted.
        /// 
        /// Defined values above 0x00 can be set to enable the manipulation for the respective suspension component(s).
        /// </summary>
        [DisplayName("Suspension Device Type")]
        public SuspensionDeviceType SuspensionDeviceType
        {
            get { return suspensionDeviceType;  }
            internal set { Set<SuspensionDeviceType>(ref suspensionDeviceType, value, "SuspensionDeviceType"); }

        }

        /// <summary>
        /// An adjustable value for the amount of damping present on the pin.
        /// 
        /// Individual damping values can only be applied as a group for fork and/or rear shock.
        /// 
        /// When adjusting the damping values at the end of the page, the following units are used:
        /// [Damping Factor] * 0.01 => In terms of newton-seconds per meter (N.s/m).
        /// </summary>
        [DisplayName("Damping Factor (units of 0.01)")]
        public byte DampingFactor
        {
            get { return dampingFactor; }
            internal set { Set<byte>(ref dampingFactor, value, "DampingFactor"); }
        }

        /// <summary>
        /// Indicates if the device has the auto unlock feature of the suspension sensor.
        /// 
        /// Auto unlock is a suspension sensor feature which will automatically unlock the suspension when the bicycle speed reaches 25 km/h in terms of metric units.
        /// </summary>
        [DisplayName("Auto Unlock")]
        public bool AutoUnlock
        {
            get { return autoUnlock; }
            internal set { Set<bool>(ref autoUnlock, value, "AutoUnlock"); }
        }
        #endregion

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SuspensionStatusDataPage() : base()
        {
            SuspensionDeviceType = SuspensionDeviceType.Fork;
            // 0x32 is 50, which is 0.50 N.s/m at 0.01 units.
            DampingFactor = 0x32;
            AutoUnlock = false;

        }

        /// <summary>
        /// Encodes the DataPage to a byte array to be sent out.
        /// </summary>
        /// <param name="txBuffer">The current byte array to be encoded; ANT message payload.</param>
        public override void Encode(byte[] txBuffer)
        {
            // Clearing first means no bytes from a previously encoded page remain in the buffer.
            Array.Clear(txBuffer, 0, txBuffer.Length);
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = (byte)SuspensionDeviceType;
            // Only bits 0 to 2 of byte 1 carry the device type, and bits 3 to 7 are cleared to the
            // reserved value.
            BitManipulation.SetBits(ref txBuffer[1], 3, 7, ReservedZeroes);
            for (int i = 2; i < 7; i++)
            {
                txBuffer[i] = ReservedOnes;
            }
            txBuffer[7] = (byte)DampingFactor;
            // Bit 7 of byte 7 is the auto-unlock flag, so the damping factor can only use bits 0
            // to 6. Values of 128 and above lose their top bit to the flag.
            BitManipulation.SetBit(ref txBuffer[7],7, AutoUnlock);
        }

        /// <summary>
        /// Decodes the DataPage from a byte array received.
        /// </summary>
        /// <param name="rxBuffer">The byte array to decode; ANT message payload.</param>
        public override void Decode(byte[] rxBuffer)
        {
            SuspensionDeviceType = (SuspensionDeviceType)rxBuffer[1];
            
            byte dampingFactor = rxBuffer[7];
            // The flag bit is masked off so the damping factor reads only the low 7 bits. For
            // example, 0xB2 decodes to a damping of 0x32 with auto unlock on.
            BitManipulation.SetBit(ref dampingFactor, 7, false);

            DampingFactor = dampingFactor;
            AutoUnlock = BitManipulation.GetBoolean(rxBuffer[7], 7);
        }
    }
}
