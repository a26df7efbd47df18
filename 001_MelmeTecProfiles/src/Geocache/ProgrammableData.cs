/*
 * Base for the geocache data items, each tagged with a one-byte ID and, except for hints, backed
 * by one ProgrammableDataPage that subclasses fill. DataPageNumber reads and writes that page's
 * number and only accepts 2 to 31; Decode copies page number and ID from message bytes 0 and 1.
 */
using System;
using System.ComponentModel;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Geocache
{
    /// <summary>
    /// Abstract class for programmable data
    /// </summary>
    public abstract class ProgrammableData : BindableObject
    {
        public enum ID : byte { Latitude = 0x00, Longitude = 0x01, Hint = 0x02, LoggedVisits = 0x04, Invalid = 0xFF };

        [Browsable(false)]
        public virtual byte DataPageNumber
        {
            get { return Page.ProgrammableDataPageNumber; }
            set
            {
                if (value >= 2 && value <= 31)
                {
                    Set(ref Page.ProgrammableDataPageNumber, value, nameof(DataPageNumber));
                }
                else
                {
                    throw new Exception("Start index out of range.");
                }
            }
        }

        [Browsable(false)]
        public ProgrammableDataPage Page { get; private set; }

        internal readonly ID DataID;

        internal ProgrammableData(ID id)
        {
            DataID = id;
            
            // Hint items get no Page here; HintData keeps its own list of pages instead.
            if ( id != ID.Hint )
            {
                Page = new ProgrammableDataPage();
            }
        }

        internal virtual string GetSummaryString()
        {
            return $"{DataID} data on page {DataPageNumber}";
        }

        public virtual void Decode( byte[] rxBuffer )
        {
            // Only the header bytes are copied; subclasses read the payload before calling this.
            Page.ProgrammableDataPageNumber = rxBuffer[0];
            Page.DataID = rxBuffer[1];
        }

        public override string ToString()
        {
            return "";
        }
    }
}
