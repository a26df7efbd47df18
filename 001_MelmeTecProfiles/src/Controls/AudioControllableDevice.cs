/*
 * Acts as the audio-controllable peripheral side of a remote control link. It sends an
 * AudioUpdateDataPage as its main page and answers incoming AudioVideoCommandPages. HandlePage
 * filters out video commands, raises AudioVideoCommandPageReceived, registers the sending remote
 * and checks for repeated sequence numbers, then passes the command to HandleAudioCommand.
 * HandleAudioCommand fills the shared CommandStatus page, which the constructor registers with
 * Requestee, with the status returned by AudioCommandReceived subscribers, or with Rejected when
 * registration throws UnauthorizedAccessException.
 */
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using System;
using System.ComponentModel;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// AV/Multimedia remote control peripheral that is intended for Fitness and/or Multisport applications.
    /// </summary>
	[ProfileInformation(Version = "3.0 M.001", Icon = "AudioControlIcon132.png")]
    [DisplayName("Audio Controllable Device")]
    public class AudioControllableDevice : BaseControllableDevice
    {
        /// <summary>
        /// The <see cref="AudioUpdateDataPage"/> that is being sent.
        /// </summary>
        [DisplayName("Audio Update Data")]
        [Category("Data Pages")]
        [ExpandableObject]
        public AudioUpdateDataPage AudioUpdateData { get; private set; }
        /// <summary>
        /// Backing field for DeviceAvailabilityPageEnabled; assign through the property so the
        /// transmit schedule is updated as well.
        /// </summary>
        private bool deviceAvailabilityPageEnabled;

        /// <summary>
        /// Whether the <see cref="DeviceAvailabilityPage"/> is enabled.
        /// </summary>
        [DisplayName("Device Availability Page Enabled")]
        [Category("Transmission Pattern")]
        public bool DeviceAvailabilityPageEnabled
        {
            get
            {
                return deviceAvailabilityPageEnabled;
            }
            set
            {
                // The branch reads the property after Set, so the scheduler change follows the
                // stored value: true adds DeviceAvailability as a supplementary page with the
                // argument 8, and false removes it.
                Set(ref deviceAvailabilityPageEnabled, value);
                if(DeviceAvailabilityPageEnabled)
                    TxScheduler.AddSupplementaryPage(DeviceAvailability, 8);
                else
                    TxScheduler.RemoveSupplementaryPage(DeviceAvailability);
            }
        }

        /// <summary>
        /// The default handler returns Pass, so with no subscribers every accepted command reports
        /// Pass; with several subscribers the status comes from the last one invoked, as with any
        /// multicast Func.
        /// </summary>
        public event Func<AudioVideoCommand, byte, Common.Common.CommandStatus> AudioCommandReceived = delegate { return Common.Common.CommandStatus.Pass; };
        public event Action<AudioVideoCommandPage> AudioVideoCommandPageReceived = delegate { };

        /// <summary>
        /// Creates a new instance of Audio Multimedia Controllable Device using the specified
        /// <see cref="ANT_Managed_Library.ANT_Channel"/> and <see cref="MelmeTec.Types.Network"/>.
        /// </summary>
        /// <param name="channel">The <see cref="ANT_Managed_Library.ANT_Channel"/> that the profile will use to communicate with it's peers.</param>
        /// <param name="network">The <see cref="MelmeTec.Types.Network"/> that the peripheral will communicate over.</param>
        public AudioControllableDevice(
            ANT_Managed_Library.ANT_Channel channel, Network network)
            : base(channel, network)
        {
            DeviceAvailability.DeviceCapabilities.AudioControlSupported = true;
            // CommandStatus is created before Requestee.AddPage, so the registered page is the
            // same object that HandleAudioCommand later fills in.
            CommandStatus = new AudioVideoCommandStatusPage();
            AudioUpdateData = new AudioUpdateDataPage();
            TxScheduler.SetMainPage(AudioUpdateData);
            DataPageParser.AddPage(new AudioVideoCommandPage());            
            Requestee.AddPage(CommandStatus);
        }
        
        internal override void HandlePage(AudioVideoCommandPage command)
        {
            // Video commands return here before logging, the event, slave registration or any
            // status update, so CommandStatus keeps its previous contents.
            if(command.CommandIdentifier == AudioVideoCommandIdentifier.Video)
            {
                LogEvent("Command intended for a video device. Ignoring command.");
                return;
            }
            LogEvent(string.Format("Audio command received:\n" +
                "   Serial Number: {0}\t   Sequence Number: {1}\n" +
                "   Command Data: {2}\t   Command Number: {3}",
                command.SlaveSerialNumber,
                command.SequenceNumber,
                command.CommandData,
                command.CommandNumber));
            // Raised before the duplicate check, so subscribers also see repeated commands that
            // are ignored below.
            AudioVideoCommandPageReceived(command);
            try
            {
                // The remote is registered or refreshed before the duplicate test, using the limit
                // from MaximumNumberOfRemotesConnected. The FormatException for a repeated
                // sequence number is not caught here, so HandleAudioCommand is skipped and the
                // status page stays unchanged.
                RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber, 0, DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);
                if(RegisteredSlaves.IsDuplicate(command.SlaveSerialNumber, 0, command.SequenceNumber))
                    throw new FormatException("Duplicate sequence number. Ignoring command");
                HandleAudioCommand((byte)command.CommandNumber, command.CommandData, command.SequenceNumber, command.DataPageNumber);
            }
            catch(UnauthorizedAccessException e)
            {
                // An UnauthorizedAccessException from the try block still produces a status reply:
                // the command is recorded as Rejected, and AudioCommandReceived is not raised.
                LogEvent(e.Message);
                HandleAudioCommand((byte)command.CommandNumber, command.CommandData, command.SequenceNumber, command.DataPageNumber, true);
            }
        }        

        private void HandleAudioCommand(byte commandNumber, byte commandData, byte seqNumber, byte commandPage, bool rejectCommand = false)
        {
            // A fresh page carrying only the requested command and the Audio identifier is copied
            // into the existing CommandStatus object rather than replacing it, which keeps the
            // instance registered with Requestee.
            DataPage.Copy(new AudioVideoCommandStatusPage { RequestedCommandNumber = (AudioVideoCommand)commandNumber, CommandIdentifier = AudioVideoCommandIdentifier.Audio }, CommandStatus);
            CommandStatus.LastReceivedCommandID = commandPage;
            CommandStatus.SequenceNumber = seqNumber;
            DeviceAvailability.SequenceNumber = seqNumber;
            if (rejectCommand)
                CommandStatus.Status = Common.Common.CommandStatus.Rejected;
            else
            {
                string extraText = "";                
                // Undefined numbers are still passed to subscribers and only get a log tag; a
                // number with no enum member logs as its numeric value followed by (Undefined
                // Command).
                if (!Enum.IsDefined(typeof(AudioVideoCommand), commandNumber))
                    extraText = "(Undefined Command)";
                LogEvent(string.Format("COMMAND: {0} {1}", (AudioVideoCommand)commandNumber, extraText));
                CommandStatus.Status = AudioCommandReceived((AudioVideoCommand)commandNumber, commandData);
            }

        }
    }
}
