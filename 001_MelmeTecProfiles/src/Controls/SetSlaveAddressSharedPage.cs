using System.ComponentModel;

using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Page 0 has no content beyond the shared address in byte 0. Bytes 2 to 7 are always sent as
    /// reserved zeroes.
    /// </summary>
    public class SetSlaveAddressSharedPage : SharedDataPage
    {
        /// <summary>
        /// Device’s data page number
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// <see cref="DataPage.Encode(byte[])"/>
        /// </summary>
        /// <param name="txBuffer"> <see cref="DataPage.Encode(byte[])"/></param>
        public override void Encode(byte[] txBuffer)
        {
            /* Shared Page Preamble */
            txBuffer[0] = SharedAddress;
            txBuffer[1] = DataPageNumber;
            txBuffer[2] = ReservedZeroes;
            txBuffer[3] = ReservedZeroes;
            txBuffer[4] = ReservedZeroes;
            txBuffer[5] = ReservedZeroes;
            txBuffer[6] = ReservedZeroes;
            txBuffer[7] = ReservedZeroes;
        }

        /// <summary>
        /// <see cref="DataPage.Decode(byte[])"/>
        /// </summary>
        /// <param name="rxBuffer"> <see cref="DataPage.Decode(byte[])"/></param>
        public override void Decode(byte[] rxBuffer)
        {
            /* Loaded Page Content */
            SharedAddress = rxBuffer[0];
        }
    }
}
