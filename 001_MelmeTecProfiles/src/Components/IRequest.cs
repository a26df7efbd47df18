using System.ComponentModel;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// Describes a <see cref="DataPage"/> that asks another ANT+ device to transmit a certain page. 
    /// </summary>
    public interface IRequest
    {
        /// <summary>
        /// Gets or sets the first of two special descriptor bytes that can be used to add more abstraction/context to a request.
        /// If masterSettings user DescriptorByte1, DescriptorByte2 should be defined using values found in table 7-1 of the ANT+ Device Profile Common Data Pages document.
        /// </summary>
        [DisplayName("Descriptor Byte 1")]
        byte DescriptorByte1 { get; set; }

        /// <summary>
        /// Gets or sets the second of two special descriptor bytes that can be used to add more abstraction/context to a request.
        /// if masterSettings user DescriptorByte1, DescriptorByte 2 should be defined using values found in table 7-1 of the ANT+ Device Profile Common Data Pages document.
        /// </summary>
        [DisplayName("Descriptor Byte 2")]
        byte DescriptorByte2 { get; set; }

        /// <summary>
        /// Gets or sets the value to specify the number of times the the requested page should be transmitted. 
        /// This can specify a number of times 0x00 to 0x04, or 0xFF for continual until new request
        /// </summary>
        [DisplayName("Number of Times to Transmit Requested Page")]
        byte RequestedNumberTx { get; set; }

        /// <summary>
        /// Gets or sets whether or not Acknowledged Transfers are allowed for specific pages. 
        /// </summary>
        [DisplayName("Use Acknowledged Messages (if possible)")]
        bool UseAck { get; set; }

        /// <summary>
        /// Gets or sets the Requested Page Number
        /// </summary>
        [DisplayName("Requested Page Number")]
        byte RequestedPageNumber { get; set; }

        /// <summary>
        /// Gets or sets the Type of Command this request should be
        /// </summary>
        [DisplayName("Command Type")]
        Common.Common.CommandType CommandType { get; set; }
    }
}
