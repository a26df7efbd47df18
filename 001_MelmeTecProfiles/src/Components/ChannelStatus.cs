namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// Used to Track the current state of the ANT Device
    /// </summary>
    public enum ChannelStatus
    {
        /// <summary>
        /// Order is the declared enum order, so integer values are 0, 1 and 2.
        /// </summary>
        Closed, Searching, Tracking
    }
}
