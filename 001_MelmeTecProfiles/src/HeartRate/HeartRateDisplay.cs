#region

using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

#endregion

namespace MelmeTec.Profiles.HeartRate
{
    /// <summary>
    /// Encapsulates the heart-rate channel configuration/broadcast and the calculations needed to display heart rate data
    /// </summary>
    [ProfileInformation(Version = "1.13", Icon = "HeartRateIcon132.png"), DisplayName("Heart Rate Display")]
    public class HeartRateDisplay : Profile
    {
        /// <summary>
        /// The underlying ANT Channel that will be used to receive heart rate data
        /// </summary>
        private readonly ANT_Channel antChannel;
        /// <summary>
        /// The configured slave channel to handle heart rate data
        /// </summary>
        private readonly BroadcastAntSlave<HeartRate.SlaveChannelPeriod> slaveChannel;
        private readonly PageParser pageParser;
        private readonly PageSenderSlave pageSender;
        private readonly Accumulator<byte> heartBeatCountAccumulator = new Accumulator<byte>();
        private readonly Accumulator<ushort> heartBeatTimeAccumulator = new Accumulator<ushort>();

        private ushort deviceNumber;
        private uint key;

        /// <summary>
        /// Creates a new HeartRateDisplay object
        /// </summary>
        /// <param name="channel">ANT_Channel object that will be associated with this instance</param>
        public HeartRateDisplay(ANT_Channel channel, Network network)
        {
            antChannel = channel;

            ChannelParameters = new SlaveChannelParameters<HeartRate.SlaveChannelPeriod>();
            ChannelParameters.ChannelPeriod = MelmeTec.Profiles.HeartRate.HeartRate.SlaveChannelPeriod.FourHz;
            ChannelParameters.DeviceType = MelmeTec.Profiles.HeartRate.HeartRate.DeviceType;
            ChannelParameters.RadioFrequency = network.RadioFrequency;
            slaveChannel = new BroadcastAntSlave<HeartRate.SlaveChannelPeriod>(
                ChannelParameters, antChannel, network);
            LogSources.Add(slaveChannel);
            slaveChannel.ReceivedDataPacket += HandleReceiveMessage;
            slaveChannel.SensorFound += HandleSensorFound;

            pageParser = new PageParser();
            // The legacy page is enabled through toggle-bit detection. The other pages are plain
            // page-number pages.
            pageParser.EnableToggleBit(new LegacyPage());
            pageParser.AddPage(new DefaultDataPage());
            pageParser.AddPage(new BaseDataPage());
            pageParser.AddPage(new ManufacturerIdPage());
            pageParser.AddPage(new ProductIdPage());
            pageParser.AddPage(new CumulativeOperatingTimePage());
            pageParser.AddPage(new BatteryStatusPage());
            pageParser.ToggleBitDetected += () => LogEvent("Toggle bit detected");
            pageSender = new PageSenderSlave(slaveChannel);
            LogSources.Add(pageSender);
        }

        /// <summary>
        /// Opens the configured slave channel, scanning for the configured device type of sensor
        /// </summary>
        public void TurnOn()
        {
            // Calculations are reset before opening so that no totals or pages from an earlier
            // sensor carry into this session.
            ResetCalculations();
            slaveChannel.Open();
        }

        /// <summary>
        /// Closes the configured slave channel, no longer scanning for sensors
        /// </summary>
        public void TurnOff()
        {
            slaveChannel.Close();
        }

        /// <summary>
        /// Sends a request to the transmitting sensor for a particular data page
        /// </summary>
        /// <param name="requestPage">Data page that is to be requested by the sensor</param>
        [PropertyDefaultValue(typeof(RequestDataPage), "UseAck", false)]
        [PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 0x02)]
        public void SendDataPageRequest(RequestDataPage requestPage)
        {
            LogEvent(string.Format("Requesting page {0}", requestPage.RequestedPageNumber));
            // The request asks the sensor to send the page 8 times.
            pageSender.SendPage(requestPage, true, 0x08);
        }

        /// <summary>
        /// Sends the mode settings page to the sensor
        /// </summary>
        /// <param name="modeSettingsPage">Mode settings page holding the sport mode</param>
        public void SendModeSettingsPage(ModeSettingsPage modeSettingsPage)
        {
            LogEvent("Sending mode settings page");
            pageSender.SendPage(modeSettingsPage, true, 0x08, true, false);
        }

        /// <summary>
        /// Turns off the channel and releases it
        /// </summary>
        internal override void Close()
        {
            TurnOff();
            slaveChannel.Dispose();
        }

        #region Data Page Events

        /// <summary>
        /// Exposes any decoded/received data page
        /// </summary>
        public event Action<DataPage, uint> DataPageReceived = delegate { };

        /// <summary>
        /// Exposes the Default Data page
        /// </summary>
        public event Action<DefaultDataPage, uint> DefaultDataPageReceived = delegate { };

        /// <summary>
        /// Exposes the Manufacturers ID page
        /// </summary>
        public event Action<ManufacturerIdPage, uint> ManufacturerIdPageReceived = delegate { };

        /// <summary>
        /// Exposes the Product ID page
        /// </summary>
        public event Action<ProductIdPage, uint> ProductIdPageReceived = delegate { };

        /// <summary>
        /// Exposes the Cumulative Operating Time page
        /// </summary>
        public event Action<CumulativeOperatingTimePage, uint> CumulativeOperatingTimePageReceived = delegate { };

        /// <summary>
        /// Exposes the Previous Heart Beat (i.e. Base) page
        /// </summary>
        public event Action<BaseDataPage, uint> BaseDataPageReceived = delegate { };

        /// <summary>
        /// Exposes the Battery Status page
        /// </summary>
        public event Action<BatteryStatusPage, uint> BatteryStatusPageReceived = delegate { };

        /// <summary>
        /// Exposes the Heart Rate Data
        /// </summary>
        public event Action<HeartRateData, uint> HeartRateDataReceived = delegate { };

        #endregion

        #region Properties

        /// <summary>
        /// Exposes the channel configuration parameters
        /// </summary>
        [ExpandableObject]
        [DisplayName("Channel Parameters")]
        [Category("ANT Channel Configuration")]
        public SlaveChannelParameters<HeartRate.SlaveChannelPeriod> ChannelParameters { get; private set; }

        [Browsable(false)]
        public override byte[] ChannelNumbers
        {
            // This profile always uses exactly one channel.
            get { return new[] { antChannel.getChannelNum() }; }
        }

        // Raw calculated data

        private DefaultDataPage defaultData;
        /// <summary>
        /// The latest received default heart rate data page
        /// </summary>
        [ExpandableObject]
        [DisplayName("Default Data")]
        [Category("Data Pages")]
        public DefaultDataPage DefaultData
        {
            get { return this.defaultData; }
            private set { Set(ref this.defaultData, value, "DefaultData"); }
        }

        private BaseDataPage baseData;
        /// <summary>
        /// The latest received previous heart rate data page
        /// </summary>
        [ExpandableObject]
        [DisplayName("Base Data")]
        [Category("Data Pages")]
        public BaseDataPage BaseData
        {
            get { return this.baseData; }
            private set { Set(ref this.baseData, value, "BaseData"); }
        }

        private ManufacturerIdPage manufacturerID;
        /// <summary>
        /// The latest received manufacturer ID data page
        /// </summary>
        [ExpandableObject]
        [DisplayName("Manufacturer ID")]
        [Category("Data Pages")]
        public ManufacturerIdPage ManufacturerID
        {
            get { return this.manufacturerID; }
            private set { Set(ref this.manufacturerID, value, "ManufacturerID"); }
        }

        private ProductIdPage productID;
        /// <summary>
        /// The latest received product ID data page
        /// </summary>
        [ExpandableObject]
        [DisplayName("Product ID")]
        [Category("Data Pages")]
        public ProductIdPage ProductID
        {
            get { return this.productID; }
            private set { Set(ref this.productID, value, "ProductID"); }
        }

        private CumulativeOperatingTimePage cumulativeOperatingTime;
        /// <summary>
        /// The latest received cumulative operating time data page
        /// </summary>
        [ExpandableObject]
        [DisplayName("Cumulative Operating Time")]
        [Category("Data Pages")]
        public CumulativeOperatingTimePage CumulativeOperatingTime
        {
            get { return this.cumulativeOperatingTime; }
            private set { Set(ref this.cumulativeOperatingTime, value, "CumulativeOperatingTime"); }
        }

        // Calculations

        private byte heartRate;
        /// <summary>
        /// The calculated heart rate (in Beats per Minute, bpm)
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Heart Rate (bpm)")]
        public byte HeartRate
        {
            get { return this.heartRate; }
            private set { Set(ref this.heartRate, value, "HeartRate"); }
        }

        private double rrInterval;
        /// <summary>
        /// The time difference between consecutive heart beats
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("R-R Interval (ms)")]
        public double RrInterval
        {
            get { return this.rrInterval; }
            private set { Set(ref this.rrInterval, value, "RrInterval"); }
        }

        private ulong totalHeartBeatCount;
        /// <summary>
        /// A running count of the total heart beats since the last device reset
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Total Heart Beat Count")]
        public ulong TotalHeartBeatCount
        {
            get { return this.totalHeartBeatCount; }
            private set { Set(ref this.totalHeartBeatCount, value, "TotalHeartBeatCount"); }
        }

        private ulong totalHeartBeatEventTime;
        /// <summary>
        /// A running count of the total duration of heart-beat events since the last device reset
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Total Heart Beat Event Time (1/1024 s)")]
        public ulong TotalHeartBeatEventTime
        {
            get { return this.totalHeartBeatEventTime; }
            private set { Set(ref this.totalHeartBeatEventTime, value, "TotalHeartBeatEventTime"); }
        }

        private uint fullSerialNumber;
        /// <summary>
        /// The full device serial number, consisting of the device number from the ANT channel
        /// ID message and the serial number from the manufacturer ID page
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Full Serial Number")]
        public uint FullSerialNumber
        {
            get { return this.fullSerialNumber; }
            private set { Set(ref this.fullSerialNumber, value, "FullSerialNumber"); }
        }

        private uint extendedDeviceNumber;
        /// <summary>
        /// The device number extended with the upper nibble of the transmission type
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Extended Device Number")]
        public uint ExtendedDeviceNumber
        {
            get { return this.extendedDeviceNumber; }
            private set { Set(ref this.extendedDeviceNumber, value, "ExtendedDeviceNumber"); }
        }

        #endregion

        #region Events

        public event Action<ushort, byte> SensorFound = delegate { };

        /// <summary>
        /// Subscriptions are forwarded to the slave channel, so this event holds no handlers of its
        /// own.
        /// </summary>
        public event Action<ChannelStatus> ChannelStatusChanged
        {
            add { slaveChannel.ChannelStatusChanged += value; }
            remove { slaveChannel.ChannelStatusChanged -= value; }
        }

        #endregion

        #region Calculations

        /// <summary>
        /// Resets any accumulated calculated data
        /// </summary>
        private void ResetCalculations()
        {
            key = 0;
            HeartRate = 0;
            RrInterval = 0;
            TotalHeartBeatCount = 0;
            TotalHeartBeatEventTime = 0;
            heartBeatCountAccumulator.Reset();
            heartBeatTimeAccumulator.Reset();
            // uint.MaxValue marks the serial number as not yet known, rather than 0.
            FullSerialNumber = uint.MaxValue;
            DefaultData = null;
            BaseData = null;
            ManufacturerID = null;
            ProductID = null;
            CumulativeOperatingTime = null;
            // The toggle state is cleared as well, so a new sensor is not judged by the toggle
            // history of the previous one.
            pageParser.ResetToggle();
        }

        /// <summary>
        /// Handles the first heart rate message received
        /// </summary>
        /// <param name="deviceNumber">The ANT device number associated with the sensor</param>
        /// <param name="txType">The transmission type associated with the sensor</param>
        private void HandleSensorFound(ushort deviceNumber, byte txType)
        {
            // The device number is kept so the full serial number can be built once a Manufacturer
            // ID page arrives.
            this.deviceNumber = deviceNumber;
            // The device number fills the low 16 bits and the high nibble of the transmission type
            // supplies bits 16 to 19. For example, device 0x1234 with txType 0x51 gives 0x51234.
            ExtendedDeviceNumber = BitManipulation.GetUint(
                BitManipulation.GetByte0(deviceNumber),
                BitManipulation.GetByte1(deviceNumber),
                BitManipulation.GetHighNibble(txType));
            SensorFound(deviceNumber, txType);
        }

        /// <summary>
        /// Handles receive message event
        /// </summary>
        /// <param name="rxBuffer">8 byte received data buffer</param>
        private void HandleReceiveMessage(byte[] rxBuffer)
        {
            try
            {
                // The sender sees every packet first, since it sends its next copy or queued page
                // on each one received.
                pageSender.HandleReceive(rxBuffer);
                // The result is dynamic so that HandlePage and UpdateCalculations bind at run time
                // to the overload matching the decoded page's actual type.
                dynamic page = pageParser.Parse(rxBuffer);
                // The key is bumped before any handler runs, so every event raised for one
                // received buffer shares the same key value.
                key++;
                // HandlePage stores the page before UpdateCalculations runs, so a Manufacturer ID
                // page is already in ManufacturerID when the serial number is checked.
                HandlePage(page);
                UpdateCalculations(page);
                DataPageReceived(page, key);
            }
            catch (Exception ex)
            {
                LogEvent("Error: " + ex.Message);
            }
        }

        #region Page Data Decoding

        // The following code handles the different data pages that can be received from a sensor.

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

        private void HandlePage(BaseDataPage receivedPage)
        {
            BaseData = receivedPage;
            BaseDataPageReceived(BaseData, key);
        }

        private void HandlePage(BatteryStatusPage receivedPage)
        {
            LogEvent("Received Battery Status page");
            BatteryStatusPageReceived(receivedPage, key);
        }

        private void HandlePage(DefaultDataPage receivedPage)
        {
            DefaultData = receivedPage;
            DefaultDataPageReceived(DefaultData, key);
        }

        #endregion

        private void UpdateCalculations(DefaultDataPage page)
        {
            HeartRate = page.ComputedHeartRate;
            
            // The accumulators turn the wrapping byte count and 16-bit event time into running
            // totals since the channel was opened.
            heartBeatCountAccumulator.Accumulate(page.HeartBeatCount);
            heartBeatTimeAccumulator.Accumulate(page.HeartBeatEventTime);
            TotalHeartBeatCount = heartBeatCountAccumulator.Value;
            TotalHeartBeatEventTime = heartBeatTimeAccumulator.Value;

            // BaseDataPage is tested for as a DefaultDataPage, so base pages pass through the same
            // heart-rate and accumulator steps first.
            var basePage = page as BaseDataPage;
            if (basePage != null)
            {
                // The page's two 16-bit event times are subtracted modulo 2^16, so a wrap of the
                // event time between beats still gives a positive difference. Ticks are 1/1024 s,
                // so 1024 ticks between beats gives 1000 ms.
                RrInterval = (ushort)(basePage.HeartBeatEventTime - basePage.PreviousHeartBeatEventTime) * 1000.0 / 1024.0;
            }
            else if (heartBeatCountAccumulator.Delta == 1)
                RrInterval = heartBeatTimeAccumulator.Delta * 1000.0 / 1024.0;

            HeartRateDataReceived(new HeartRateData(HeartRate, RrInterval, TotalHeartBeatCount, TotalHeartBeatEventTime),
                key);

            // FullSerialNumber stays at uint.MaxValue until a Manufacturer ID page has been
            // received since the last reset.
            if (ManufacturerID != null)
                FullSerialNumber = BitManipulation.GetUint(deviceNumber, this.manufacturerID.SerialNumber);
        }

        #endregion
    }
}
