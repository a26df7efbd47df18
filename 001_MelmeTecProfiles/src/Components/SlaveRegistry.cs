using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// Simple database that keeps track of slaves that transmit a command sequence.
    /// </summary>
    internal class SlaveRegistry : Dictionary<ulong, SlaveRegistry.Entry>
    {
        /// <summary>
        /// Defines a message log entry from a particular slave device.
        /// </summary>
        internal class Entry
        {
            /// <summary>
            /// Entries are keyed by serial number and manufacturer ID packed into one ulong.
            /// </summary>
            internal uint SlaveSerialNumber;

            internal ushort SlaveManufacturerID;

            /// <summary>
            /// Null until the first command is checked, so the first command is never a duplicate.
            /// </summary>
            internal byte? LastSequenceNumber;

            internal byte? LastSynchronizationNumber;

            internal ushort? LastTimestamp;

            internal DateTime LastSeen;

            internal Entry(uint serialNum, ushort mfgID)
            {
                SlaveSerialNumber = serialNum;
                SlaveManufacturerID = mfgID;
                LastSeen = DateTime.Now;
            }
        }

        /// <summary>
        /// Remove an entry if the last message is older than the number of seconds specified.
        /// </summary>
        internal void RemoveOlderThan(int seconds = 30)
        {
            var currentTime = DateTime.Now;

            // ToList snapshots the matches so removing entries does not modify the dictionary
            // while it is enumerated. An entry is kept until LastSeen plus the given seconds has
            // passed, 30 by default.
            foreach (var kvp in this.Where(kvp => DateTime.Compare(kvp.Value.LastSeen.AddSeconds(seconds), currentTime) < 0).ToList())
                Remove(kvp.Key);
        }

        /// <summary>
        /// Adds the new slave to the registry if not already added, and if disallowAdditions is false. The last recorded time of message is updated if slave exists.
        /// </summary>
        /// <param name="disallowNewSlaves">If true, this registry disallows new slave device registration additions.</param>
        /// <param name="slaveSerialNumber">The device's serial number.</param>
        /// <param name="slaveManufacturerID">The device's manufacturer ID.</param>
        internal void AddOrUpdateSlave(uint slaveSerialNumber, ushort slaveManufacturerID, bool disallowNewSlaves = false)
        {
            var key = GenerateSlaveKey(slaveSerialNumber, slaveManufacturerID);

            if (!ContainsKey(key))
            {
                // Unknown devices are rejected with an exception rather than ignored; existing
                // ones are still refreshed.
                if (disallowNewSlaves)
                    throw new UnauthorizedAccessException("No new slave devices allowed. Rejecting command.");

                Add(key, new Entry(slaveSerialNumber, slaveManufacturerID));
            }
            else
                this[key].LastSeen = DateTime.Now; // update time of last message seen
        }

        /// <summary>
        /// For use with 4-parameter command messages.
        /// </summary>
        /// <returns>True if command sequence number and synchronization number are repeats of last values received.</returns>
        internal bool IsDuplicate(uint slaveSerialNumber, ushort slaveManufacturerID, byte sequence, byte synchronization)
        {
            var key = GenerateSlaveKey(slaveSerialNumber, slaveManufacturerID);

            // The key must already be registered through AddOrUpdateSlave; the indexer throws
            // KeyNotFoundException otherwise. Both numbers must match for a repeat, and a new pair
            // replaces the stored one.
            if (this[key].LastSequenceNumber.HasValue &&
                this[key].LastSequenceNumber.Value == sequence &&
                this[key].LastSynchronizationNumber == synchronization)
                return true;

            this[key].LastSequenceNumber = sequence;
            this[key].LastSynchronizationNumber = synchronization;
            return false;
        }

        /// <summary>
        /// For use with 3-parameter command messages.
        /// </summary>
        /// <returns>True if command sequence number is a repeat of last received value.</returns>
        internal bool IsDuplicate(uint slaveSerialNumber, ushort slaveManufacturerID, byte sequence)
        {
            var key = GenerateSlaveKey(slaveSerialNumber, slaveManufacturerID);

            // Key must be registered first; only the sequence number is compared and stored.
            if (this[key].LastSequenceNumber.HasValue && this[key].LastSequenceNumber.Value == sequence)
                return true;

            this[key].LastSequenceNumber = sequence;
            return false;
        }

        /// <returns>Number of repeats in command sequence since last received command sequence.</returns>
        internal int GetNumberOfDuplicatesInSequence<T>(uint slaveSerialNumber, ushort slaveManufacturerID, IEnumerable<T> cmdSequence) where T : struct
        {
            var key = GenerateSlaveKey(slaveSerialNumber, slaveManufacturerID);
            int retCount;

            try
            {
                // T is compared at run time and the list cast back, so only these two command
                // types are accepted.
                if (typeof (T) == typeof (Common.NumberedCommand))
                {
                    var seq = cmdSequence.ToList() as List<Common.NumberedCommand>;
                    
                    var prevCmd = this[key].LastSequenceNumber;
                    // Entries with command number 0xFFFF are skipped when recording the last one;
                    // if all are 0xFFFF, Last throws InvalidOperationException and the count
                    // becomes 0 with the stored value left unchanged.
                    this[key].LastSequenceNumber = seq.Where(x => x.CommandNumber != 0xFFFF).Last().SequenceNumber;
                    
                    // Returns the position after the previously recorded entry, e.g. previous
                    // number found at index 2 gives 3 repeats; not found gives -1 + 1 = 0.
                    retCount = seq.FindIndex(x => x.SequenceNumber == prevCmd) + 1;
                }
                else if (typeof(T) == typeof(Common.TimestampedCommand))
                {
                    var seq = cmdSequence.ToList() as List<Common.TimestampedCommand>;

                    var prevCmd = this[key].LastTimestamp;
                    this[key].LastTimestamp = seq.Where(x => x.CommandNumber != 0xFFFF).Last().Timestamp;

                    retCount = seq.FindIndex(x => x.Timestamp == prevCmd) + 1;
                }
                else
                    throw new FormatException("Invalid command sequence type received");
            }
            catch (Exception e)
            {
                // Null or empty sequences and the all-0xFFFF case report zero repeats; any other
                // failure, including an unregistered key, is rethrown.
                if (e is ArgumentNullException || e is InvalidOperationException)
                    retCount = 0; // may have sent the same command Twice in a row, or have no previously recorded commands
                else
                    throw;
            }

            return retCount;
        }

        /// <returns>Number of repeats in command sequence since last received command sequence.</returns>
        internal int GetNumberOfDuplicatesInSequence(uint slaveSerialNumber, ushort slaveManufacturerID, IEnumerable<ICommandSharedPage> cmdSequence)
        {
            int retCount;
            var key = GenerateSlaveKey(slaveSerialNumber, slaveManufacturerID);

            try
            {
                var seq = cmdSequence.ToList();
                
                var prevCmd = this[key].LastSequenceNumber;
                // The last element is recorded unconditionally, with no 0xFFFF filtering unlike
                // the generic overload.
                this[key].LastSequenceNumber = seq.Last().SequenceNumber;

                retCount = seq.ToList().FindIndex(x => x.SequenceNumber == prevCmd) + 1;
            }
            catch (Exception e)
            {
                if (e is ArgumentNullException || e is InvalidOperationException)
                    retCount = 0; // may have sent the same command Twice in a row, or have no previously recorded commands
                else
                    throw;
            }

            return retCount;
        }

        #region Private Methods
        /// <summary>
        /// Computes the 64-bit combination of serial number and manufacturer's ID used as keys into dictionary.
        /// </summary>
        /// <param name="slaveSerialNumber">The device's serial number.</param>
        /// <param name="slaveManufacturerID">The device's manufacturer ID.</param>
        private static ulong GenerateSlaveKey(uint slaveSerialNumber, ushort slaveManufacturerID)
        {
            return Utils.BitManipulation.GetUlong(slaveSerialNumber, slaveManufacturerID);
        }
        #endregion
    }
}
