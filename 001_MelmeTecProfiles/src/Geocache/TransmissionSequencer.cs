/*
 * Keeps a set of data pages keyed by page number, with one page flagged as the main page, and
 * hands them out one per call in ascending key order. SetMainPage and the add and remove methods
 * edit the shared dictionary. NextPage walks the dictionary using keyIndex, which persists between
 * calls, so the rotation resumes where it stopped. The main page is sent in rotation like the
 * others and is also the fallback when a scan finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.Geocache
{
    public class TransmissionSequencer
    {
        /// <summary>
        /// Keys are page numbers, so two pages with the same number can't both be held.
        /// </summary>
        private readonly Dictionary<byte, PageDetails> pagesToSend = new Dictionary<byte, PageDetails>();
        private byte keyIndex;

        /// <summary>
        /// Pairs a page with whether it is the main page.
        /// </summary>
        private class PageDetails
        {
            public bool IsMain;
            public DataPage Page;
            public PageDetails(bool main, DataPage page)
            {
                IsMain = main;
                Page = page;
            }
        }

        public void SetMainPage(DataPage page)
        {
            // 255 is only a placeholder; it is read only when an earlier main page was found.
            var mainPageIndex = (byte)255;
            var wasSetBefore = false;
            foreach (var pageEntry in pagesToSend)
            {
                if (pageEntry.Value.IsMain)
                {
                    mainPageIndex = pageEntry.Key;
                    wasSetBefore = true;
                    break;
                }
            }
            if (wasSetBefore)
                pagesToSend.Remove(mainPageIndex);
            //add the main page in
            pagesToSend.Add(page.DataPageNumber, new PageDetails(true, page));
        }

        public void AddSupplementaryPage(DataPage page)
        {
            // A page whose number is already present, including the main page's number, is ignored
            // rather than replacing the existing entry.
            if (!pagesToSend.ContainsKey(page.DataPageNumber))
                pagesToSend.Add(page.DataPageNumber, new PageDetails(false, page));
        }

        public void AddSupplementaryPage(ProgrammableDataPage page)
        {
            if (!pagesToSend.ContainsKey(page.ProgrammableDataPageNumber))
                pagesToSend.Add(page.ProgrammableDataPageNumber, new PageDetails(false, page));
        }

        public void RemoveSupplementaryPage(DataPage page)
        {
            if (pagesToSend.ContainsKey(page.DataPageNumber) && !pagesToSend[page.DataPageNumber].IsMain)
                pagesToSend.Remove(page.DataPageNumber);
        }

        public void RemoveProgrammableDataByID(ProgrammableData.ID dataId)
        {
            var toRemove = new List<byte>();
            // Keys are gathered first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            foreach (var pageEntry in pagesToSend)
            {
                // This is an exact type match, so instances of subclasses of ProgrammableDataPage
                // are not removed.
                if (pageEntry.Value.Page.GetType() == typeof (ProgrammableDataPage))
                {
                    var progPage = (ProgrammableDataPage) pageEntry.Value.Page;
                    if (progPage.DataID == (byte) dataId)
                    {
                        toRemove.Add(progPage.ProgrammableDataPageNumber);
                    }
                }
            }
            foreach (var remove in toRemove)
            {
                pagesToSend.Remove(remove);
            }
        }

        public DataPage GetMainPage()
        {
            foreach (var entry in pagesToSend)
            {
                if (entry.Value.IsMain)
                    return entry.Value.Page;
            }
            throw new Exception("No main page set!");
        }

        internal DataPage NextPage()
        {
            DataPage packet = null;
            // Keys.Max() throws on an empty set, so at least one page must be held. Example with
            // keys 1, 16 and 80: starting from keyIndex 0, successive calls return 1, 16 and 80,
            // leaving keyIndex at 2, 17 and then 81, which the check below resets to 0.
            while (keyIndex <= pagesToSend.Keys.Max())
            {
                if (pagesToSend.ContainsKey(keyIndex))
                {
                    packet = pagesToSend[keyIndex].Page;
                    keyIndex++;
                    break;
                }
                keyIndex++;
            }

            if (keyIndex > pagesToSend.Keys.Max()) keyIndex = 0;
            // packet stays null when keyIndex already exceeded the largest key on entry, for
            // example after pages were removed. The main page is sent then, and the index has
            // already restarted at 0.
            return packet != null ? packet : GetMainPage();
        }
    }
}
