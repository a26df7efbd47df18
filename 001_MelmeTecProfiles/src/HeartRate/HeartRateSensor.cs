/*
 * Simulates a heart rate sensor on an ANT master channel: it builds the heart rate data pages,
 * picks one for each transmission through a scheduler, and answers pages sent back to it. The
 * constructor's order matters: pages are created before the configuration setters that register
 * them with the scheduler, and the change handlers are attached before the first serial number is
 * computed. On each simulator step UpdateDataPages advances the event times and an operating-time
 * accumulator, and EncodeTransmissions writes the scheduler's next page into the outgoing buffer.
 * Received bytes are parsed and passed to a HandlePage overload chosen at runtime, and request
 * pages are answered through the requestee and the page sender, which holds off normal
 * transmissions while it is busy.
 */
using System;
using System.ComponentModel;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using ANT_Managed_Library;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.HeartRate
{
    /// <summary>
    /// Provides all functions necessary for advertising a heart rate sensor.
    /// </summary>
    [ProfileInformation(Version = "1.13", Icon = "HeartRateIcon132.png")]
    [DisplayName("Heart Rate Sensor")]
    public class HeartRateSensor : BaseHeartRateSensor
    {
        #region Data Pages
        [DisplayName("Default Data"), Category("Data Pages"), ExpandableObject]
        public DefaultDataPage DefaultData { get; private set; }

        [DisplayName("Base Data"), Category("Data Pages"), ExpandableObject]
        public BaseDataPage BaseData { get; private set; }

        [DisplayName("Manufacturer ID"), Category("Data Pages"), ExpandableObject]
        public ManufacturerIdPage ManufacturerID { get; private set; }

        [DisplayName("Product ID"), Category("Data Pages"), ExpandableObject]
        public ProductIdPage ProductID { get; private set; }

        [DisplayName("Cumulative Operating Time"), Category("Data Pages"), ExpandableObject]
        public CumulativeOperatingTimePage CumulativeOperatingTime { get; private set; }
        #endregion Data Pages

        #region Event Handlers
        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does not
        /// throw.
        /// </summary>
        public event Action<DataPage> DataPageReceived = (param0) => { };

        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = (param0) => { };

        public event Action<RequestDataPage> RequestDataPageReceived = (param0) => { };
        #endregion Event Handlers
        
        #region Configuration
        [DisplayName("Background Page Interval"), Category("Transmission Pattern")]
        public byte BackgroundPageInterval
        {
            get { return txScheduler.BackgroundInterval; }
            // Reads and writes the scheduler's own interval field by reference, so there is no
            // second copy to keep in sync.
            set { Set(ref txScheduler.BackgroundInterval, value, "BackgroundPageInterval"); }
        }

        [DisplayName("Cumulative Operating Time Page Enabled"), Category("Transmission Pattern")]
        public bool CumulativeOperatingTimePageEnabled
        {
            get { return cumulativeOperatingTimePageEnabled; }
            set
            {
                // The scheduler call below runs on every assignment, not only when the value
                // changes, and it uses the page property, so CumulativeOperatingTime must already
                // exist when this setter runs.
                Set(ref cumulativeOperatingTimePageEnabled, value, "CumulativeOperatingTimePageEnabled");
                if (CumulativeOperatingTimePageEnabled)
                    txScheduler.AddBackgroundPage(CumulativeOperatingTime);
                else
                    txScheduler.RemoveBackgroundPage(CumulativeOperatingTime);
            }
        }

        [DisplayName("Previous Event Time Enabled"), Category("Transmission Pattern")]
        public bool PreviousEventTimeEnabled
        {
            get { return previousEventTimeEnabled; }
            set
            {
                Set(ref previousEventTimeEnabled, value, "PreviousEventTimeEnabled");
                // True makes BaseData the main page so the previous event time is broadcast, and
                // false falls back to DefaultData.
                if (PreviousEventTimeEnabled)
                    txScheduler.SetMainPage(BaseData);
                else
                    txScheduler.SetMainPage(DefaultData);
            }
        }

        [DisplayName("Data Page Requests Enabled"), Category("Transmission Pattern")]
        public bool DataPageRequestsEnabled
        {
            get { return Requestee.DataPageRequestEnabled; }
            set { Set(ref Requestee.DataPageRequestEnabled, value, "DataPageRequestsEnabled"); }
        }
        #endregion Configuration

        [DisplayName("Full Serial Number"), Category("Calculated Data")]
        public uint FullSerialNumber
        {
            get { return fullSerialNumber; }
            private set { Set(ref fullSerialNumber, value, "FullSerialNumber"); }
        }

        private readonly PageToggler pageToggler;
        private readonly TransmissionScheduler txScheduler;

        /// <summary>
        /// Running total of simulator interval lengths, which the page shows divided by 2000; it is
        /// kept separately so remainders below 2000 are not lost between updates.
        /// </summary>
        private ulong cumulativeOperatingTime;

        private bool cumulativeOperatingTimePageEnabled;
        private bool previousEventTimeEnabled;
        private uint fullSerialNumber;

        internal readonly PageParser DataPageParser;
        internal readonly PageRequestee Requestee;
        internal readonly PageSenderMaster PageSender;

        /// <summary>
        /// Creates a new heart rate sensor that will run on the provided channel.
        /// </summary>
        public HeartRateSensor(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            DefaultData = new DefaultDataPage();
            BaseData = new BaseDataPage();
            ManufacturerID = new ManufacturerIdPage();
            ProductID = new ProductIdPage();
            CumulativeOperatingTime = new CumulativeOperatingTimePage();

            #region Setup Pages
            PageList.Add(DefaultData);
            PageList.Add(BaseData);
            PageList.Add(ManufacturerID);
            PageList.Add(ProductID);
            PageList.Add(CumulativeOperatingTime);

            this.pageToggler = new PageToggler();

            // Created before the configuration setters below, which all call into it.
            this.txScheduler = new TransmissionScheduler(MelmeTec.Profiles.HeartRate.HeartRate.MaximumDecimationFactor);
            txScheduler.AddBackgroundPage(ManufacturerID);
            txScheduler.AddBackgroundPage(ProductID);
            this.BackgroundPageInterval = MelmeTec.Profiles.HeartRate.HeartRate.BackgroundInterval;

            // Assigned through the setters so that their side effects register the main page and
            // the operating-time background page.
            this.PreviousEventTimeEnabled = false;
            this.CumulativeOperatingTimePageEnabled = true;

            // Keeps the accumulator in line when the operating time is edited, and keeps
            // FullSerialNumber current when either of its parts changes on the page or in the
            // channel parameters.
            CumulativeOperatingTime.PropertyChanged += CumulativeOperatingTimeChanged;
            ManufacturerID.PropertyChanged += UpdateFullSerialNumber;
            ChannelParameters.PropertyChanged += UpdateFullSerialNumber;

            DataPageParser = new PageParser();
            // Only request pages are registered here, and manufacturer-specific pages are accepted
            // as well.
            DataPageParser.AddPage(new RequestDataPage());
            DataPageParser.AllowManufacturerSpecificPages = true;

            Requestee = new PageRequestee();
            LogSources.Add(Requestee);
            Requestee.AddPage(ProductID, null);
            Requestee.AddPage(ManufacturerID, null);
            // This page gets a condition that reads the flag when it is called, so it follows
            // later changes to CumulativeOperatingTimePageEnabled; the two ID pages are registered
            // without one.
            Requestee.AddPage(CumulativeOperatingTime, () => CumulativeOperatingTimePageEnabled);

            PageSender = new PageSenderMaster(masterChannel);
            LogSources.Add(PageSender);
            // Received packets go to HandleReceive, while buffer reload events go straight to the
            // page sender.
            masterChannel.ReceivedDataPacket += HandleReceive;
            masterChannel.ReloadTransmitBuffer += PageSender.HandleTransmit;
            #endregion Setup Pages

            this.HeartRate = 72;
            // Computed once here because the handlers only run on later property changes.
            FullSerialNumber = BitManipulation.GetUint(ChannelParameters.DeviceNumber, ManufacturerID.SerialNumber);
        }

        public override void TurnOn()
        {
            // Drops sends still queued from an earlier run before the base class starts
            // transmitting again.
            PageSender.CancelPendingSends();

            base.TurnOn();
        }

        internal override void UpdateDataPages(EventSimulatorEngine.SimulatorResults results)
        {
            // Captured before the base update, which may change HeartBeatEventTime; if no new beat
            // happened the values match and BaseData keeps its earlier previous time.
            ushort oldHeartBeatEventTime = HeartBeatEventTime;

            base.UpdateDataPages(results);

            if (PreviousEventTimeEnabled && oldHeartBeatEventTime != HeartBeatEventTime)
                BaseData.PreviousHeartBeatEventTime = oldHeartBeatEventTime;

            if (CumulativeOperatingTimePageEnabled)
            {
                // The whole interval is added, not truncated to 16 bits.
                cumulativeOperatingTime += (ulong)results.IntervalLength;
                // Example: after intervals totalling 5000, the page shows 5000 / 2000 = 2 and the
                // remainder of 1000 stays in the accumulator. The mask keeps 24 bits, so at 2000 ×
                // 0x1000000 the page value wraps to 0.
                CumulativeOperatingTime.CumulativeOperatingTime = 0x00FFFFFF & (uint)(cumulativeOperatingTime / 2000);
            }
        }

        internal override void EncodeTransmissions(byte[] txBuffer)
        {
            DataPage nextPage = txScheduler.NextPage();
            nextPage.Encode(txBuffer);
            // Runs after Encode because it changes the bytes the page has just written.
            pageToggler.Toggle(txBuffer);
        }

        // Take in the received data page and handle it based on page number and process.
        internal void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                // Because the value is dynamic, the HandlePage call below picks its overload from
                // the runtime type of the parsed page; a page type with no matching overload
                // throws at that call and is logged, and DataPageReceived is not raised.
                dynamic dataPage = DataPageParser.Parse(rxBuffer);

                HandlePage(dataPage);
                DataPageReceived(dataPage);
            }
            catch (Exception e)
            {
                LogEvent("Error: " + e.Message);
            }
        }

        internal override void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            // While the page sender is busy with a requested page, the regular scheduled
            // transmission is skipped.
            if (!PageSender.IsBusy)
                base.HandleTransmit(eventID);
        }

        private void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            LogEvent(string.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));

            ManufacturerSpecificPageReceived(receivedPage);
        }

        private void HandlePage(RequestDataPage request)
        {
            // Subscribers see every request, including ones the requestee does not answer.
            RequestDataPageReceived(request);

            DataPage response = Requestee.HandleRequest(request);
            // A null response means the request gets no reply. The fourth argument is true only
            // for an acknowledged request with a transmission count of zero.
            if (response != null)
                PageSender.SendPage(response, request.UseAck, request.RequestedNumberTx, request.UseAck && request.RequestedNumberTx == 0, true);
        }

        private void CumulativeOperatingTimeChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only edits made while the sensor is off reseed the accumulator, so the values
            // UpdateDataPages writes while running are ignored. Example: a page value of 3 sets
            // the accumulator to 6000 and drops any earlier remainder.
            if (sensorState == SensorState.Off && args.PropertyName.Equals("CumulativeOperatingTime"))
                cumulativeOperatingTime = CumulativeOperatingTime.CumulativeOperatingTime * 2000ul;
        }

        private void UpdateFullSerialNumber(object sender, PropertyChangedEventArgs args)
        {
            // Events from either source are filtered by property name, so changes to other
            // properties do nothing.
            if (args.PropertyName.Equals("SerialNumber") || args.PropertyName.Equals("DeviceNumber"))
                FullSerialNumber = BitManipulation.GetUint(ChannelParameters.DeviceNumber, ManufacturerID.SerialNumber);
        }
    }
}
