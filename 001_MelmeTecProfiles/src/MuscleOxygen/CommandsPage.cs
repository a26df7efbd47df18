/*
 * Models page 16, a command carrying a signed local time offset and a 32-bit timestamp, and
 * converts it to and from an 8-byte buffer. BaseOxygenSensor registers it with its parser and
 * reacts to the command it holds.
 */
using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using static MelmeTec.Profiles.MuscleOxygen.MuscleOxygen;

namespace MelmeTec.Profiles.MuscleOxygen
{
    [DisplayName("Commands Page")]
    public class CommandsPage : DataPage
    {
        private CommandID commandID;

        private Timestamp currentTimestamp;

        private sbyte localTimeOffset;

        /// <summary>
        /// Defaults to a SetTime command with zero offset, stamped with the time of construction.
        /// </summary>
        public CommandsPage()
        {
            commandID = CommandID.SetTime;
            localTimeOffset = 0x00;
            currentTimestamp = Timestamp.Now();
        }

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 16; } }

        [DisplayName("Command ID")]
        public CommandID CommandID
        {
            get { return commandID; }
            set { Set(ref commandID, value, "CommandID"); }
        }

        [DisplayName("Local Time Offset")]
        public sbyte LocalTimeOffset
        {
            get { return localTimeOffset; }
            set { Set(ref localTimeOffset, value, "LocalTimeOffset"); }
        }

        [DisplayName("Current Timestamp (s)")]
        public Timestamp CurrentTimestamp
        {
            get { return currentTimestamp; }
            set { Set(ref currentTimestamp, value, "CurrentTimestamp"); }
        }

        public override void Encode(byte[] txBuffer)
        {
            // Layout: byte 0 is the page number, byte 1 the command, byte 2 reserved, byte 3 the
            // signed offset, and bytes 4 to 7 the timestamp from GetByte0 to GetByte3.
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = (byte)commandID;
            txBuffer[2] = ReservedOnes;
            // The sbyte is stored as its two's-complement byte; for example, -1 becomes 0xFF, and
            // Decode turns it back into -1.
            txBuffer[3] = (byte)LocalTimeOffset;
            txBuffer[4] = BitManipulation.GetByte0(currentTimestamp.Value);
            txBuffer[5] = BitManipulation.GetByte1(currentTimestamp.Value);
            txBuffer[6] = BitManipulation.GetByte2(currentTimestamp.Value);
            txBuffer[7] = BitManipulation.GetByte3(currentTimestamp.Value);
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Bytes 0 and 2 are not read. Any byte becomes a CommandID, even one outside the enum,
            // which ValidationRules can then report. The properties are assigned through their
            // setters, so Set runs for each field.
            CommandID = (CommandID)rxBuffer[1];
            LocalTimeOffset = (sbyte)rxBuffer[3];
            CurrentTimestamp = new Timestamp(BitManipulation.GetUint(rxBuffer[4],
                                                                     rxBuffer[5],
                                                                     rxBuffer[6],
                                                                     rxBuffer[7]));
        }

        protected override void ValidationRules(List<string> errors)
        {
            // Only the command ID is checked; the offset and timestamp accept any value.
            errors.Add(Validation.ValidateEnum<CommandID>(CommandID));
        }
    }
}
