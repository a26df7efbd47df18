/*
 * Models an audio peripheral device on top of the base peripheral device. The constructor adds an
 * audio/video command page to SharedParser, marks audio control as supported in the device's
 * capabilities, and offers a peripheral audio update page through Requestee. Incoming command
 * pages are handled in HandleSharedPage. It drops video commands and commands for groups this
 * device is not assigned to, raises the page event, checks for a repeated sequence number, and
 * then raises AudioCommandReceived. UpdateSpecificPages keeps the audio update page's shared
 * address in step with the device.
 */
using System;
using System.ComponentModel;
using ANT_Managed_Library;
using MelmeTec;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Controls;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using static MelmeTec.Profiles.Controls.Controls;
namespace MelmeTec.Profiles.Controls
{
    [ProfileInformation(Version = "3.0 M.001", Icon = "AudioHubIcon132.png")]
    [DisplayName("Audio Peripheral Device")]
    public class AudioPeripheralDevice : BasePeripheralDevice
    {
        public event Action<AudioVideoCommand, Byte> AudioCommandReceived = delegate { };
        public event Action<AudioVideoCommandSharedPage> AudioVideoCommandPageReceived = delegate { };

        [Category("Data Pages")]
        [DisplayName("Peripheral Audio Update")]
        [ExpandableObject]
        public PeripheralAudioUpdateSharedPage PeripheralAudioUpdate { get; private set; }

        public AudioPeripheralDevice(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            SharedParser.AddPage(new AudioVideoCommandSharedPage());

            PeripheralAudioUpdate = new PeripheralAudioUpdateSharedPage();
            // Setting this flag makes the device information this device reports carry audio
            // control support, which matches the audio command handling below.
            PeripheralDeviceInformation.PeripheralDeviceCapabilities.AudioControlSupported = true;

            Requestee.AddPage(PeripheralAudioUpdate);
        }

        internal override void HandleSharedPage(AudioVideoCommandSharedPage command)
        {
            if (command.CommandIdentifier == AudioVideoCommandIdentifier.Video)
            {
                LogEvent("Command intended for a video device. Ignore");
                return;
            }

            // Only a non-zero group is checked against the assigned groups. For example, a command
            // for group 4 is dropped before any event fires unless group 4 is assigned to this
            // device.
            if (command.Group != 0) //if not broadcast
                if (!PeripheralConnectionStatus.AssignedGroups.IsAssignedToGroup(command.Group))
                {
                    LogEvent(string.Format("Audio Command for another group, ignored"));
                    return;
                }

            LogEvent(string.Format(
                "Audio command received:\n" +
                "   Sequence Number: {0}" +
                "\t   Synch: {3}\n" +
                "   Command Data: {1}" +
                "\t   Command Number: {2}",
                command.SequenceNumber,
                command.CommandData,
                command.CommandNumber,
                command.Synchronization));

            // This event fires before the duplicate check, so subscribers to the page event also
            // see retransmitted pages. Only AudioCommandReceived is suppressed for them.
            AudioVideoCommandPageReceived(command);

            try
            {
                // The same fixed arguments are passed here and to IsDuplicate on every call. As a
                // result, one slave record backs the sequence check for every command this device
                // accepts, whatever its group.
                RegisteredSlaves.AddOrUpdateSlave(1, 0, false); //use '0' if no assigned group
                // A repeated sequence number is treated as a retransmission, including the
                // countdown copies of a synchronized command, so the command is logged and dropped
                // instead of raised twice.
                if (RegisteredSlaves.IsDuplicate(1, 0, command.SequenceNumber))
                    throw new FormatException("Duplicate sequence number. Ignoring command");

                var enumString = "";
                // An undefined command number is still raised to AudioCommandReceived. It only
                // gains a marker in the log.
                if (!Enum.IsDefined(typeof(AudioVideoCommand), command.CommandNumber))
                    enumString = "(Undefined Command)";
                LogEvent(string.Format("COMMAND: {0} {1}", command.CommandNumber, enumString));
                AudioCommandReceived(command.CommandNumber, command.CommandData);
            }
            catch (Exception e)
            {
                // The check compares exact types, so only FormatException (which includes the
                // duplicate case) and UnauthorizedAccessException are logged and swallowed.
                // Subclasses and every other exception, including one thrown by an
                // AudioCommandReceived handler, are rethrown with the original stack trace.
                if (e.GetType() == typeof(FormatException) || e.GetType() == typeof(UnauthorizedAccessException))
                {
                    //just log the exception.
                    LogEvent(e.Message);
                }
                else
                    throw;
            }
        }

        internal override void UpdateSpecificPages()
        {
            PeripheralAudioUpdate.SharedAddress = SharedAddress;
        }
    }
}
