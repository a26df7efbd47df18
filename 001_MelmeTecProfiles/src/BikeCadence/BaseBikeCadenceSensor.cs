/*
 * Simulates a bike cadence sensor that broadcasts as an ANT master. Each time the master channel
 * raises ReloadTransmitBuffer, HandleTransmit turns the configured Cadence into a nominal time per
 * crank revolution and asks the event simulator what elapsed. It adds the results to the two
 * shared counters, whose setters copy them into every page in PageList. It then has the subclass
 * encode an 8-byte payload, raises the two hooks and broadcasts the buffer. TurnOn opens the
 * channel and starts the simulator; Close turns both off and disposes the channel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ANT_Managed_Library;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.BikeCadence
{
    public abstract class BaseBikeCadenceSensor : Profile
    {
        private readonly ANT_Channel antChannel;

        [Browsable(false)]
        public override byte[] ChannelNumbers
        {
            // Builds a new one-element array on every read, holding the number of the channel
            // passed to the constructor.
            get { return new[] { antChannel.getChannelNum() }; }
        }
        
        [DisplayName("Channel Parameters")]
        [ExpandableObject]
        [Category("ANT Channel Configuration")]
        public MasterChannelParameters<ushort> ChannelParameters { get; private set; }

        internal readonly BroadcastAntMaster<ushort> masterChannel; 

        /// <summary>
        /// Rate recomputed from the last simulated interval, so it can differ from the configured
        /// Cadence.
        /// </summary>
        private double transmittedCadence;

        [DisplayName("Cadence (rpm)")]
        [Category("Configuration")]
        public double Cadence
        {
            get { return cadence; }
            set { Set(ref cadence, value, "Cadence"); }
        }

        private ushort bikeCadenceEventTime;
        private ushort cumulativeCadenceRevolutionCount;
        /// <summary>
        /// Empty after construction; each page added here gets its counters overwritten whenever
        /// the sensor's counters change.
        /// </summary>
        internal readonly List<DefaultDataPage> PageList;
        private readonly EventSimulatorEngine eventSimulatorEngine;

        [Category("Calculated Data")]
        [DisplayName("Cumulative Cadence Revolution Count")]
        public ushort CumulativeCadenceRevolutionCount
        {
            get { return cumulativeCadenceRevolutionCount; }

            set
            {
                // Holding the lock keeps the sensor's value and every page's copy changing
                // together.
                lock (locker)
                {
                    Set(ref cumulativeCadenceRevolutionCount, value, "CumulativeCadenceRevolutionCount");
                    foreach (DefaultDataPage page in PageList)
                    {
                        page.CumulativeCadenceRevolutionCount = value;
                    }
                }
            }
        }

        [DisplayName("Bike Cadence Event Time")]
        [Category("Calculated Data")]
        public ushort BikeCadenceEventTime
        {
            get { return bikeCadenceEventTime; }

            set
            {
                lock (locker)
                {
                    Set(ref bikeCadenceEventTime, value, "BikeCadenceEventTime");
                    foreach (DefaultDataPage page in PageList)
                    {
                        page.BikeCadenceEventTime = value;
                    }
                }
            }
        }

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event Action PreEncode = () => {};

        /// <summary>
        /// Handlers get the same array that is then broadcast, so changes they make to it are
        /// transmitted.
        /// </summary>
        public event Action<byte[]> PreSendBroadcast = param0 => {};

        [DisplayName("Transmitted Cadence (rpm)")]
        [Category("Calculated Data")]
        public double TransmittedCadence
        {
            get { return transmittedCadence; }
            protected set { Set(ref transmittedCadence, value, "TransmittedCadence"); }
        }

        private uint extendedDeviceNumber;
        [Category("Calculated Data")]
        [DisplayName("Extended Device Number")]
        public uint ExtendedDeviceNumber
        {
            get { return extendedDeviceNumber; }
            private set { Set(ref extendedDeviceNumber, value, "ExtendedDeviceNumber"); }
        }

        /// <summary>
        /// Receives a zeroed 8-byte buffer to fill with the payload for this transmission.
        /// </summary>
        internal abstract void EncodeTransmissions(byte[] txBuffer);

        private double cadence = 90;
        private readonly Object locker = new Object();

        protected BaseBikeCadenceSensor(ANT_Channel channel, Network network)
        {
            antChannel = channel;

            // The device number is picked from the channel, and the radio frequency comes from the
            // network.
            ChannelParameters = new MasterChannelParameters<ushort>
                                     {
                                         ChannelPeriod = BikeCadence.MasterChannelPeriod,
                                         DeviceType = BikeCadence.DeviceType,
                                         RadioFrequency = network.RadioFrequency,
                                         DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber(channel)
                                     };

            masterChannel = new BroadcastAntMaster<ushort>(ChannelParameters, antChannel, network);
            LogSources.Add(masterChannel);
            // Without this subscription nothing drives HandleTransmit, and no data is ever sent.
            masterChannel.ReloadTransmitBuffer += HandleTransmit; 
            ChannelParameters.PropertyChanged += UpdateExtendedDeviceNumber;

            // Packs the device number's two bytes, the upper transmission type and a zero byte, in
            // that argument order.
            ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0(ChannelParameters.DeviceNumber),
                                                           BitManipulation.GetByte1(ChannelParameters.DeviceNumber),
                                                           ChannelParameters.UpperTransmissionType, default(byte));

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
            TurnOff();
            masterChannel.Dispose();
        }

        internal virtual void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
        {
            double nominalEventTime;

            // A zero cadence would divide by zero, so a 600000 ms (ten minute) revolution stands
            // in for it. At 90 rpm the result is 60000 / 90 ≈ 666.7 ms.
            if(Cadence != 0)
            {
                nominalEventTime = (60000/Cadence); //Cadence is in rpm, we need ms per spin
            }
            else
            {
                nominalEventTime = 600000;
            }

            // Errors are logged and not rethrown, so the failed transmission is skipped and the
            // next reload event tries again.
            try
            {
                EventSimulatorEngine.SimulatorResults results = eventSimulatorEngine.Next(nominalEventTime);

                UpdateDataPages(results);

                var txBuffer = new byte[8];

                PreEncode();

                EncodeTransmissions(txBuffer);
                PreSendBroadcast(txBuffer);

                masterChannel.SendBroadcastData(txBuffer);
            }
            catch(Exception e)
            {
                LogEvent("Error: " + e.Message);
            }
        }

        internal virtual void UpdateDataPages(EventSimulatorEngine.SimulatorResults results)
        {
            var elapsedEvents = (ushort)results.ElapsedEvents;
            // Converts milliseconds to 1/1024 s ticks, e.g. 666.7 ms × 1.024 = 682.7, truncated to
            // 682.
            var elapsedTime = (ushort)(results.ElapsedTime*1024.0/1000.0);

            // The additions wrap past 65535 in an unchecked context, as 16-bit rolling counters
            // do.
            CumulativeCadenceRevolutionCount += elapsedEvents;
            BikeCadenceEventTime += elapsedTime;

            // With zero elapsed ticks TransmittedCadence keeps its previous value.
            if(elapsedTime != 0)
            {
                // For one revolution over 682 ticks: 60 × 1 × 1024 / 682 ≈ 90.09 rpm.
                TransmittedCadence = 60.0*results.ElapsedEvents*1024.0/elapsedTime;
            }
        }

        private void UpdateExtendedDeviceNumber(object sender, PropertyChangedEventArgs args)
        {
            // Only changes to these two properties recompute the packed number; other parameter
            // changes are ignored.
            if(args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber"))
            {
                ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0(ChannelParameters.DeviceNumber),
                                                               BitManipulation.GetByte1(ChannelParameters.DeviceNumber),
                                                               ChannelParameters.UpperTransmissionType,
                                                               default(byte));
            }
        }
    }
}
