// Stand-in for a channel of the ANT USB radio: remembers its configuration and, once open, takes
// part in the shared air as a master (transmits once a period) or a slave (searches, tracks).
// Proximity and transmit power are accepted and not kept: every master reaches every slave. A
// shared slave's address is the first byte of its last broadcast; it is handed only master data
// whose first byte (a burst's first packet's) is that address or 0, for all.
using System;
using System.Collections.Generic;
using System.Linq;
using static ANT_Managed_Library.ANT_ReferenceLibrary;

namespace ANT_Managed_Library
{
    public class ANT_Channel
    {
        public event Action<ANT_Response> channelResponse;

        private readonly ANT_Device device;
        private readonly byte number;
        private BasicChannelStatusCode status;
        private ChannelType type;
        private byte networkNumber;
        private ushort deviceNumber;
        private byte deviceType;
        private byte transmissionType;
        private byte radioFrequency;
        private ushort period;
        private byte searchTimeout;
        private byte lowPrioritySearchTimeout;

        private byte[] payload;          // the channel's current broadcast, null until one is loaded
        private ANTEventID? pendingResult; // a master's ack/burst result, raised in place of its next EVENT_TX
        private ANT_Channel tracked;      // the master a slave tracks
        private long lastHeard, searchEnd;
        internal long Due;

        internal ANT_Channel(ANT_Device device, byte number)
        {
            this.device = device;
            this.number = number;
            Reset();
        }

        private bool IsMaster => ((byte)type & 0x10) != 0;
        private bool IsOpen => status == BasicChannelStatusCode.SEARCHING || status == BasicChannelStatusCode.TRACKING;
        private long PeriodTicks => Air.Ticks(period / 32768.0);

        public byte getChannelNum() => number;

        public ANT_Device getParentDevice() => device;

        public bool assignChannel(ChannelType channelType, byte netNumber, uint responseWaitTime) =>
            Configure(status == BasicChannelStatusCode.UNASSIGNED_0x0, () =>
            {
                type = channelType;
                networkNumber = netNumber;
                status = BasicChannelStatusCode.ASSIGNED_0x1;
            });

        public bool setChannelID(ushort deviceNumber, bool pairingEnabled, byte deviceTypeID, byte transmissionTypeID, uint responseWaitTime) =>
            Configure(true, () =>
            {
                this.deviceNumber = deviceNumber;
                deviceType = deviceTypeID;
                transmissionType = transmissionTypeID;
            });

        public bool setChannelFreq(byte RFFreqOffset, uint responseWaitTime) => Configure(true, () => radioFrequency = RFFreqOffset);

        public bool setChannelPeriod(ushort messagePeriod, uint responseWaitTime = 0) => Configure(true, () => period = messagePeriod);

        /// <summary>Units of 2.5 s; 255 searches forever.</summary>
        public bool setChannelSearchTimeout(byte searchTimeout, uint responseWaitTime) => Configure(true, () => this.searchTimeout = searchTimeout);

        public bool setLowPrioritySearchTimeout(byte searchTimeout, uint responseWaitTime = 0) => Configure(true, () => lowPrioritySearchTimeout = searchTimeout);

        public bool setProximitySearch(byte thresholdBin, uint responseWaitTime = 0) => Configure(true, () => { });

        public bool setChannelTransmitPower(TransmitPower transmitPower, uint responseWaitTime) => Configure(true, () => { });

        public bool openChannel(uint responseWaitTime) =>
            Configure(status == BasicChannelStatusCode.ASSIGNED_0x1, () =>
            {
                Due = Air.Now + PeriodTicks;
                if (IsMaster)
                    status = BasicChannelStatusCode.TRACKING;
                else
                    StartSearch();
                Air.Add(this);
            });

        public bool closeChannel(uint responseWaitTime) => Configure(IsOpen, Close);

        public bool unassignChannel(uint responseWaitTime) => Configure(status == BasicChannelStatusCode.ASSIGNED_0x1, Reset);

        public ANT_ChannelStatus requestStatus(uint responseWaitTime)
        {
            lock (Air.Sync)
            {
                if (device.Disposed)
                    throw new ObjectDisposedException("ANT_Device", "Channel status request failed");
                return new ANT_ChannelStatus { BasicStatus = status };
            }
        }

        /// <summary>A tracking slave gives its master's ID, any other channel its own.</summary>
        public ANT_ChannelID requestID(uint responseWaitTime)
        {
            lock (Air.Sync)
            {
                if (device.Disposed || status == BasicChannelStatusCode.UNASSIGNED_0x0)
                    throw new InvalidOperationException("Channel ID request failed");
                var source = status == BasicChannelStatusCode.TRACKING && tracked != null ? tracked : this;
                return new ANT_ChannelID { deviceNumber = source.deviceNumber, transmissionTypeID = source.transmissionType };
            }
        }

        /// <summary>A master's data for its next periods; a tracking slave's goes straight to its master.</summary>
        public bool sendBroadcastData(byte[] data)
        {
            lock (Air.Sync)
            {
                if (!IsOpen || device.Disposed) return false;
                payload = data.Take(8).ToArray();
                if (!IsMaster && Peer() is ANT_Channel master)
                    master.Raise(ANTMessageID.BROADCAST_DATA_0x4E, 0, payload);
                return true;
            }
        }

        public MessagingReturnCode sendAcknowledgedData(byte[] data, uint responseWaitTime) =>
            Transfer(ANTMessageID.ACKNOWLEDGED_DATA_0x4F, data, 8);

        public MessagingReturnCode sendBurstTransfer(byte[] data, uint responseWaitTime) =>
            Transfer(ANTMessageID.BURST_DATA_0x50, data, data.Length);

        /// <summary>Clears the channel to unassigned with the radio's default settings (caller holds Air.Sync or is constructing).</summary>
        internal void Reset()
        {
            Close();
            status = BasicChannelStatusCode.UNASSIGNED_0x0;
            type = ChannelType.BASE_Slave_Receive_0x00;
            networkNumber = 0;
            deviceNumber = 0;
            deviceType = 0;
            transmissionType = 0;
            radioFrequency = 66;
            period = 8192;
            searchTimeout = 10;
            lowPrioritySearchTimeout = 2;
        }

        /// <summary>One channel period has passed (called by the air, holding Air.Sync).</summary>
        internal void Tick(long now)
        {
            Due += PeriodTicks;
            if (Due <= now)
                Due = now + PeriodTicks;
            if (IsMaster)
            {
                if (pendingResult is ANTEventID result)
                {
                    // The acknowledged message or burst took this period's slot.
                    pendingResult = null;
                    RaiseEvent(result);
                    return;
                }
                if (payload != null)
                {
                    foreach (var slave in Air.Open.Where(s => s.Hears(this)).ToList())
                        slave.Receive(this, ANTMessageID.BROADCAST_DATA_0x4E, 0, payload, payload[0]);
                }
                RaiseEvent(ANTEventID.EVENT_TX_0x03);
            }
            else if (status == BasicChannelStatusCode.SEARCHING)
            {
                if (now >= searchEnd)
                {
                    Close();
                    RaiseEvent(ANTEventID.EVENT_RX_SEARCH_TIMEOUT_0x01);
                    RaiseEvent(ANTEventID.EVENT_CHANNEL_CLOSED_0x07);
                }
            }
            else if (now - lastHeard > PeriodTicks * 3 / 2)
            {
                RaiseEvent(ANTEventID.EVENT_RX_FAIL_0x02);
                if (now - lastHeard >= Air.Ticks(2))
                {
                    StartSearch();
                    RaiseEvent(ANTEventID.EVENT_RX_FAIL_GO_TO_SEARCH_0x08);
                }
            }
        }

        private bool Configure(bool allowed, Action apply)
        {
            lock (Air.Sync)
            {
                if (!allowed || device.Disposed) return false;
                apply();
                return true;
            }
        }

        private void Close()
        {
            if (IsOpen)
                status = BasicChannelStatusCode.ASSIGNED_0x1;
            Air.Remove(this);
            payload = null;
            pendingResult = null;
            tracked = null;
        }

        /// <summary>Search time is the high- plus the low-priority timeout; 255 in either is forever, 0 + 0 times out at once.</summary>
        private void StartSearch()
        {
            status = BasicChannelStatusCode.SEARCHING;
            tracked = null;
            searchEnd = searchTimeout == 255 || lowPrioritySearchTimeout == 255
                ? long.MaxValue
                : Air.Now + Air.Ticks((searchTimeout + lowPrioritySearchTimeout) * 2.5);
        }

        /// <summary>An open slave hears the master it tracks, or while searching any master whose ID matches (0 = any).</summary>
        private bool Hears(ANT_Channel master)
        {
            if (IsMaster || !IsOpen) return false;
            if (tracked != null) return tracked == master;
            return networkNumber == master.networkNumber && radioFrequency == master.radioFrequency
                && (deviceNumber == 0 || deviceNumber == master.deviceNumber)
                && (deviceType == 0 || deviceType == master.deviceType)
                && (transmissionType == 0 || transmissionType == master.transmissionType);
        }

        /// <summary>A slave hears a master's packet and keeps tracking it; the data goes up only if addressed to it.</summary>
        private void Receive(ANT_Channel master, ANTMessageID id, byte sequenceBits, IEnumerable<byte> data, byte address)
        {
            tracked = master;
            status = BasicChannelStatusCode.TRACKING;
            lastHeard = Air.Now;
            if (Addressed(address))
                Raise(id, sequenceBits, data);
        }

        /// <summary>A shared slave takes address 0 and the first byte of its last broadcast; any other channel takes all.</summary>
        private bool Addressed(byte address) => type != ChannelType.ADV_Shared_0x20 || address == 0 || address == payload?[0];

        /// <summary>The master a tracking slave follows, if it is still open.</summary>
        private ANT_Channel Peer() => status == BasicChannelStatusCode.TRACKING && tracked != null && tracked.IsOpen ? tracked : null;

        /// <summary>Sends an acknowledged message or a burst of 8-byte packets to the peer(s).</summary>
        private MessagingReturnCode Transfer(ANTMessageID id, byte[] data, int length)
        {
            lock (Air.Sync)
            {
                if (!IsOpen || device.Disposed) return MessagingReturnCode.Fail;
                var peers = IsMaster ? Air.Open.Where(s => s.tracked == this).ToList()
                    : Peer() is ANT_Channel master ? new[] { master }.ToList() : new List<ANT_Channel>();
                int reached = peers.Count(p => p.Addressed(data[0]));
                int packets = (length + 7) / 8;
                for (int i = 0; i < packets; i++)
                {
                    // Burst sequence in the channel byte's top bits: 0 first, then 1..3, 0x80 on the last.
                    int sequence = id != ANTMessageID.BURST_DATA_0x50 ? 0 : (i == 0 ? 0 : (i - 1) % 3 + 1) | (i == packets - 1 ? 4 : 0);
                    var packet = data.Skip(i * 8).Take(8);
                    foreach (var peer in peers)
                    {
                        if (IsMaster)
                            peer.Receive(this, id, (byte)(sequence << 5), packet, data[0]);
                        else
                            peer.Raise(id, (byte)(sequence << 5), packet);
                    }
                }
                var result = reached > 0 ? ANTEventID.EVENT_TRANSFER_TX_COMPLETED_0x05 : ANTEventID.EVENT_TRANSFER_TX_FAILED_0x06;
                if (IsMaster)
                    pendingResult = result;
                else
                    RaiseEvent(result);
                return reached > 0 ? MessagingReturnCode.Pass : MessagingReturnCode.Fail;
            }
        }

        private void RaiseEvent(ANTEventID code) =>
            Raise(ANTMessageID.RESPONSE_EVENT_0x40, 0, new byte[] { 0x01, (byte)code });

        /// <summary>Queues a message for this channel's handlers on its device's event thread.</summary>
        private void Raise(ANTMessageID id, byte sequenceBits, IEnumerable<byte> data)
        {
            var response = new ANT_Response(id, new[] { (byte)(number | sequenceBits) }.Concat(data).ToArray());
            device.Post(() => channelResponse?.Invoke(response));
        }
    }
}
