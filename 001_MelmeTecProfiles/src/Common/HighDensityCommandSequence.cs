using System;
using System.Collections.Generic;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Common
{
    public struct TimestampedCommand
    {
        public UInt16 Timestamp;
        public UInt16 CommandNumber;

        public TimestampedCommand(UInt16 timestamp, UInt16 commandNumber)
        {
            this.Timestamp = timestamp;
            this.CommandNumber = commandNumber;
        }
    }

    public struct NumberedCommand
    {
        public Byte SequenceNumber;
        public UInt16 CommandNumber;

        public NumberedCommand(Byte seqNumber, UInt16 commandNumber)
        {
            this.SequenceNumber = seqNumber;
            this.CommandNumber = commandNumber;
        }
    }

    /// <summary>
    /// This is a burst whose command data is a list of 4-byte entries: two single bytes followed by
    /// a little-endian 16-bit command.
    /// </summary>
    public abstract class HighDensityCommandSequence<T> : CommandBurstPage
        where T : struct
    {
        /// <summary>
        /// A sequence of commands to be executed. This list is filled by sub-classes.
        /// </summary>
        internal readonly List<T> CommandSequence = new List<T>();

        /// <summary>
        /// Adds the provided parameters to the sequence of commands. This method must be built by sub-classes.
        /// </summary>
        internal abstract void AddToSequence(Byte number1, Byte number2, UInt16 command);

        /// <summary>
        /// The sequence of commands encapsulated by this high density command sequence.
        /// </summary>
        public IEnumerable<T> Commands
        {
            get { return CommandSequence; }
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            this.CommandSequence.Clear();

            // This assumes CommandData length is a multiple of 4. Because it is whole 8-byte
            // packets, each packet holds two entries.
            for(int i = 0; i < this.CommandData.Length; i += 4)
            {
                ushort command = BitManipulation.GetUshort(this.CommandData[i + 2], this.CommandData[i + 3]);
                // The subclass decides what the two leading bytes mean, for example timestamp
                // bytes or a sequence number.
                this.AddToSequence(this.CommandData[i], this.CommandData[i + 1], command);
            }
        }
    }
}
