/*
 * Base class for bike power sensors. It sets up an ANT master channel from the profile's fixed
 * period, device type and transmission type, and hands the channel's transmit and receive events
 * to handlers that subclasses supply. An extended device number is derived from the device number
 * and the upper transmission type, and it is recomputed when either changes. Opening, closing and
 * disposal of the channel go through TurnOn, TurnOff and Close.
 */
namespace MelmeTec.Profiles.BikePower
{
	using System.ComponentModel;
	using ANT_Managed_Library;
	using MelmeTec.Profiles.Components;
	using MelmeTec.Types;
	using MelmeTec.Utils;
	using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

	public abstract class BaseBikePowerSensor : Profile
	{
		private readonly ANT_Channel antChannel;
		private ushort instantaneousPower;
		
		private uint extendedDeviceNumber;

		internal readonly BroadcastAntMaster<ushort> MasterChannel;

		#region Properties
		[Browsable(false)]
		public override byte[] ChannelNumbers { get { return new[] { this.antChannel.getChannelNum() }; } }

		[Category("ANT Channel Configuration")]
		[ExpandableObject]
		[DisplayName("Channel Parameters")]
		public MasterChannelParameters<ushort> ChannelParameters { get; private set; }

		[DisplayName("Instantaneous Power (W)")]
		[Category("Configuration")]
		public ushort InstantaneousPower
		{
			get
			{
				return instantaneousPower;
			}
			set
			{
				Set(ref this.instantaneousPower, value, "InstantaneousPower");
			}
		}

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
				Set(ref this.extendedDeviceNumber, value, "ExtendedDeviceNumber");
			}
		}
		#endregion

		protected BaseBikePowerSensor(ANT_Channel channel, Network network)
		{
			this.antChannel = channel;

			this.ChannelParameters = new MasterChannelParameters<ushort>();
			this.ChannelParameters.ChannelPeriod = BikePower.ChannelPeriod;
			this.ChannelParameters.DeviceType = BikePower.DeviceType;
			// The full transmission-type byte combines the profile's lower and upper parts.
			this.ChannelParameters.TransmissionType = BitManipulation.GetByte(BikePower.LowerTransmissionType, BikePower.UpperTransmissionType);
			this.ChannelParameters.RadioFrequency = network.RadioFrequency;
			// The device number is picked automatically from the channel; it can be changed later,
			// and the handler attached below tracks such changes.
			this.ChannelParameters.DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber(channel);

			this.MasterChannel = new BroadcastAntMaster<ushort>(this.ChannelParameters, this.antChannel, network);
			// Both handlers are abstract, so every subclass must supply them; the channel calls
			// them on transmit-buffer reloads and on received packets.
			this.MasterChannel.ReloadTransmitBuffer += this.HandleTransmit;
			this.MasterChannel.ReceivedDataPacket += this.HandleReceive;

			this.ChannelParameters.PropertyChanged += this.UpdateExtendedDeviceNumber;
			// The arguments are the low byte and high byte of the device number, the upper
			// transmission type and zero; e.g. device number 0x1234 with upper type 5 passes 0x34,
			// 0x12, 5, 0.
			this.ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)this.ChannelParameters.DeviceNumber), BitManipulation.GetByte1((uint)this.ChannelParameters.DeviceNumber), this.ChannelParameters.UpperTransmissionType, 0);

			this.LogSources.Add(this.MasterChannel);
		}

		public virtual void TurnOn()
		{
			this.MasterChannel.Open();
		}

		public virtual void TurnOff()
		{
			this.MasterChannel.Close();
		}

		internal override void Close()
		{
			// Turns the channel off before disposing of it, so the channel is closed first.
			this.TurnOff();
			this.MasterChannel.Dispose();
		}
		
		internal abstract void HandleReceive(byte[] rxBuffer);
		
		internal abstract void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID);

		private void UpdateExtendedDeviceNumber(object sender, PropertyChangedEventArgs args)
		{
			if (args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber"))
			{
				// Recomputes with the same arguments the constructor uses.
				this.ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)this.ChannelParameters.DeviceNumber), BitManipulation.GetByte1((uint)this.ChannelParameters.DeviceNumber), this.ChannelParameters.UpperTransmissionType, 0);
			}
		}
	}
}
