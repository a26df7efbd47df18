/*
 * Lays out two sub pages in one eight-byte page. Byte 0 holds the page number, byte 1 is reserved,
 * bytes 2 and 3 hold the two sub page numbers, and bytes 4–5 and 6–7 hold their 16-bit data
 * fields. Decoding reads the data fields from the same byte positions that encoding writes.
 */
using MelmeTec.Utils;
using System.ComponentModel;

namespace MelmeTec.Profiles.Components
{
    [DisplayName("Sub Paged Data")]
    public class SubPagedDataPage : DataPage, IConstructWithParameter
    {
        /// <summary>
        /// Either field may be null when encoding; that half of the page is then marked invalid.
        /// </summary>
        internal SubPage SubPage1;
        internal SubPage SubPage2;

        readonly byte number;
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return number; }
        }

        public SubPagedDataPage(byte pageNumber)
        {
            number = pageNumber;
        }

        public byte GetRxBufferLocation()
        {
            return 0; // always 0 for this page
        }

        /// <summary>
        /// Writes indices 0 through 7, so txBuffer needs at least eight bytes. Each sub page's
        /// Encode runs before its DataField is read, so the split bytes reflect its current values.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = number;
            txBuffer[1] = DataPage.ReservedOnes;

            if (SubPage1 != null)
            {
                SubPage1.Encode();
                txBuffer[2] = SubPage1.SubPageNumber;
                txBuffer[4] = BitManipulation.GetByte0(SubPage1.DataField);
                txBuffer[5] = BitManipulation.GetByte1(SubPage1.DataField);
            }
            else
            {
                // A missing sub page is sent as InvalidSubPageNumber with reserved-ones data
                // bytes.
                txBuffer[2] = SubPage.InvalidSubPageNumber;
                txBuffer[4] = DataPage.ReservedOnes;
                txBuffer[5] = DataPage.ReservedOnes;
            }

            if (SubPage2 != null)
            {
                SubPage2.Encode();
                txBuffer[3] = SubPage2.SubPageNumber;
                txBuffer[6] = BitManipulation.GetByte0(SubPage2.DataField);
                txBuffer[7] = BitManipulation.GetByte1(SubPage2.DataField);
            }
            else
            {
                txBuffer[3] = SubPage.InvalidSubPageNumber;
                txBuffer[6] = DataPage.ReservedOnes;
                txBuffer[7] = DataPage.ReservedOnes;
            }
        }

        /// <summary>
        /// Writes into the existing SubPage1 and SubPage2 objects, so both must be assigned
        /// beforehand. Bytes 2 and 3 are not read.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            SubPage1.DataField = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            SubPage1.Decode();

            SubPage2.DataField = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
            SubPage2.Decode();
        }

        /// <summary>
        /// Reads only bytes 4 and 5, so the second sub page is left untouched.
        /// </summary>
        public void DecodeSubPage1(byte[] rxBuffer)
        {
            SubPage1.DataField = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            SubPage1.Decode();
        }

        public void DecodeSubPage2(byte[] rxBuffer)
        {
            SubPage2.DataField = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
            SubPage2.Decode();
        }
    }
}
