using System;
using System.Collections.Generic;
using System.Linq;
using ANT_Managed_Library;
using static ANT_Managed_Library.ANT_ReferenceLibrary;
using MelmeTec.Types;
using Action = System.Action;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// This class wraps a ANT channel to support broadcast master connections and is primarily intended to be used by the profile library
    /// </summary>
    internal class BroadcastAntMaster<T> : IMasterChannel, ISender, ILogSource, IDisposable where T : struct, IConvertible
    {
        /// <summary>
        /// Channel status
        /// </summary>
        internal enum State
        {
            Closed,
            // Not connected
            Tracking // Connected and sending messages
        } ;

        internal State ChannelState => channelState;

        /// <summary>
        /// Event to notify listeners that the channel is ready to load data to be transmitted in the background.
        /// If no handlers are defined, the last used transfer message will be repeated.
        /// </summary>
        /// <remarks>The event is provided the channel event that triggered it for detailed handling purposes</remarks>
        public event Action<ANTEventID> ReloadTransmitBuffer = delegate { };

        /// <summary>
        /// Event to notify listeners that a data message was received
        /// </summary>
        public event Action<byte[]> ReceivedDataPacket = delegate { };

        /// <summary>
        /// Event to notify listeners that a burst transfer has completed.
        /// </summary>
        /// <remarks>Event provides a byte array of the burst or partial burst received and a status code for the burst that was received.</remarks>
        public event Action<byte[], bool> ReceivedBurstTransfer = delegate { };

        #region Private members

        internal ChannelType channelType = ChannelType.BASE_Master_Transmit_0x10;

        private bool disposed;
        private readonly MasterChannelParameters<T> channelParams;
        private readonly ANT_Channel antChannel;
        private readonly Network antNetwork;

        internal int DebugStream { get; set; }
        internal string ChannelDescriptor { get; set; }
        public ILogger Log { get; set; }

        private State channelState;

        // For burst transfers, to preload the data to test if the entire message will fit.
        private List<byte> transferBuffer;
        private byte[] burstBuffer;

        #endregion

        internal BroadcastAntMaster(MasterChannelParameters<T> channelParameters, ANT_Channel channel, Network network)
        {
            channelParams = channelParameters;
            antChannel = channel;
            antNetwork = network;
            antChannel.channelResponse += HandleAntResponses;
            DebugStream = 0;
            ChannelDescriptor = "";
        }

        #region Public Functions

        public void Open()
        {
            if (channelState != State.Closed)
                return;

            SwitchToTracking();
        }

        public void Close()
        {
            SwitchToClosed();
        }

        public void Dispose()
        {
            Dispose(true);
        }
        protected void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                antChannel.channelResponse -= HandleAntResponses;
            }

            disposed = true;
        }

        /// <summary>
        /// Broadcast a Standard Broadcast message to the channel
        /// </summary>
        /// <param name="payload">Byte array of payload to send (must be 8 bytes)</param>
        public void SendBroadcastData(byte[] payload)
        {
            if (payload.Length < 8)
                throw new ArgumentException("Payload length should be 8 bytes");

            if (ChannelState != State.Tracking)
            {
                LogEvent("Unable to send message - channel is not open.");
                return;
            }

            // Only the first 8 bytes are sent; a longer payload is silently truncated. The shared
            // buffer is kept so the TX event handler can log what was last sent.
            Array.Copy(payload, transmitBuffer, 8);
            antChannel.sendBroadcastData(transmitBuffer);
        }

        /// <summary>
        /// Send an Acknowledged message to the paired slave.
        /// </summary>
        /// <param name="payload">Byte array of payload to send (must be 8 bytes)</param>        
        public MessagingReturnCode SendAcknowledgedData(byte[] payload)
        {
            if (payload.Length < 8)
                throw new ArgumentException("Payload length should be 8 bytes");

            if (ChannelState != State.Tracking)
            {
                LogEvent("Unable to send message - channel is not open.");
                return MessagingReturnCode.Cancelled;
            }

            Array.Copy(payload, transmitBuffer, 8);
            // Waits up to 500 ms for the acknowledgement result.
            return antChannel.sendAcknowledgedData(transmitBuffer, 500);
        }

        /// <summary>
        /// Send a Burst message to the paired slave. 
        /// Multiple functions of the underlying advanced burst ANT messaging are supported by the burst length of the payload
        /// 8 bytes - Standard ANT data message, burst of 1 packet
        /// 16, 24, 32 bytes - Standard advanced burst data message, burst of 2, 3 or 4 packets respectively
        /// 40, 48 bytes - Standard advanced burst data with optional extended packet sizes (burst of up to 6 packets)
        /// </summary>
        /// <param name="payload">Byte array of payload to send (length must be multiple of 8)</param>        
        public MessagingReturnCode SendBurstTransfer(byte[] payload)
        {
            // A burst needs at least two packets, so 8 bytes or fewer is rejected; single packets
            // go through the broadcast or acknowledged calls.
            if (payload.Length <= 8)
                throw new ArgumentException("Payload length should be larger than 8 bytes");
            if (payload.Length % 8 != 0)
                throw new ArgumentException("Payload length should be a multiple of 8 bytes");

            if (ChannelState != State.Tracking)
            {
                LogEvent("Unable to send message - channel is not open.");
                return MessagingReturnCode.Cancelled;
            }

            // A copy is kept so the completed or failed event can log the burst as sent, and so
            // the caller may reuse its array.
            burstBuffer = new byte[payload.Length];
            Array.Copy(payload, burstBuffer, payload.Length);
            return antChannel.sendBurstTransfer(burstBuffer, 500);
        }
        #endregion

        #region Private Functions

        private readonly byte[] transmitBuffer = new byte[8];

        /// <summary>
        /// Configuration steps must run in this order: assign, ID, frequency, period, optional
        /// power, then open; any failure throws and leaves the state unchanged.
        /// </summary>
        private void SwitchToTracking()
        {
            if (channelState == State.Tracking)
                return;

            try
            {
                //If the channel isn't configured
                if (channelState == State.Closed)
                {
                    if (
                        !antChannel.assignChannel(channelType, antNetwork.NetworkNumber,
                            500))
                        throw new Exception("Channel Configuration Failure: Assign Channel");

                    if (
                        !antChannel.setChannelID(channelParams.DeviceNumber, channelParams.UsePairingBit,
                            channelParams.DeviceType, channelParams.TransmissionType, 500))
                        throw new Exception("Channel Configuration Failure: Set Channel ID");

                    if (!antChannel.setChannelFreq(channelParams.RadioFrequency, 500))
                        throw new Exception("Channel Configuration Failure: Set RF Frequency");

                    if (!antChannel.setChannelPeriod(Convert.ToUInt16(channelParams.ChannelPeriod), 500))
                        throw new Exception("Channel Configuration Failure: Set Channel Period");

                    // Optional device feature, tells the ANT device to transmit at a certain RF power
                    if (antChannel.getParentDevice().getDeviceCapabilities().perChannelTransmitPower)
                    {
                        if (!antChannel.setChannelTransmitPower((TransmitPower)(int)channelParams.TransmitPower, 500))
                            throw new Exception("Channel Configuration Failure: Set Channel Transmit Power");
                    }

                    if (!antChannel.openChannel(500))
                        throw new Exception("Channel Configuration Failure: Open Channel");
                }

                // Clearing it drops any partial burst from an earlier session so it cannot be
                // joined to new data.
                transferBuffer = null;
                channelState = State.Tracking;
                LogEvent("Broadcasting...");
            }
            catch (Exception e)
            {
                // Errors are only logged, not rethrown, so Open returns normally even when the
                // channel did not open.
                LogEvent("Error: " + e.Message);

                // Release the channel so that a later open can assign it again.
                try
                {
                    antChannel.unassignChannel(500);
                }
                catch (Exception unassignError)
                {
                    LogEvent("Error: " + unassignError.Message);
                }
            }
        }

        private void SwitchToClosed()
        {
            if (channelState == State.Closed)
                return;

            try
            {
                // The status is checked because closeChannel is only needed while the channel is
                // still tracking; unassign is done either way.
                var status = antChannel.requestStatus(500);

                if (status.BasicStatus == BasicChannelStatusCode.TRACKING_0x3)
                {
                    // Closing gets a longer timeout than other commands, 2000 ms.
                    if (!antChannel.closeChannel(2000))
                        throw new Exception("Channel Close Failure - " + status.BasicStatus);
                }

                if (!antChannel.unassignChannel(500))
                    throw new Exception("Channel Unassign Failure - " + status.BasicStatus);

                channelState = State.Closed;
                LogEvent("Channel closed");
            }
            catch (Exception e)
            {
                LogEvent("Error: " + e.Message);
            }
        }

        private void HandleAntResponses(ANT_Response response)
        {
            // The first byte of the message contents is the channel number, so it is dropped
            // before logging and delivery.
            var contents = response.messageContents.Skip(1).ToArray();

            // Log the messages going out
            if (response.responseID == (int) ANTMessageID.RESPONSE_EVENT_0x40)
            {
                switch (response.getChannelEventCode())
                {
                    case ANTEventID.EVENT_TRANSFER_TX_COMPLETED_0x05:
                    case ANTEventID.EVENT_TRANSFER_TX_FAILED_0x06:
                        // Last transmitted message was either a burst transfer or an acknowledged message
                        if (burstBuffer != null)
                        {
                            LogAntMessage(Utils.DebugUtils.SerialDirection.Tx, (byte) ANTMessageID.BURST_DATA_0x50, burstBuffer.ToArray());
                            burstBuffer = null;
                        }
                        else
                        {
                            LogAntMessage(Utils.DebugUtils.SerialDirection.Tx, (byte) ANTMessageID.ACKNOWLEDGED_DATA_0x4F, transmitBuffer.ToArray());
                        }
                        break;
                    case ANTEventID.EVENT_TX_0x03:
                        // Last transmitted message was a standard broadcast
                        LogAntMessage(Utils.DebugUtils.SerialDirection.Tx, (byte) ANTMessageID.BROADCAST_DATA_0x4E,
                            transmitBuffer.ToArray());
                        break;
                }
            }
            // TX events are already logged as the outgoing broadcast above, so they are not logged
            // again as received.
            if (!(response.responseID == (int) ANTMessageID.RESPONSE_EVENT_0x40 && response.getChannelEventCode() == ANTEventID.EVENT_TX_0x03))
                LogAntMessage(Utils.DebugUtils.SerialDirection.Rx, response.responseID, contents);

            // Process messages
            if (response.responseID == (int) ANTMessageID.RESPONSE_EVENT_0x40)
            {
                var eventCode = response.getChannelEventCode();
                switch (eventCode)
                {
                    case ANTEventID.EVENT_TX_0x03:
                    case ANTEventID.EVENT_TRANSFER_TX_COMPLETED_0x05:
                    case ANTEventID.EVENT_TRANSFER_TX_FAILED_0x06:
                    case ANTEventID.EVENT_CHANNEL_COLLISION_0x09:
                        // Update the transmit buffer now that the data has been sent
                        ReloadTransmitBuffer(eventCode);
                        break;
                    case ANTEventID.EVENT_TRANSFER_RX_FAILED_0x04:
                        // A null response signals a failed burst, so any partial data is reported
                        // as incomplete.
                        ProcessBurst(null);
                        break;
                }
            }
            else if (response.responseID == (int) ANTMessageID.BROADCAST_DATA_0x4E ||
                     response.responseID == (int) ANTMessageID.ACKNOWLEDGED_DATA_0x4F)
            {
                // Process data messages
                ReceivedDataPacket(contents);
            }
            else if (response.responseID == (int) ANTMessageID.BURST_DATA_0x50)
            {
                ProcessBurst(response);
            }
        }

        private void ProcessBurst(ANT_Response response)
        {
            if (response != null)
            {
                var sequence = response.getBurstSequenceNumber();
                // Sequence 0 starts a new burst and resets the buffer; packets arriving with no
                // started buffer are dropped.
                if (sequence == 0)
                {
                    transferBuffer = new List<byte>();
                }
                if (transferBuffer != null)
                {
                    transferBuffer.AddRange(response.getDataPayload());
                    // Validate the message is complete
                    if (Utils.BitManipulation.GetBoolean(sequence, 2))
                    {
                        ReceivedBurstTransfer(transferBuffer.ToArray(), true);
                        transferBuffer = null;
                    }
                }
            }
            else
            {
                if (transferBuffer != null)
                {
                    // The buffer is cleared once reported, so a later failure event does not
                    // report the same data again.
                    ReceivedBurstTransfer(transferBuffer.ToArray(), false);
                    transferBuffer = null;
                }
            }
        }

        private void LogEvent(string printString)
        {
            var log = Log;
            if (log != null)
            {
                // With a descriptor the message is prefixed with it and the channel number.
                if (string.IsNullOrWhiteSpace(ChannelDescriptor))
                    log.LogEvent(printString);
                else
                    log.LogEvent($"{ChannelDescriptor} ({antChannel.getChannelNum()}) {printString}");
            }
        }

        private void LogAntMessage(Utils.DebugUtils.SerialDirection dir, byte response, byte[] message)
        {
            var log = Log;
            if (log != null)
            {
                // A DebugStream of 0 means the logger's default stream.
                if (DebugStream == 0)
                    log.LogAntMessage(Utils.DebugUtils.FormatMessage(dir, response, message));
                else
                    log.LogAntMessage(Utils.DebugUtils.FormatMessage(dir, response, message), DebugStream);
            }
        }
        #endregion
    }
}
