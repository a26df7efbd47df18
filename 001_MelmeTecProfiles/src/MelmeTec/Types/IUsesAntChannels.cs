namespace MelmeTec.Types
{
    /// <summary>
    /// A type that can receive a set of ANT channels that it will use for its own purposes
    /// </summary>
    internal interface IUsesAntChannels
    {
        /// <summary>
        /// The ANT channel numbers that this type owns.
        /// </summary>
        byte[] ChannelNumbers
        { get; }
    }
}
