using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Geocache
{
    /// <summary>
    /// Geocache Hint
    /// </summary>
    public class HintData : ProgrammableData
    {
        #region Properties

        private int firstPageNumber = Geocache.LowestProgrammablePageNumber;
        [Browsable(false)]
        public int FirstPageNumber
        {
            get
            {
                return firstPageNumber;
            }
            set
            {
                // Same 2-31 range as single-page data; the hint's later pages continue upward from
                // this number.
                if (value >= 2 && value <= 31)
                {
                    Set(ref firstPageNumber, value, nameof(FirstPageNumber));
                }
                else
                {
                    throw new Exception("Start index out of range.");
                }
            }
        }

        private string hint;
        [DisplayName("Next Stage Hint")]
        public string Hint
        {
            get { return hint; }
            set
            {
                // Checked before storing, so a hint that is too long throws and the old value
                // stays.
                ValidateHint(value);
                Set(ref hint, value, nameof(Hint));
            }
        }
        
        // hints should be a max of 59 character, padded with NULLs out to 60 like so:
        // "Go Home" => "Go Home[NULL][NULL]...[NULL][NULL][NULL]"" for a total of 59 chars
        // each page has 6 chars
        // split 60 into 10 pages

        private byte numberOfRequiredPages;
        public byte NumberOfRequiredPages
        {
            get
            {
                return numberOfRequiredPages;
            }
           private set
            {
                Set(ref numberOfRequiredPages, value, nameof(NumberOfRequiredPages));
            }
        }

        [Browsable(false)]
        public List<ProgrammableDataPage> Pages { get; internal set; }

        #endregion Properties

        // Constructor
        public HintData() : base(ID.Hint)
        {
            Pages = new List<ProgrammableDataPage>();
            // Setting the hint here needs Pages to exist already, so Pages is created first.
            Hint = "HINT"; // trying to update pages before the list is constructed causes an error
        }

        internal override string GetSummaryString()
        {
            // hints can be spread over multiple pages
            var hintStr = "";
            if (NumberOfRequiredPages > 1)
            {
                // The range comes from FirstPageNumber and the page count, so it holds before
                // ProgramData has run as well.
                int lastPageNumber = FirstPageNumber + NumberOfRequiredPages - 1;
                hintStr = $"{DataID} data. {DataID}: {Hint}. " +
                         $"Transmitted on pages: {FirstPageNumber} to {lastPageNumber}.";
            }
            else
            {
                hintStr = $"{DataID} data. {DataID}: {Hint}. " +
                         $"Transmitted on page: {FirstPageNumber}.";
            }
            return hintStr;
        }

        // determines hint length
        // if too long, throws exception
        private void ValidateHint(string str)
        {
            var requiredPages = CalculateNumberOfRequiredPages(str);
            if (requiredPages > Geocache.MaximumTotalProgrammablePages)
            {
                // A hint shorter than 6 bytes needs 1 page, and each further 6 bytes adds a
                // page; an exact multiple of 6 still adds a page so the hint ends in a zero byte.
                throw new Exception($"Geocache Hint is too long. Hints can be up to {(Geocache.MaximumTotalProgrammablePages * 6) - 1} characters long.");
            }

            NumberOfRequiredPages = requiredPages;
        }

        private byte CalculateNumberOfRequiredPages(string str)
        {
            // The pages carry UTF-8 bytes: 6 bytes => 2 pages; 5 => 1; an empty string => 1 page
            // of zeros.
            return (byte)((Encoding.UTF8.GetByteCount(str) / 6) + 1);
        }

        // assumes NumberOfRequiredPages has been set based on provided string
        private byte[,] ParseHintData(string data)
        {
            // create 2-dimensional array of required pages by 6 bytes per page
            byte[,] chunkedData = new byte[NumberOfRequiredPages, 6];

            // convert the string to UTF-8 bytes
            byte[] stringBytes = Encoding.Default.GetBytes(data);
            // The page is filled from the UTF-8 bytes, and the page count comes from the same
            // bytes.
            byte[] targetBytes = Encoding.Convert(Encoding.Default, Encoding.UTF8, stringBytes);

            if (targetBytes.Length == 0)
            {
                // An empty hint gives pages that are all zero bytes.
                return chunkedData;
            }

            int overallCounter = 0;
            // iterate through all required chunks
            for (int i = 0; i < NumberOfRequiredPages; i++)
            {
                // iterate through 6-byte chunks
                for (int j = 0; j < 6; j++)
                {
                    chunkedData[i, j] = targetBytes[overallCounter];
                    
                    // Stops after the last byte; the rest of the array stays zero, which ends the
                    // hint.
                    if (overallCounter < targetBytes.Length - 1)
                    {
                        overallCounter++;
                    }
                    else
                    {
                        return chunkedData;
                    }
                }
            }

            return chunkedData;
        }

        private void ProgramData(string data)
        {
            // new hint, new pages, this doesn't need to be kept
            Pages.Clear();

            byte[,] chunkedData = ParseHintData(data);

            for (int i = 0; i < NumberOfRequiredPages; i++)
            {
                ProgrammableDataPage p = new ProgrammableDataPage();
                // Pages are numbered one after another from FirstPageNumber.
                p.ProgrammableDataPageNumber = (byte)(i + FirstPageNumber);
                p.DataID = (byte)DataID;

                for (int j = 0; j < 6; j++)
                {
                    p.Data[j] = chunkedData[i, j];
                }
                Pages.Add(p);
            }
        }

        /// <summary>
        /// Rebuilds Pages from the current Hint and FirstPageNumber; call it again after either one
        /// changes.
        /// </summary>
        internal void ProgramData()
        {
            // new hint, new pages, this doesn't need to be kept
            Pages.Clear();

            byte[,] chunkedData = ParseHintData(Hint);

            for (int i = 0; i < NumberOfRequiredPages; i++)
            {
                ProgrammableDataPage p = new ProgrammableDataPage();
                p.ProgrammableDataPageNumber = (byte)(i + FirstPageNumber);
                p.DataID = (byte)DataID;

                for (int j = 0; j < 6; j++)
                {
                    p.Data[j] = chunkedData[i, j];
                }
                Pages.Add(p);
            }
        }
    }
}
