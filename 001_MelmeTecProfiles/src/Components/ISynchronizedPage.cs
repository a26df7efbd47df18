using System.ComponentModel;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// Describes a <see cref="DataPage"/> that has a toggle bit that is flipped for each new page, and used to determine whether or not the 
    /// pages are distinct for identification (and can be discluded as duplicates) within the receiver/masterSettings
    /// </summary>
    interface ISynchronizedPage
    {
        /// <summary>
        /// Gets or set the toggle bit used for synchronizing the pages in a CommandSharedPage sequence. Although automatically set by the TxScheduler or MasterChannel, 
        /// can be set manually for testing.
        /// </summary>
        [DisplayName("Synchronization")]
        byte Synchronization { get; set; }
    }
}
