namespace MelmeTec.Types
{
    /// <summary>
    /// A simple logger interface for ANT (and Profiles) events
    /// </summary>
    internal interface ILogger
    {
        /// <summary>
        /// logs ANT events to indicates messages types on the wire and channel they were received on
        /// </summary>
        /// <param name="message"></param>
        void LogAntMessage(string message);

        /// <summary>
        /// Logs logical events related to the profile.
        /// </summary>
        /// <param name="Event"></param>
        void LogEvent(string Event);

        /// <summary>
        /// Fallback for messages that occurr at the channel level
        /// </summary>
        /// <param name="message"></param>
        /// <param name="channel"></param>
        void LogAntMessage(string message, int channel);
    }
}
