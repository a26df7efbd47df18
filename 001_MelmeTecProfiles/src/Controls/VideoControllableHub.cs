using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using System;
using PropertyGrid = Xceed.Wpf.Toolkit.PropertyGrid;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Hub profile that broadcasts video update data, acts on video commands from paired remotes,
    /// answers with a command status page and relays accepted commands to its peripherals.
    /// </summary>
    [ProfileInformation(Version = "3.0 Beta.001", Icon = "VideoHubIcon132.png")]
    [System.ComponentModel.DisplayName("Video Controllable Hub")]
    public class VideoControllableHub : BaseControllableHub
    {
        private PeripheralVideoUpdateSharedPage peripheralVideoUpdate;
        private PeripheralVideoUpdatePage reportedPeripheralVideoUpdate;

        [PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.DisplayName("Video Update Data")]
        [System.ComponentModel.Category("Data Pages")]
        public VideoUpdateDataPage VideoUpdateData { get; private set; }

        /// <summary>
        /// The latest polling data page received from a peripheral
        /// </summary>
        [PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.DisplayName("Peripheral Video Update")]
        [System.ComponentModel.Category("Latest Polling Data")]
        public PeripheralVideoUpdateSharedPage PeripheralVideoUpdate
        {
            get { return peripheralVideoUpdate; }
            private set { Set(ref peripheralVideoUpdate, value, nameof(PeripheralVideoUpdate)); }
        }

        /// <summary>
        /// The latest reported peripheral video update data page(s) received from a peripheral
        /// </summary>
        [System.ComponentModel.DisplayName("Reported Peripheral Video Update")]
        [PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.Category("Reported Data")]
        public PeripheralVideoUpdatePage ReportedPeripheralVideoUpdate
        {
            get { return reportedPeripheralVideoUpdate; }
            private set { Set(ref reportedPeripheralVideoUpdate, value, nameof(ReportedPeripheralVideoUpdate)); }
        }

        /// <summary>
        /// Parameter 1: command number
        /// Parameter 2: command data
        /// Return: CommandStatus
        /// </summary>
        public event Func<AudioVideoCommand, byte, Common.Common.CommandStatus> VideoCommandReceived = (command, commandData) => Common.Common.CommandStatus.Pass;

        /// <summary>
        /// Returns the raw command page.
        /// </summary>
        public event Action<AudioVideoCommandPage> AudioVideoCommandPageReceived = page => { };

        /// <summary>
        /// Returns the raw PeripheralVideoUpdate page.
        /// </summary>
        public event Action<PeripheralVideoUpdateSharedPage> PeripheralVideoUpdatePageReceived = page => { };

        public VideoControllableHub(ANT_Channel channel1, ANT_Channel channel2, Network network) : base(channel1, channel2, network)
        {
            //Device availability... populate reported boolean flags for device characteristics
            DeviceAvailability.DeviceCapabilities.VideoControlSupported = true;

            //DTAC... populate device availability bool flag for capabilities that relate to specific products
            AddressAvailable.Capabilities.VideoControlSupported = true;

            #region DataPages Init
            //Set up pages
            //TX data pages
            VideoUpdateData = new VideoUpdateDataPage();

            //Set the page for the broadcast Tx scheduler
            TxScheduler.SetMainPage(VideoUpdateData);

            //RX data page handlers
            DataPageParser.AddPage(new AudioVideoCommandPage());

            //Command status initialization
            CommandStatus = new AudioVideoCommandStatusPage();
            
            //Page 71 command status set as a requestable page
            Requestee.AddPage(CommandStatus);

            //Page 54 PeripheralVideoUpdate requestable page in the polling cycle
            SetDefaultPollingPage(54);
            #endregion

            //RX page handlers, specific to Video hub profile
            SharedParser.AddPage(new PeripheralVideoUpdateSharedPage());
        }

        /// <summary>
        /// Send a 8 byte video command (non-shared page) to the peripherals this hub is paired to.
        /// Note: This will increment the SequenceNumber by 1
        /// </summary>
        /// <param name="command">command number (1 byte) *optional*</param>
        /// <param name="commandData">command data (1 byte) *optional*</param>
        /// <param name="sharedAddress">shared address (1 byte) *optional*</param>
        /// <param name="synchronization">synchronization (1 byte) *optional*</param>
        /// <param name="group">group (1 byte) *optional*</param>
        public void SendVideoCommand(byte command = 1,
            byte commandData = 255,
            byte sharedAddress = 0,
            byte synchronization = 0,
            byte group = 0)
        {
            // The page takes the current SequenceNumber before the increment below, so the first
            // command goes out with the existing value and the next call uses that value plus one.
            var page = new AudioVideoCommandSharedPage
            {
                CommandNumber = (AudioVideoCommand)command,
                CommandData = commandData,
                CommandIdentifier = AudioVideoCommandIdentifier.Video,
                SharedAddress = sharedAddress,
                Synchronization = synchronization,
                Group = group,
                SequenceNumber = SequenceNumber
            };
            
            SendVideoCommand(page);

            // Incremented after sending, so it also advances when SendPage or SendSynchronizedPage
            // returns without error, whatever happens on air. Being a byte-sized sequence, it is
            // expected to wrap.
            SequenceNumber++;
        }

        /// <summary>
        /// Send a shared or synchronous 8 byte video command to the peripherals this hub is paired to.
        /// </summary>
        /// <param name="page">AudioVideoCommandPage command page</param>
        [System.ComponentModel.Browsable(false)]
        public void SendVideoCommand(AudioVideoCommandSharedPage page)
        {
            //DEBUG
            LogEvent(string.Format("Sending video command: {0}", page.CommandNumber));

            // A synchronization value of zero sends the page at once with CommandRetries retries.
            // Any other value takes the synchronized path instead.
            if (page.Synchronization == 0)
                SharedSender.SendPage(page, false, CommandRetries, false, false);
            else
                SharedSender.SendSynchronizedPage(page);
        }

        internal override void HandlePage(AudioVideoCommandPage command)
        {
            // Audio commands share this page type and are dropped before logging, the raw page
            // event, slave registration or status update, so an audio command leaves the command
            // status untouched.
            if (command.CommandIdentifier == AudioVideoCommandIdentifier.Audio)
            {
                LogEvent(string.Format("Command intended for an audio device. Ignoring command."));
                return;
            }
            LogEvent(string.Format("Video command received:" +
                "\n   Serial Number: {0}\t   Sequence Number: {1}" +
                "\n   Command Data: {2}\t   Command Number: {3}",
                command.SlaveSerialNumber, command.SequenceNumber, command.CommandData, command.CommandNumber));

            // Raised before the duplicate check, so subscribers see every video command page,
            // including repeats that are ignored below.
            AudioVideoCommandPageReceived(command);

            // Only UnauthorizedAccessException is handled here. The FormatException thrown for a
            // duplicate passes out of this method, so a repeat updates no status and is not
            // relayed.
            try
            {
                // Registration comes before the duplicate check so that the sequence number is
                // tested against this remote's entry. The remote limit is taken from the current
                // notifications each time.
                RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber, 0, DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);

                if (RegisteredSlaves.IsDuplicate(command.SlaveSerialNumber, 0, command.SequenceNumber))
                    throw new FormatException("Duplicate sequence number. Ignoring command");

                // The status is set and the subscriber is called before relaying, so peripherals
                // get the command only after this hub has handled it.
                HandleVideoCommand((byte)command.CommandNumber, command.CommandData, command.SequenceNumber, command.DataPageNumber);

                // Relaying goes through SendVideoCommand with a byte command number, so it uses
                // this hub's own SequenceNumber and advances it, not the remote's.
                RelayCommand(command);
            }
            catch (UnauthorizedAccessException e)
            {
                LogEvent(e.Message);
                // A refused remote still gets a status page, marked Rejected, carrying its command
                // number and sequence number. The VideoCommandReceived handler is not called.
                HandleVideoCommand((byte)command.CommandNumber, command.CommandData, command.SequenceNumber, command.DataPageNumber, rejectCommand: true);
            }
        }

        internal override void HandleSharedPage(PeripheralVideoUpdateSharedPage page)
        {
            // Stored and raised on every poll reply, even when it is not reported below.
            PeripheralVideoUpdate = page;
            PeripheralVideoUpdatePageReceived(page);

            if (page.WarningFlag)
                HandleWarnings(page.SharedAddress);

            // In Full reporting mode every update is forwarded. Otherwise only a page for which
            // IsPending returns true is forwarded.
            if (ReportingMode == ReportingMode.Full || IsPending(page))
            {
                //DEBUG
                LogEvent("Reporting Video Update...");

                var reportedData = new PeripheralVideoUpdatePage();
                // The shared page is converted into a plain data page for reporting. The stored
                // PeripheralVideoUpdate stays as received.
                DataPage.Convert(page, reportedData);
                ReportedPeripheralVideoUpdate = reportedData;
                ReportDataPage(reportedData);
            }
        }

        #region handlers
        /// <summary>
        /// Builds the status page that remotes request. Copying from a fresh page overwrites the
        /// earlier status fields first, so nothing from the previous command carries over.
        /// </summary>
        private void HandleVideoCommand(byte commandNumber, byte commandData, byte seqNumber, byte commandPage, bool rejectCommand = false)
        {
            DataPage.Copy(new AudioVideoCommandStatusPage
            {
                RequestedCommandNumber = (AudioVideoCommand)commandNumber,
                CommandIdentifier = AudioVideoCommandIdentifier.Video
            }, CommandStatus);
            CommandStatus.LastReceivedCommandID = commandPage;
            CommandStatus.SequenceNumber = seqNumber;
            // DeviceAvailability takes the same sequence number, so both pages report the last
            // command handled.
            DeviceAvailability.SequenceNumber = seqNumber;

            if (!rejectCommand)
            {
                var definedString = string.Empty;
                // Undefined numbers are still passed to the handler and only marked in the log.
                if (!Enum.IsDefined(typeof(AudioVideoCommand), commandNumber))
                    definedString = "(Undefined Command)";

                LogEvent(string.Format("COMMAND: {0} {1}", (AudioVideoCommand)commandNumber, definedString));
                // The subscriber's return value becomes the reported status. With no handler
                // attached, the default initializer reports Pass.
                CommandStatus.Status = VideoCommandReceived((AudioVideoCommand)commandNumber, commandData);
            }
            else
                CommandStatus.Status = Common.Common.CommandStatus.Rejected;
        }

        private void RelayCommand(AudioVideoCommandPage command)
        {
            // Synchronized relays use DefaultSynchronization. Otherwise synchronization stays 0,
            // and shared address and group keep their default of 0.
            if (!command.ApplySynchronization)
                SendVideoCommand((byte)command.CommandNumber,
                    command.CommandData);
            else
                SendVideoCommand((byte)command.CommandNumber,
                    command.CommandData,
                    synchronization: DefaultSynchronization);
        }
        #endregion
    }
}
