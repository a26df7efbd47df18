/*
 * Runs the peripheral side of the ANT video control profile. It listens for shared audio/video
 * command pages, keeps only video commands for a group it belongs to and passes each new one to
 * VideoCommandReceived subscribers. It offers PeripheralVideoUpdate as a requestable page and
 * advertises video control and recorder support. UpdateSpecificPages keeps that page's shared
 * address in step with the device's.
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
    [ProfileInformation(Version = "3.0 M.001", Icon = "VideoHubIcon132.png")]
    [System.ComponentModel.DisplayName("Video Peripheral Device")]
    public class VideoPeripheralDevice : BasePeripheralDevice
    {
        /// <summary>
        /// Field01: command number
        /// Field02: command data
        /// </summary>
        public event Action<AudioVideoCommand, byte> VideoCommandReceived = (command, commandData) => { };

        /// <summary>
        /// Returns the raw command page video/audio.
        /// </summary>
        public event Action<AudioVideoCommandSharedPage> AudioVideoCommandPageReceived = page => { };

        /// <summary>
        /// Created once in the constructor and registered with Requestee, so this instance is the
        /// page that requests return.
        /// </summary>
        [PropertyGrid.Attributes.ExpandableObject]
        [System.ComponentModel.DisplayName("Peripheral Video Update")]
        [System.ComponentModel.Category("Data Pages")]
        public PeripheralVideoUpdateSharedPage PeripheralVideoUpdate { get; private set; }

        public VideoPeripheralDevice(ANT_Channel channel, Network network) : base(channel, network)
        {
            //RX pages
            SharedParser.AddPage(new AudioVideoCommandSharedPage());

            //TX pages
            PeripheralVideoUpdate = new PeripheralVideoUpdateSharedPage();

            //Initialize device capabilities
            PeripheralDeviceInformation.PeripheralDeviceCapabilities.VideoControlSupported = true;
            PeripheralDeviceCapabilities.VideoCapabilities.VideoRecorderSupported = true;

            Requestee.AddPage(PeripheralVideoUpdate);
        }

        internal override void HandleSharedPage(AudioVideoCommandSharedPage command)
        {
            // Audio-flagged pages arrive through the same shared page type, so they are dropped
            // before the group check or any logging of the command.
            if (command.CommandIdentifier == AudioVideoCommandIdentifier.Audio)
            {
                LogEvent(string.Format("Command intended for an audio device. Ignore."));
                return;
            }
            // Group 0 reaches every peripheral; any other group is accepted only when it is
            // assigned in PeripheralConnectionStatus.
            if (command.Group == 0 || PeripheralConnectionStatus.AssignedGroups.IsAssignedToGroup(command.Group))
            {
                LogEvent(string.Format("Video command received:" +
                    "\n   Sequence Number: {0}\t   Synch: {3}" +
                    "\n   Command Data: {1}\t   Command Number: {2}",
                    command.SequenceNumber, command.CommandData, command.CommandNumber, command.Synchronization));

                // Raised before the duplicate check, so subscribers also receive repeats.
                AudioVideoCommandPageReceived(command);

                try
                {
                    // Every command is tracked under the fixed serial 1u, so there is one sequence
                    // history whichever hub sends.
                    RegisteredSlaves.AddOrUpdateSlave(1u, 0, false);

                    // As on the hub, only the sequence number is checked, so the countdown copies
                    // of a synchronized command run it once.
                    if (RegisteredSlaves.IsDuplicate(1u, 0, command.SequenceNumber))
                        throw new FormatException("Duplicate sequence number. Ignoring command");

                    var definedString = string.Empty;
                    if (!Enum.IsDefined(typeof(AudioVideoCommand), command.CommandNumber))
                        definedString = "(Undefined Command)";

                    LogEvent(string.Format("COMMAND: {0} {1}", command.CommandNumber, definedString));
                    // Unlike the hub's event, nothing is returned; subscribers only receive the
                    // enum value and the data byte.
                    VideoCommandReceived(command.CommandNumber, command.CommandData);
                }
                catch (Exception e)
                {
                    // The exact type comparison means only FormatException, as thrown for
                    // duplicates, and UnauthorizedAccessException themselves are logged and
                    // swallowed; derived types and all other errors are rethrown with their stack
                    // intact.
                    if (e.GetType() == typeof(FormatException) ||
                        e.GetType() == typeof(UnauthorizedAccessException))
                        LogEvent(e.Message);
                    else
                        throw;
                }
            }
            else
                LogEvent(string.Format("Video Command for another group, ignored"));
        }

        internal override void UpdateSpecificPages()
        {
            // The update page takes the device's current SharedAddress.
            PeripheralVideoUpdate.SharedAddress = SharedAddress;
        }
    }
}
