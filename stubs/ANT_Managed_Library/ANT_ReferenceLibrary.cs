// Stand-in for the ANT driver's reference constants: the message, event, channel-type, status,
// return-code and transmit-power enumerations, held by a class (reach them with `using static`).
namespace ANT_Managed_Library
{
    public class ANT_ReferenceLibrary
    {
        public enum ANTMessageID : byte
        {
            RESPONSE_EVENT_0x40 = 0x40,
            BROADCAST_DATA_0x4E = 0x4E,
            ACKNOWLEDGED_DATA_0x4F = 0x4F,
            BURST_DATA_0x50 = 0x50,
        }

        public enum ANTEventID : byte
        {
            EVENT_RX_SEARCH_TIMEOUT_0x01 = 0x01,
            EVENT_RX_FAIL_0x02 = 0x02,
            EVENT_TX_0x03 = 0x03,
            EVENT_TRANSFER_RX_FAILED_0x04 = 0x04,
            EVENT_TRANSFER_TX_COMPLETED_0x05 = 0x05,
            EVENT_TRANSFER_TX_FAILED_0x06 = 0x06,
            EVENT_CHANNEL_CLOSED_0x07 = 0x07,
            EVENT_RX_FAIL_GO_TO_SEARCH_0x08 = 0x08,
            EVENT_CHANNEL_COLLISION_0x09 = 0x09,
        }

        /// <summary>Bit 0x10 makes a master; 0 alone is a slave that receives.</summary>
        public enum ChannelType : byte
        {
            BASE_Slave_Receive_0x00 = 0x00,
            BASE_Master_Transmit_0x10 = 0x10,
            ADV_Shared_0x20 = 0x20,
        }

        public enum BasicChannelStatusCode : byte
        {
            UNASSIGNED_0x0 = 0,
            ASSIGNED_0x1 = 1,
            SEARCHING_0x2 = 2,
            TRACKING_0x3 = 3,
            SEARCHING = SEARCHING_0x2,
            TRACKING = TRACKING_0x3,
        }

        public enum MessagingReturnCode : byte
        {
            Fail = 0,
            Pass = 1,
            Cancelled = 3,
            FAIL = Fail,
            TX = Pass,
        }

        /// <summary>Only cast to from the channel parameters' byte; no member is named.</summary>
        public enum TransmitPower : byte
        {
        }
    }
}
