using System.ComponentModel;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// Describes a <see cref="DataPage"/> that is used as a supplmentary page in an ANT+ device profile, which must mantain proper page ordering
    /// as defined in the ANT+ device profile's Common Data Pages document
    /// </summary> 
    public interface ICommandSharedPage
    {
        /// <summary>
        /// Gets the Data Page Number
        /// </summary>
        [DisplayName("Data Page Number")]
        byte DataPageNumber { get; }

        /// <summary>
        /// Gets or set the toggle bit used for synchronizing the pages in a CommandSharedPage sequence. Although automatically 
        /// set by the tx scheduler, can be set manually for testing purposes
        /// </summary>
        [DisplayName("Synchronization")]
        byte Synchronization { get; set; }
            
        /// <summary>
        /// Gets or sets this page's group.
        /// </summary>
        [DisplayName("Group")]
        byte Group { get; set; }

        /// <summary>
        /// Gets or sets this page's sequence number.
        /// </summary>
        [DisplayName("Sequence Number")]
        byte SequenceNumber { get; set; }

        /// <summary>
        /// Gets or sets the shared address. Default is 0 for master. Must be between 1 and 255.
        /// </summary>
        [DisplayName("Shared Address")]
        byte SharedAddress
        { get; set; }


        /// <summary>
        /// Writes the page into the given transmit buffer.
        /// </summary>
        void Encode(byte[] txBuffer);

        /// <summary>
        /// Handles the Decoding of ANT data contents into usable fields within the page
        /// </summary>
        /// <param name="rxBuffer">the encoded ANT data buffer to be decoded</param>
        void Decode(byte[] rxBuffer);
    }
}
