using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.BikeSpeed
{

    /// <summary>
    /// ANT+ profile for bike speed sensors.
    /// </summary>
    [ProfileInformation(Version = "2.0 M.002", Icon = "BikeSpeedIcon132.png")]
    [DisplayName("Bike Speed Sensor")]
    public class BikeSpeedSensor : BaseBikeSpeedSensor
    {

        private readonly PageParser          dataPageParser;
        private readonly PageRequestee       requestee;
        private readonly PageSenderMaster    pageSender;
        private readonly PageToggler         pageToggler;
        private readonly TransmissionScheduler txScheduler;

        private ulong cumulativeOperatingTime;
        private bool  cumulativeOperatingTimePageEnabled;
        private uint  fullSerialNumber;
        private bool  motionSpeedPageEnabled;
        private bool  batteryStatusPageEnabled;

        /// <summary>
        /// The list of default data pages for a Bike Speed Sensors.
        /// </summary>
        [DisplayName("Default Data")]
        [Category("Data Pages")]
        [ExpandableObject]
        public DefaultDataPage DefaultData
        {
            get;
            private set;
        }
        /// <summary>
        /// Sensor manufacturer ID and serial number.
        /// </summary>
        [Category("Data Pages")]
        [ExpandableObject]
        [DisplayName("Manufacturer ID")]
        public ManufacturerIdPage ManufacturerID
        {
            get;
            private set;
        }
        /// <summary>
        /// Sensor hardware, software, and model number.
        /// </summary>
        [DisplayName("Product ID")]
        [Category("Data Pages")]
        [ExpandableObject]
        public ProductIdPage ProductID
        {
            get;
            private set;
        }
        /// <summary>
        /// Cumulative operating time reported by the sensor.
        /// </summary>
        [ExpandableObject]
        [Category("Data Pages")]
        [DisplayName("Cumulative Operating Time")]
        public CumulativeOperatingTimePage CumulativeOperatingTime
        {
            get;
            private set;
        }
        /// <summary>
        /// Information about the battery inside the sensor.
        /// </summary>
        [DisplayName("Battery Status")]
        [ExpandableObject]
        [Category("Data Pages")]
        public BatteryStatusPage BatteryStatus
        {
            get;
            private set;
        }
        /// <summary>
        /// Information on odometer and speed.
        /// </summary>
        [Category("Data Pages")]
        [ExpandableObject]
        [DisplayName("Motion and Speed")]
        public MotionSpeedPage MotionSpeed
        {
            get;
            private set;
        }


        /// <summary>
        /// The interval between background pages.
        /// </summary>
        [DisplayName("Background Page Interval")]
        [Category("Transmission Pattern")]
        public byte BackgroundPageInterval
        {
            get
            {
                return txScheduler.BackgroundInterval;
            }
            set
            {
                Set(ref txScheduler.BackgroundInterval, value);
            }
        }
        /// <summary>
        /// If true, background data pages (see appropriate data checkboxes) will include ANT+ cumulative operating time.
        /// </summary>
        [DisplayName("Cumulative Operating Time Page Enabled")]
        [Category("Transmission Pattern")]
        public bool CumulativeOperatingTimePageEnabled
        {
            get
            {
                return cumulativeOperatingTimePageEnabled;
            }
            set
            {
                Set(ref cumulativeOperatingTimePageEnabled, value);
                if (CumulativeOperatingTimePageEnabled)
                    txScheduler.AddBackgroundPage(CumulativeOperatingTime);
                else
                    txScheduler.RemoveBackgroundPage(CumulativeOperatingTime);
            }
        }
        /// <summary>
        /// If true, background data pages (see appropriate data checkboxes) will include bike battery status.
        /// </summary>
        [Category("Transmission Pattern")]
        [DisplayName("Battery Status Page Enabled")]
        public bool BatteryStatusPageEnabled
        {
            get
            {
                return batteryStatusPageEnabled;
            }
            set
            {
                Set(ref batteryStatusPageEnabled, value);
                if (BatteryStatusPageEnabled)
                    txScheduler.AddBackgroundPage(BatteryStatus);
                else
                    txScheduler.RemoveBackgroundPage(BatteryStatus);
            }
        }
        /// <summary>
        /// If true, motion and speed data (see appropriate data checkboxes) are sent as the main data page.  Otherwise default data pages are sent.
        /// </summary>
        [Category("Transmission Pattern")]
        [DisplayName("Motion and Speed Page Enabled")]
        public bool MotionSpeedPageEnabled
        {
            get
            {
                return motionSpeedPageEnabled;
            }
            set
            {
                Set(ref motionSpeedPageEnabled, value);
                if (motionSpeedPageEnabled)
                    txScheduler.SetMainPage(MotionSpeed);
                else
                    txScheduler.SetMainPage(DefaultData);
            }
        }
        /// <summary>
        /// If true, device responds to data page requests from other ANT+ devices.
        /// </summary>
        [Category("Transmission Pattern")]
        [DisplayName("Data Page Requests Enabled")]
        public bool DataPageRequestsEnabled
        {
            get
            {
                return requestee.DataPageRequestEnabled;
            }
            set
            {
                Set(ref requestee.DataPageRequestEnabled, value);
            }
        }
        /// <summary>
        /// The full (32 bit) serial number of the device.  Composed of the 16 bits in the device number and the 16 bits of the serial number in the manufacturer ID data page.
        /// </summary>
        [Category("Calculated Data")]
        [DisplayName("Full Serial Number")]
        public uint FullSerialNumber
        {
            get { return fullSerialNumber; }
            private set { Set(ref fullSerialNumber, value); }
        }

        /// <summary>
        /// Event indicates that sensor has received data from another ANT device.
        /// </summary>
        public event Action<DataPage> DataPageReceived = delegate { };
        /// <summary>
        /// Event indicates that sensor has received manufacturer specific data page from another ANT device.
        /// </summary>
        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = delegate { };
        /// <summary>
        /// Event indicates that sensor has received request for data page from another ANT device.
        /// </summary>
        public event Action<RequestDataPage> RequestDataPageReceived = delegate { };
        


        /// <summary>
        /// Construct a new bike speed sensor.
        /// </summary>
        public BikeSpeedSensor(ANT_Managed_Library.ANT_Channel channel, Network network)
            : base(channel, network)
        {
            DefaultData = new DefaultDataPage();
            ManufacturerID = new ManufacturerIdPage();
            ProductID = new ProductIdPage();
            CumulativeOperatingTime = new CumulativeOperatingTimePage();
            BatteryStatus = new BatteryStatusPage();
            MotionSpeed = new MotionSpeedPage();

            PageList.Add(DefaultData);
            PageList.Add(ManufacturerID);
            PageList.Add(ProductID);
            PageList.Add(CumulativeOperatingTime);
            PageList.Add(BatteryStatus);
            PageList.Add(MotionSpeed);

            pageToggler = new PageToggler();
            // The scheduler is created before any of the property setters below run, because those
            // setters call into it.
            txScheduler = new TransmissionScheduler(BikeSpeed.MaximumDecimationFactor);

            txScheduler.SetMainPage(DefaultData);
            txScheduler.AddBackgroundPage(ManufacturerID);
            txScheduler.AddBackgroundPage(ProductID);
            // These assignments go through the property setters so that the scheduler's background
            // list and main page follow the flags.
            BackgroundPageInterval = BikeSpeed.BackgroundInterval;
            CumulativeOperatingTimePageEnabled = true;
            BatteryStatusPageEnabled = false;
            MotionSpeedPageEnabled = false;

            CumulativeOperatingTime.PropertyChanged += CumulativeOperatingTimeChanged;
            ManufacturerID.PropertyChanged += UpdateFullSerialNumber;
            ChannelParameters.PropertyChanged += UpdateFullSerialNumber;

            dataPageParser = new PageParser();
            dataPageParser.AddPage(new RequestDataPage());
            dataPageParser.AllowManufacturerSpecificPages = true;

            requestee = new PageRequestee();
            LogSources.Add(requestee);
            requestee.AddPage(ProductID);
            requestee.AddPage(ManufacturerID);
            // The operating time page is served on request only while it is enabled. The other
            // pages are always served.
            requestee.AddPage(CumulativeOperatingTime, () => CumulativeOperatingTimePageEnabled);
            requestee.AddPage(BatteryStatus);

            // The sender shares the master channel, so requested pages interrupt the normal
            // broadcast while they are being sent.
            pageSender = new PageSenderMaster(masterChannel);
            LogSources.Add(pageSender);
            masterChannel.ReceivedDataPacket += HandleReceive;

            // The device number supplies the upper 16 bits and the manufacturer page serial number
            // supplies the lower 16 bits.
            FullSerialNumber = ChannelParameters.DeviceNumber.GetUint(ManufacturerID.SerialNumber);
        }

        #region Transmission Processing
        /// <inheritdoc />
        public override void TurnOn()
        {
            // Sends left queued from an earlier session are dropped so that they do not take over
            // the first transmit slots.
            pageSender.CancelPendingSends();
            base.TurnOn();
        }

        internal override void HandleTransmit(ANT_Managed_Library.ANT_ReferenceLibrary.ANTEventID eventID)
        {
            // While a requested page is being sent, transmit events go to the page sender instead
            // of the broadcast pattern.
            if (pageSender.IsBusy)
                pageSender.HandleTransmit(eventID);
            else
                base.HandleTransmit(eventID);
        }

        internal override void UpdateDataPages(EventSimulatorEngine.SimulatorResults results)
        {
            base.UpdateDataPages(results);
            if(CumulativeOperatingTimePageEnabled)
            {
                // Time is kept in milliseconds. The whole interval is added, however long.
                cumulativeOperatingTime += (ulong)results.IntervalLength;
                // 2000 ms make one 2 s unit. The result is masked to 24 bits so that the page
                // setter never throws; for example, 5000000 ms gives 2500.
                CumulativeOperatingTime.CumulativeOperatingTime = 0xFFFFFF & (uint)(cumulativeOperatingTime / 2000);
            }
        }

        internal override void EncodeTransmissions(byte[] txBuffer)
        {
            DataPage page = txScheduler.NextPage();
            page.Encode(txBuffer);
            // The toggler changes the transmit buffer after encoding, so it must run after Encode.
            pageToggler.Toggle(txBuffer);
        }
        #endregion

        #region Receiving Processing
        void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                // The dynamic dispatch picks the HandlePage overload from the runtime page type. A
                // page type with no matching overload throws, and the catch below logs it.
                dynamic rxPage = dataPageParser.Parse(rxBuffer);
                HandlePage(rxPage);
                DataPageReceived(rxPage);
            }
            catch(Exception Ex)
            {
                LogEvent("Error: " + Ex.Message);
            } 
        }

        void HandlePage(RequestDataPage request)
        {
            RequestDataPageReceived(request);
            DataPage page = requestee.HandleRequest(request);
            if (page != null)
                pageSender.SendPage(page, request.UseAck, request.RequestedNumberTx, request.UseAck && request.RequestedNumberTx == 0, true);
        }

        void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            LogEvent($"Received manufacturer specific page {receivedPage.DataPageNumber}");
            ManufacturerSpecificPageReceived(receivedPage);
        }
        #endregion

        #region Generic Data Updates
        private void CumulativeOperatingTimeChanged(object sender, PropertyChangedEventArgs args)
        {
            //Don't propagate device changes if we're tracking since we're assuming no change until the next refresh.
            if (masterChannel.ChannelState != BroadcastAntMaster<ushort>.State.Tracking && args.PropertyName.Equals("CumulativeOperatingTime"))
                cumulativeOperatingTime = CumulativeOperatingTime.CumulativeOperatingTime * 2000ul; //This isn't super accurate, because we don't know the fraction of the 2s accumulated in the value
        }

        private void UpdateFullSerialNumber(object sender, PropertyChangedEventArgs args)
        {
            // Only these two properties affect the full serial number; other changes are ignored.
            if (args.PropertyName.Equals("SerialNumber") || args.PropertyName.Equals("DeviceNumber"))
                FullSerialNumber = ChannelParameters.DeviceNumber.GetUint(ManufacturerID.SerialNumber);
        }

        #endregion
    }
}
