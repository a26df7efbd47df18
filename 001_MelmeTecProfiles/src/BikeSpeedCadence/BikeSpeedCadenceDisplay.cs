using System;
using System.ComponentModel;
using MelmeTec.Profiles.BikeCadence;
using MelmeTec.Profiles.BikeSpeed;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using ANT_Managed_Library;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.BikeSpeedCadence
{
	[DisplayName("Bike Speed & Cadence Display")]
	[ProfileInformation( Version = "2.0 M.002", Icon = "BikeSpeedCadenceIcon132.png" )]
	public class BikeSpeedCadenceDisplay : Profile
	{
		#region Event wrapper members

		/// <summary>
		/// Occurs when a broadcast sensor has been found.
		/// </summary>
		public event Action<ushort, byte> SensorFound = delegate { };

		/// <summary>
		/// Occurs when the channel is opened, closed, or changes status.
		/// </summary>
        public event Action<ChannelStatus> ChannelStatusChanged
        {
            add { this.slaveChannel.ChannelStatusChanged += value; }
            remove { this.slaveChannel.ChannelStatusChanged -= value; }
        }

		/// <summary>
		/// Occurs after the display receives and parses a data page broadcasted from a sensor.
		/// </summary>
		public event Action<DataPage, uint> DataPageReceived = delegate { };

		/// <summary>
		/// Occurs after the display has finished calculating new speed data.
		/// </summary>
		public event Action<BikeSpeedData, uint> BikeSpeedDataReceived = delegate { };

		/// <summary>
		/// Occurs after the display has finished calculating new cadence data.
		/// </summary>
		public event Action<BikeCadenceData, uint> BikeCadenceDataReceived = delegate { };

		#endregion

		readonly ANT_Channel antChannel;
        readonly BroadcastAntSlave<BikeSpeedCadence.SlaveChannelPeriod> slaveChannel;

		/// <summary>
		/// The default of 2070 mm matches the sensor's default, so a fresh display and sensor agree
		/// on distance.
		/// </summary>
		ushort wheelCircumference = 2070;

		uint extendedDeviceNumber;
		double speed;
        readonly Accumulator<ushort> wheelEventCountAccumulator = new Accumulator<ushort>();
        readonly Accumulator<ushort> wheelEventTimeAccumulator = new Accumulator<ushort>();
		double distance;

		double cadence;
        readonly Accumulator<ushort> crankEventCountAccumulator = new Accumulator<ushort>();
        readonly Accumulator<ushort> crankEventTimeAccumulator = new Accumulator<ushort>();

		ulong totalWheelEventCount;
		ulong totalWheelEventTime;
		ulong totalCrankEventCount;
		ulong totalCrankEventTime;
		uint key;

		DefaultDataPage defaultData;

		public BikeSpeedCadenceDisplay( ANT_Channel channel, Network network )
		{
			antChannel = channel;
			this.ChannelParameters = new SlaveChannelParameters<BikeSpeedCadence.SlaveChannelPeriod>();
			this.ChannelParameters.ChannelPeriod = BikeSpeedCadence.SlaveChannelPeriod.FourHz;
			this.ChannelParameters.DeviceType = BikeSpeedCadence.DeviceType;
			this.ChannelParameters.RadioFrequency = network.RadioFrequency;
			this.slaveChannel = new BroadcastAntSlave<BikeSpeedCadence.SlaveChannelPeriod>( this.ChannelParameters, this.antChannel, network );

            this.LogSources.Add(this.slaveChannel);

			this.slaveChannel.ReceivedDataPacket += this.HandleReceiveMessage;
			this.slaveChannel.SensorFound += this.HandleSensorFound;
		}

		/// <summary>
		/// Open the channel for communication.  Starts a receive message pump to handle messages
		/// from the master.
		/// </summary>
		public void TurnOn()
		{
			this.ResetCalculations();
			this.slaveChannel.Open();
		}

		/// <summary>
		/// Close the channel to stop communication.
		/// </summary>
		public void TurnOff()
		{
			this.slaveChannel.Close();
		}

		#region Profile Properties

		/// <summary>
		/// Gets the array of channel numbers this class is managing.
		/// </summary>
		[Browsable( false )]
		public override byte[] ChannelNumbers
		{
			get { return new byte[] { this.antChannel.getChannelNum() }; }
		}

		/// <summary>
		/// Gets the slave channel parameters.
		/// </summary>
		[Category( "ANT Channel Configuration" )]
		[DisplayName( "Channel Parameters" )]
		[ExpandableObject]
        public SlaveChannelParameters<BikeSpeedCadence.SlaveChannelPeriod> ChannelParameters { get; private set; }

		/// <summary>
		/// Gets the relevant information from the <see cref="DefaultDataPage"/> decoded during receive.
		/// </summary>
		[DisplayName( "Default Data" )]
		[Category( "Data Pages" )]
		[ExpandableObject]
		public DefaultDataPage DefaultData
		{
			get { return this.defaultData; }
			private set { this.Set( ref this.defaultData, value ); }
		}

		/// <summary>
		/// Gets or sets the wheel circumference in mm.
		/// </summary>
		[DisplayName( "Wheel circumference (mm)" )]
		[Category( "Configuration" )]
		public ushort WheelCircumference
		{
			get { return this.wheelCircumference; }
			set { this.Set( ref this.wheelCircumference, value ); }
		}

		/// <summary>
		/// Gets the calculated speed in km/h.
		/// </summary>
		[Category( "Calculated Data" )]
		[DisplayName( "Speed (km/h)" )]
		public double Speed
		{
			get { return this.speed; }
			private set { this.Set( ref this.speed, value ); }
		}

		/// <summary>
		/// Gets the calculated distance traveled in meters.
		/// </summary>
		[DisplayName( "Distance (m)" )]
		[Category( "Calculated Data" )]
		public double Distance
		{
			get { return this.distance; }
			private set { this.Set( ref this.distance, value ); }
		}

		/// <summary>
		/// Gets the calculated total wheel event count.
		/// </summary>
		[Category( "Calculated Data" )]
		[DisplayName( "Total Wheel Event Count" )]
		public ulong TotalWheelEventCount
		{
			get { return this.totalWheelEventCount; }
			private set { this.Set( ref this.totalWheelEventCount, value ); }
		}

		/// <summary>
		/// Gets the calculated total wheel event time in 1/1024 s.
		/// </summary>
		[DisplayName( "Total Wheel Event Time (1/1024 s)" )]
		[Category( "Calculated Data" )]
		public ulong TotalWheelEventTime
		{
			get { return this.totalWheelEventTime; }
			private set { this.Set( ref this.totalWheelEventTime, value ); }
		}

		/// <summary>
		/// Gets the calculated cadence in rpm.
		/// </summary>
		[Category( "Calculated Data" )]
		[DisplayName( "Cadence (rpm)" )]
		public double Cadence
		{
			get { return this.cadence; }
			private set { this.Set( ref this.cadence, value ); }
		}

		/// <summary>
		/// Gets the calculated total crank event count.
		/// </summary>
		[Category( "Calculated Data" )]
		[DisplayName( "Total Crank Event Count" )]
		public ulong TotalCrankEventCount
		{
			get { return this.totalCrankEventCount; }
			private set { this.Set( ref this.totalCrankEventCount, value ); }
		}

		/// <summary>
		/// Gets the calculated total crank event time in 1/1024 s.
		/// </summary>
		[Category( "Calculated Data" )]
		[DisplayName( "Total Crank Event Time (1/1024 s)" )]
		public ulong TotalCrankEventTime
		{
			get { return this.totalCrankEventTime; }
			private set { this.Set( ref this.totalCrankEventTime, value ); }
		}

		/// <summary>
		/// Gets the extended 32-bit device number decoded during sensor found event.
		/// </summary>
		[DisplayName( "Extended Device Number" )]
		[Category( "Calculated Data" )]
		public uint ExtendedDeviceNumber
		{
			get { return this.extendedDeviceNumber; }
			private set { this.Set( ref this.extendedDeviceNumber, value ); }
		}

		#endregion

		#region Calculations

		/// <summary>
		/// This runs on every TurnOn so the accumulators never build a delta across the gap between
		/// sessions.
		/// </summary>
		void ResetCalculations()
		{
			// The key restarts at zero and goes up by one for each received page.
			this.key = 0;
			this.wheelEventTimeAccumulator.Reset();
			this.wheelEventCountAccumulator.Reset();
			this.crankEventCountAccumulator.Reset();
			this.crankEventTimeAccumulator.Reset();
			this.TotalWheelEventCount = 0;
			this.TotalWheelEventTime = 0;
			this.TotalCrankEventCount = 0;
			this.TotalCrankEventTime = 0;
			this.Speed = 0;
			this.Distance = 0;
			this.Cadence = 0;
			this.DefaultData = null;
		}

		#endregion

		#region ANT Event Handlers

		void HandleSensorFound( ushort deviceNumber, byte txType )
		{
			// The 16-bit device number takes the low two bytes and the high nibble of the
			// transmission type takes the third, so sensors that share a 16-bit number can still
			// be told apart.
			this.ExtendedDeviceNumber = BitManipulation.GetUint( BitManipulation.GetByte0( deviceNumber ), BitManipulation.GetByte1( deviceNumber ), BitManipulation.GetHighNibble( txType ), 0x00 );

			this.SensorFound( deviceNumber, txType );
		}

		void HandleReceiveMessage( byte[] rxBuffer )
		{
			try
			{
				// A fresh page is made for every message, so the page passed to DefaultData and to
				// listeners is never changed by later messages.
				var dataPage = new DefaultDataPage();
				dataPage.Decode( rxBuffer );
				// The key goes up before the events are raised, so every event for one packet
				// carries the same key.
				this.key++;
				this.DefaultData = dataPage;
				// Speed and cadence must run before DataPageReceived so listeners see the totals
				// from this page.
				this.UpdateSpeedCalculations( dataPage );
				this.UpdateCadenceCalculations( dataPage );

				this.DataPageReceived( dataPage, this.key );
			}
			catch(Exception ex)
			{
				this.LogEvent( "Error: " + ex.Message );
			}
		}

		#endregion

		#region Data Page Handling

		void UpdateSpeedCalculations( DefaultDataPage page )
		{
			// Time goes in before count, and both must be fed on every page so their deltas cover
			// the same interval.
			this.wheelEventTimeAccumulator.Accumulate( page.BikeSpeedEventTime );
			this.wheelEventCountAccumulator.Accumulate( page.CumulativeSpeedRevolutionCount );

			// With no new wheel revolution the time delta may be zero, so Speed and Distance keep
			// their last values instead of dividing by zero.
			if(this.wheelEventCountAccumulator.Delta != 0)
			{
				// Delta is in 1/1024 s, so ×1024 gives seconds and ×36/10000 turns mm/s into km/h.
				// Example: 2070 mm × 2 revolutions over 2048 ticks gives 7.452 km/h.
				this.Speed = this.WheelCircumference * this.wheelEventCountAccumulator.Delta * 1024 * 36 / 10000d / this.wheelEventTimeAccumulator.Delta;
				// Value is the total revolution count across wraps, so distance keeps growing past
				// the 16-bit rollover. Example: 1000 revolutions × 2070 mm gives 2070 m.
				this.Distance = (WheelCircumference * this.wheelEventCountAccumulator.Value) / 1000d;
			}

			this.TotalWheelEventTime = this.wheelEventTimeAccumulator.Value;
			this.TotalWheelEventCount = this.wheelEventCountAccumulator.Value;

			this.BikeSpeedDataReceived( new BikeSpeedData(
				this.Speed,
				this.Distance,
				this.TotalWheelEventCount,
				this.TotalWheelEventTime ),
				this.key );
		}

		void UpdateCadenceCalculations( DefaultDataPage page )
		{
			this.crankEventTimeAccumulator.Accumulate( page.BikeCadenceEventTime );
			this.crankEventCountAccumulator.Accumulate( page.CumulativeCadenceRevolutionCount );

			// Cadence is only recomputed when the crank count moved, which also keeps a zero time
			// delta out of the divisor.
			if(crankEventCountAccumulator.Delta != 0)
			{
				// 60 × revolutions × 1024 / ticks gives rpm. Example: 3 revolutions over 2048
				// ticks gives 90 rpm.
				this.Cadence = 60 * this.crankEventCountAccumulator.Delta * 1024d /
					this.crankEventTimeAccumulator.Delta;
			}

            this.TotalCrankEventTime = this.crankEventTimeAccumulator.Value;
            this.TotalCrankEventCount = this.crankEventCountAccumulator.Value;

			this.BikeCadenceDataReceived( new BikeCadenceData( this.Cadence,
				this.TotalCrankEventCount,
                this.TotalCrankEventTime ),
                this.key );
		}

		#endregion

		/// <summary>
		/// TurnOff comes before Dispose so the channel is closed before its resources are released.
		/// </summary>
		internal override void Close()
		{
			TurnOff();
			this.slaveChannel.Dispose();
		}
	}
}
