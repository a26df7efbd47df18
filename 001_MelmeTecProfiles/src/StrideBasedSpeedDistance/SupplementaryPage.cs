/*
 * A data page whose page number is supplied at construction instead of fixed, and which carries
 * nothing else.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    public class SupplementaryPage : BaseDataPage, IConstructWithParameter
    {
        private byte pageNumber;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return pageNumber; }
        }

        /// <summary>
        /// Internal, so only code in this assembly can create one with a given number.
        /// </summary>
        internal SupplementaryPage(byte dataPageNumber)
        {
            pageNumber = dataPageNumber;
        }

        public byte GetRxBufferLocation()
        {
            return 0;
        }
    }
}
