namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using MelmeTec.Profiles.Common;
    using MelmeTec.Profiles.Components;
    using MelmeTec.Types;
    using MelmeTec.Utils;
    using ANT_Managed_Library;
    using static ANT_Managed_Library.ANT_ReferenceLibrary;
    using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
    
    /// <summary>
    /// Simulated Stride Based Speed & Distance Monitor.
    /// </summary>
    [DisplayName("Stride Based Speed & Distance Sensor")]
    [Profiles.Components.ProfileInformation(Version = "1.3", Icon = "StrideBasedSpeedDistanceIcon132.png")]
    public class StrideBasedSpeedDistanceSensor : Components.Profile
    {
        private readonly ANT_Channel antChannel;

        private readonly BroadcastAntMaster<ushort> masterChannel;

        private readonly TransmissionScheduler txScheduler;

        private readonly EventSimulatorEngine strideSimulatorEngine;

        private readonly PageParser dataPageParser;

        private readonly PageRequestee requestee;

        private readonly PageSenderMaster pageSender;

        private uint extendedDeviceNumber;

        private double speed;

        private double cadence;

        private double calorieBurnRate;

        private readonly StrideBasedSpeedDistance.Status status;

        private bool supplementaryPagesEnabled;

        private bool batteryStatusPageEnabled;

        private ulong cumulativeCalories;

        private double cumulativeSessionDistance;

        private double cumulativeOperatingTime;

        /// <summary>
        /// Create a new instance of a simulated Stride Based Speed & Distance Monitor.
        /// </summary>
        /// <param name="channel">The ANT channel pre-assigned to this profile.</param>
        /// <param name="network">The network to operate on.</param>
        public StrideBasedSpeedDistanceSensor(ANT_Channel channel, Network network)
        {
            this.antChannel = channel;

            this.ChannelParameters = new MasterChannelParameters<ushort>();
            this.ChannelParameters.ChannelPeriod = StrideBasedSpeedDistance.MasterChannelPeriod;
            this.ChannelParameters.TransmissionType = BitManipulation.GetByte(
                StrideBasedSpeedDistance.LowerTransmissionType, StrideBasedSpeedDistance.UpperTransmissionType);
            this.ChannelParameters.DeviceType = StrideBasedSpeedDistance.DeviceType;
            this.ChannelParameters.RadioFrequency = network.RadioFrequency;
            this.ChannelParameters.DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber(channel);
            this.masterChannel = new BroadcastAntMaster<ushort>(this.ChannelParameters, this.antChannel, network);
            this.LogSources.Add(this.masterChannel);

            this.DefaultData = new DefaultDataPage();
            this.BaseData = new BaseDataPage();
            this.Calories = new CaloriesPage();
            this.Capabilities = new CapabilitiesPage();
            this.SummaryDistanceStrides = new SummaryDistanceStridesPage();
            this.ManufacturerID = new ManufacturerIdentificationPage();
            this.ProductInformation = new ProductInformationPage();
            this.BatteryStatus = new BatteryStatusPage();

            this.status = new StrideBasedSpeedDistance.Status();
            this.BaseData.Status = this.status;
            this.Calories.Status = this.status;

            this.txScheduler = new TransmissionScheduler(StrideBasedSpeedDistance.MaximumDecimationFactor);
            this.txScheduler.SetMainPage(this.DefaultData);
            this.txScheduler.AddBackgroundPage(this.ManufacturerID);
            this.txScheduler.AddBackgroundPage(this.ProductInformation);
            // Sets the background interval before the battery page is configured, so the scheduler
            // already has its rotation rate when pages are added or removed.
            this.BackgroundPageInterval = StrideBasedSpeedDistance.BackgroundInterval;
            // Going through the property rather than the field keeps the battery page out of the
            // background rotation at start; the requestee below checks the same flag, so a display
            // cannot request the battery page while it is disabled.
            this.BatteryStatusPageEnabled = false;

            this.dataPageParser = new PageParser();
            this.dataPageParser.AddPage(new RequestDataPage());
            // Manufacturer-specific pages are let through the parser so HandlePage can raise
            // ManufacturerSpecificPageReceived for them, instead of them being rejected.
            this.dataPageParser.AllowManufacturerSpecificPages = true;

            this.requestee = new PageRequestee();
            this.LogSources.Add(this.requestee);
            this.requestee.AddPage(this.SummaryDistanceStrides);
            this.requestee.AddPage(this.Capabilities);
            this.requestee.AddPage(this.ManufacturerID);
            this.requestee.AddPage(this.ProductInformation);
            // The battery page is answered only while BatteryStatusPageEnabled is true; the flag
            // is read at request time, not when the page is registered.
            this.requestee.AddPage(this.BatteryStatus, () => this.BatteryStatusPageEnabled);

            this.pageSender = new PageSenderMaster(this.masterChannel);
            this.LogSources.Add(this.pageSender);

            this.masterChannel.ReloadTransmitBuffer += this.HandleTransmit;
            this.masterChannel.ReceivedDataPacket += this.HandleReceive;
            // The handler is attached before ExtendedDeviceNumber is first computed, so any later
            // DeviceNumber or TransmissionType change keeps the value in step.
            this.ChannelParameters.PropertyChanged += this.UpdateExtendedDeviceNumber;
            // Packs the device number's low byte, its high byte, the upper transmission type and a
            // zero top byte. For example, device number 0x1234 with upper transmission type 0x5
            // gives 0x00051234.
            this.ExtendedDeviceNumber = BitManipulation.GetUint(
                BitManipulation.GetByte0((uint)this.ChannelParameters.DeviceNumber),
                BitManipulation.GetByte1((uint)this.ChannelParameters.DeviceNumber),
                this.ChannelParameters.UpperTransmissionType,
                0x00);

            // These handlers are attached before the initial Speed, Cadence and CalorieBurnRate
            // are set, so later edits from the property grid go through the same paths.
            this.Capabilities.PropertyChanged += this.CapabilitiesChanged;
            this.Calories.PropertyChanged += this.CumulativeValuesChanged;
            // Edits made to the shown values (distance, calories, operating time) are copied back
            // into the cumulative fields so that the simulation continues from the edited value.
            this.DefaultData.PropertyChanged += this.CumulativeValuesChanged;
            this.BatteryStatus.PropertyChanged += this.CumulativeValuesChanged;

            this.strideSimulatorEngine = new EventSimulatorEngine();

            // Initialize with default configuration simulation.
            this.Speed = 1.125;
            // 180 spm gives one stride event every 333.3 ms in UpdateDataContent.
            this.Cadence = 180;
            this.CalorieBurnRate = 62;
        }

        /// <summary>
        /// Information event about state or data changes before a transmission.
        /// </summary>
        public event Action PreEncode = () => { };

        /// <summary>
        /// Information event about the transmitted page bytes before a transmission (Information event).
        /// </summary>
        public event Action<byte[]> PreSendBroadcast = tx => { };

        /// <summary>
        /// Information event about a data page received by the device (Information event).
        /// </summary>
        public event Action<DataPage> DataPageReceived = rx => { };

        /// <summary>
        /// Information event about a data page requested (Information event).
        /// </summary>
        public event Action<RequestDataPage> RequestDataPageReceived = page => { };

        /// <summary>
        /// Information event about a manufacturer's specific page received by the device (Information event).
        /// </summary>
        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = page => { };

        /// <summary>
        /// Gets the ANT channel numbers assigned to the device.
        /// </summary>
        [Browsable(false)]
        public override byte[] ChannelNumbers
        {
            get
            {
                return new byte[] { this.antChannel.getChannelNum() };
            }
        }

        /// <summary>
        /// Gets the master channel parameters.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Channel Parameters")]
        [Category("ANT Channel Configuration")]
        public MasterChannelParameters<ushort> ChannelParameters { get; private set; }

        /// <summary>
        /// Gets the common page 80 data.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Default Data")]
        [Category("Data Pages")]
        public DefaultDataPage DefaultData { get; private set; }

        /// <summary>
        /// Gets the defined static stride based speed and distance data page 7 data.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Base Data")]
        [Category("Data Pages")]
        public BaseDataPage BaseData { get; private set; }

        /// <summary>
        /// Gets the defined static stride based speed and distance data page 8 data.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Calories")]
        [Category("Data Pages")]
        public CaloriesPage Calories { get; private set; }

        /// <summary>
        /// Gets the defined static stride based speed and distance data page 54 data.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Capabilities")]
        [Category("Data Pages")]
        public CapabilitiesPage Capabilities { get; private set; }

        /// <summary>
        /// Gets the defined static stride based speed and distance data page 67 data.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Summary Distance & Strides")]
        [Category("Data Pages")]
        public SummaryDistanceStridesPage SummaryDistanceStrides { get; private set; }

        /// <summary>
        /// Gets the common page 81 data.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Manufacturer Identification")]
        [Category("Common Data")]
        public ManufacturerIdentificationPage ManufacturerID { get; private set; }

        /// <summary>
        /// Gets the common page 82 data.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Product Information")]
        [Category("Common Data")]
        public ProductInformationPage ProductInformation { get; private set; }

        /// <summary>
        /// Gets the common page 83 data.
        /// </summary>
        [ExpandableObject]
        [DisplayName("Battery Status")]
        [Category("Common Data")]
        public BatteryStatusPage BatteryStatus { get; private set; }

        /// <summary>
        /// Gets or sets the simulated speed in meters per second.
        /// </summary>
        [DisplayName("Speed (m/s)")]
        [Category("Configuration")]
        public double Speed
        {
            get
            {
                return this.speed;
            }

            set
            {
                this.Set(ref this.speed, value, "Speed");
            }
        }

        /// <summary>
        /// Gets or sets the simulated cadence in strides per minute.
        /// </summary>
        [DisplayName("Cadence (spm)")]
        [Category("Configuration")]
        public double Cadence
        {
            get
            {
                return this.cadence;
            }

            set
            {
                this.Set(ref this.cadence, value, "Cadence");
            }
        }

        /// <summary>
        /// Gets or sets the simulated calorie burn rate in kCal/km.
        /// </summary>
        [DisplayName("Calorie Burn Rate (kcal/km)")]
        [Category("Configuration")]
        public double CalorieBurnRate
        {
            get
            {
                return this.calorieBurnRate;
            }

            set
            {
                this.Set(ref this.calorieBurnRate, value, "CalorieBurnRate");
            }
        }

        /// <summary>
        /// Gets or sets the background page request frequency.
        /// </summary>
        [DisplayName("Background Page Interval")]
        [Category("Transmission Pattern")]
        public byte BackgroundPageInterval
        {
            get
            {
                return this.txScheduler.BackgroundInterval;
            }

            set
            {
                // Writes straight into the scheduler's field through a ref, so a change takes
                // effect on the next scheduled page with no separate sync step.
                this.Set(ref this.txScheduler.BackgroundInterval, value, "BackgroundPageInterval");
            }
        }

        /// <summary>
        /// Gets or sets the supplementary page enable flag.
        /// </summary>
        [DisplayName("Supplementary Pages Enabled")]
        [Category("Transmission Pattern")]
        public bool SupplementaryPagesEnabled
        {
            get
            {
                return this.supplementaryPagesEnabled;
            }

            set
            {
                this.Set(ref this.supplementaryPagesEnabled, value, "SupplementaryPagesEnabled");
                // Recomputes the supplementary rotation each time the flag is set, because which
                // page is added depends on CalorieCapability.
                this.SelectPages();
            }
        }

        /// <summary>
        /// Gets or sets the battery status page enable flag.
        /// </summary>
        [DisplayName("Battery Status Page Enabled")]
        [Category("Transmission Pattern")]
        public bool BatteryStatusPageEnabled
        {
            get
            {
                return this.batteryStatusPageEnabled;
            }

            set
            {
                this.Set(ref this.batteryStatusPageEnabled, value, "BatteryStatusPageEnabled");
                // The scheduler's background list is kept in line with the flag; the requestee
                // reads the same flag on its own.
                if (this.BatteryStatusPageEnabled)
                {
                    this.txScheduler.AddBackgroundPage(this.BatteryStatus);
                }
                else
                {
                    this.txScheduler.RemoveBackgroundPage(this.BatteryStatus);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether host-requested responses will be honored.
        /// </summary>
        [DisplayName("Data Page Requests Enabled")]
        [Category("Transmission Pattern")]
        public bool DataPageRequestsEnabled
        {
            get
            {
                return this.requestee.DataPageRequestEnabled;
            }

            set
            {
                this.Set(ref this.requestee.DataPageRequestEnabled, value, "DataPageRequestsEnabled");
            }
        }

        /// <summary>
        /// Gets the extended device number to match data page request.
        /// </summary>
        [DisplayName("Extended Device Number")]
        [Category("Calculated Data")]
        public uint ExtendedDeviceNumber
        {
            get
            {
                return this.extendedDeviceNumber;
            }

            private set
            {
                this.Set(ref this.extendedDeviceNumber, value, "ExtendedDeviceNumber");
            }
        }

        /// <summary>
        /// Opens the communication channel to ANT network.
        /// </summary>
        public void TurnOn()
        {
            // Drops any acknowledged or repeated responses still queued from an earlier session
            // before the channel is reopened.
            this.pageSender.CancelPendingSends();
            this.masterChannel.Open();
            this.strideSimulatorEngine.Start();
        }

        /// <summary>
        /// Closes the communication channel to ANT network.
        /// </summary>
        public void TurnOff()
        {
            this.masterChannel.Close();
            this.strideSimulatorEngine.Stop();
        }

        internal override void Close()
        {
            this.TurnOff();
            // TurnOff runs first so the channel is closed and the simulator stopped before the
            // channel object is disposed.
            this.masterChannel.Dispose();
        }

        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", Justification = "Need to trap unknown errors.")]
        private void HandleTransmit(ANTEventID eventID)
        {
            try
            {
                // The simulated values advance on every transmit event, including those used to
                // send request responses, so time and counts keep moving while a response is in
                // progress.
                this.UpdateDataContent();

                // While a requested page is still being sent, the transmit slot belongs to the
                // page sender and the scheduled rotation is skipped for that event.
                if (this.pageSender.IsBusy)
                {
                    this.pageSender.HandleTransmit(eventID);
                    return;
                }

                DataPage nextPage = this.txScheduler.NextPage();
                byte[] txPage = new byte[8];
                // PreEncode is raised before encoding so that listeners can change page values
                // that then go into this transmission.
                this.PreEncode();
                nextPage.Encode(txPage);
                this.PreSendBroadcast(txPage);
                this.masterChannel.SendBroadcastData(txPage);
            }
            catch (Exception e)
            {
                this.LogEvent("Error: " + e.Message);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", Justification = "Need to trap unknown errors.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to trap unknown errors.")]
        private void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                // dynamic makes the HandlePage overload be chosen by the runtime type of the
                // parsed page. A page type with no matching overload throws, and the catch below
                // logs it, so DataPageReceived is not raised for it.
                dynamic receivedPage = this.dataPageParser.Parse(rxBuffer);
                this.HandlePage(receivedPage);

                this.DataPageReceived(receivedPage);
            }
            catch (Exception e)
            {
                this.LogEvent("Error: " + e.Message);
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

            DataPage responsePage = this.requestee.HandleRequest(request);
            if (responsePage != null)
            {
                this.pageSender.SendPage(
                    responsePage,
                    request.UseAck,
                    request.RequestedNumberTx,
                    request.UseAck && (request.RequestedNumberTx == 0),
                    true);
            }
        }

        private void UpdateDataContent()
        {
            double ElapsedTime;
            // A zero cadence would divide by zero, so a 10-minute interval is used instead, which
            // in practice stops stride events.
            if (this.Cadence != 0)
            {
                ElapsedTime = 60000 / this.Cadence;		// cadence (spm) -> ms between steps/revs.
            }
            else
            {
                ElapsedTime = 60000 * 10;						// long delay for 0.
            }

            var results = this.strideSimulatorEngine.Next(ElapsedTime);

            // Speed data
            if (this.Capabilities.SpeedCapability)
            {
                // Example: 1.125 m/s × 256 = 288. The cast truncates, and speeds of 256 m/s or
                // more wrap around the ushort.
                this.DefaultData.InstantaneousSpeed = (ushort)(this.Speed * 256);					// m/s -> 1/256th m/s
                this.BaseData.InstantaneousSpeed = this.DefaultData.InstantaneousSpeed;
                this.Calories.InstantaneousSpeed = this.DefaultData.InstantaneousSpeed;
            }

            // Cadence data
            if (this.Capabilities.CadenceCapability)
            {
                // Example: 180 spm × 16 = 2880.
                this.BaseData.Cadence = (ushort)(this.Cadence * 16);							    // spm -> 16ths spm.
                this.Calories.Cadence = this.BaseData.Cadence;
            }

            // Stride count on the summary page is 24 bits, so it wraps from 0x00FFFFFF to 0.
            uint StrideCountModulus = 0x01000000;                                 // stride count limit for summary page

            // The byte cast cuts each step to 255 events, and the byte stride count on the default
            // page wraps at 256.
            this.DefaultData.StrideCount += (byte)results.ElapsedEvents;

            uint NewValue = this.SummaryDistanceStrides.StrideCount + (byte)results.ElapsedEvents;
            this.SummaryDistanceStrides.StrideCount = NewValue % StrideCountModulus;

            // Timing
            ushort ts = (ushort)(results.ElapsedTime * 200 / 1000);
            if (this.Capabilities.TimestampCapability)
            {
                ushort NewTime;
                ushort time = this.DefaultData.Time;

                NewTime = (ushort)(time + ts);
                // The timestamp rolls over after 0xC7FF (51199), so the sum is taken modulo 0xC800
                // after the ushort addition.
                this.DefaultData.Time = (ushort)(NewTime % 0xC800);						// $C7FF from par2998p06.pdf section 3.2
            }

            // Example: 1.125 m/s over 333.3 ms is 0.375 m.
            double nvDist = (this.Speed * results.ElapsedTime) / 1000;				// m/s * ms -> seconds -> meters.

            // Distance
            if (this.Capabilities.DistanceCapability)
            {
                // Summary distance is in 1/256 m and is truncated at each step, so the fractions
                // lost add up to a small shortfall over time.
                this.SummaryDistanceStrides.Distance += (uint)(nvDist * 256);					// distance (m) -> 256ths m.
                this.cumulativeSessionDistance += nvDist;
                // The default page carries distance in 1/16 m modulo 4096, which wraps every 256
                // m. The double total is kept unrounded so that the wrap and the rounding do not
                // add up error.
                this.DefaultData.Distance = (ushort)((long)Math.Round(this.cumulativeSessionDistance * 16) % 4096);
            }

            // Update Latency
            if (this.Capabilities.LatencyCapability)
            {
                // Converts ms to 1/32 s. Example: 250 ms gives 8.
                this.DefaultData.UpdateLatency = (byte)(results.EventLatency * 32 / 1000);		// ms -> 32ths second.
            }

            if (this.Capabilities.CalorieCapability)
            {
                const ulong caloriesFilter15bits = 1000;
                // kcal/km × m gives thousandths of a kcal. Example: 0.375 m × 62 = 23.25,
                // truncated to 23.
                double caloriesInc = nvDist * this.CalorieBurnRate;								// kcal/km * m -> mkcal.
                this.cumulativeCalories += (uint)caloriesInc;
                // The page shows whole kcal; the byte cast wraps every 256 kcal, while the ulong
                // total keeps counting.
                this.Calories.Calories = (byte)(this.cumulativeCalories / caloriesFilter15bits);
            }

            this.cumulativeOperatingTime += results.ElapsedTime;
            // The resolution enum is read as a byte; 0 selects the 2-second tick, any other value
            // the 16-second tick.
            if ((byte)this.BatteryStatus.CumulativeOperatingTimeResolution == 0)
            {
                // Milliseconds divided by 2000 gives a count of 2-second units.
                this.BatteryStatus.CumulativeOperatingTime = (uint)(this.cumulativeOperatingTime / 2000.0);      // ms -> 0.5h.
            }
            else
            {
                // Milliseconds divided by 16000 gives a count of 16-second units.
                this.BatteryStatus.CumulativeOperatingTime = (uint)(this.cumulativeOperatingTime / 16000.0);     // ms -> 1/16h.
            }
        }

        /// <summary>
        /// Turning a capability off writes the page's invalid marker into the field at once.
        /// Turning it back on changes nothing here, because UpdateDataContent fills the field on
        /// the next transmit.
        /// </summary>
        private void CapabilitiesChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case "SpeedCapability":
                    if (!this.Capabilities.SpeedCapability)
                    {
                        this.DefaultData.InstantaneousSpeed = StrideBasedSpeedDistance.InvalidSpeed;
                        this.BaseData.InstantaneousSpeed = StrideBasedSpeedDistance.InvalidSpeed;
                        this.Calories.InstantaneousSpeed = StrideBasedSpeedDistance.InvalidSpeed;
                    }

                    break;

                case "DistanceCapability":
                    if (!this.Capabilities.DistanceCapability)
                    {
                        this.DefaultData.Distance = StrideBasedSpeedDistance.InvalidDistance;
                    }

                    break;

                case "TimestampCapability":
                    if (!this.Capabilities.TimestampCapability)
                    {
                        this.DefaultData.Time = StrideBasedSpeedDistance.InvalidTime;
                    }

                    break;

                case "LatencyCapability":
                    if (!this.Capabilities.LatencyCapability)
                    {
                        this.DefaultData.UpdateLatency = StrideBasedSpeedDistance.InvalidUpdateLatency;
                    }

                    break;

                case "CadenceCapability":
                    if (!this.Capabilities.CadenceCapability)
                    {
                        this.BaseData.Cadence = StrideBasedSpeedDistance.InvalidCadence;
                        this.Calories.Cadence = StrideBasedSpeedDistance.InvalidCadence;
                    }

                    // Cadence capability takes part in page selection as well, so a change to it
                    // also reselects the supplementary pages.
                    this.SelectPages();
                    break;

                case "CalorieCapability":
                    this.SelectPages();
                    break;

                default:
                    return;
            }
        }

        private void SelectPages()
        {
            // Only one of Calories and BaseData is ever scheduled as a supplementary page.
            // Calories is preferred when calorie capability is set, and neither is scheduled when
            // supplementary pages are off.
            if (this.supplementaryPagesEnabled)
            {
                if (this.Capabilities.CalorieCapability)
                {
                    this.txScheduler.AddSupplementaryPage(this.Calories, StrideBasedSpeedDistance.SupplementaryPageInterval);
                    this.txScheduler.RemoveSupplementaryPage(this.BaseData);
                }
                else
                {
                    this.txScheduler.AddSupplementaryPage(this.BaseData, StrideBasedSpeedDistance.SupplementaryPageInterval);
                    this.txScheduler.RemoveSupplementaryPage(this.Calories);
                }
            }
            else
            {
                this.txScheduler.RemoveSupplementaryPage(this.Calories);
                this.txScheduler.RemoveSupplementaryPage(this.BaseData);
            }
        }

        private void CumulativeValuesChanged(object sender, PropertyChangedEventArgs args)
        {
            // While the channel is Tracking, the page values come from UpdateDataContent itself,
            // so they are not written back. Otherwise this handler would feed rounded values back
            // into the cumulative totals on each step.
            if (this.masterChannel.ChannelState == BroadcastAntMaster<ushort>.State.Tracking)
            {
                return;
            }

            switch (args.PropertyName)
            {
                case "Calories":
                    // The seed is multiplied by 1000 to match the thousandths-of-a-kcal unit of
                    // cumulativeCalories, so any fraction of a kcal is lost.
                    this.cumulativeCalories = (ulong)this.Calories.Calories * 1000;
                    break;

                case "Distance":
                    // The value shown is already wrapped at 4096, so seeding from it can only give
                    // a distance below 256 m.
                    this.cumulativeSessionDistance = this.DefaultData.Distance / 16.0;
                    break;

                case "CumulativeOperatingTime":
                case "CumulativeOperatingTimeResolution":
                    {
                        if ((byte)this.BatteryStatus.CumulativeOperatingTimeResolution == 0)
                        {
                            // Turns ticks back into milliseconds in the same units
                            // UpdateDataContent uses, so the shown value stays the same.
                            this.cumulativeOperatingTime = this.BatteryStatus.CumulativeOperatingTime * 2000.0;
                        }
                        else
                        {
                            this.cumulativeOperatingTime = this.BatteryStatus.CumulativeOperatingTime * 16000.0;
                        }

                        break;
                    }
            }
        }

        private void UpdateExtendedDeviceNumber(object sender, PropertyChangedEventArgs args)
        {
            // Only these two channel settings feed the extended device number; changes to any
            // other parameter are ignored.
            if (args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber"))
            {
                this.ExtendedDeviceNumber = BitManipulation.GetUint(
                    BitManipulation.GetByte0((uint)this.ChannelParameters.DeviceNumber),
                    BitManipulation.GetByte1((uint)this.ChannelParameters.DeviceNumber),
                    this.ChannelParameters.UpperTransmissionType,
                    0x00);
            }
        }
    }
}
