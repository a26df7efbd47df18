/*
 * Receives bike cadence broadcasts on an ANT slave channel, decodes each packet into a data page,
 * and exposes the latest pages plus derived cadence and totals as properties and events. The
 * constructor routes the slave channel's packet and sensor-found events into HandleReceiveMessage
 * and HandleSensorFound. Each packet passes through the page sender, then the parser, then a
 * HandlePage overload and a cadence update chosen by the page's runtime type. A shared sequence
 * counter, key, tags every event raised for one packet. TurnOn resets all derived state before
 * opening the channel, and Close closes the channel before disposing it.
 */
using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using static MelmeTec.Profiles.BikeCadence.BikeCadence;

namespace MelmeTec.Profiles.BikeCadence
{
    [DisplayName("Bike Cadence Display")]
    [ProfileInformation(Icon = "BikeSpeedIcon132.png", Version = "2.0 M.002")]
    public class BikeCadenceDisplay : Profile
    {
        /// <summary>
        /// Kept so ChannelNumbers can report which radio channel this profile occupies.
        /// </summary>
        private readonly ANT_Managed_Library.ANT_Channel antChannel;
        private readonly BroadcastAntSlave<SlaveChannelPeriod> slaveChannel;
        private readonly PageParser pageParser;
        private readonly PageSenderSlave pageSender;
        /// <summary>
        /// Set by HandleSensorFound and later combined with the manufacturer page's serial number
        /// to form FullSerialNumber; it stays zero until a sensor has been found.
        /// </summary>
        private ushort deviceNumber;
        private uint extendedDeviceNumber;
        private double cadence;
        private uint fullSerialNumber;
        private DefaultDataPage defaultData;
        private ManufacturerIdPage manufacturerID;
        private ProductIdPage productID;
        private CumulativeOperatingTimePage cumulativeOperatingTime;
        private BatteryStatusPage batteryStatus;
        private MotionCadencePage motionCadence;
        private SensorMainDataPageIndicator sensorMainDataPageIndicator;
        private UInt64 totalCrankEventCount;
        private UInt64 totalCrankEventTime;
        /// <summary>
        /// Sequence number bumped once per parsed packet and passed with every event for that
        /// packet, so listeners can match a per-page event to the generic DataPageReceived;
        /// ResetCalculations sets it back to 0.
        /// </summary>
        private uint key;

        public BikeCadenceDisplay(ANT_Managed_Library.ANT_Channel channel, MelmeTec.Types.Network network)
        {
            antChannel = channel;
            // Must be assigned before the slave channel is built, because the channel is
            // constructed from these parameters.
            ChannelParameters = new SlaveChannelParameters<SlaveChannelPeriod>
            {
                ChannelPeriod = SlaveChannelPeriod.FourHz,
                DeviceType = BikeCadence.DeviceType,
                RadioFrequency = network.RadioFrequency,
            };

            slaveChannel = new BroadcastAntSlave<SlaveChannelPeriod>(
                ChannelParameters,
                antChannel,
                network);

            LogSources.Add(slaveChannel);

            slaveChannel.ReceivedDataPacket += HandleReceiveMessage;

            slaveChannel.SensorFound += HandleSensorFound;

            // The parser is given one instance of each page type it should recognize, while the
            // legacy page is supplied through the toggle-bit setting instead of AddPage.
            pageParser = new PageParser();
            pageParser.EnableToggleBit(new LegacyPage());
            pageParser.AddPage(new DefaultDataPage());
            pageParser.AddPage(new ManufacturerIdPage());
            pageParser.AddPage(new ProductIdPage());
            pageParser.AddPage(new CumulativeOperatingTimePage());
            pageParser.AddPage(new BatteryStatusPage());
            pageParser.AddPage(new MotionCadencePage());

            pageParser.ToggleBitDetected += () => LogEvent("Toggle bit detected");

            pageSender = new PageSenderSlave(slaveChannel);
            LogSources.Add(pageSender);
        }

        [Browsable(false)]
        public override byte[] ChannelNumbers
        {
            // Builds a new one-element array on every read, so no caller holds a shared array.
            get { return new byte[] { antChannel.getChannelNum() }; }
        }

        [DisplayName("Channel Parameters")]
        [Category("ANT Channel Configuration")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public SlaveChannelParameters<SlaveChannelPeriod> ChannelParameters { get; private set; }

        [DisplayName("Default Data")]
        [Category("Data Pages")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public DefaultDataPage DefaultData
        {
            get { return defaultData; }
            private set { Set(ref defaultData, value, "DefaultData"); }
        }

        [DisplayName("Manufacturer ID")]
        [Category("Data Pages")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public ManufacturerIdPage ManufacturerID
        {
            get { return manufacturerID; }
            private set { Set(ref manufacturerID, value, "ManufacturerID"); }
        }

        [DisplayName("Product ID")]
        [Category("Data Pages")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public ProductIdPage ProductID
        {
            get { return productID; }
            private set { Set(ref productID, value, "ProductID"); }
        }

        [DisplayName("Cumulative Operating Time")]
        [Category("Data Pages")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public CumulativeOperatingTimePage CumulativeOperatingTime
        {
            get { return cumulativeOperatingTime; }
            private set { Set(ref cumulativeOperatingTime, value, "CumulativeOperatingTime"); }
        }

        [DisplayName("Battery Status")]
        [Category("Data Pages")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public BatteryStatusPage BatteryStatus
        {
            get { return batteryStatus; }
            private set { Set(ref batteryStatus, value, "BatteryStatus"); }
        }

        [DisplayName("Motion and Cadence")]
        [Category("Data Pages")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public MotionCadencePage MotionCadence
        {
            get { return motionCadence; }
            private set { Set(ref motionCadence, value, "MotionCadence"); }
        }

        [DisplayName("Sensor Main Data Page")]
        public SensorMainDataPageIndicator SensorMainDataPageIndicator
        {
            get { return sensorMainDataPageIndicator; }
            private set { Set(ref sensorMainDataPageIndicator, value, "SensorMainDataPageIndicator"); }
        }

        [DisplayName("Cadence (rpm)")]
        [Category("Calculated Data")]
        public double Cadence
        {
            get { return cadence; }
            private set { Set(ref cadence, value, "Cadence"); }
        }

        [DisplayName("Total Crank Event Count")]
        [Category("Calculated Data")]
        public UInt64 TotalCrankEventCount
        {
            get { return totalCrankEventCount; }
            private set { Set(ref totalCrankEventCount, value, "TotalCrankEventCount"); }
        }

        [DisplayName("Total Crank Event Time (1/1024 s)")]
        [Category("Calculated Data")]
        public UInt64 TotalCrankEventTime
        {
            get { return totalCrankEventTime; }
            private set { Set(ref totalCrankEventTime, value, "TotalCrankEventTime"); }
        }

        [DisplayName("Full Serial Number")]
        [Category("Calculated Data")]
        public uint FullSerialNumber
        {
            get { return fullSerialNumber; }
            private set { Set(ref fullSerialNumber, value, "FullSerialNumber"); }
        }

        [DisplayName("Extended Device Number")]
        [Category("Calculated Data")]
        public uint ExtendedDeviceNumber
        {
            get { return extendedDeviceNumber; }
            private set { Set(ref extendedDeviceNumber, value, "ExtendedDeviceNumber"); }
        }

        /// <summary>
        /// Each event starts with an empty delegate, so it can be invoked without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action<ushort, byte> SensorFound = delegate { };

        /// <summary>
        /// Subscriptions go straight to the slave channel, so status changes reach listeners
        /// without passing through this class.
        /// </summary>
        public event Action<ChannelStatus> ChannelStatusChanged
        {
            add { slaveChannel.ChannelStatusChanged += value; }
            remove { slaveChannel.ChannelStatusChanged -= value; }
        }

        public event Action<DataPage, uint> DataPageReceived = delegate { };

        public event Action<DefaultDataPage, uint> DefaultDataPageReceived = delegate { };

        public event Action<ManufacturerIdPage, uint> ManufacturerIdPageReceived = delegate { };

        public event Action<ProductIdPage, uint> ProductIdPageReceived = delegate { };

        public event Action<CumulativeOperatingTimePage, uint> CumulativeOperatingTimePageReceived = delegate { };

        public event Action<BikeCadenceData, uint> BikeCadenceDataReceived = delegate { };

        public event Action<BatteryStatusPage, uint> BatteryStatusPageReceived = delegate { };

        public event Action<MotionCadencePage, uint> MotionCadencePageReceived = delegate { };

        public void TurnOn()
        {
            // Resetting before opening means the first packet after a restart is never accumulated
            // against counters or pages left over from the previous session.
            ResetCalculations();
            slaveChannel.Open();
        }

        public void TurnOff()
        {
            slaveChannel.Close();
        }

        /// <summary>
        /// Both accumulators are fed from each default data page; their Delta between consecutive
        /// pages drives the cadence, and their Value feeds the running totals.
        /// </summary>
        readonly Accumulator<ushort> crankEventCountAccumulator = new Accumulator<ushort>();
        readonly Accumulator<ushort> crankEventTimeAccumulator = new Accumulator<ushort>();

        /// <summary>
        /// These attributes pair RequestedPageNumber with 2 and UseAck with false as preset values
        /// for the request argument.
        /// </summary>
        [PropertyDefaultValue(typeof(Common.RequestDataPage), "RequestedPageNumber", 2)]
        [PropertyDefaultValue(typeof(Common.RequestDataPage), "UseAck", false)]
        public void SendDataPageRequest(Common.RequestDataPage requestPage)
        {
            LogEvent(String.Format("Requesting page {0}", requestPage.RequestedPageNumber));
            pageSender.SendPage(requestPage, true, 8);
        }

        internal override void Close()
        {
            // The channel is closed before it is disposed.
            TurnOff();
            slaveChannel.Dispose();
        }

        void ResetCalculations()
        {
            key = 0;
            crankEventTimeAccumulator.Reset();
            crankEventCountAccumulator.Reset();
            TotalCrankEventCount = 0;
            TotalCrankEventTime = 0;
            Cadence = 0;
            DefaultData = null;
            ManufacturerID = null;
            ProductID = null;
            CumulativeOperatingTime = null;
            // MaxValue marks the serial number as not yet known.
            FullSerialNumber = UInt32.MaxValue;
            BatteryStatus = null;
            MotionCadence = null;
            pageParser.ResetToggle();
        }

        void HandleSensorFound(ushort deviceNumber, byte txType)
        {
            this.deviceNumber = deviceNumber;
            // Packs the two bytes of the device number, the upper nibble of the transmission type
            // and a zero byte into one 32-bit value; for device 0x1234 and transmission type 0x51,
            // the inputs are 0x34, 0x12, 0x5 and 0.
            ExtendedDeviceNumber = BitManipulation.GetUint(
                BitManipulation.GetByte0(deviceNumber),
                BitManipulation.GetByte1(deviceNumber),
                BitManipulation.GetHighNibble(txType),
                (byte)0);
            // Raised only after the extended number is stored, so subscribers that read
            // ExtendedDeviceNumber see the new value.
            SensorFound(deviceNumber, txType);
        }

        void HandleReceiveMessage(byte[] rxBuffer)
        {
            try
            {
                // The sender gets every raw packet first, so it can pace its pending sends.
                pageSender.HandleReceive(rxBuffer);
                // Held as dynamic so the HandlePage and UpdateCadenceCalculations calls below are
                // resolved at run time against the page's actual type, not its declared type.
                dynamic receivedPage = pageParser.Parse(rxBuffer);
                // Incremented only after Parse returns, so a packet that fails to parse uses up no
                // sequence number.
                key++;
                HandlePage(receivedPage);
                UpdateCadenceCalculations(receivedPage);
                DataPageReceived(receivedPage, key);
            }
            catch (Exception e)
            {
                // An exception from sending, parsing or handling is logged, and the rest of that
                // packet's processing is skipped.
                LogEvent("Error: " + e.Message);
            }
        }

        private void HandlePage(ManufacturerIdPage receivedPage)
        {
            LogEvent("Received Manufacturer ID page");
            ManufacturerID = receivedPage;
            ManufacturerIdPageReceived(ManufacturerID, key);
        }

        private void HandlePage(ProductIdPage receivedPage)
        {
            LogEvent("Received Product ID page");
            ProductID = receivedPage;
            ProductIdPageReceived(ProductID, key);
        }

        private void HandlePage(CumulativeOperatingTimePage receivedPage)
        {
            LogEvent("Received Cumulative Operating Time page");
            CumulativeOperatingTime = receivedPage;
            CumulativeOperatingTimePageReceived(CumulativeOperatingTime, key);
        }

        private void HandlePage(BatteryStatusPage receivedPage)
        {
            LogEvent("Received Battery Status page");
            BatteryStatus = receivedPage;
            BatteryStatusPageReceived(BatteryStatus, key);
        }

        private void HandlePage(MotionCadencePage receivedPage)
        {
            // Records that the sensor's main page is motion-and-cadence; the default data handler
            // sets the other value, so the indicator follows whichever of these two pages arrived
            // last.
            SensorMainDataPageIndicator = SensorMainDataPageIndicator.MotionCadenceDataPage;
            MotionCadence = receivedPage;
            MotionCadencePageReceived(MotionCadence, key);
        }

        private void HandlePage(DefaultDataPage receivedPage)
        {
            SensorMainDataPageIndicator = SensorMainDataPageIndicator.DefaultDataPage;
            DefaultData = receivedPage;
            DefaultDataPageReceived(DefaultData, key);
        }

        private void UpdateCadenceCalculations(DefaultDataPage page)
        {
            crankEventTimeAccumulator.Accumulate(page.BikeCadenceEventTime);
            crankEventCountAccumulator.Accumulate(page.CumulativeCadenceRevolutionCount);
            // Cadence is recomputed only when at least one new crank revolution was counted;
            // otherwise it keeps its previous value instead of dropping to zero.
            if (crankEventCountAccumulator.Delta != 0)
            {
                // Gives revolutions per minute from the count delta over the elapsed time in
                // 1/1024 s ticks: 2 revolutions over 2048 ticks (2 s) gives 60 × 2 × 1024 / 2048 =
                // 60 rpm.
                Cadence = 60 * crankEventCountAccumulator.Delta * 1024.0 / crankEventTimeAccumulator.Delta;
            }

            TotalCrankEventTime = crankEventTimeAccumulator.Value;
            TotalCrankEventCount = crankEventCountAccumulator.Value;
            // Raised for every default data page, even when cadence was not recomputed.
            BikeCadenceDataReceived(new BikeCadenceData(
                Cadence, TotalCrankEventCount, TotalCrankEventTime), key);

            // The serial number can be assembled only after a manufacturer ID page has been
            // stored; until then FullSerialNumber keeps the MaxValue set by ResetCalculations.
            if (ManufacturerID != null)
            {
                //Differs from description in Bike Cadence Display Usage Case 4: Common Serial number is embedded in lower 2 bytes of Full Serial Number
                FullSerialNumber = BitManipulation.GetUint(deviceNumber, manufacturerID.SerialNumber);
            }
        }
    }
}
