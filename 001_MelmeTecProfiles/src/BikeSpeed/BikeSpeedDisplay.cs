namespace MelmeTec.Profiles.BikeSpeed
{
	using System;
	using System.ComponentModel;
	using System.Linq;

	using Profiles.Components;
	using Common;
	using Types;
	using Utils;
	using ANT_Managed_Library;
	using static MelmeTec.Profiles.BikeSpeed.BikeSpeed;

	/// <summary>
	/// A Bike Speed and/or Cadence Display or Controller
	/// </summary>
	[ProfileInformation(Version = "2.0 M.002", Icon = "BikeSpeedIcon132.png")]
	[DisplayName("Bike Speed Display")]
	public class BikeSpeedDisplay : Profile
	{
		#region Private variables

		private readonly ANT_Channel antChannel;

		private readonly BroadcastAntSlave<SlaveChannelPeriod> slaveChannel;
		private readonly PageParser pageParser;
		private readonly PageSenderSlave pageSender;

		private ushort deviceNumber;
		private uint extendedDeviceNumber;

		/// <summary>
		/// Default wheel circumference in millimetres, used when none is configured.
		/// </summary>
		private ushort wheelCircumference = 2070;

		private double speed;
		private double distance;

		private readonly Accumulator<ushort> wheelEventCountAccumulator = new Accumulator<ushort>();
		private readonly Accumulator<ushort> wheelEventTimeAccumulator = new Accumulator<ushort>();

		private uint fullSerialNumber;

		private DefaultDataPage defaultData;
		private ManufacturerIdPage manufacturerID;
		private ProductIdPage productID;
		private CumulativeOperatingTimePage cumulativeOperatingTime;
		private BatteryStatusPage batteryStatus;
		private MotionSpeedPage motionSpeed;

		private SensorMainDataPageIndicator sensorMainDataPageIndicator;
		private ulong totalWheelEventCount;
		private ulong totalWheelEventTime;
		private uint key;

		#endregion
		/// <summary>
		/// Hidden from the property grid, since the channel number is of no use there.
		/// </summary>
		[Browsable(false)]
		public override byte[] ChannelNumbers
		{
			get { return new[] { antChannel.getChannelNum() }; }
		}

		/// <summary>
		/// Gets the Channel Parameters.
		/// </summary>
		[Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
		[DisplayName("Channel Parameters")]
		[Category("ANT Channel Configuration")]
		public SlaveChannelParameters<SlaveChannelPeriod> ChannelParameters { get; private set; }

		#region Data pages

		/// <summary>
		/// Gets the default data page of the sensor.
		/// </summary>
		[Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
		[DisplayName("Default Data")]
		[Category("Data Pages")]
		public DefaultDataPage DefaultData
		{
			get { return defaultData; }

			private set { Set(ref defaultData, value, "DefaultData"); }
		}

		/// <summary>
		/// Gets the manufacturer ID of the sensor.
		/// </summary>
		[Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
		[Category("Data Pages")]
		[DisplayName("Manufacturer ID")]
		public ManufacturerIdPage ManufacturerID
		{
			get { return manufacturerID; }

			private set { Set(ref manufacturerID, value, "ManufacturerID"); }
		}

		/// <summary>
		/// Gets the serial number and product ID of the sensor.
		/// </summary>
		[Category("Data Pages")]
		[DisplayName("Product ID")]
		[Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
		public ProductIdPage ProductID
		{
			get { return productID; }

			private set { Set(ref productID, value, "ProductID"); }
		}

		/// <summary>
		/// Gets the operating time accumulated by the sensor.
		/// </summary>
		[DisplayName("Cumulative Operating Time")]
		[Category("Data Pages")]
		[Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
		public CumulativeOperatingTimePage CumulativeOperatingTime
		{
			get { return cumulativeOperatingTime; }

			private set { Set(ref cumulativeOperatingTime, value, "CumulativeOperatingTime"); }
		}

		/// <summary>
		/// Gets the battery status of the sensor.
		/// </summary>
		[DisplayName("Battery Status")]
		[Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
		[Category("Data Pages")]
		public BatteryStatusPage BatteryStatus
		{
			get { return batteryStatus; }

			private set { Set(ref batteryStatus, value, "BatteryStatus"); }
		}

		/// <summary>
		/// Gets the motion and speed data of the sensor.
		/// </summary>
		[Category("Data Pages")]
		[Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
		[DisplayName("Motion and Speed")]
		public MotionSpeedPage MotionSpeed
		{
			get { return motionSpeed; }

			private set { Set(ref motionSpeed, value, "MotionSpeed"); }
		}

		#endregion

		/// <summary>
		/// Gets a value indicating which data page the sensor uses for its main data.
		/// </summary>
		[DisplayName("Sensor Main Data Page")]
		public SensorMainDataPageIndicator SensorMainDataPageIndicator
		{
			get { return sensorMainDataPageIndicator; }

			private set { Set(ref sensorMainDataPageIndicator, value, "SensorMainDataPageIndicator"); }
		}

		/// <summary>
		/// Gets or sets the circumference of the wheel attached to the sensor.
		/// </summary>
		[DisplayName("Wheel circumference (mm)")]
		[Category("Configuration")]
		public ushort WheelCircumference
		{
			get { return wheelCircumference; }

			set { Set(ref wheelCircumference, value, "WheelCircumference"); }
		}

		/// <summary>
		/// Gets the calculated linear speed of the wheel from the reported times and revolutions.
		/// </summary>
		[Category("Calculated Data")]
		[DisplayName("Speed (km/h)")]
		public double Speed
		{
			get { return speed; }

			private set { Set(ref speed, value, "Speed"); }
		}

		/// <summary>
		/// Gets the estimated distance coverage of the sensor.
		/// </summary>
		[Category("Calculated Data")]
		[DisplayName("Distance (m)")]
		public double Distance
		{
			get { return distance; }

			private set { Set(ref distance, value, "Distance"); }
		}

		[DisplayName("Total Wheel Event Count")]
		[Category("Calculated Data")]
		public ulong TotalWheelEventCount
		{
			get { return totalWheelEventCount; }

			private set { Set(ref totalWheelEventCount, value, "TotalWheelEventCount"); }
		}

		[DisplayName("Total Wheel Event Time (1/1024 s)")]
		[Category("Calculated Data")]
		public ulong TotalWheelEventTime
		{
			get { return totalWheelEventTime; }

			private set { Set(ref totalWheelEventTime, value, "TotalWheelEventTime"); }
		}

		/// <summary>
		/// Gets the full serial number of the sensor.
		/// </summary>
		[Category("Calculated Data")]
		[DisplayName("Full Serial Number")]
		public uint FullSerialNumber
		{
			get { return fullSerialNumber; }

			private set { Set(ref fullSerialNumber, value, "FullSerialNumber"); }
		}

		/// <summary>
		/// Gets the extended 32 bit device number of the sensor.
		/// It is built from the 16 bit device number and the high nibble of the transmission type.
		/// </summary>
		[Category("Calculated Data")]
		[DisplayName("Extended Device Number")]
		public uint ExtendedDeviceNumber
		{
			get { return extendedDeviceNumber; }

			private set { Set(ref extendedDeviceNumber, value, "ExtendedDeviceNumber"); }
		}

		#region slaveChannel events

		/// <summary>
		/// Notifies when a sensor is found
		/// </summary>
		public event Action<ushort, byte> SensorFound = delegate { };

		/// <summary>
		/// Notifies when the ANT channel status changes.
		/// </summary>
		public event Action<ChannelStatus> ChannelStatusChanged
		{
			// Status subscriptions are passed straight to the slave channel, which raises the
			// event itself.
			add { slaveChannel.ChannelStatusChanged += value; }

			remove { slaveChannel.ChannelStatusChanged -= value; }
		}

		#endregion

		#region Data page events
		/// <summary>
		/// Notifies whenever any data page is received.
		/// Used for logging purposes.
		/// </summary>
		public event Action<DataPage, uint> DataPageReceived = delegate { };

		/// <summary>
		/// Notifies when the default data page is received.
		/// </summary>
		public event Action<DefaultDataPage, uint> DefaultDataPageReceived = delegate { };

		/// <summary>
		/// Notifies when the manufacturer ID page is received.
		/// </summary>
		public event Action<ManufacturerIdPage, uint> ManufacturerIdPageReceived = delegate { };

		/// <summary>
		/// Notifies when the product ID page is received.
		/// </summary>
		public event Action<ProductIdPage, uint> ProductIdPageReceived = delegate { };

		/// <summary>
		/// Notifies when the cumulative operating time page is received.
		/// </summary>
		public event Action<CumulativeOperatingTimePage, uint> CumulativeOperatingTimePageReceived = delegate { };

		/// <summary>
		/// Notifies when new bike speed data has been calculated.
		/// </summary>
		public event Action<BikeSpeedData, uint> BikeSpeedDataReceived = delegate { };

		/// <summary>
		/// Notifies when the battery status page is received.
		/// </summary>
		public event Action<BatteryStatusPage, uint> BatteryStatusPageReceived = delegate { };

		/// <summary>
		/// Notifies when the motion and speed data page is received.
		/// </summary>
		public event Action<MotionSpeedPage, uint> MotionSpeedPageReceived = delegate { };

		#endregion
		
		/// <summary>
		/// Initializes a new instance of the <see cref="BikeSpeedDisplay"/> class. 
		/// </summary>
		/// <param name="channel">
		/// The ANT Channel that the profile uses to send and receive information. 
		/// </param>
		/// <param name="network">
		/// The ANT Network to use
		/// </param>
		public BikeSpeedDisplay(ANT_Channel channel, Network network)
		{
			antChannel = channel;
			ChannelParameters = new SlaveChannelParameters<SlaveChannelPeriod>();
			ChannelParameters.ChannelPeriod = SlaveChannelPeriod.FourHz;
			ChannelParameters.DeviceType = BikeSpeed.DeviceType;
			ChannelParameters.RadioFrequency = network.RadioFrequency;


			slaveChannel = new BroadcastAntSlave<SlaveChannelPeriod>(ChannelParameters, antChannel, network);
			LogSources.Add(slaveChannel);
			slaveChannel.ReceivedDataPacket += HandleReceiveMessage;
			slaveChannel.SensorFound += HandleSensorFound;

			pageParser = new PageParser();
			// Toggle bit detection separates sensors that alternate their page bit from legacy
			// sensors that only ever send the default page.
			pageParser.EnableToggleBit(new LegacyPage());
			pageParser.AddPage(new DefaultDataPage());
			pageParser.AddPage(new ManufacturerIdPage());
			pageParser.AddPage(new ProductIdPage());
			pageParser.AddPage(new CumulativeOperatingTimePage());
			pageParser.AddPage(new BatteryStatusPage());
			pageParser.AddPage(new MotionSpeedPage());
			// Found toggle bits are only logged here; parsing is left to the page parser.
			pageParser.ToggleBitDetected += () => LogEvent("Toggle bit detected");

			// The page sender shares the slave channel, so requests go out only while the channel
			// is open.
			pageSender = new PageSenderSlave(slaveChannel);
			LogSources.Add(pageSender);
		}

		/// <summary>
		/// Starts the channel
		/// </summary>
		public void TurnOn()
		{
			// Calculations are cleared before opening, so totals and pages from a previous session
			// never mix with the new sensor's data.
			ResetCalculations();
			slaveChannel.Open();
		}

		/// <summary>
		/// Closes the channel
		/// </summary>
		public void TurnOff()
		{
			slaveChannel.Close();
		}

		/// <summary>
		/// Sends the data page.
		/// </summary>
		/// <param name="requestPage">The request data page.</param>
		[PropertyDefaultValue(typeof(RequestDataPage), "UseAck", false)]
		[PropertyDefaultValue(typeof(RequestDataPage), "RequestedPageNumber", 0x02)]
		public void SendDataPageRequest(RequestDataPage requestPage)
		{
			LogEvent(String.Format("Requesting page {0}", requestPage.RequestedPageNumber));

			// A request is retried up to 8 times, not forever, and is cancelled if it still has
			// not gone through.
			const byte retries = 8;
			const bool doCancel = true;
			const bool retriesInfinite = false;

			pageSender.SendPage(requestPage, true, retries, doCancel, retriesInfinite, null);
		}

		/// <summary>
		/// Closes the profile
		/// </summary>
		internal override void Close()
		{
			// The channel is closed before being disposed so the radio stops before its resources
			// are released.
			TurnOff();
			slaveChannel.Dispose();
		}

		private void ResetCalculations()
		{
			key = 0;
			
			wheelEventTimeAccumulator.Reset();
			wheelEventCountAccumulator.Reset();

			TotalWheelEventCount = 0;
			TotalWheelEventTime = 0;
			Speed = 0.0;
			Distance = 0.0;

			DefaultData = null;
			ManufacturerID = null;
			ProductID = null;
			CumulativeOperatingTime = null;
			// uint.MaxValue marks the serial number as unknown until a manufacturer page arrives.
			FullSerialNumber = uint.MaxValue;
			BatteryStatus = null;
			MotionSpeed = null;
			

			// The toggle state is reset too, so a newly found sensor is checked for the toggle bit
			// from scratch.
			pageParser.ResetToggle();
		}

		private void HandleSensorFound(ushort deviceNumber, byte txType)
		{
			// Kept for building the full serial number once a manufacturer page is received.
			this.deviceNumber = deviceNumber;
			// The extended number packs the 16 bit device number into bytes 0 and 1 and the
			// transmission type's high nibble into byte 2, leaving byte 3 zero.
			ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)deviceNumber),
															BitManipulation.GetByte1((uint)deviceNumber),
															BitManipulation.GetHighNibble(txType),
															0);

			SensorFound(deviceNumber, txType);
		}

		private void HandleReceiveMessage(byte[] rxBuffer)
		{
			try
			{
				// The sender gets every raw packet first, so it can pace its pending sends.
				pageSender.HandleReceive(rxBuffer);
				// The key counts received pages and tags every event raised for this packet, so
				// listeners can match the typed event to the generic DataPageReceived one.
				dynamic parsedPage = pageParser.Parse(rxBuffer);
				key++;

				// HandlePage runs before the speed update, so DefaultData is already current when
				// BikeSpeedDataReceived fires.
				HandlePage(parsedPage);
				// Dynamic dispatch picks the overload by the runtime page type. Pages other than
				// DefaultDataPage need a matching UpdateSpeedCalculations overload, or the binder
				// throws and the catch below logs it after HandlePage has already run.
				UpdateSpeedCalculations(parsedPage);

				DataPageReceived(parsedPage, key);
			}
			catch (Exception e)
			{
				// Any parse or handler failure is logged and the packet dropped, so one bad packet
				// never stops the channel's receive handler.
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

		private void HandlePage(MotionSpeedPage receivedPage)
		{
			// Receiving this page marks the motion and speed page as the sensor's main data page,
			// which a later default data page overrides.
			SensorMainDataPageIndicator = SensorMainDataPageIndicator.MotionSpeedDataPage;

			MotionSpeed = receivedPage;
			MotionSpeedPageReceived(MotionSpeed, key);
		}

		private void HandlePage(DefaultDataPage receivedPage)
		{
			SensorMainDataPageIndicator = SensorMainDataPageIndicator.DefaultDataPage;

			DefaultData = receivedPage;
			DefaultDataPageReceived(DefaultData, key);
		}
		
		private void UpdateSpeedCalculations(DefaultDataPage page)
		{
			// The sensor sends 16 bit rolling counters; the accumulators unwrap them into running
			// totals and deltas since the previous page, so both must be fed on every default data
			// page, including ones with no new event.
			wheelEventTimeAccumulator.Accumulate(page.BikeSpeedEventTime);
			wheelEventCountAccumulator.Accumulate(page.CumulativeSpeedRevolutionCount);

			// Only update speed if we have a new reading
			if (wheelEventCountAccumulator.Delta != 0)
			{
                // Speed in km/h from circumference in mm and event time in 1/1024 s: mm per tick
                // times 1024 gives mm/s, times 3.6 gives km/h, written as *36/10000 to stay in
                // integer math until the cast. Example: 2070 mm, 2 revolutions over 1024 ticks
                // gives 2070*2*1024*36/10000/1024 = 14.904 km/h.
                Speed = (double)(WheelCircumference * wheelEventCountAccumulator.Delta * 1024 * 36) / 10000 / wheelEventTimeAccumulator.Delta;
				// Distance in metres is the accumulated revolution count times the circumference
				// in mm divided by 1000; 100 revolutions of 2070 mm give 207 m.
				Distance = (double)(WheelCircumference * wheelEventCountAccumulator.Value) / 1000;
			}

			TotalWheelEventTime = wheelEventTimeAccumulator.Value;
			TotalWheelEventCount = wheelEventCountAccumulator.Value;
			BikeSpeedDataReceived(new BikeSpeedData(Speed, Distance, TotalWheelEventCount, TotalWheelEventTime), key);


			// The full serial number needs both the device number from the channel search and the
			// serial number from the manufacturer page, so it stays at its reset value until that
			// page has been seen.
			if (ManufacturerID != null)
			{
				FullSerialNumber = BitManipulation.GetUint(deviceNumber, manufacturerID.SerialNumber);
			}
		}

	}
}
