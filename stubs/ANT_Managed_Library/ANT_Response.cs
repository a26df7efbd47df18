// Stand-in for the ANT driver's message and status types: a received message or channel event,
// a channel's status and a channel's ID.
using static ANT_Managed_Library.ANT_ReferenceLibrary;

namespace ANT_Managed_Library
{
    /// <summary>A message from the radio: [channel (burst: | sequence &lt;&lt; 5), payload or 0x01 + event code].</summary>
    public class ANT_Response
    {
        public byte responseID;
        public byte[] messageContents;

        internal ANT_Response(ANTMessageID id, byte[] contents)
        {
            responseID = (byte)id;
            messageContents = contents;
        }

        public ANTEventID getChannelEventCode() => (ANTEventID)messageContents[2];

        public byte[] getDataPayload()
        {
            var payload = new byte[messageContents.Length - 1];
            System.Array.Copy(messageContents, 1, payload, 0, payload.Length);
            return payload;
        }

        /// <summary>0 on a burst's first packet, then 1..3 repeating; bit 0x04 marks the last.</summary>
        public byte getBurstSequenceNumber() => (byte)(messageContents[0] >> 5);
    }

    public struct ANT_ChannelStatus
    {
        public BasicChannelStatusCode BasicStatus;
    }

    public struct ANT_ChannelID
    {
        public ushort deviceNumber;
        public byte transmissionTypeID;
    }
}
