/*
 * Builds a command burst with requested ID 0x03 that carries a sequence of 8-byte command pages.
 * AddCommand appends a page and updates BurstLength. Encode flattens the pages into CommandData
 * before the base class encodes the burst. Decode reads CommandData back into 8-byte slots and
 * rebuilds a page for each slot whose byte 1 is a known page number.
 */
using System;
using System.Collections.Generic;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.Controls
{
    public class SharedFormatCommandPage : CommandBurstPage
    {
        internal readonly List<ICommandSharedPage> CommandSequence = new List<ICommandSharedPage>();

        public override byte RequestedCommandID
        {
            get { return 0x03; }
        }

        public IEnumerable<ICommandSharedPage> Commands
        {
            get { return CommandSequence; }
        }

        public void AddCommand(ICommandSharedPage sharedPage)
        {
            CommandSequence.Add(sharedPage);
            // The length is the command count plus 2. For example, three commands give 5. The byte
            // cast wraps once the count passes 253.
            BurstLength = (byte)(CommandSequence.Count + 2);
        }

        public override void Encode(byte[] txBuffer)
        {
            // CommandData is rebuilt on every Encode, 8 bytes per command, and it must be in place
            // before base.Encode runs.
            CommandData = new byte[CommandSequence.Count*8];
            var dataIndex = 0;
            foreach (var command in CommandSequence)
            {
                var commandData = new byte[8];
                command.Encode(commandData);
                Array.Copy(commandData, 0, CommandData, dataIndex, 8);
                dataIndex += 8;
            }
            base.Encode(txBuffer);
        }

        /// <summary>
        /// CommandSequence is cleared first, so decoding twice into the same page keeps only the
        /// last burst's commands.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            CommandSequence.Clear();
            var dataIndex = 0;
            var commandData = new byte[8];
            // Each pass copies a full 8 bytes. A CommandData length that is not a multiple of 8
            // makes the last Array.Copy throw.
            while (dataIndex < CommandData.Length)
            {
                Array.Copy(CommandData, dataIndex, commandData, 0, 8);
                ICommandSharedPage command = null;
                // Byte 1 of each slot is the page number in the shared layout. Only 0x10 and 0x49
                // build a page, and any other value is skipped without an error.
                switch (commandData[1])
                {
                    case 0x10:
                        command = new AudioVideoCommandSharedPage();
                        break;
                    case 0x49:
                        command = new GenericCommandSharedPage();
                        break;
                }
                if (command != null)
                {
                    command.Decode(commandData);
                    CommandSequence.Add(command);
                }

                dataIndex += 8;
            }
        }
    }
}
