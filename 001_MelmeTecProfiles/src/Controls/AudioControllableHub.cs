/*
 * Runs the hub side of the ANT audio control profile. It broadcasts AudioUpdateDataPage as its
 * main page, takes audio/video command pages from remote controls, answers them through a
 * requestable status page and relays each accepted command to its paired peripherals. Incoming
 * commands go HandlePage → duplicate check → HandleAudioCommand, which fills CommandStatus and
 * asks AudioCommandReceived subscribers for a result, → RelayCommand, which sends through
 * SendAudioCommand. Peripheral updates arrive in HandleSharedPage, which keeps the latest one and
 * reports a converted copy when reporting is full or the page is pending.
 */
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using System;
using PropertyGrid = Xceed.Wpf.Toolkit.PropertyGrid;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    [ProfileInformation(Version = "3.0 M.001", Icon = "AudioHubIcon132.png")]
    [System.ComponentModel.DisplayName("Audio Controllable Hub")]
    public class AudioControllableHub : BaseControllableHub
    {
        /// <summary>
        /// Latest peripheral update as received on the shared channel; it is written only through
        /// the PeripheralAudioUpdate setter in HandleSharedPage.
        /// </summary>
        private PeripheralAudioUpdateSharedPage peripheralAudioUpdate;
        /// <summary>
        /// Last update actually reported, in the PeripheralAudioUpdatePage form; it stays null
        /// until HandleSharedPage reports its first page.
        /// </summary>
        private PeripheralAudioUpdatePage reportedPeripheralAudioUpdate;

        /// <summary>
        /// The instance created in the constructor is the one handed to TxScheduler.SetMainPage;
        /// the private setter keeps callers from swapping it afterwards.
        /// </summary>
        [System.ComponentModel.Category("Data Pages")]
        [System.ComponentModel.DisplayName("Audio Update Data")]
        [PropertyGrid.Attributes.ExpandableObject]
        public AudioUpdateDataPage AudioUpdateData { get; private set; }

        [System.ComponentModel.Category("Latest Polling Data")]
        [System.ComponentModel.DisplayName("Peripheral Audio Update")]
        [PropertyGrid.Attributes.ExpandableObject]
        public PeripheralAudioUpdateSharedPage PeripheralAudioUpdate
        {
            get { return peripheralAudioUpdate; }
            private set { Set(ref peripheralAudioUpdate, value, nameof(PeripheralAudioUpdate)); }
        }

        [System.ComponentModel.Category("Reported Data")]
        [System.ComponentModel.DisplayName("Reported Peripheral AudioUpdate")]
        [PropertyGrid.Attributes.ExpandableObject]
        public PeripheralAudioUpdatePage ReportedPeripheralAudioUpdate
        {
            get { return reportedPeripheralAudioUpdate; }
            private set { Set(ref reportedPeripheralAudioUpdate, value, nameof(ReportedPeripheralAudioUpdate)); }
        }

        /// <summary>
        /// Parameter 1: command number
        /// Parameter 2: command data
        /// Return: CommandStatus
        /// </summary>
        public event Func<AudioVideoCommand, byte, Common.Common.CommandStatus> AudioCommandReceived = (command, commandData) => Common.Common.CommandStatus.Pass;

        /// <summary>
        /// Returns the raw command page.
        /// </summary>
        public event Action<AudioVideoCommandPage> AudioVideoCommandPageReceived = page => { };

        /// <summary>
        /// Returns the raw PeripheralAudioUpdate page.
        /// </summary>
        public event Action<PeripheralAudioUpdateSharedPage> PeripheralAudioUpdatePageReceived = page => { };

        /// <summary>
        /// CommandStatus is created before Requestee.AddPage registers it, and HandleAudioCommand
        /// later writes into that same object instead of replacing it.
        /// </summary>
        public AudioControllableHub(ANT_Channel channel1, ANT_Channel channel2, Network network) : base(channel1, channel2, network)
        {
            //Device availability... populate reported boolean flags for device characteristics
            DeviceAvailability.DeviceCapabilities.AudioControlSupported = true;

            //DTAC... populate device availability bool flag for capabilities that relate to specific products
            AddressAvailable.Capabilities.AudioControlSupported = true;

            #region DataPages Init
            //Set up pages
            //TX data pages
            AudioUpdateData = new AudioUpdateDataPage();

            //Set the page for the broadcast Tx scheduler
            TxScheduler.SetMainPage(AudioUpdateData);

            //RX data page handlers
            DataPageParser.AddPage(new AudioVideoCommandPage());

            //Command status initialization
            CommandStatus = new AudioVideoCommandStatusPage();

            //Page 71 command status set as a requestable page
            Requestee.AddPage(CommandStatus);

            //Page 48 PeripheralAudioUpdate requestable page in the polling cycle
            SetDefaultPollingPage(48);
            #endregion

            //RX page handlers, specific to Audio hub profile
            SharedParser.AddPage(new PeripheralAudioUpdateSharedPage());
        }

        /// <summary>
        /// Send a 8 byte audio command (non-shared page) to the peripherals this hub is paired to.
        /// Note: This will increment the SequenceNumber by 1
        /// </summary>
        /// <param name="command">command number (1 byte) *optional*</param>
        /// <param name="commandData">command data (1 byte) *optional*</param>
        /// <param name="sharedAddress">shared address (1 byte) *optional*</param>
        /// <param name="synchronization">synchronization (1 byte) *optional*</param>
        /// <param name="group">group (1 byte) *optional*</param>
        public void SendAudioCommand(byte command = 1,
            byte commandData = 255,
            byte sharedAddress = 0,
            byte synchronization = 0,
            byte group = 0)
        {
            // The page carries the hub's current SequenceNumber and the counter moves on only
            // after sending: a counter of 5 puts 5 on this page and leaves 6 for the next command,
            // relayed ones included.
            var page = new AudioVideoCommandSharedPage
            {
                CommandNumber = (AudioVideoCommand)command,
                CommandData = commandData,
                CommandIdentifier = AudioVideoCommandIdentifier.Audio,
                SharedAddress = sharedAddress,
                Synchronization = synchronization,
                Group = group,
                SequenceNumber = SequenceNumber
            };

            SendAudioCommand(page);

            SequenceNumber++;
        }

        /// <summary>
        /// Send a shared or synchronous 8 byte audio command to the peripherals this hub is paired to.
        /// </summary>
        /// <param name="page">AudioVideoCommandPage command page</param>
        [System.ComponentModel.Browsable(false)]
        public void SendAudioCommand(AudioVideoCommandSharedPage page)
        {
            LogEvent(string.Format("Sending audio command: {0}", page.CommandNumber));

            // A synchronization value of 0 sends once through SendPage with CommandRetries; any
            // non-zero value goes to SendSynchronizedPage instead.
            if (page.Synchronization == 0)
                SharedSender.SendPage(page, false, CommandRetries, false, false);
            else
                SharedSender.SendSynchronizedPage(page);
        }

        internal override void HandlePage(AudioVideoCommandPage command)
        {
            // Audio and video hubs register the same AudioVideoCommandPage parser, so
            // video-flagged pages are dropped here before any event, slave registration or status
            // change.
            if (command.CommandIdentifier == AudioVideoCommandIdentifier.Video)
            {
                LogEvent(string.Format("Command intended for a video device. Ignoring command."));
                return;
            }
            LogEvent(string.Format("Audio command received:" +
                "\n   Serial Number: {0}\t   Sequence Number: {1}" +
                "\n   Command Data: {2}\t   Command Number: {3}",
                command.SlaveSerialNumber, command.SequenceNumber, command.CommandData, command.CommandNumber));

            // Subscribers get the raw page before the duplicate check, so they also see repeats
            // that are ignored below.
            AudioVideoCommandPageReceived(command);

            try
            {
                // The remote is registered or refreshed first, so its entry exists when
                // IsDuplicate looks up the same serial number.
                RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber, 0, DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);

                // A repeated sequence number ends the method before the command is handled or
                // relayed; FormatException is not caught here, so it leaves HandlePage.
                if (RegisteredSlaves.IsDuplicate(command.SlaveSerialNumber, 0, command.SequenceNumber))
                    throw new FormatException("Duplicate sequence number. Ignoring command");

                HandleAudioCommand((byte)command.CommandNumber, command.CommandData, command.SequenceNumber, command.DataPageNumber);

                // The command goes on to the peripherals with the hub's own sequence number, not
                // the remote's.
                RelayCommand(command);
            }
            catch (UnauthorizedAccessException e)
            {
                LogEvent(e.Message);
                // When the try block raises UnauthorizedAccessException, the status page still
                // records the command but with Rejected, AudioCommandReceived is not called and
                // nothing is relayed.
                HandleAudioCommand((byte)command.CommandNumber, command.CommandData, command.SequenceNumber, command.DataPageNumber, rejectCommand: true);
            }
        }

        internal override void HandleSharedPage(PeripheralAudioUpdateSharedPage page)
        {
            // The stored page is replaced on every call, whether or not it gets reported below.
            PeripheralAudioUpdate = page;
            PeripheralAudioUpdatePageReceived(page);

            if (page.WarningFlag)
                HandleWarnings(page.SharedAddress);

            // Full mode reports every update; in any other mode only pages for which IsPending
            // holds are reported.
            if (ReportingMode == ReportingMode.Full || IsPending(page))
            {
                //DEBUG
                LogEvent("Reporting Audio Update...");

                var reportedData = new PeripheralAudioUpdatePage();
                // A fresh PeripheralAudioUpdatePage is filled each time, so
                // ReportedPeripheralAudioUpdate never points at the same object as
                // PeripheralAudioUpdate.
                DataPage.Convert(page, reportedData);
                ReportedPeripheralAudioUpdate = reportedData;
                ReportDataPage(reportedData);
            }
        }

        #region handlers
        private void HandleAudioCommand(byte commandNumber, byte commandData, byte seqNumber, byte commandPage, bool rejectCommand = false)
        {
            // A new page holding only the requested number and the Audio identifier is copied into
            // the existing CommandStatus, keeping the instance Requestee was given in the
            // constructor.
            DataPage.Copy(new AudioVideoCommandStatusPage
            {
                RequestedCommandNumber = (AudioVideoCommand)commandNumber,
                CommandIdentifier = AudioVideoCommandIdentifier.Audio
            }, CommandStatus);
            CommandStatus.LastReceivedCommandID = commandPage;
            CommandStatus.SequenceNumber = seqNumber;
            // The remote's sequence number is stored both in the status page and in
            // DeviceAvailability.
            DeviceAvailability.SequenceNumber = seqNumber;

            if (!rejectCommand)
            {
                var definedString = string.Empty;
                // Unknown command numbers are not refused; only the log line gets the tag, and the
                // number still reaches subscribers.
                if (!Enum.IsDefined(typeof(AudioVideoCommand), commandNumber))
                    definedString = "(Undefined Command)";

                LogEvent(string.Format("COMMAND: {0} {1}", (AudioVideoCommand)commandNumber, definedString));
                // AudioCommandReceived is a multicast Func, so Status takes the return value of
                // the last subscriber; with only the default lambda it is Pass.
                CommandStatus.Status = AudioCommandReceived((AudioVideoCommand)commandNumber, commandData);
            }
            else
                CommandStatus.Status = Common.Common.CommandStatus.Rejected;
        }

        private void RelayCommand(AudioVideoCommandPage command)
        {
            // Commands without ApplySynchronization are resent with synchronization 0, a plain
            // send; others use DefaultSynchronization. Shared address and group stay at their
            // defaults of 0.
            if (!command.ApplySynchronization)
                SendAudioCommand((byte)command.CommandNumber,
                    command.CommandData);
            else
                SendAudioCommand((byte)command.CommandNumber,
                    command.CommandData,
                    synchronization: DefaultSynchronization);
        }
        #endregion
    }
}
