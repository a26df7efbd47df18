/*
 * Simulates a bike speed sensor on an ANT master channel. Each time the channel asks for a new
 * transmit buffer, HandleTransmit draws the next wheel-event sample from an event simulator, sized
 * by Speed and WheelCircumference. It then advances the revolution count and event time, copies
 * both into every page in PageList, and has the subclass encode the broadcast payload. TurnOn and
 * TurnOff start and stop the channel and the simulator together. The extended device number
 * follows the channel parameters through their change notifications.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using System;
using ANT_Managed_Library;
using System.Collections.Generic;
using MelmeTec.Utils;
using static ANT_Managed_Library.ANT_ReferenceLibrary;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.BikeSpeed
{
    public abstract class BaseBikeSpeedSensor : Profile
    {
        private readonly ANT_Channel antChannel;
        internal readonly BroadcastAntMaster<ushort> masterChannel;

        /// <summary>
        /// Hidden from the property grid; reports the single ANT channel this profile drives.
        /// </summary>
        [Browsable(false)]
        public override byte[] ChannelNumbers
        {
            get
            {
                return new byte[]{ antChannel.getChannelNum() };
            }
        }

        [DisplayName("Channel Parameters")]
        [ExpandableObject]
        [Category("ANT Channel Configuration")]
        public MasterChannelParameters<ushort> ChannelParameters { get; private set; }

        /// <summary>
        /// Both events start with empty handlers, so they can be raised without a null check.
        /// </summary>
        public event Action PreEncode = () => { };
        /// <summary>
        /// Handlers get the encoded payload before it is sent, so they can read or alter its bytes.
        /// </summary>
        public event Action<byte[]> PreSendBroadcast = payload => { };

        private double speed = 27;

        [Category("Configuration")]
        [DisplayName("Wheel circumference (mm)")]
        public ushort WheelCircumference
        {
            get{ return wheelCircumference; }
            set{ Set(ref wheelCircumference, value); }
        }

        [Category("Configuration")]
        [DisplayName("Speed (km/h)")]
        public double Speed
        {
            get{ return speed; }
            set { Set(ref speed, value); }
        }

        [Category("Calculated Data")]
        [DisplayName("Transmitted Speed (km/h)")]
        public double TransmittedSpeed
        {
            get { return transmittedSpeed; }
            protected set { Set(ref transmittedSpeed, value);}
        }

        [Category("Calculated Data")]
        [DisplayName("Cumulative Speed Revolution Count")]
        public ushort CumulativeSpeedRevolutionCount
        {
            get{ return cumulativeSpeedRevolutionCount; }
            set {
                // The lock keeps the stored count and every page's copy updated as one step.
                lock (locker) {
                    Set(ref cumulativeSpeedRevolutionCount, value);
                    foreach (var page in PageList)
                    {
                        page.CumulativeSpeedRevolutionCount = value;
                    }
                }
            }
        }

        [Category("Calculated Data")]
        [DisplayName("Bike Speed Event Time")]
        public ushort BikeSpeedEventTime
        {
            get{ return bikeSpeedEventTime; }
            set {
                lock (locker) {
                    Set(ref bikeSpeedEventTime, value);
                    foreach (var page in PageList)
                    {
                        page.BikeSpeedEventTime = value;
                    }
                }
            }
        }

        [DisplayName("Extended Device Number")]
        [Category("Calculated Data")]
        public uint ExtendedDeviceNumber{get{return extendedDeviceNumber;}
            private set{Set(ref extendedDeviceNumber, value);}}

        private double transmittedSpeed;
        private ushort wheelCircumference = 2070;
        private ushort bikeSpeedEventTime;
        private ushort cumulativeSpeedRevolutionCount;
        private readonly object locker = new object();
        internal readonly List<DefaultDataPage> PageList;
        private readonly EventSimulatorEngine eventSimulatorEngine;
        private uint extendedDeviceNumber;

        /// <summary>
        /// Subclasses write the page data into the eight-byte buffer allocated in HandleTransmit.
        /// </summary>
        internal abstract void EncodeTransmissions(byte[] txBuffer);

        protected BaseBikeSpeedSensor(ANT_Channel channel, Network network)
        {
            antChannel = channel;
            ChannelParameters = new MasterChannelParameters<ushort>
                                    {
                                        ChannelPeriod = BikeSpeed.MasterChannelPeriod,
                                        DeviceType = BikeSpeed.DeviceType,
                                        RadioFrequency = network.RadioFrequency,
                                        DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber(channel)
                                    };
            masterChannel = new BroadcastAntMaster<ushort>(ChannelParameters, antChannel, network);
            LogSources.Add(masterChannel);
            // HandleTransmit runs whenever the master channel needs its next payload.
            masterChannel.ReloadTransmitBuffer += HandleTransmit;

            // Subscribed before the initial value is computed, so later edits to DeviceNumber or
            // TransmissionType recompute it.
            ChannelParameters.PropertyChanged += UpdateExtendedDeviceNumber;
            // Combines byte 0 and byte 1 of the device number with the upper transmission type and
            // a zero fourth byte.
            ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)ChannelParameters.DeviceNumber),
                                                           BitManipulation.GetByte1((uint)ChannelParameters.DeviceNumber),
                                                           ChannelParameters.UpperTransmissionType, 0);
            PageList = new List<DefaultDataPage>();
            eventSimulatorEngine = new EventSimulatorEngine();
        }

        public virtual void TurnOn()
        {
            masterChannel.Open();
            eventSimulatorEngine.Start();
        }

        public void TurnOff()
        {
            masterChannel.Close();
            eventSimulatorEngine.Stop();
        }

        internal override void Close()
        {
            // Closes the channel and stops the simulator before disposing the channel.
            TurnOff();
            masterChannel.Dispose();
        }

        internal virtual void HandleTransmit(ANTEventID eventID)
        {
            double currentIntervalMax; 
            // Milliseconds per wheel revolution: 3.6 × mm ÷ km/h, e.g. 3.6 × 2070 ÷ 27 = 276. A
            // zero speed would divide by zero, so a fixed large interval is used instead.
            if (Speed != 0)
            {
                currentIntervalMax = (3.6 * WheelCircumference) / Speed;
            }
            else
            {
                currentIntervalMax = 600000;
            }

            // Errors from simulating, encoding or sending are logged here rather than thrown out
            // of the transmit callback.
            try
            {
                EventSimulatorEngine.SimulatorResults data = eventSimulatorEngine.Next(currentIntervalMax);
                UpdateDataPages(data);

                var payload = new byte[8];

                // Order matters: PreEncode handlers run before the pages are encoded, and
                // PreSendBroadcast sees the finished payload.
                PreEncode();
                EncodeTransmissions(payload);
                PreSendBroadcast(payload);
                masterChannel.SendBroadcastData(payload);
            }
            catch (Exception exception)
            {
                LogEvent("Error: " + exception.Message);
            }
        }

        internal virtual void UpdateDataPages(EventSimulatorEngine.SimulatorResults results)
        {
            ushort addedEvents = (ushort) results.ElapsedEvents;
            // Converts elapsed milliseconds to 1/1024-second units and truncates, e.g. 276 ms →
            // 282.
            ushort addedTime = (ushort)((results.ElapsedTime * 1024.0) / 1000.0);

            // Each += goes through the property setter, so the pages are updated too; the result
            // is cast back to ushort, so the counters roll over instead of growing.
            CumulativeSpeedRevolutionCount += addedEvents;
            BikeSpeedEventTime += addedTime;
            // With no elapsed time there is no rate to compute, so the previous TransmittedSpeed
            // is kept.
            if (addedTime != 0)
            {
                // Recomputes speed from the rounded time, e.g. 3.6 × 2070 × 1 × 1024 ÷ (282 ×
                // 1000) ≈ 27.06 km/h.
                TransmittedSpeed = 3.6 * WheelCircumference * results.ElapsedEvents * 1024/(addedTime * 1000.0);
            }
        }

        private void UpdateExtendedDeviceNumber(object sender, PropertyChangedEventArgs args)
        {
            // Only changes to these two properties affect the extended number; other channel
            // parameter changes are ignored.
            if(args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber")){
                ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)ChannelParameters.DeviceNumber),
                                                               BitManipulation.GetByte1((uint)ChannelParameters.DeviceNumber),
                                                               ChannelParameters.UpperTransmissionType, 0);
            }
        }
    }
}
