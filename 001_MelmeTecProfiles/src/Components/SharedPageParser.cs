/*
 * Maps data page numbers to registered page types and decodes received buffers into a new instance
 * of the matching type. AddPage records only the type of the page passed in. Parse creates a fresh
 * instance for each message, so each registered type needs a parameterless constructor.
 */
using System;
using System.Collections.Generic;

namespace MelmeTec.Profiles.Components
{
    internal class SharedPageParser
    {
        private readonly Dictionary<byte, Type> validDataPages = new Dictionary<byte, Type>();

        internal void AddPage(SharedDataPage dataPage)
        {
            if (validDataPages.ContainsKey(dataPage.DataPageNumber))
            {
                throw new Exception("Page number has already been added");    
            }

            validDataPages.Add(dataPage.DataPageNumber, dataPage.GetType());
        }

        internal SharedDataPage Parse(byte[] rxBuffer)
        {
            SharedDataPage dataPage = null;
            // The page number is read from the second byte of the buffer. The whole buffer,
            // including the first byte, is passed to Decode.
            byte pageNumber = rxBuffer[1];

            if (validDataPages.ContainsKey(pageNumber))
            {
                var type = validDataPages[pageNumber];
                dataPage = (SharedDataPage)Activator.CreateInstance(type);
            }

            if (dataPage != null)
            {
                dataPage.Decode(rxBuffer);
                return dataPage;
            }

            throw new Exception("Received undefined data page " + pageNumber);
        }
    }
}
