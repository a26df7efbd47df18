/*
 * Fixed message texts for channel setup, open, close and unassign failures, plus a generic error
 * prefix.
 */
namespace MelmeTec.Profiles.Components
{
    static class Strings
    {
        /// <summary>
        /// Error and FailChannelConfig end in a colon and a space, so they read as prefixes for
        /// further text; the other strings are complete messages.
        /// </summary>
        internal const string Error = "Error: ";
        internal const string FailChannelConfig = "Channel Configuration Failure: ";
        internal const string FailSetRfFrequency = "Channel Configuration Failure: Set RF Frequency";
        internal const string FailSetChannelPeriod = "Channel Configuration Failure: Set Channel Period";
        internal const string FailSetProximityBin = "Channel Configuration Failure: Set Proximity Search";
        internal const string FailLpSearchTimeout = "Channel Configuration Failure: Set Low Priority Search Timeout";
        internal const string FailHpSearchTimeout = "Channel Configuration Failure: Set High Priority Search Timeout";
        internal const string FailAssignChannel = "Channel Configuration Failure: Assign Channel";
        internal const string FailSetChannelId = "Channel Configuration Failure: Set Channel ID";
        internal const string FailSetChannelTxPower = "Channel Configuration Failure: Set Channel Transmit Power";
        internal const string FailOpenChannel = "Channel Configuration Failure: Open Channel";
        /// <summary>
        /// The close and unassign texts do not carry the configuration-failure prefix that the
        /// setup messages above use.
        /// </summary>
        internal const string FailCloseChannel = "Channel Close Failure";
        internal const string FailUnassignChannel = "Channel Unassign Failure";
    }
}
