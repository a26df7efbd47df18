using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using ANT_Managed_Library;
using ANT_ReferenceLibrary = ANT_Managed_Library.ANT_ReferenceLibrary;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.BikeSpeedCadence
{
	[DisplayName("Bike Speed & Cadence Sensor")]
	[ProfileInformation( Version = "2.0 M.002", Icon = "BikeSpeedCadenceIcon132.png" )]
	public class BikeSpeedCadenceSensor : Profile
	{
		#region Event wrapper members

		/// <summary>
		/// Occurs before encoding the next data page.
		/// </summary>
		public event Action PreEncode = delegate { };

		/// <summary>
		/// Occurs after encoding the next data page but before sending it out.
		/// </summary>
		public event Action<byte[]> PreSendBroadcast = delegate { };

		#endregion

		readonly ANT_Channel antChannel;

		readonly BroadcastAntMaster<ushort> masterChannel;

		double cadence = 90;
		double transmittedCadence;
		readonly EventSimulatorEngine cadenceEventSimulatorEngine;

		double speed = 27;
		double transmittedSpeed;
		readonly EventSimulatorEngine speedEventSimulatorEngine;

		ushort wheelCircumference = 2070;

		uint extendedDeviceNumber;

		public BikeSpeedCadenceSensor( ANT_Channel channel, Network network )
		{
			this.antChannel = channel;
			this.ChannelParameters = new MasterChannelParameters<ushort>();
			this.ChannelParameters.ChannelPeriod = BikeSpeedCadence.MasterChannelPeriod;
			this.ChannelParameters.DeviceType = BikeSpeedCadence.DeviceType;
			this.ChannelParameters.RadioFrequency = network.RadioFrequency;

			// The device number is set before the master is built so the channel opens with it.
			this.ChannelParameters.DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber( channel );

			this.masterChannel = new BroadcastAntMaster<ushort>( this.ChannelParameters, this.antChannel, network );

            this.LogSources.Add(this.masterChannel);

			this.masterChannel.ReloadTransmitBuffer += this.HandleTransmit;

			this.ChannelParameters.PropertyChanged += this.UpdateExtendedDeviceNumber;

			this.DefaultData = new DefaultDataPage();
			this.cadenceEventSimulatorEngine = new EventSimulatorEngine();
			this.speedEventSimulatorEngine = new EventSimulatorEngine();

			// This uses the same byte layout as the display's sensor-found decoding, so both sides
			// report the same extended number.
			this.ExtendedDeviceNumber = BitManipulation.GetUint( BitManipulation.GetByte0( this.ChannelParameters.DeviceNumber ), BitManipulation.GetByte1( this.ChannelParameters.DeviceNumber ), this.ChannelParameters.UpperTransmissionType, 0x00 );
		}

		/// <summary>
		/// Open the channel for communication.  Starts a transmit message pump to handle messages
		/// to the display.  Also starts event simulation engines for calculating speed and cadence.
		/// </summary>
		public void TurnOn()
		{
			this.masterChannel.Open();
			// The simulators start after the channel opens and stop after it closes.
			this.cadenceEventSimulatorEngine.Start();
			this.speedEventSimulatorEngine.Start();
		}

		/// <summary>
		/// Close the channel to stop communication.
		/// </summary>
		public void TurnOff()
		{
			this.masterChannel.Close();
			this.cadenceEventSimulatorEngine.Stop();
			this.speedEventSimulatorEngine.Stop();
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
		/// Gets and sets the channel parameters for a master channel.
		/// </summary>
		[ExpandableObject]
		[Category( "ANT Channel Configuration" )]
		[DisplayName( "Channel Parameters" )]
		public MasterChannelParameters<ushort> ChannelParameters { get; private set; }

		[ExpandableObject]
		[DisplayName( "Default Data" )]
		[Category( "Data Pages" )]
		public DefaultDataPage DefaultData { get; private set; }

		/// <summary>
		/// Gets or sets the wheel circumference in mm.
		/// </summary>
		[Category( "Configuration" )]
		public ushort WheelCircumference
		{
			get { return this.wheelCircumference; }
			set { this.Set( ref this.wheelCircumference, value ); }
		}

		/// <summary>
		/// Gets and sets the calculated speed in km/h.
		/// </summary>
		[DisplayName( "Speed (km/h)" )]
		[Category( "Configuration" )]
		public double Speed
		{
			get { return this.speed; }
			set { this.Set( ref this.speed, value ); }
		}

		/// <summary>
		/// Gets the calculated cadence in rpm.
		/// </summary>
		[DisplayName( "Cadence (rpm)" )]
		[Category( "Configuration" )]
		public double Cadence
		{
			get { return this.cadence; }
			set { this.Set( ref this.cadence, value ); }
		}

		/// <summary>
		/// Gets the cadence calculated by the event simulator engine.
		/// </summary>
		[Category( "Calculated Data" )]
		[DisplayName( "Transmitted Cadence (rpm)" )]
		public double TransmittedCadence
		{
			get { return this.transmittedCadence; }
			protected set { this.Set( ref this.transmittedCadence, value ); }
		}

		/// <summary>
		/// Gets the speed calculated by the event simulator engine.
		/// </summary>
		[Category( "Calculated Data" )]
		[DisplayName( "Transmitted Speed (km/h)" )]
		public double TransmittedSpeed
		{
			get { return this.transmittedSpeed; }
			protected set { this.Set( ref this.transmittedSpeed, value ); }
		}

		/// <summary>
		/// Gets the extended 32-bit device number calculated from the 16-bit device number and the channel transmission type.
		/// </summary>
		[DisplayName( "Extended Device Number" )]
		[Category( "Calculated Data" )]
		public uint ExtendedDeviceNumber
		{
			get { return this.extendedDeviceNumber; }
			private set { this.Set( ref this.extendedDeviceNumber, value ); }
		}

		#endregion

		#region ANT Event Handlers

		void HandleTransmit( ANT_ReferenceLibrary.ANTEventID eventID )
		{
			try
			{
				// The simulators are advanced before encoding so each broadcast carries the counts
				// for its own period.
				this.UpdateCadence();
				this.UpdateSpeed();

				// Handle transmit
				var payload = new byte[ 8 ];
				// PreEncode comes before Encode so a handler can change DefaultData;
				// PreSendBroadcast can then change the encoded bytes.
				this.PreEncode();

				this.DefaultData.Encode( payload );

				this.PreSendBroadcast( payload );

				this.masterChannel.SendBroadcastData( payload );
			}
			catch(Exception ex)
			{
				this.LogEvent( "Error: " + ex.Message );
			}
		}

		internal void UpdateCadence()
		{
			double simulatorInterval;
			if( this.Cadence != 0 )
			{
				// The interval between crank events is in ms. Example: 90 rpm gives 60000/90 ≈
				// 666.7 ms.
				simulatorInterval = 60000 / this.Cadence;
			}
			else
			{
				// At zero cadence a 10-minute interval stands in for "no events" and avoids
				// dividing by zero.
				simulatorInterval = 600000;
			}

            var results = this.cadenceEventSimulatorEngine.Next( simulatorInterval );

            // The ushort add wraps at 65536, which the display's accumulators expect.
            this.DefaultData.CumulativeCadenceRevolutionCount += (ushort)results.ElapsedEvents;

            // ms are turned into 1/1024 s. Truncation drops the fraction, so the transmitted time
            // can lag the true time slightly.
            var elapsedTime1024 = (ushort)(results.ElapsedTime * 1024d / 1000d);

            this.DefaultData.BikeCadenceEventTime += elapsedTime1024;

            // Skipped when no time passed, leaving the last transmitted cadence in place.
            if (elapsedTime1024 != 0)
            {
                this.TransmittedCadence = 60d * results.ElapsedEvents * 1024d / (double)elapsedTime1024;
            }
		}

		internal void UpdateSpeed()
		{
			double simulatorInterval;
			if( this.Speed != 0 )
			{
				// km/h and mm give the ms per wheel revolution: 3.6 × mm / (km/h). Example: 3.6 ×
				// 2070 / 27 = 276 ms.
				simulatorInterval = 3.6 * WheelCircumference / this.Speed;
			}
			else
			{
				simulatorInterval = 600000;
			}

            var results = this.speedEventSimulatorEngine.Next( simulatorInterval );

            this.DefaultData.CumulativeSpeedRevolutionCount += (ushort)results.ElapsedEvents;
            
            var elapsedTime1024 = (ushort)(results.ElapsedTime * 1024d / 1000d);
            
            this.DefaultData.BikeSpeedEventTime += elapsedTime1024;

            if (elapsedTime1024 != 0)
            {
                // This is the display's speed formula applied to what was actually encoded, so it
                // shows what a display would compute.
                this.TransmittedSpeed = 3.6 * WheelCircumference * results.ElapsedEvents * 1024d / (elapsedTime1024 * 1000d);

            }
		}

		private void UpdateExtendedDeviceNumber(object sender, PropertyChangedEventArgs args)
		{
			// Only these two property names change the extended number; other parameter changes
			// are ignored.
			if (args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber"))
			{
				ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0(ChannelParameters.DeviceNumber), BitManipulation.GetByte1(ChannelParameters.DeviceNumber), ChannelParameters.UpperTransmissionType, 0x00);
			}
		}
		#endregion

		internal override void Close()
		{
			this.TurnOff();
			this.masterChannel.Dispose();
		}
	}
}
