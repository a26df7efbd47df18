/*
 * Acts as the receiving (slave) side of a stride-based speed and distance ANT channel. It turns
 * each incoming packet into a typed data page and keeps the latest page of each kind. It also
 * derives speed, pace, cadence and running totals and publishes them through Set-backed properties
 * and events. BroadcastAntSlave raises ReceivedDataPacket into HandleReceiveMessage, which passes
 * the packet to the page sender, parses it, stamps it with the key counter, and dispatches it to
 * the matching HandlePage overload. The Update methods then fill the properties and raise the data
 * events. TurnOn clears all derived state before opening the channel, and Close turns the channel
 * off before disposing it.
 */
using System;
using System.ComponentModel;
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using static MelmeTec.Profiles.StrideBasedSpeedDistance.StrideBasedSpeedDistance;

namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    [DisplayName("Stride Based Speed & Distance Display")]
    [MelmeTec.Profiles.Components.ProfileInformation(Version = "1.3", Icon = "StrideBasedSpeedDistanceIcon132.png")]
    public class StrideBasedSpeedDistanceDisplay : Profile
    {
        private readonly ANT_Channel antChannel;
        private readonly BroadcastAntSlave<SlaveChannelPeriod> slaveChannel;
        private readonly PageParser pageParser;
        private readonly PageSenderSlave pageSender;
        /// <summary>
        /// Built in HandleSensorFound from the found device number and the high nibble of its
        /// transmission type.
        /// </summary>
        private uint extendedDeviceNumber;
        /// <summary>
        /// Raw time field, which wraps; the divisor in UpdateDefaultCalculation makes its unit
        /// 1/200 s.
        /// </summary>
        private readonly Accumulator<ushort> timeAccumulator = new Accumulator<ushort>();
        /// <summary>
        /// Raw distance field, which wraps; the divisor in UpdateDefaultCalculation makes its unit
        /// 1/16 m.
        /// </summary>
        private readonly Accumulator<ushort> distanceAccumulator = new Accumulator<ushort>();
        private readonly Accumulator<byte> stridesAccumulator = new Accumulator<byte>();
        private readonly Accumulator<byte> caloriesAccumulator = new Accumulator<byte>();
        private double speed;
        private double pace;
        private double cadence;
        private double totalTime;
        private double totalDistance;
        private ulong totalStrides;
        private ulong totalCalories;
        private double averageSpeed;
        private Status status;
        /// <summary>
        /// Counts parsed packets since the last TurnOn, so the first page after a reset gets 1.
        /// Each keyed event carries it, so handlers can tell which events came from the same
        /// packet.
        /// </summary>
        private uint key;

        private DefaultDataPage defaultData;
        [DisplayName("Default Data")]
        [Category("Data Pages")]
        [ExpandableObject]
        public DefaultDataPage DefaultData
        {
            get { return defaultData; }
            private set { Set(ref defaultData, value, "DefaultData"); }
        }

        private BaseDataPage baseData;
        [DisplayName("Base Data")]
        [Category("Data Pages")]
        [ExpandableObject]
        public BaseDataPage BaseData
        {
            get { return baseData; }
            private set { Set(ref baseData, value, "BaseData"); }
        }

        private CaloriesPage calories;
        [DisplayName("Calories")]
        [Category("Data Pages")]
        [ExpandableObject]
        public CaloriesPage Calories
        {
            get { return calories; }
            private set { Set(ref calories, value, "Calories"); }
        }

        private SummaryDistanceStridesPage summaryDistanceStrides;
        [DisplayName("Summary Distance & Strides")]
        [Category("Data Pages")]
        [ExpandableObject]
        public SummaryDistanceStridesPage SummaryDistanceStrides
        {
            get { return summaryDistanceStrides; }
            private set { Set(ref summaryDistanceStrides, value, "SummaryDistanceStrides"); }
        }

        private CapabilitiesPage capabilities;
        [DisplayName("Capabilities")]
        [Category("Data Pages")]
        [ExpandableObject]
        public CapabilitiesPage Capabilities
        {
            get { return capabilities; }
            private set { Set(ref capabilities, value, "Capabilities"); }
        }

        private ManufacturerIdentificationPage manufacturerID;
        [DisplayName("Manufacturer ID")]
        [Category("Data Pages")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerID
        {
            get { return manufacturerID; }
            private set { Set(ref manufacturerID, value, "ManufacturerID"); }
        }

        private ProductInformationPage productInformation;
        [DisplayName("Product Information")]
        [Category("Data Pages")]
        [ExpandableObject]
        public ProductInformationPage ProductInformation
        {
            get { return productInformation; }
            private set { Set(ref productInformation, value, "ProductInformation"); }
        }

        [DisplayName("Speed (m/s)")]
        [Category("Calculated Data")]
        public double Speed
        {
            get { return speed; }
            private set { Set(ref speed, value, "Speed"); }
        }

        [DisplayName("Pace (min/km)")]
        [Category("Calculated Data")]
        public double Pace
        {
            get { return pace; }
            private set { Set(ref pace, value, "Pace"); }
        }

        [DisplayName("Cadence (spm)")]
        [Category("Calculated Data")]
        public double Cadence
        {
            get { return cadence; }
            private set { Set(ref cadence, value, "Cadence"); }
        }

        [DisplayName("Status")]
        [Category("Calculated Data")]
        [ExpandableObject]
        public Status Status
        {
            get { return status; }
            private set { Set(ref status, value, "Status"); }
        }

        [DisplayName("Total Time (s)")]
        [Category("Calculated Data")]
        public double TotalTime
        {
            get { return totalTime; }
            private set { Set(ref totalTime, value, "TotalTime"); }
        }

        [DisplayName("Total Distance (m)")]
        [Category("Calculated Data")]
        public double TotalDistance
        {
            get { return totalDistance; }
            private set { Set(ref totalDistance, value, "TotalDistance"); }
        }

        [DisplayName("Total Strides")]
        [Category("Calculated Data")]
        public ulong TotalStrides
        {
            get { return totalStrides; }
            private set { Set(ref totalStrides, value, "TotalStrides"); }
        }

        [DisplayName("Total Calories (kcal)")]
        [Category("Calculated Data")]
        public ulong TotalCalories
        {
            get { return totalCalories; }
            private set { Set(ref totalCalories, value, "TotalCalories"); }
        }

        [DisplayName("Average Speed (m/s)")]
        [Category("Calculated Data")]
        public double AverageSpeed
        {
            get { return averageSpeed; }
            private set { Set(ref averageSpeed, value, "AverageSpeed"); }
        }


        private BatteryStatusPage batteryStatus;
        [DisplayName("Battery Status")]
        [Category("Common Pages")]
        [ExpandableObject]
        public BatteryStatusPage BatteryStatus
        {
            get { return batteryStatus; }
            private set { Set(ref batteryStatus, value, "BatteryStatus"); }
        }

        [DisplayName("Extended Device Number")]
        [Category("Calculated Data")]
        public uint ExtendedDeviceNumber
        {
            get { return extendedDeviceNumber; }
            private set { Set(ref extendedDeviceNumber, value, "ExtendedDeviceNumber"); }
        }

        /// <summary>
        /// Raised after ExtendedDeviceNumber has been updated from the same device number and
        /// transmission type.
        /// </summary>
        public event Action<ushort, byte> SensorFound = delegate { };
        /// <summary>
        /// Has no storage of its own: subscriptions are forwarded to the slave channel, so handlers
        /// live as long as that channel's list holds them.
        /// </summary>
        public event Action<ChannelStatus> ChannelStatusChanged
        {
            add { slaveChannel.ChannelStatusChanged += value; }
            remove { slaveChannel.ChannelStatusChanged -= value; }
        }
        /// <summary>
        /// Every event starts with an empty delegate, so the handlers below can raise them without
        /// a null check even when no one subscribed.
        /// </summary>
        public event Action<DataPage, uint> DataPageReceived = delegate { };
        public event Action<ManufacturerSpecificPage, uint> ManufacturerSpecificPageReceived = delegate { };

        public event Action<DefaultDataPage, uint> DefaultDataPageReceived = delegate { };
        public event Action<BaseDataPage, uint> BaseDataPageReceived = delegate { };
        public event Action<CaloriesPage, uint> CaloriesPageReceived = delegate { };
        /// <summary>
        /// These page events carry no key, unlike the data events that come from the calculation
        /// methods.
        /// </summary>
        public event Action<CapabilitiesPage> CapabilitiesPageReceived = delegate { };
        public event Action<SummaryDistanceStridesPage> SummaryDistanceStridesPageReceived = delegate { };
        public event Action<ManufacturerIdentificationPage> ManufacturerIdentificationPageReceived = delegate { };
        public event Action<ProductInformationPage> ProductInformationPageReceived = delegate { };
        public event Action<BatteryStatusPage> BatteryStatusPageReceived = delegate { };

        public event Action<SpeedData, uint> SpeedDataReceived = delegate { };
        public event Action<DistanceStridesData, uint> DistanceStridesDataReceived = delegate { };
        
        public event Action<double, uint> CadenceDataReceived = delegate { };
        public event Action<ulong, uint> CaloriesDataReceived = delegate { };
        public event Action<Status, uint> SdmStatusReceived = delegate { };

        [Browsable(false)]
        public override byte[] ChannelNumbers => new[] {antChannel.getChannelNum()};
         
        [DisplayName("Channel Parameters")]
        [Category("ANT Channel Configuration")]
        [ExpandableObject]
        public SlaveChannelParameters<SlaveChannelPeriod> ChannelParameters { get; private set; }
        
        public StrideBasedSpeedDistanceDisplay(ANT_Channel channel, Network network)
        {
            antChannel = channel;

            ChannelParameters = new SlaveChannelParameters<SlaveChannelPeriod>();
            // Defaults to the 4 Hz period; DeviceType comes from the statically imported
            // StrideBasedSpeedDistance class.
            ChannelParameters.ChannelPeriod = SlaveChannelPeriod.FourHz;
            ChannelParameters.DeviceType = DeviceType;
            ChannelParameters.RadioFrequency = network.RadioFrequency;

            slaveChannel = new BroadcastAntSlave<SlaveChannelPeriod>(ChannelParameters, antChannel, network);
            LogSources.Add(slaveChannel);
            // All packet handling starts from this subscription; nothing is parsed until the
            // channel is opened in TurnOn.
            slaveChannel.ReceivedDataPacket += HandleReceiveMessage;
            slaveChannel.SensorFound += HandleSensorFound;

            pageParser = new PageParser();
            // Registers one instance per page type so the parser can produce the matching type for
            // each page number it receives.
            pageParser.AddPage(new DefaultDataPage());
            pageParser.AddPage(new BaseDataPage());
            pageParser.AddPage(new CaloriesPage());
            pageParser.AddPage(new SummaryDistanceStridesPage());
            pageParser.AddPage(new CapabilitiesPage());
            pageParser.AddPage(new ManufacturerIdentificationPage());
            pageParser.AddPage(new ProductInformationPage());
            pageParser.AddPage(new BatteryStatusPage());

            // Page numbers 0x04 to 0x0F become SupplementaryPage, which HandlePage then treats as
            // base data. A byte counter is fine here because the bound 0x0F is far below 255.
            for (byte i = 0x04; i <= 0x0F; i++)
            {
                pageParser.AddPage(new SupplementaryPage(i));
            }
            // Pages outside the registered set can still come back as ManufacturerSpecificPage and
            // reach their own HandlePage overload.
            pageParser.AllowManufacturerSpecificPages = true;

            // Shares the slave channel so requests go out on the same channel the data comes in
            // on.
            pageSender = new PageSenderSlave(slaveChannel);
            LogSources.Add(pageSender);
        }

        public void TurnOn()
        {
            // The reset runs before Open, so the first packet of a new session is never combined
            // with totals or accumulator state from an earlier one.
            ResetCalculations();
            slaveChannel.Open();
        }

        public void TurnOff()
        {
            slaveChannel.Close();
        }

        /// <summary>
        /// These attributes supply 16 and false as the default RequestedPageNumber and UseAck of
        /// the request argument.
        /// </summary>
        [PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 16)]
        [PropertyDefaultValue(typeof(RequestDataPage), "UseAck", false)]
        public void SendDataPageRequest(RequestDataPage requestPage)
        {
            LogEvent(String.Format("Requesting page {0}", requestPage.RequestedPageNumber));
            pageSender.SendPage(requestPage, true, 8, true);
        }

        internal override void Close()
        {
            // The channel is closed before it is disposed.
            TurnOff();
            slaveChannel.Dispose();
        }

        private void ResetCalculations()
        {
            // Restarting the key means keys only correlate events within one session.
            key = 0;

            Speed = 0;
            Pace = 0;
            Cadence = 0;
            // Status and all pages go back to null, so the "Sensor supports data page" messages in
            // HandlePage are logged again after each restart.
            Status = null;
            TotalTime = 0;
            TotalDistance = 0;
            TotalStrides = 0;
            TotalCalories = 0;
            AverageSpeed = 0;

            // Without these resets, the first raw value of a new session would be measured against
            // the previous session's last value.
            timeAccumulator.Reset();
            distanceAccumulator.Reset();
            stridesAccumulator.Reset();
            caloriesAccumulator.Reset();

            DefaultData = null;
            BaseData = null;
            Calories = null;
            Capabilities = null;
            SummaryDistanceStrides = null;
            ManufacturerID = null;
            BatteryStatus = null;
            ProductInformation = null;

            // The parser's toggle state is cleared together with the other per-session values.
            pageParser.ResetToggle();
        }

        private void HandleReceiveMessage(byte[] rxBuffer)
        {
            try
            {
                // The sender sees every packet first, since it sends its next copy or queued page
                // on each one received.
                pageSender.HandleReceive(rxBuffer);
                // Casting to dynamic makes overload resolution happen at run time on the parsed
                // page's actual type. The most specific HandlePage overload is chosen, for example
                // SupplementaryPage rather than BaseDataPage.
                dynamic page = pageParser.Parse(rxBuffer);
                // The key is incremented before dispatch, so every event raised by HandlePage and
                // by DataPageReceived for this packet carries the same value.
                key++;
                HandlePage((dynamic)page);
                // Raised last, after the typed handlers have updated properties; it is skipped if
                // parsing or dispatch threw.
                DataPageReceived(page, key);
            }
            catch (Exception exception)
            {
                LogEvent("Error: " + exception.Message);
            }
        }
        
        private void HandleSensorFound(ushort deviceNumber, byte txType)
        {
            // The low and high bytes of the 16-bit device number and the transmission type's high
            // nibble go into three bytes of the result, and the fourth is 0.
            ExtendedDeviceNumber = BitManipulation.GetUint(
                BitManipulation.GetByte0(deviceNumber), 
                BitManipulation.GetByte1(deviceNumber), 
                BitManipulation.GetHighNibble(txType), 
                0);
            SensorFound(deviceNumber, txType);
        }
        
        private void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            LogEvent(String.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));
            ManufacturerSpecificPageReceived(receivedPage, key);
        }

        private void HandlePage(DefaultDataPage receivedPage)
        {
            DefaultData = receivedPage;
            UpdateDefaultCalculation(DefaultData);
            DefaultDataPageReceived(DefaultData, key);
        }

        private void HandlePage(BaseDataPage receivedPage)
        {
            // A null BaseData marks the first base page of this session, so support is logged once
            // per session.
            if (BaseData == null)
            {
                LogEvent(String.Format("Sensor supports data page {0}", receivedPage.DataPageNumber));
            }

            BaseData = receivedPage;
            UpdateBaseCalculation(BaseData);
            BaseDataPageReceived(BaseData, key);
        }

        private void HandlePage(CaloriesPage receivedPage)
        {
            if (Calories == null)
            {
                LogEvent(String.Format("Sensor supports data page {0}", receivedPage.DataPageNumber));
            }

            Calories = receivedPage;
            // CaloriesPage is passed as a BaseDataPage, so it also updates cadence, status and
            // speed before the calorie total is added.
            UpdateBaseCalculation(Calories);
            UpdateCalories(Calories);
            CaloriesPageReceived(Calories, key);
        }

        private void HandlePage(SupplementaryPage receivedPage)
        {
            // The message is logged only while no base page has been stored, so it fires only if a
            // supplementary page arrives first.
            if (BaseData == null)
            {
                LogEvent(String.Format("Sensor is using undefined supplementary page {0}" +
                          " received.  Handling as base data page.", receivedPage.DataPageNumber));
            }
            
            // Stored in BaseData, so it replaces any earlier base page and the BaseData property
            // shows whichever came last.
            BaseData = receivedPage;
            UpdateBaseCalculation(receivedPage);
            BaseDataPageReceived(receivedPage, key);
        }

        private void HandlePage(SummaryDistanceStridesPage receivedPage)
        {
            LogEvent("Received Summary Distance & Strides page");

            SummaryDistanceStrides = receivedPage;
            SummaryDistanceStridesPageReceived(SummaryDistanceStrides);
        }

        private void HandlePage(CapabilitiesPage receivedPage)
        {
            LogEvent("Received Capabilities page");

            Capabilities = receivedPage;
            CapabilitiesPageReceived(Capabilities);
        }

        private void HandlePage(ManufacturerIdentificationPage receivedPage)
        {
            LogEvent("Received Manufacturer ID page");

            ManufacturerID = receivedPage;
            ManufacturerIdentificationPageReceived(ManufacturerID);
        }

        private void HandlePage(ProductInformationPage receivedPage)
        {
            LogEvent("Received Product Information page");

            ProductInformation = receivedPage;
            ProductInformationPageReceived(ProductInformation);
        }

        private void HandlePage(BatteryStatusPage receivedPage)
        {
            LogEvent("Received Battery Status page");

            BatteryStatus = receivedPage;
            BatteryStatusPageReceived(BatteryStatus);
        }

        /// <summary>
        /// The raw speed is in 1/256 m/s. For example, 768 gives Speed 3.0 m/s and Pace 256000 / 60
        /// / 768 ≈ 5.56 min/km, which is 1000 m at 3 m/s.
        /// </summary>
        private void UpdateSpeedCalculation(ushort newSpeed)
        {
            Speed = newSpeed / 256.0;

            // For a raw speed of 0, Pace keeps its previous value instead of dividing by zero, so
            // it is 0 only if no non-zero speed has been seen since the reset.
            if (newSpeed != 0)
            {
                Pace = 256000.0 / 60 / newSpeed;
            }

            SpeedDataReceived(new SpeedData(Speed, Pace), key);
        }

        private void UpdateDefaultCalculation(DefaultDataPage page)
        {
            // The raw time field is accumulated with 51199 given as its limit. An accumulated 400
            // becomes TotalTime 2.0 s.
            timeAccumulator.Accumulate(page.Time, (ushort)51199);
            TotalTime = timeAccumulator.Value / (double)200;

            // The raw distance field is accumulated with 4095 given as its limit. An accumulated
            // 32 becomes TotalDistance 2.0 m.
            distanceAccumulator.Accumulate(page.Distance, (ushort)4095);
            TotalDistance = distanceAccumulator.Value / (double)16;

            // Stride and calorie counts are bytes and use the overload without an explicit limit;
            // their totals are kept as plain counts.
            stridesAccumulator.Accumulate(page.StrideCount);
            TotalStrides = stridesAccumulator.Value;

            // Speed is updated after the totals but before AverageSpeed, and SpeedDataReceived
            // fires before DistanceStridesDataReceived for the same key.
            UpdateSpeedCalculation(page.InstantaneousSpeed);

            // The check on the accumulated time avoids dividing by zero time. Until time has
            // accumulated, AverageSpeed stays at its last value, which is 0 right after a reset.
            // For example, 100 m over 50 s gives 2.0 m/s.
            if (timeAccumulator.Value != 0)
            {
                AverageSpeed = TotalDistance / TotalTime;
            }

            DistanceStridesDataReceived(new DistanceStridesData(TotalDistance, TotalTime, TotalStrides), key);
        }
        
        private void UpdateBaseCalculation(BaseDataPage page)
        {
            // Raw cadence is in 1/16 strides per minute, so 2880 gives 180 spm.
            Cadence = page.Cadence / (double)16;
            // Status is set before speed, and its event fires after the cadence event, all with
            // the current key.
            Status = page.Status;
            
            UpdateSpeedCalculation(page.InstantaneousSpeed);

            CadenceDataReceived(Cadence, key);
            SdmStatusReceived(Status, key);
        }

        private void UpdateCalories(CaloriesPage page)
        {
            // The total counts calories accumulated since the last TurnOn; each CaloriesPage adds
            // on top of the accumulator's previous state.
            caloriesAccumulator.Accumulate(page.Calories);
            TotalCalories = caloriesAccumulator.Value;

            CaloriesDataReceived(TotalCalories, key);
        }
    }
}
