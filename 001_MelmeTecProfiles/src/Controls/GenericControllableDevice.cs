/*
 * Acts as a controllable device that takes generic command pages and high density command
 * sequences from remote slaves and logs each one. It raises the matching event, records the sender
 * in RegisteredSlaves and skips repeated sequence numbers. Each surviving command goes through
 * HandleGenericCommand, which writes the shared CommandStatus page and the DeviceAvailability
 * sequence number, then asks GenericCommandReceived subscribers for the status. The constructor
 * must run first, since it creates CommandStatus and registers the parsed page types. An
 * UnauthorizedAccessException raised inside a handler's try block becomes a Rejected status rather
 * than leaving the handler.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;

using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Utils;

using CommandStatus = MelmeTec.Profiles.Common.Common.CommandStatus;
using MelmeTec.Types;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    [DisplayName("Generic Controllable Device")]
    [MelmeTec.Profiles.Components.ProfileInformation(Version = "3.0 M.001", Icon = "GenericControlIcon132.png")]
    public class GenericControllableDevice : BaseControllableDevice
    {
        #region Event Definitions

        /// <summary>
        /// Called when any command is received
        /// </summary>
        public event Func<GenericCommand, ushort, CommandStatus> GenericCommandReceived = (param0, param1) => Profiles.Common.Common.CommandStatus.Pass;

        /// <summary>
        /// Called when any command page is received
        /// </summary>
        public event Action<GenericCommandPage> GenericCommandPageReceived = (param0) => { return; };

        /// <summary>
        /// Called when a high density command sequence page is received
        /// </summary>
        public event Action<HighDensityCommandSequencePage> HighDensityCommandSequencePageReceived = (param0) => { return; };

        /// <summary>
        /// Called when a high density timestamped command sequence page is received
        /// </summary>
        public event Action<HighDensityTimestampedCommandSequencePage> HighDensityTimestampedCommandSequencePageReceived = (param0) => { return; };

        #endregion

        #region Constructors

        /// <summary>
        /// Controllable Controls Device Constructor
        /// </summary>
        /// <param name="channel">ANT Channel that the device is paired on</param>
        public GenericControllableDevice(ANT_Managed_Library.ANT_Channel channel, MelmeTec.Types.Network network)
            : base(channel, network)
        {
            // Set capabilities
            DeviceAvailability.DeviceCapabilities.GenericControlSupported = true;
            // Both sequence-page handlers read this flag; with it false, burst pages are logged
            // and then dropped without touching RegisteredSlaves or the status page.
            DeviceAvailability.DeviceCapabilities.BurstCommandSupported = true;

            // Set up pages
            CommandStatus = new GenericCommandStatusPage();

            // Set up schedule
            TxScheduler.SetMainPage(DeviceAvailability);

            // Set up page tables
            DataPageParser.AddPage(new GenericCommandPage());
            // Command burst pages are parsed only so that HandlePage can log and ignore them.
            DataPageParser.AddPage(new CommandBurstPage());
            DataPageParser.AddIndexPage(new HighDensityCommandSequencePage(), 2);
            DataPageParser.AddIndexPage(new HighDensityTimestampedCommandSequencePage(), 1);

            // Exposes the same CommandStatus object that HandleGenericCommand mutates, so a
            // request returns the state left by the latest command.
            Requestee.AddPage(CommandStatus, null);
        }
        #endregion

        #region HandlePage overrides

        /// <summary>
        /// Logs and raises GenericCommandPageReceived before any checks, so subscribers see
        /// duplicates and pages from unregistered slaves too.
        /// </summary>
        internal override void HandlePage(GenericCommandPage command)
        {
            LogEvent(string.Format("Generic command received: \n   Serial Number: {0}\tMfg ID: {1}\n   Sequence Number: {2}\t   Command Number: {3}", command.SlaveSerialNumber, command.SlaveManufacturerID, command.SequenceNumber, command.CommandNumber));
            GenericCommandPageReceived(command);
            try
            {
                // Update slave status
                RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber, command.SlaveManufacturerID, DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);

                // The slave is added or updated before this check, so a first-time sender is known
                // when its sequence number is compared.
                if (RegisteredSlaves.IsDuplicate(command.SlaveSerialNumber, command.SlaveManufacturerID, command.SequenceNumber))
                {
                    // This FormatException is not caught here and propagates to the caller, so a
                    // duplicate leaves CommandStatus unchanged.
                    throw new FormatException("Duplicate sequence number. Ignoring command");
                }

                // Pass command to device manufacturer and update command status page
                HandleGenericCommand(command.CommandNumber, command.SlaveManufacturerID, command.SequenceNumber, command.DataPageNumber, false);
            }
            catch (UnauthorizedAccessException e)
            {
                 // Only UnauthorizedAccessException is converted into a rejection; other
                 // exceptions escape the handler.
                 LogEvent(e.Message);

                // Slave needs to be registered and it isn't - send rejection
                HandleGenericCommand(command.CommandNumber, command.SlaveManufacturerID, command.SequenceNumber, command.DataPageNumber, true);
            }
        }

        /// <summary>
        /// Handles a burst of numbered commands, each entry carrying its own sequence number, and
        /// processes only the entries past the leading run reported as already seen.
        /// </summary>
        internal override void HandlePage(HighDensityCommandSequencePage command)
        {
            // Builds one padded line per entry for the log; an entry with sequence 5 and command
            // 42 adds "<Seq 005><Cmd 00042>".
            string sequenceDetails = command.CommandSequence.Aggregate("",
                           (current, item) => current + string.Format("\n    <Seq {0:D3}><Cmd {1:D5}>", item.SequenceNumber, item.CommandNumber));

            LogHighDensitySequence(command, sequenceDetails);
            HighDensityCommandSequencePageReceived(command);

            try
            {
                if (DeviceAvailability.DeviceCapabilities.BurstCommandSupported)
                {
                    // Update slave status
                    RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber, command.SlaveManufacturerID, DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);
                    // The returned count is used directly as the number of leading entries to
                    // skip. With four entries and a result of 2, only the third and fourth are
                    // handled.
                    int firstValidCommandIndex = RegisteredSlaves.GetNumberOfDuplicatesInSequence(command.SlaveSerialNumber, command.SlaveManufacturerID, command.CommandSequence);

                    if (firstValidCommandIndex != 0)
                    {
                        LogEvent("Duplicates detected in sequence. Processing only new commands.");
                    }
                    // Handle commands
                    foreach (var c in command.CommandSequence.Skip(firstValidCommandIndex))
                    {
                        // Filler entries of 0xFFFF are passed through here and dropped inside
                        // HandleGenericCommand, so they never change the status page.
                        HandleGenericCommand(c.CommandNumber, command.SlaveManufacturerID, c.SequenceNumber, command.DataPageNumber, false);    
                    }
                    
                }
                else
                {
                    LogEvent("Burst command not supported, ignore.");
                }
            }
            catch (UnauthorizedAccessException e)
            {
                LogEvent(e.Message);

                // The rejection echoes the last real command in the burst. 0xFFFF entries are
                // filler, so they are skipped; a burst of only filler has nothing to reject.
                if (command.CommandSequence.All(x => x.CommandNumber == 0xFFFF))
                {
                    return;
                }
                // Last with a predicate throws when nothing matches; the All check above ensures
                // at least one non-filler entry exists.
                NumberedCommand last = command.CommandSequence.Last(x => x.CommandNumber != 0xFFFF);

                // Slave needs to be registered and it isn't - send rejection
                HandleGenericCommand(last.CommandNumber, command.SlaveManufacturerID, last.SequenceNumber, command.DataPageNumber, true);
            }
        }

        /// <summary>
        /// Same flow as the numbered sequence, but entries carry a timestamp instead of a sequence
        /// number.
        /// </summary>
        internal override void HandlePage(HighDensityTimestampedCommandSequencePage command)
        {
            string sequenceDetails = command.CommandSequence.Aggregate("",
                           (current, item) => current + string.Format("\n    <Time {0:D5}><Cmd {1:D5}>", item.Timestamp, item.CommandNumber));

            LogHighDensitySequence(command, sequenceDetails);
            HighDensityTimestampedCommandSequencePageReceived(command);


            try
            {
                if (DeviceAvailability.DeviceCapabilities.BurstCommandSupported)
                {
                    // Update slave status
                    RegisteredSlaves.AddOrUpdateSlave(command.SlaveSerialNumber, command.SlaveManufacturerID, DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected);
                    int firstValidCommandIndex = RegisteredSlaves.GetNumberOfDuplicatesInSequence(command.SlaveSerialNumber, command.SlaveManufacturerID, command.CommandSequence);

                    if (firstValidCommandIndex != 0)
                    {
                        LogEvent("Duplicates detected in sequence. Processing only new commands.");
                    }
                    // Handle commands
                    foreach (var c in command.CommandSequence.Skip(firstValidCommandIndex))
                    {
                        // The per-command sequence number comes from BitManipulation.GetByte0 of
                        // the entry's timestamp, since timestamped entries have no sequence field.
                        HandleGenericCommand(c.CommandNumber, command.SlaveManufacturerID, BitManipulation.GetByte0(c.Timestamp), command.DataPageNumber, false);
                    }
                }
                else
                {
                    LogEvent("Burst command not supported, ignore.");
                }
            }
            catch (UnauthorizedAccessException e)
            {
                LogEvent(e.Message);

                // The last non-filler entry is the one rejected, as in the untimestamped sequence.
                if (command.CommandSequence.All(x => x.CommandNumber == 0xFFFF))
                {
                    return;
                }
                TimestampedCommand last = command.CommandSequence.Last(x => x.CommandNumber != 0xFFFF);
                // Slave needs to be registered and it isn't - send rejection
                HandleGenericCommand(last.CommandNumber, command.SlaveManufacturerID, BitManipulation.GetByte0(last.Timestamp), command.DataPageNumber, true);
            }
        }

        /// <summary>
        /// Burst pages are never acted on; the requested command ID is only written to the log.
        /// </summary>
        internal override void HandlePage(CommandBurstPage page)
        {
            LogEvent(string.Format("Command burst page with unsupported requested command {0} received. Ignoring invalid request.", page.RequestedCommandID));   
        }

        /// <summary>
        /// Shared by both sequence page types through the generic base, so the header layout stays
        /// identical and only the per-entry details differ.
        /// </summary>
        private void LogHighDensitySequence<T>(HighDensityCommandSequence<T> command, string sequenceDetails) where T : struct
        {
            LogEvent(string.Format("Burst command received: \n   Serial Number: {0}\tMfg ID: {1}\tProduct ID: {2}\n   Sequence Number: {3}\tCommand Number: {4}{5}",
                                                            command.SlaveSerialNumber, command.SlaveManufacturerID, command.SlaveProductID,
                                                            command.SequenceNumber, command.RequestedCommandID, sequenceDetails));
        }
        #endregion

        #region Methods
        /// <summary>
        /// Every command path ends here. When called once per burst entry, each call overwrites the
        /// status fields, so the page reflects the last non-filler command handled.
        /// </summary>
        private void HandleGenericCommand(ushort commandNumber, ushort mfgID, byte seqNumber, byte commandPage, bool rejectCommand = false)
        {
            // Check for burst filler command; ignore it
            if (commandNumber != 0xFFFF)
            {
                // This field receives the data page number the command arrived on, while the
                // command number itself goes to RequestedCommandID below.
                CommandStatus.LastReceivedCommandID = commandPage;
                CommandStatus.SequenceNumber = seqNumber;
                // Mirrors the sequence number into DeviceAvailability, which the constructor set
                // as the main transmitted page.
                DeviceAvailability.SequenceNumber = seqNumber;

                // The as-cast yields null if CommandStatus holds another page type, and then
                // RequestedCommandID is left as it was.
                GenericCommandStatusPage page = CommandStatus as GenericCommandStatusPage;
                if (page != null)
                {
                    page.RequestedCommandID = commandNumber;
                }

                if (!rejectCommand)
                {
                    // Report commands to UI and update status in the device profile
                    string undefinedText = "";
                    // Values from 0x8000 up are labelled custom by the next check. Below that, a
                    // value missing from GenericCommand is labelled undefined and is still
                    // handled.
                    if (!Enum.IsDefined(typeof(GenericCommand), commandNumber) && commandNumber < 0x8000)
                    {
                        undefinedText = "(Undefined Command)";
                    }

                    if (commandNumber >= 0x8000)
                    {
                        undefinedText = "(Custom Command)";
                    }

                   // Casting an undefined value to the enum formats as its number, so the log
                   // shows the raw command beside the label.
                   LogEvent(string.Format("COMMAND: {0} {1}", (GenericCommand)commandNumber, undefinedText));
                   // With no subscribers the default handler makes the status Pass. A rejected
                   // command skips this call, so subscribers never see it.
                   CommandStatus.Status = GenericCommandReceived((GenericCommand)commandNumber, mfgID);
                }
                else
                {
                    CommandStatus.Status = Profiles.Common.Common.CommandStatus.Rejected;
                }
            }
        }
        #endregion
    }
}
