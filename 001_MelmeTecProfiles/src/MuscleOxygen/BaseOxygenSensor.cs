/*
 * Runs the transmitting side of a muscle oxygen sensor on an ANT channel, leaving request handling
 * and extra content to derived classes. The constructor builds the channel parameters and master
 * channel, the manufacturer, product and battery pages, a scheduler that rotates them as
 * background pages, a parser for incoming pages, a requestee and a page sender. It then hooks the
 * channel's reload and receive events. Each reload refreshes the cumulative operating time, lets
 * subclasses update content, and sends either the page sender's pending data or the scheduler's
 * next page. Received buffers are parsed and routed by runtime type to a HandlePage overload
 * before DataPageReceived is raised.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using ANT_Managed_Library;
using static ANT_Managed_Library.ANT_ReferenceLibrary;
using static MelmeTec.Profiles.MuscleOxygen.MuscleOxygen;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.MuscleOxygen
{
    public abstract class BaseOxygenSensor:Profiles.Components.Profile
    {
        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event Action PreEncode = () => {};

        /// <summary>
        /// Receives the 8-byte buffer after encoding and before sending. It is the same array that
        /// is broadcast, so changes a handler makes are what gets sent.
        /// </summary>
        public event Action<byte[]> PreSendBroadcast = rxBuffer => {};

        public event Action<DataPage> DataPageReceived = dataPage => {};

        public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = page => { };

        public event Action<RequestDataPage> RequestDataPageReceived = page => { };

        public event Action<CommandsPage> CommandsPageReceived = page => {};

        private readonly ANT_Channel antChannel;
        [Browsable(false)]
        public override byte[] ChannelNumbers { get { return new[] { antChannel.getChannelNum() }; } }

        [Category("ANT Channel Configuration")]
        [DisplayName("Channel Parameters")]
        [ExpandableObjectAttribute]
        public MasterChannelParameters<UInt16> ChannelParameters { get; private set; }

        [Category("Common Data")]
        [DisplayName("Manufacturer Identification")]
        [ExpandableObjectAttribute]
        public ManufacturerIdentificationPage ManufacturerID { get; private set; }

        [Category("Common Data")]
        [DisplayName("Product Information")]
        [ExpandableObjectAttribute]
        public ProductInformationPage ProductInformation { get; private set; }

        [Category("Common Data")]
        [DisplayName("Battery Status")]
        [ExpandableObjectAttribute]
        public BatteryStatusPage BatteryStatus { get; private set; }

        [Category("Transmission Pattern")]
        [DisplayName("Data Page Requests Enabled")]
        public bool DataPageRequestsEnabled
        {
            get { return Requestee.DataPageRequestEnabled; }
            // Requestee.DataPageRequestEnabled is a field passed by ref, so this setter writes
            // straight into the requestee.
            set { Set(ref Requestee.DataPageRequestEnabled, value, "DataPageRequestsEnabled"); }
        }

        private bool batteryStatusPageEnabled;

        [Category("Transmission Pattern")]
        [DisplayName("Battery Status Page Enabled")]
        public bool BatteryStatusPageEnabled
        {
            get { return batteryStatusPageEnabled; }
            // The scheduler is updated on every assignment, not only when the value changes,
            // because the add or remove call sits outside Set.
            set
            {
                Set(ref batteryStatusPageEnabled, value, "BatteryStatusPageEnabled"); 
                if(BatteryStatusPageEnabled)
                {
                    TxScheduler.AddBackgroundPage(BatteryStatus);
                }
                else
                {
                    TxScheduler.RemoveBackgroundPage(BatteryStatus);
                }
            }
        }

        [Category("Transmission Pattern")]
        [DisplayName("Background Page Interval")]
        public byte BackgroundPageInterval
        {
            get { return TxScheduler.BackgroundInterval; }
            // Writes straight into the scheduler's BackgroundInterval field.
            set { Set(ref TxScheduler.BackgroundInterval, value, "BackgroundPageInterval"); }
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
        /// Counts time since the last rebase; added to offset, it gives the total operating time
        /// reported in BatteryStatus.
        /// </summary>
        private readonly Stopwatch operatingTime = new Stopwatch();

        /// <summary>
        /// Operating time carried in from a value set on BatteryStatus; see
        /// CumulativeValuesChanged.
        /// </summary>
        private TimeSpan offset = TimeSpan.FromSeconds(0);

        internal readonly PageSenderMaster PageSender;
        internal readonly BroadcastAntMaster<UInt16> MasterChannel;
        internal readonly TransmissionScheduler TxScheduler;
        internal readonly PageParser DataPageParser;
        internal readonly PageRequestee Requestee;

        /// <summary>
        /// Request pages are left to the subclass; HandleReceive reaches this overload through
        /// dynamic dispatch.
        /// </summary>
        internal abstract void HandlePage(RequestDataPage request);

        /// <summary>
        /// Events can only be raised by their declaring class, so subclasses raise this one through
        /// this method.
        /// </summary>
        protected void OnRequestDataPageReceived(RequestDataPage request)
        {
            RequestDataPageReceived(request);
        }

        protected BaseOxygenSensor(ANT_Channel channel, Types.Network network)
        {
            antChannel = channel;

            // The device number comes from the channel via GetAutoDeviceNumber; the other values
            // are the profile's constants plus the network's radio frequency.
            ChannelParameters = new MasterChannelParameters<UInt16>()
            {
                ChannelPeriod = MuscleOxygen.ChannelPeriod,
                DeviceType = MuscleOxygen.DeviceType,
                LowerTransmissionType = MuscleOxygen.LowerTransmissionType,
                UpperTransmissionType = MuscleOxygen.UpperTransmissionType,
                RadioFrequency = network.RadioFrequency,
                DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber(channel)
            };


            MasterChannel = new BroadcastAntMaster<UInt16>(ChannelParameters, antChannel, network);
            LogSources.Add(MasterChannel);

            ManufacturerID = new ManufacturerIdentificationPage();
            ProductInformation = new ProductInformationPage();
            BatteryStatus = new BatteryStatusPage();

            // The scheduler and BatteryStatus must exist before BackgroundPageInterval and
            // BatteryStatusPageEnabled are assigned below, because both setters use them.
            TxScheduler = new TransmissionScheduler(1);
            TxScheduler.AddBackgroundPage(ManufacturerID);
            TxScheduler.AddBackgroundPage(ProductInformation);
            BackgroundPageInterval = MuscleOxygen.BackgroundInterval;
            BatteryStatusPageEnabled = true;
            // From here on, edits to the cumulative time or its resolution rebase the stopwatch;
            // see CumulativeValuesChanged.
            BatteryStatus.PropertyChanged += CumulativeValuesChanged;
	
			DataPageParser = new PageParser();
            DataPageParser.AddPage(new CommandsPage());
            DataPageParser.AddPage(new RequestDataPage());
            // Manufacturer-specific pages are passed on as well, and they reach the
            // ManufacturerSpecificPage overload of HandlePage.
            DataPageParser.AllowManufacturerSpecificPages = true;

            Requestee = new PageRequestee();
            LogSources.Add(Requestee);
            Requestee.AddPage(ManufacturerID);
            Requestee.AddPage(ProductInformation);
            // The lambda reads the flag's current value each time it is called, so later toggles
            // of BatteryStatusPageEnabled also change what this check sees.
            Requestee.AddPage(BatteryStatus, () => BatteryStatusPageEnabled);

            // Requestee must already exist here, because the setter writes its field.
            DataPageRequestsEnabled = true;

            PageSender = new PageSenderMaster(MasterChannel);
            LogSources.Add(PageSender);

            MasterChannel.ReloadTransmitBuffer += HandleTransmit;
            MasterChannel.ReceivedDataPacket += HandleReceive;

            ChannelParameters.PropertyChanged += UpdateExtendedDeviceNumber;
            // Computed once here, because the handler attached above reacts only to later changes.
            ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)ChannelParameters.DeviceNumber),
                                                           BitManipulation.GetByte1((uint)ChannelParameters.DeviceNumber),
                                                           ChannelParameters.UpperTransmissionType);
        }

        public virtual void TurnOn() 
        {
            // Resumes the operating-time count; CumulativeValuesChanged may have reset and stopped
            // it while the sensor was off.
            operatingTime.Start();
            // Sends still queued from earlier are cancelled before the channel opens.
            PageSender.CancelPendingSends();
            MasterChannel.Open();
        }

        public virtual void TurnOff() 
        {
            operatingTime.Stop();
            MasterChannel.Close();
        }

        internal override void Close()
        {
            TurnOff();
            // Turns off first, so the stopwatch stops and the channel is closed before it is
            // disposed.
            MasterChannel.Dispose();
        }

        /// <summary>
        /// Hook called on each transmit reload before a page is chosen; it does nothing here.
        /// </summary>
        internal virtual void UpdateDataContent()
        {
        }

        /// <summary>
        /// Hook called when a valid SetTime command arrives; it does nothing here.
        /// </summary>
        internal virtual void ClearUtcTimeRequiredFlag()
        {
        }

        private void HandleTransmit(ANTEventID eventID)
        {
            try
            {
                // Converts the running total into the page's units. Example: 100 s elapsed with no
                // offset gives 50 at two-second resolution, or 6 at sixteen-second resolution,
                // since 100000/16000 = 6.25 is truncated.
                if (BatteryStatus.CumulativeOperatingTimeResolution == Common.Common.Resolution.TwoSeconds)
                {
                    BatteryStatus.CumulativeOperatingTime = (UInt32)(operatingTime.Elapsed.Add(offset).TotalMilliseconds / 2000.0);
                }
                else
                {
                    BatteryStatus.CumulativeOperatingTime = (UInt32)(operatingTime.Elapsed.Add(offset).TotalMilliseconds / 16000.0);
                }

                UpdateDataContent();
            
                // While the page sender has work in progress, it owns the transmit slot and the
                // scheduler is skipped.
                if (PageSender.IsBusy)
                {
                    PageSender.HandleTransmit(eventID);
                }
                else
                {
                    var page = TxScheduler.NextPage();
                    // A fresh 8-byte buffer is used for each broadcast. PreEncode fires before
                    // encoding, and PreSendBroadcast fires after encoding with the encoded bytes.
                    var txBuffer = new byte[8];
                    PreEncode();
                    page.Encode(txBuffer);
                    PreSendBroadcast(txBuffer);
                    MasterChannel.SendBroadcastData(txBuffer);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so an exception before SendBroadcastData skips this
                // broadcast.
                LogEvent(string.Format("Error: {0}", ex.Message));
            }
        }

        void HandleReceive(byte[] rxBuffer)
        {
            try
            {
                // dynamic makes the HandlePage call below resolve by the parsed page's runtime
                // type, choosing among the request, commands and manufacturer-specific overloads.
                // If none fits, the binder throws, the catch logs it, and DataPageReceived is not
                // raised.
                dynamic dynamicPage = DataPageParser.Parse(rxBuffer);
                HandlePage(dynamicPage);
                DataPageReceived(dynamicPage);
            }
            catch(Exception ex)
            {
                LogEvent(string.Format("Error: {0}", ex.Message));
            }
        }

        private void HandlePage(ManufacturerSpecificPage receivedPage)
        {
            LogEvent(string.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));
            ManufacturerSpecificPageReceived(receivedPage);
        }

        private void HandlePage(CommandsPage command)
        {
            LogEvent(string.Format("Received Commands page {0}", command.DataPageNumber));
            // A SetTime whose timestamp is below Timestamp.MinTime is only logged and
            // ClearUtcTimeRequiredFlag is not called; a later timestamp clears the flag.
            if (command.CommandID == CommandID.SetTime)
            {
                if (command.CurrentTimestamp.Value < Timestamp.MinTime)
                {
                    LogEvent("Set time command received with current timestamp in system time.  Invalid time!");
                }
                else
                {
                    var message = string.Format("Time set to UTC time {0}, local time offset {1}", command.CurrentTimestamp, command.LocalTimeOffset);
                    LogEvent(message);
                    ClearUtcTimeRequiredFlag();
                }
            }
            else
            {
                LogEvent(string.Format("Command Received: {0}   Timestamp: {1}   Local Time Offset: {2}", command.CommandID, command.CurrentTimestamp, command.LocalTimeOffset));
            }
            // Raised for every commands page, whether it was accepted, rejected or carried another
            // command.
            CommandsPageReceived(command);
        }

        private void CumulativeValuesChanged(object sender, PropertyChangedEventArgs args)
        {
            // Writes made while the channel is tracking leave the stopwatch alone, including the
            // transmit handler's own updates of CumulativeOperatingTime.
            if (MasterChannel.ChannelState == BroadcastAntMaster<ushort>.State.Tracking)
            {
                return;
            }

            if (args.PropertyName != "CumulativeOperatingTime" && args.PropertyName != "CumulativeOperatingTimeResolution")
            {
                return;
            }

            // Reset also stops the stopwatch, so counting resumes only at the next TurnOn.
            // Example: a value of 30 at two-second resolution sets offset to 60 s.
            operatingTime.Reset();

            if (BatteryStatus.CumulativeOperatingTimeResolution == Common.Common.Resolution.TwoSeconds)
            {
                offset = TimeSpan.FromSeconds(BatteryStatus.CumulativeOperatingTime*2);
            }
            else
            {
                offset = TimeSpan.FromSeconds(BatteryStatus.CumulativeOperatingTime*16);
            }
        }

        private void UpdateExtendedDeviceNumber(object sender, PropertyChangedEventArgs args)
        {
            // Either change rereads the device number's low two bytes and the upper transmission
            // type.
            if (args.PropertyName.Equals("TransmissionType") || args.PropertyName.Equals("DeviceNumber"))
            {
                ExtendedDeviceNumber = BitManipulation.GetUint(BitManipulation.GetByte0((uint)ChannelParameters.DeviceNumber),
                                                               BitManipulation.GetByte1((uint)ChannelParameters.DeviceNumber),
                                                               ChannelParameters.UpperTransmissionType);
            }
        }
    }
}
