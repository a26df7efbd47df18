using System;
using System.ComponentModel;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// DataPage type wrapper around an unknown structure.
    /// </summary>
    public class ManufacturerSpecificPage : DataPage, IConstructWithParameter
    {
        private readonly byte page;
        /// <summary>
        /// Exposes the internal array itself, so callers can edit the page content in place.
        /// </summary>
        [DisplayName("Raw Content")] public byte[] RawContent => rawContent;
        private readonly byte[] rawContent = new byte[8];

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => page;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManufacturerSpecificPage"/> class.
        /// </summary>
        /// <param name="pageNumber">Manufacturer-specific data page number.</param>
        public ManufacturerSpecificPage(byte pageNumber)
        {
            page = pageNumber;
        }

        /// <summary>
        /// Specifies the byte in the ANT message that contains the data page number for retrieval by helper classes.
        /// </summary>
        public byte GetRxBufferLocation() { return 0; }

        /// <summary>
        /// Encode the payload values to the <paramref name="txBuffer"/> in a format specified by
        /// ANT.
        /// </summary>
        /// <param name="txBuffer">Buffer to encode values to.</param>
        public override void Encode(byte[] txBuffer)
        {
            // Sends exactly the stored 8 bytes; the page number is not written separately and must
            // sit in RawContent.
            Array.Copy(RawContent, txBuffer, 8);
        }

        /// <summary>
        /// Decode values from the payload in a format specified by
        /// ANT and into this instance.
        /// </summary>
        /// <param name="rxBuffer">Payload of the ANT message. This buffer includes the data page number.</param>
        public override void Decode(byte[] rxBuffer)
        {
            // Needs at least 8 bytes in rxBuffer; the stored page number does not change even if
            // byte 0 differs.
            Array.Copy(rxBuffer, RawContent, 8);
        }
    }
}
