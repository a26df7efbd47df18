/*
 * Acts as the controlled device for keypad commands. It marks keypad support in its availability
 * page, parses incoming character command pages, and answers each one through a single command
 * status object that Requestee also holds. A received command is logged and published, and its
 * sender is recorded in the slave list. Unless the command repeats a sequence number, it is passed
 * to CharacterCommandReceived, whose return value becomes the reported status. The constructor
 * assigns CommandStatus before handing it to Requestee, and later updates fill that same object
 * instead of replacing it.
 */
using System;
using ANT_Managed_Library;

using MelmeTec;
using MelmeTec.Types;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using System.ComponentModel;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Profiles.Controls;
using static MelmeTec.Profiles.Common.Common;

namespace MelmeTec.Profiles.Controls
{
    [ProfileInformation(Version = "3.0 M.001", Icon = "KeypadControlIcon132.png")]
    [DisplayName("Keypad Controllable Device")]
    public class KeypadControllableDevice : BaseControllableDevice
    {
        #region Event Handlers
        /// <summary>
        /// With several subscribers, the multicast call returns the last handler's value. The
        /// default handler stays first in the list, so with no subscribers the status is Pass.
        /// </summary>
        public event Func<char, CommandStatus> CharacterCommandReceived = delegate { return Common.Common.CommandStatus.Pass; };
        public event Action<CharacterCommandPage> CharacterCommandPageReceived = delegate { };
        #endregion

        #region Constructor
        public KeypadControllableDevice(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            DeviceAvailability.DeviceCapabilities.KeypadControlSupported = true;

            // Assign the CommandStatus page, set the Main Page for the Tx scheduler.
            CommandStatus = new KeypadCommandStatusPage();

            TxScheduler.SetMainPage(DeviceAvailability);

            // Update the parser and sender
            DataPageParser.AddPage(new CharacterCommandPage());

            // Update the Requestee
            Requestee.AddPage(CommandStatus, null);
        }
        #endregion

        #region Page Handlers
        internal override void HandlePage(CharacterCommandPage command)
        {
            LogEvent(string.Format("Character command received:" +
                "\n   Serial Number: {0}" +
                "\n   Sequence Number: {1}\t   Character: {2}",
                command.SlaveSerialNumber,
                command.SequenceNumber, command.Utf8Character));

            // Raised before the duplicate check, so subscribers also see repeated pages.
            CharacterCommandPageReceived(command);

            try
            {
                // Update slave list
                RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber,
                                                    (byte)0,
                                                    DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);

                // The FormatException is not caught here, so a duplicate leaves CommandStatus
                // unchanged and propagates to whoever called HandlePage.
                if (RegisteredSlaves.IsDuplicate(command.SlaveSerialNumber,
                                                    (ushort)0,
                                                    command.SequenceNumber))
                    throw new FormatException("Duplicate sequence number. Ignoring command");

                HandleKeypadCommand(command.Utf8Character,
                    command.SequenceNumber,
                    command.DataPageNumber);
            }
            catch (UnauthorizedAccessException ex)
            {
                // An UnauthorizedAccessException from any call in the try block, including a
                // CharacterCommandReceived subscriber, is logged, and the command is still
                // answered, with Rejected status.
                LogEvent(ex.Message);

                HandleKeypadCommand(command.Utf8Character, command.SequenceNumber,
                    command.DataPageNumber,
                    true);
            }
        }

        private void HandleKeypadCommand(char command, byte seqNumber, byte commandPage,
            bool rejectCommand = false)
        {
            // Respond regardless of rejection or not
            DataPage.Copy(new KeypadCommandStatusPage { RequestedUtf8Character = command },
                            CommandStatus);
            // LastReceivedCommandID records the incoming page's DataPageNumber, not the character.
            CommandStatus.LastReceivedCommandID = commandPage;
            CommandStatus.SequenceNumber = seqNumber;

            // Update the sequence number
            DeviceAvailability.SequenceNumber = seqNumber;

            if (!rejectCommand)
            {
                LogEvent( string.Format ( "CHARACTER COMMAND: {0}", command));

                CommandStatus.Status = CharacterCommandReceived(command);
            }
            else
                CommandStatus.Status = Common.Common.CommandStatus.Rejected;
        }
        #endregion
    }
}
