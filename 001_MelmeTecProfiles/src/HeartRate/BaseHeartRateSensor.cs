/*
 * Abstract simulated heart-rate sensor that sends on a broadcast master channel set up with the
 * profile's device type, period and transmission type. Each time the channel asks for new data,
 * the beat period is worked out from HeartRate and the simulator engine reports the elapsed beats
 * and time. Beat count and event time advance, and their setters copy the new values into every
 * page in PageList. A subclass's EncodeTransmissions then fills the buffer, which is sent after
 * the two hook events have run. ExtendedDeviceNumber is recomputed whenever the device number or
 * transmission type changes.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using ANT_Managed_Library;
using MelmeTec.Profiles.Components;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.HeartRate
{
	public abstract class BaseHeartRateSensor : Profile
	{
		ANT_Channel antChannel;
		internal BroadcastAntMaster<ushort> masterChannel;

		internal List<DefaultDataPage> PageList; //most profiles only have one datapage to transmit, but some have multiple pages that arent known at compile time

		EventSimulatorEngine eventSimulatorEngine;

		internal enum SensorState { Off, On };
		internal SensorState sensorState = SensorState.Off; 
		
        
        [Browsable(false)]
		public override byte[] ChannelNumbers { get { return new byte[] { antChannel.getChannelNum() }; } }

        [Category("ANT Channel Configuration")]
        [DisplayName("Channel Parameters")]
        [ExpandableObject]
        public MasterChannelParameters<ushort> ChannelParameters { get; private set; }

        [DisplayName("Heart Rate (bpm)")]
        [Category("Configuration")]
		public byte HeartRate
		{
			get { return heartRate; }
			set
			{
				// The lock covers both the field write and the copy into the pages, so a page list
				// being updated by another setter at the same time doesn't interleave.
				lock (locker)
				{
					Set(ref heartRate, value);
					foreach (DefaultDataPage page in PageList) page.ComputedHeartRate = value;
				}
			}
		}


		[Category("Calculated Data")]
		[DisplayName("Heart Beat Count")]
		public byte HeartBeatCount 
        { 
			get { return heartBeatCount; } 
			set 
			{
				lock (locker)
				{
					Set(ref heartBeatCount, value);
					foreach (DefaultDataPage page in PageList) page.HeartBeatCount = value;
				}
			} 
		}

		[Category("Calculated Data")]
		[DisplayName("Heart Beat Event Time (1/1024 s)")]
		public ushort HeartBeatEventTime
        {
			get { return heartBeatEventTime; }
			set
			{
				lock (locker)
				{
					Set(ref heartBeatEventTime, value);
					foreach (DefaultDataPage page in PageList) page.HeartBeatEventTime = value;


				}
			}
		}

        [DisplayName("Extended Device Number")]
        [Category("Calculated Data")]
        public uint ExtendedDeviceNumber { get { return extendedDeviceNumber; } private set { Set(ref extendedDeviceNumber, value); } }

        public event Action PreEncode = () => { };

        public event Action<byte[]> PreSendBroadcast = (byte[] param) => { };




        byte heartRate = 0;
        byte heartBeatCount;
        ushort heartBeatEventTime;
        uint extendedDeviceNumber;
        readonly object locker = new object();

        protected BaseHeartRateSensor(ANT_Channel channel, Network network)
        {
            antChannel = channel;

            ChannelParameters = new MasterChannelParameters<ushort>();
            ChannelParameters.ChannelPeriod = MelmeTec.Profiles.HeartRate.HeartRate.MasterChannelPeriod;
            ChannelParameters.DeviceType = MelmeTec.Profiles.HeartRate.HeartRate.DeviceType;
            ChannelParameters.TransmissionType = BitManipulation.GetByte(MelmeTec.Profiles.HeartRate.HeartRate.LowerTransmissionType, MelmeTec.Profiles.HeartRate.HeartRate.UpperTransmissionType);
            ChannelParameters.RadioFrequency = network.RadioFrequency;
            // The device number comes from the channel, not a fixed value.
            ChannelParameters.DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber(channel);


            masterChannel = new BroadcastAntMaster<ushort>(ChannelParameters, antChannel, network);
            LogSources.Add(masterChannel); 
            // HandleTransmit runs each time the master channel raises ReloadTransmitBuffer.
            masterChannel.ReloadTransmitBuffer += HandleTransmit;
            ChannelParameters.PropertyChanged += UpdateExtendedDeviceNumber;
            // Built from the device number's two bytes, then the upper transmission type, with
            // zero as the fourth byte. UpdateExtendedDeviceNumber uses the same formula.
            ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0(ChannelParameters.DeviceNumber), BitManipulation.GetByte1(ChannelParameters.DeviceNumber), ChannelParameters.UpperTransmissionType, 0);
            // Created empty; only pages a subclass adds here receive the values pushed by the
            // setters.
            PageList = new List<DefaultDataPage>();
            eventSimulatorEngine = new EventSimulatorEngine();
        }

        public virtual void TurnOn()
        {
			masterChannel.Open();
            eventSimulatorEngine.Start();
            sensorState = SensorState.On;
        }

        public virtual void TurnOff()
        {
			masterChannel.Close();
            eventSimulatorEngine.Stop();
            sensorState = SensorState.Off;
        }

        internal override void Close()
        {
            TurnOff();
            // TurnOff runs first, so the channel is closed and the engine stopped before the
            // channel is disposed.
            masterChannel.Dispose();
        }

        internal virtual void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            double heartRatePeriod = 0.0;

            //find period based on hr
            if (HeartRate != 0) heartRatePeriod = 60000.0 / HeartRate;
            else heartRatePeriod = 10 * 60000.0;

            // Any exception is logged and no broadcast is sent for that event.
            try
            {
                EventSimulatorEngine.SimulatorResults results = eventSimulatorEngine.Next(heartRatePeriod);
                UpdateDataPages(results);

                byte[] txBuffer = new byte[8];
                // PreEncode runs before encoding, so its handlers can change properties that then
                // go into the buffer. PreSendBroadcast gets the encoded array itself and can
                // change bytes before they are sent.
                PreEncode();
                EncodeTransmissions(txBuffer);
                PreSendBroadcast(txBuffer);
                masterChannel.SendBroadcastData(txBuffer);
            }
            catch (Exception e)
            {
                LogEvent("Error: " + e.Message);
            }
        }

        internal virtual void UpdateDataPages(EventSimulatorEngine.SimulatorResults results)
        {
            // The count wraps at 256: 255 plus 2 beats gives 1.
            byte hrEvents = (byte)results.ElapsedEvents;
            // Elapsed milliseconds become 1/1024 s units, so 500 becomes 512. The ushort wraps at
            // 65536, which is 64 s.
            ushort time = (ushort)(results.ElapsedTime * 1024 / 1000);
            // += reads and writes through the locked setters, so the pages get the new totals.
            HeartBeatCount += hrEvents;
            HeartBeatEventTime += time;
        }

        /// <summary>
        /// Subclasses fill the 8-byte buffer, usually from pages in PageList.
        /// </summary>
        internal abstract void EncodeTransmissions(byte[] txBuffer);


        void UpdateExtendedDeviceNumber(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only these two property names trigger a recompute; any other parameter change leaves
            // the value as it is.
            if (args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber")) ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0(ChannelParameters.DeviceNumber), BitManipulation.GetByte1(ChannelParameters.DeviceNumber), ChannelParameters.UpperTransmissionType, 0);
        }
	}
}
