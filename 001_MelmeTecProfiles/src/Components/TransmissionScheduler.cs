using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// A module to assist on a slave device to obtain the next page to transmit in the sequence to satisfy Broadcast Data Format Requirements
    /// </summary>
    internal class TransmissionScheduler
    {
        /// <summary>
        /// Position within the current cycle; reset to 0 on the last slot of each cycle.
        /// </summary>
        private int messageCounter;
        /// <summary>
        /// Cycle length, the product of distinct supplementary intervals times the background
        /// interval when that is not among them; e.g. intervals 4 and 8 with background 65 give
        /// 4*8*65 = 2080.
        /// </summary>
        private int maxMessageCount;
        private DataPage mainPage;
        private readonly Types.CircularList<DataPage> backgroundPageList = new Types.CircularList<DataPage>();
        private readonly Dictionary<DataPage, TransmissionDetails> supplementaryPages = new Dictionary<DataPage, TransmissionDetails>();
        /// <summary>
        /// A deferred LINQ query, so it sees current offsets when enumerated; it is rebuilt only
        /// when supplementary pages exist.
        /// </summary>
        private IOrderedEnumerable<KeyValuePair<DataPage, TransmissionDetails>> sortedDic;

        private class TransmissionDetails
        {
            public readonly byte Interval;
            public byte Offset;

            public TransmissionDetails(byte interval)
            {
                Interval = interval;
            }
        }
        
        /// <summary>
        /// How many consecutive slots a background or supplementary page occupies, for faster
        /// channel rates.
        /// </summary>
        private readonly byte maxDecimationFactor = 1;
        private byte previousBackgroundInterval = 65;
        internal byte BackgroundInterval = 65; // will default to this value if not set elsewhere

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="decimationFactor">Set to 2 or 4 if transmitting at 8Hz or 16Hz. Set to 1 for 4Hz.</param>
        internal TransmissionScheduler(byte decimationFactor = 1)
        {
            switch (decimationFactor)
            {
                case 2:
                case 4:
                case 1:
                    break;
                default:
                    // Only 1, 2 and 4 are allowed, matching the 4, 8 and 16 Hz rates.
                    throw new Exception("Invalid decimation factor");
            }

            maxDecimationFactor = decimationFactor;
        }

        /// <summary>
        /// Sets the main page to transmit
        /// </summary>
        /// <param name="page"></param>
        internal void SetMainPage(DataPage page)
        {
            mainPage = page;
        }

        internal void AddBackgroundPage(DataPage page)
        {
            if (!backgroundPageList.Contains(page))
            {
                backgroundPageList.Add(page);
                Initialize();
            }
        }

        internal void RemoveBackgroundPage(DataPage page)
        {
            if (backgroundPageList.Contains(page))
            {
                backgroundPageList.Remove(page);
                Initialize();
            }
        }

        /// <summary>
        /// Adds this page to the supplementary pages list with the transmission details
        /// </summary>
        /// <param name="page"></param>
        /// <param name="interval"></param>
        internal void AddSupplementaryPage(DataPage page, byte interval)
        {
            if (!supplementaryPages.ContainsKey(page))
            {
                supplementaryPages.Add(page, new TransmissionDetails(interval));
                Initialize();
            }
        }

        internal void RemoveSupplementaryPage(DataPage page)
        {
            if (supplementaryPages.ContainsKey(page))
            {
                supplementaryPages.Remove(page);
                Initialize();
            }
        }

        /// <summary>
        /// Gets the next page that needs to be sent
        /// </summary>
        internal DataPage NextPage()
        {
            DataPage retPage = null;

            // BackgroundInterval is a public field, so changes are detected lazily here rather
            // than in a setter.
            if (BackgroundInterval != previousBackgroundInterval) // if changes made to background interval, will reinitialize schedule
            {
                previousBackgroundInterval = BackgroundInterval;
                Initialize();
            }

            // The final slot of every cycle always carries the main page and restarts the count.
            if (messageCounter < maxMessageCount - 1)
            {
                if (backgroundPageList.Count != 0)
                {
                    // With decimation 4 and interval 65 the period is 68, and slots 0 to 3 of each
                    // period send the same background page.
                    var backgroundIntervalModulo = messageCounter%(BackgroundInterval + maxDecimationFactor - 1);

                    if (backgroundIntervalModulo <= (maxDecimationFactor - 1))
                    {
                        if (backgroundIntervalModulo == 0)
                            backgroundPageList.NextOrFirst();

                        retPage = backgroundPageList.CurrentItem;
                    }
                }

                // cycle thru the list of pages to make sure they are called at the correct intervals and call mod on the # of intervals that the pages occurs (check ascending order and mod on the largest to the least)
                if (supplementaryPages.Count != 0 && retPage == null)
                {
                    // Pages are checked in ascending interval order and later matches overwrite
                    // earlier ones, so the longest matching interval wins.
                    foreach (var kvp in sortedDic)
                    {
                        var supplementaryModulo = messageCounter % (kvp.Value.Interval + maxDecimationFactor - 1);

                        // example: decimation = 4, page pairs are (1A,1B) and (2A,2B). Page 1 should offset 0, page 2 at offset of 2.
                        // Transmit 2 will have supplimentary modulo = 1. supplementary offset will be 2. We Transmit Offset through Offset+Decimation-1. 2 through 4-1=5. So the page is called.
                        if (supplementaryModulo <= (kvp.Value.Offset + maxDecimationFactor - 1) && supplementaryModulo >= kvp.Value.Offset)
                            retPage = kvp.Key;
                    }
                }
                
                // Background pages take priority over supplementary ones; the main page fills any
                // unclaimed slot.
                if (retPage == null)
                    retPage = mainPage;

                messageCounter++;
            }
            else
            {
                messageCounter = 0;
                retPage = mainPage;
            }

            return retPage;
        }

        #region Private Methods

        private void Initialize()
        {
            // initialize the interval offset of all the supplementary pages
            var listOfIntervals = supplementaryPages.GroupBy(x => x.Value.Interval, x => x.Value).Select(gr => gr.Key).ToList();

            if (listOfIntervals.Count != 0)
            {
                // With no pages at all maxMessageCount stays at its previous value, zero
                // initially, so NextPage always takes the reset branch and returns the main page.
                maxMessageCount = 1; // initialize to global group 
                foreach (var interval in listOfIntervals)
                    maxMessageCount *= interval;

                // if backgroundPages aren't included in the interval loop sequence, then add them to it. BackgroundInterval will be set to a default if not set manually.
                if (backgroundPageList.Count != 0 && !listOfIntervals.Contains(BackgroundInterval)) // global group 
                    maxMessageCount *= BackgroundInterval;
            }
            else if (backgroundPageList.Count != 0)
            {
                maxMessageCount = BackgroundInterval;
            }

            if (supplementaryPages.Count != 0)
            {
                // now loop back through the pages, and specifically group the pages by interval to calculate the offsets
                var listOfPagesPerInterval = supplementaryPages.GroupBy(x => x.Value.Interval, x => x.Key).Select(gr => gr);

                foreach (var dataFormat in listOfPagesPerInterval)
                { // for each set of interval pages

                    // calculate the incremental value that the offset needs to be multiplied by to space each page evenly across interval
                    var factor = Convert.ToByte(Math.Floor(dataFormat.Key/(double)dataFormat.Count()));
                    
                    // initialize the offset starting at 0, incrementing the offset by the number of pages
                    byte offsetCorrection = 0;
                    foreach (var supplementaryPage in dataFormat)
                    {
                        supplementaryPages[supplementaryPage].Offset = (byte) (factor * offsetCorrection);
                        offsetCorrection++;
                    }
                }

                // ensure patterns match where the backgroundIntervals match
                // example, backgroundInterval = 64. If the interval of a page is 16, 32, then 64:65 would be the same, and appear to be an expected message transmission at the supplementary page's offset. 
                // The correction is to move calculations for pages with matching interval to start odd
                if (backgroundPageList.Count != 0)
                {
                    foreach (var kvp in supplementaryPages)
                    {
                        // Pages whose interval is a multiple of the background interval and sit at
                        // offset 0 are moved to half that interval, e.g. 65 gives offset 32, to
                        // keep clear of background slots.
                        if ((kvp.Value.Interval%BackgroundInterval) == 0 && (kvp.Value.Offset == 0))
                        {
                            kvp.Value.Offset = Convert.ToByte(Math.Floor(BackgroundInterval/2.0));
                        }
                    }
                }

                // create a list of the supplementary pages, in ascending order based on their interval
                sortedDic = from pair in supplementaryPages orderby pair.Value.Interval select pair;
            }

            // At this point, the sequence that will determine which pages to send is determined. The order in which pages are checked is from the lowest to highest interval rate.
        }
        #endregion
    }
}
