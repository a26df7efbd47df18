/*
 * Acts as a video device that ANT+ remotes control. The constructor flags video control in the
 * shared device availability page, makes the video update page the main transmitted page,
 * registers command pages for parsing and answers requests with the command status page. Each
 * parsed AudioVideoCommandPage reaches HandlePage, which drops audio-targeted commands, registers
 * the sender and checks for a repeated sequence number, then lets HandleVideoCommand fill
 * CommandStatus from the VideoCommandReceived result. CommandStatus and DeviceAvailability both
 * carry the last command's sequence number, so a remote can match either page to its command.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using MelmeTec.Profiles.Common;
using static MelmeTec.Profiles.Common.Common;
using MelmeTec.Profiles.Components;
using ANT_Managed_Library;
using MelmeTec.Types;
using static MelmeTec.Profiles.Controls.Controls;
namespace MelmeTec.Profiles.Controls
{
    [System.ComponentModel.DisplayName("Video Controllable Device")]
    [MelmeTec.Profiles.Components.ProfileInformation(Version = "3.0 M.001", Icon = "VideoControlIcon132.png")]
    public class VideoControllableDevice : BaseControllableDevice
    {
        #region Data Pages
        /// <summary>
        /// Page the provides informations about the video controllable device
        /// </summary>
        [System.ComponentModel.DisplayName("Video Update Data"), System.ComponentModel.Category("Data Pages"), Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public VideoUpdateDataPage VideoUpdateData { get; private set; }

        private bool deviceAvailabilityPageEnabled;
        /// <summary>
        /// If enabled, this page is sent as the supplementary page every other data page transmission.
        /// </summary>
        [System.ComponentModel.DisplayName("Device Availability Page Enabled"), System.ComponentModel.Category("Transmission Pattern")]
        public bool DeviceAvailabilityPageEnabled
        {
            get
            {
                return this.deviceAvailabilityPageEnabled;
            }
            set
            {
                Set(ref deviceAvailabilityPageEnabled, value);

                // Reads the property after Set, so the scheduler follows the stored value; true
                // adds DeviceAvailability as a supplementary page with the argument 8, false
                // removes it.
                if (DeviceAvailabilityPageEnabled)
                    TxScheduler.AddSupplementaryPage(DeviceAvailability, 8);
                else
                    TxScheduler.RemoveSupplementaryPage(DeviceAvailability);
            }
        }
        #endregion

        #region Delegates/Events
        /// <summary>
        /// Occurs when a video command is received by the video controllable device. If no function is hooked to this library event,
        /// the command status will return <see cref="CommandStatus"/>.Pass.
        /// </summary>
        public event Func<AudioVideoCommand, byte, CommandStatus> VideoCommandReceived = (a, t) => MelmeTec.Profiles.Common.Common.CommandStatus.Pass;

        /// <summary>
        /// Gets called when a page is received.
        /// </summary>
        public event Action<AudioVideoCommandPage> AudioVideoCommandPageReceived = page => { };
        #endregion

        #region Constructors
        /// <summary>
        /// Instantiates the component
        /// </summary>
        /// <param name="channel">The Controllable device profile requires a broadcast ant channel, pre-setup with the registered ant controllable device frequency</param>
        /// <param name="network">The ANT network to use, the controllable device requires a network key to join a managed channel</param>
        public VideoControllableDevice(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            // Written into the base class's availability page so remotes reading it see video
            // control as supported.
            DeviceAvailability.DeviceCapabilities.VideoControlSupported = true;

            // CommandStatus is replaced with the audio/video variant so encoding packs the command
            // identifier and requested command number into its data byte.
            CommandStatus = new AudioVideoCommandStatusPage();
            VideoUpdateData = new VideoUpdateDataPage();

            TxScheduler.SetMainPage(VideoUpdateData);

            DataPageParser.AddPage(new AudioVideoCommandPage());
            // Registered after CommandStatus is replaced, so requests are answered with this page
            // rather than an earlier one.
            Requestee.AddPage(CommandStatus, null);
        }
        #endregion

        #region Receive Commands
        internal override void HandlePage(AudioVideoCommandPage command)
        {
            // The identifier comes from bit 7 of the command byte; a cleared bit means an audio
            // command, which gets no status update here.
            if (command.CommandIdentifier == AudioVideoCommandIdentifier.Video)
            {
                LogEvent(string.Format("Video command received:\n   Serial Number: {0}\t   Sequence Number: {1}\n   Command Data: {2}\t   Command Number: {3}",
                                                                                            command.SlaveSerialNumber,
                                                                                            command.SequenceNumber,
                                                                                            command.CommandData,
                                                                                            command.CommandNumber));
                AudioVideoCommandPageReceived(command);

                try
                {
                    // The slave is registered before the duplicate check, with 0 as the second
                    // argument in both calls.
                    RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber, 0, DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);
                    if (RegisteredSlaves.IsDuplicate(command.SlaveSerialNumber, 0, command.SequenceNumber))
                    {
                        // This FormatException is not caught here, so it leaves HandlePage and
                        // CommandStatus keeps its previous values.
                        throw new FormatException("Duplicate sequence number. Ignoring command");
                    }
                    HandleVideoCommand((byte)command.CommandNumber, command.CommandData, command.SequenceNumber, command.DataPageNumber);
                }
                catch (UnauthorizedAccessException x)
                {
                    // If registering or checking the slave throws UnauthorizedAccessException, the
                    // command is still answered, but with a Rejected status.
                    LogEvent(x.Message);
                    HandleVideoCommand((byte)command.CommandNumber, command.CommandData, command.SequenceNumber, command.DataPageNumber, true);
                }
            }
            else
            {
                LogEvent("Command intended for an audio device. Ignoring command.");
            }
        }

        /// <summary>
        /// commandPage is the command page's number (16), stored as the last received command ID in
        /// the status reply.
        /// </summary>
        void HandleVideoCommand(byte commandNumber, byte commandData, byte seqNumber, byte commandPage, bool rejectCommand = false)
        {
            DataPage.Copy(new AudioVideoCommandStatusPage()
            {
                RequestedCommandNumber = (AudioVideoCommand)commandNumber,
                CommandIdentifier = AudioVideoCommandIdentifier.Video
            }, CommandStatus);
            // Set after the copy, so whatever the copy brings in is overwritten with this
            // command's values.
            CommandStatus.LastReceivedCommandID = commandPage;
            CommandStatus.SequenceNumber = seqNumber;
            DeviceAvailability.SequenceNumber = seqNumber;
            if (!rejectCommand)
            {
                string undefinedCommandString = "";
                // Undefined numbers are still passed on as a bare enum value; the log line only
                // notes them, e.g. 0x7F logs as "COMMAND: 127 (Undefined Command)" when 127 has no
                // name.
                if (!Enum.IsDefined(typeof(AudioVideoCommand), commandNumber))
                    undefinedCommandString = "(Undefined Command)";
                LogEvent(string.Format("COMMAND: {0} {1}", (AudioVideoCommand)commandNumber, undefinedCommandString));
                // The status the subscriber returns becomes the reply status; with no subscriber
                // added, the default handler yields Pass.
                CommandStatus.Status = VideoCommandReceived.Invoke((AudioVideoCommand)commandNumber, commandData);
            }
            else
            {
                CommandStatus.Status = MelmeTec.Profiles.Common.Common.CommandStatus.Rejected;
            }
        }
        #endregion
    }
}
