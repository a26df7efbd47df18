/*
 * Models glucose page 0x11, a command sent with the sender's current time. Encode writes the page
 * number, the command byte, two reserved bytes and four timestamp bytes. Decode reads the command
 * and timestamp back without checking byte 0, and ValidationRules checks the command with
 * ValidateEnum.
 */
using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Glucose.Glucose;

namespace MelmeTec.Profiles.Glucose
{
    [DisplayName("Command Page")]
    public class CommandPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 0x11;
            }
        }

        private CommandID commandID;
        [DisplayName("Command ID")]
        public CommandID CommandID
        {
            get { return commandID; }
            set { Set(ref commandID, value); }
        }

        private Timestamp currentTimestamp;
        [DisplayName("Current Timestamp (s)")]
        public Timestamp CurrentTimestamp
        {
            get { return currentTimestamp; }
            set { Set(ref currentTimestamp, value); }
        }

        public CommandPage()
        {
            // Assigns the backing fields directly instead of through the setters. The timestamp is
            // the construction time, and Encode does not refresh it.
            this.commandID = CommandID.Start;
            this.currentTimestamp = Timestamp.Now();
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = (byte)commandID;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = DataPage.ReservedOnes;
            // The timestamp goes out in GetByte0-to-GetByte3 order, which Decode matches by
            // passing bytes 4–7 to GetUint in the same order.
            txBuffer[4] = currentTimestamp.Value.GetByte0();
            txBuffer[5] = currentTimestamp.Value.GetByte1();
            txBuffer[6] = currentTimestamp.Value.GetByte2();
            txBuffer[7] = currentTimestamp.Value.GetByte3();
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Any byte is cast, so CommandID may hold a value with no named member; that is left
            // for ValidationRules to check.
            CommandID = (CommandID)rxBuffer[1];
            CurrentTimestamp = new Timestamp(BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]));
        }

        protected override void ValidationRules(List<string> errors)
        {
            errors.Add(Validation.ValidateEnum<CommandID>(CommandID));
        }
    }
}
