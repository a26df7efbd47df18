/*
 * Provides the generic get/set parameters page, number 0x02, in which byte 1 selects a subpage.
 * Encode writes the page and subpage numbers and fills bytes 2 to 7 with reserved ones for
 * subclasses to overwrite. Decode reads nothing.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("Standard Get/Set Paramters Page")]
    public class GetSetParametersPage : DataPage, IConstructWithParameter
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 0x02; } }

        private byte subpageNumber;
        [DisplayName("Subpage Number")]
        public virtual byte SubpageNumber { get { return subpageNumber; } }

        public GetSetParametersPage()
        {
        }

        /// <summary>
        /// Receives the subpage through IConstructWithParameter. The parameterless constructor
        /// leaves it at 0, and a subclass that overrides SubpageNumber ignores this value.
        /// </summary>
        public GetSetParametersPage(byte subpage)
        {
            subpageNumber = subpage;
        }

        /// <summary>
        /// Returns 1, the buffer index where Encode writes SubpageNumber.
        /// </summary>
        public byte GetRxBufferLocation()
        {
            return 1;
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = SubpageNumber;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = DataPage.ReservedOnes;
            txBuffer[5] = DataPage.ReservedOnes;
            txBuffer[6] = DataPage.ReservedOnes;
            txBuffer[7] = DataPage.ReservedOnes;
        }

        public override void Decode(byte[] rxBuffer)
        {
        }
    }
}
