/*
 * Holds a logged-visit record, a 32-bit timestamp and a 16-bit visit count, and writes each value
 * into the shared programmable page as soon as it is set. The timestamp fills page bytes 0 to 3
 * and the count bytes 4 and 5, and Decode refills both from a received 8-byte message.
 */
using System;
using System.ComponentModel;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Geocache
{
    /// <summary>
    /// Logged visits data
    /// </summary>
    public class LoggedVisitsData : ProgrammableData
    {
        /// <summary>
        /// All-ones timestamp that the constructor uses before any real time is set.
        /// </summary>
        public static readonly uint InvalidTimestamp = 0xFFFFFFFF;

        private uint timestamp;
        [DisplayName("Timestamp (seconds)")]
        public uint Timestamp
        {
            get
            {
                return timestamp;
            }
            set
            {
                // Page bytes 0 to 3 are rewritten on each assignment, before the field is stored.
                ProgramTimestamp(value);
                Set(ref timestamp, value, nameof(Timestamp));
            }
        }

        private ushort loggedVisitCount;
        [DisplayName("Visit Count")]
        public ushort LoggedVisitCount
        {
            get
            {
                return loggedVisitCount;
            }
            set
            {
                ProgramLoggedVisitCount(value);
                Set(ref loggedVisitCount, value, nameof(LoggedVisitCount));
            }
        }

        public LoggedVisitsData() : base(ID.LoggedVisits)
        {
            Timestamp = InvalidTimestamp;
            LoggedVisitCount = 0;
        }

        internal override string GetSummaryString()
        {
            return $"{DataID} data. " +
                $"Timestamp: {Timestamp}. " +
                $"Logged Visit Count: {LoggedVisitCount} " +
                $"Transmitted on page: {DataPageNumber}.";
        }

        public override void Decode(byte[] rxBuffer)
        {
            if (rxBuffer[1] == (byte)DataID)
            {
                // Message bytes 2 to 5 are the timestamp and 6 to 7 the count; both setters
                // reprogram the page, then the base copies page number and ID from bytes 0 and 1.
                Timestamp = BitManipulation.GetUint(rxBuffer[2], rxBuffer[3], rxBuffer[4], rxBuffer[5]);
                LoggedVisitCount = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
                base.Decode( rxBuffer );
            }
            else
            {
                throw new Exception("Incorrect Data ID");
            }
        }

        private void ProgramTimestamp( uint data)
        {
            // The page's ID is set here as well, so either field can be written first.
            if (Page.DataID != (byte)DataID)
            {
                Page.DataID = (byte)DataID;
            }

            Page.Data[0] = BitManipulation.GetByte0(data);
            Page.Data[1] = BitManipulation.GetByte1(data);
            Page.Data[2] = BitManipulation.GetByte2(data);
            Page.Data[3] = BitManipulation.GetByte3(data);
        }

        private void ProgramLoggedVisitCount( ushort data )
        {
            if (Page.DataID != (byte)DataID)
            {
                Page.DataID = (byte)DataID;
            }

            Page.Data[4] = BitManipulation.GetByte0(data);
            Page.Data[5] = BitManipulation.GetByte1(data);
        }
    }



}
