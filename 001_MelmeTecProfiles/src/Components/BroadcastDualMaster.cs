/*
 * Runs one ANT master channel that broadcasts on the network's frequency and, on request,
 * alternates each transmission between that frequency and a second one with its own device type.
 * Public calls and the channel response handler share channelState and the toggle fields under
 * stateLock. Open must come first. OpenSecondDataStream works only from Tracking,
 * CloseSecondDataStream returns to Tracking, and Close releases the channel. In dual mode each
 * transmit event flips the frequency and channel ID, then raises the reload event for the stream
 * about to transmit. Incoming data is routed by the device type that was active before the flip.
 */
using System;
using System.Linq;
using System.Threading;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using ANT_Managed_Library;
using static ANT_Managed_Library.ANT_ReferenceLibrary;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// Broadcast Master channel that can broadcast the same data packet on two different radio frequencies.
    /// </summary>
    /// <seealso cref="IMasterChannel" />
    internal class BroadcastDualMaster : IMasterChannel
    {
        /// <summary>
        /// Internal channel state.
        /// </summary>
        internal enum State
        {
            Closed,
            Tracking,
            TrackingDual
        }

        private bool disposed;

        /// <summary>
        /// The events start with empty delegates, so the handler can raise them without null checks
        /// even when nobody has subscribed.
        /// </summary>
        public event Action<ANTEventID> ReloadPrimaryTransmitBuffer = delegate { };
        public event Action<ANTEventID> ReloadSecondaryTransmitBuffer = delegate { };

        public event Action<byte[]> ReceivedDataPacketOnPrimaryFrequency = delegate { };
        public event Action<byte[]> ReceivedDataPacketOnSecondaryFrequency = delegate { };

        public ILogger Log { get; set; }

        private readonly MasterChannelParameters<ushort> channelParams;
        private readonly ANT_Channel antChannel;
        private readonly Network antNetwork;

        /// <summary>
        /// Guards channelState and the toggle fields against the public methods and the response
        /// handler running at the same time. The handler takes this lock again inside itself, which
        /// is allowed because C# locks are reentrant.
        /// </summary>
        private object stateLock = new object();
        private State channelState;

        /// <summary>
        /// Holds the last payload passed to a send method. The response handler logs it when the
        /// matching transmit event arrives, so it must not be reused for anything else.
        /// </summary>
        private readonly byte[] transmitBuffer = new byte[8];

        // State variables used to track current channel configuration
        private byte currentDeviceType;
        /// <summary>
        /// Device type of the stream that transmitted before the last toggle. Received packets and
        /// logged Rx messages are attributed to this stream, not to currentDeviceType.
        /// </summary>
        private byte receivingDeviceType;

        // Temporary variables used to store parameters for transaction in progress
        private byte alternateRadioFrequency;
        /// <summary>
        /// Stays set for the whole dual-mode session. ToggleChannelParameters reads it on every
        /// flip.
        /// </summary>
        private byte alternateDeviceType;
        /// <summary>
        /// Zero means no transmit event has been seen since entering dual mode.
        /// </summary>
        private byte previousChannelEvent;

        internal BroadcastDualMaster(MasterChannelParameters<ushort> channelParameters, ANT_Channel channel, Network network)
        {
            channelParams = channelParameters;
            antChannel = channel;
            antNetwork = network;

            // Subscribed for the lifetime of the instance and removed only in Dispose.
            antChannel.channelResponse += HandleAntResponses;
        }

        public void Open()
        {
            lock (stateLock)
            {
                if (channelState == State.Closed)
                {
                    SwitchToTracking();
                }
            }
        }

        public void OpenSecondDataStream(byte radioFrequency, byte deviceType)
        {
            lock (stateLock)
            {
                // Reusing the primary frequency is rejected. A request made while closed or
                // already in dual mode is silently dropped by SwitchToDualTracking, so changing
                // the second stream needs CloseSecondDataStream first.
                if (radioFrequency != antNetwork.RadioFrequency)
                {
                    SwitchToDualTracking(radioFrequency, deviceType);
                }
                else
                {
                    LogEvent("Invalid radio frequency requested. Ignoring request.");
                }
            }
        }

        public void CloseSecondDataStream()
        {
            lock (stateLock)
            {
                if (channelState == State.TrackingDual)
                {
                    SwitchToTracking();
                }
            }
        }

        public void Close()
        {
            lock (stateLock)
            {
                SwitchToClosed();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposes the <see cref="ANT_Managed_Library.ANT_Channel"/> channel in use by this instance.
        /// </summary>
        /// <param name="disposing">The managed object is in the process of being disposed. Used by Dispose().</param>
        protected void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                // Detaching stops this instance from reacting to channel responses. The radio
                // channel itself is not closed or unassigned here.
                antChannel.channelResponse -= HandleAntResponses;
            }

            disposed = true;
        }

        /// <summary>
        /// Broadcast data to slave channels.
        /// </summary>
        /// <param name="payload">ANT message payload. Must be 8 bytes.</param>
        public void SendBroadcastData(byte[] payload)
        {
            // Payloads longer than 8 bytes are accepted, but only their first 8 bytes are sent.
            if (payload.Length < 8)
            {
                throw new ArgumentException("Payload length should be 8 bytes");
            }

            Array.Copy(payload, transmitBuffer, 8);
            antChannel.sendBroadcastData(transmitBuffer);
        }

        /// <summary>
        /// Send an acknowledged message.
        /// </summary>
        /// <returns>A response code detailing the success or failure of the transmission.</returns>
        public MessagingReturnCode SendAcknowledgedData(byte[] payload)
        {
            if (payload.Length < 8)
            {
                throw new ArgumentException("Payload length should be 8 bytes");
            }

            Array.Copy(payload, transmitBuffer, 8);
            return antChannel.sendAcknowledgedData(transmitBuffer, 500);
        }

        /// <summary>
        /// Send a transmission burst. Not supported for this message type.
        /// </summary>
        /// <returns>A response code detailing the success or failure of the transmission.</returns>
        public MessagingReturnCode SendBurstTransfer(byte[] payload)
        {
            // Always throws, whatever the payload.
            throw new NotSupportedException();
        }

        /// <summary>
        /// From Closed this runs the full assign, configure and open sequence. From TrackingDual it
        /// only restores the primary channel ID, frequency and period on the already open channel.
        /// </summary>
        private void SwitchToTracking()
        {
            if (channelState == State.Tracking)
            {
                return;
            }

            try
            {
                if (channelState == State.Closed)
                {
                    if (!antChannel.assignChannel(ChannelType.BASE_Master_Transmit_0x10, antNetwork.NetworkNumber, 500))
                        throw new Exception("Channel Configuration Failure: Assign Channel");

                    if (!antChannel.setChannelID(channelParams.DeviceNumber, channelParams.UsePairingBit, channelParams.DeviceType,
                                                        channelParams.TransmissionType, 500))
                        throw new Exception("Channel Configuration Failure: Set Channel ID");

                    if (!antChannel.setChannelFreq(antNetwork.RadioFrequency, 500))
                        throw new Exception("Channel Configuration Failure: Set RF Frequency");

                    if (!antChannel.setChannelPeriod(Convert.ToUInt16(channelParams.ChannelPeriod), 500))
                        throw new Exception("Channel Configuration Failure: Set Channel Period");

                    // Transmit power is set only when the device reports per-channel power
                    // support. Otherwise this step is skipped and is not treated as a failure.
                    if (antChannel.getParentDevice().getDeviceCapabilities().perChannelTransmitPower
                        && !antChannel.setChannelTransmitPower((TransmitPower)channelParams.TransmitPower, 500))
                        throw new Exception("Channel Configuration Failure: Set Channel Transmit Power");

                    if (!antChannel.openChannel(500))
                        throw new Exception("Channel Configuration Failure: Open Channel");
                }
                else if (channelState == State.TrackingDual)
                {
                    // Undoes what ToggleChannelParameters and the halved period changed. The
                    // channel stays assigned and open.
                    if (!antChannel.setChannelID(channelParams.DeviceNumber, channelParams.UsePairingBit, channelParams.DeviceType,
                                                        channelParams.TransmissionType, 500))
                        throw new Exception("Channel Configuration Failure: Set Channel ID");

                    if (!antChannel.setChannelFreq(antNetwork.RadioFrequency, 500))
                        throw new Exception("Channel Configuration Failure: Set RF Frequency");

                    if (!antChannel.setChannelPeriod(Convert.ToUInt16(channelParams.ChannelPeriod), 500))
                        throw new Exception("Channel Configuration Failure: Set Channel Period");

                    LogEvent("Exit dual mode...");
                }

                // Both device types are reset to the primary one, so in Tracking the logging and
                // the routing of received data all use the primary stream.
                currentDeviceType = channelParams.DeviceType;
                receivingDeviceType = channelParams.DeviceType;

                channelState = State.Tracking;
                LogEvent("Broadcasting...");
            }
            catch (Exception ex)
            {
                // Any step failing leaves channelState unchanged, so a later call retries from the
                // same state; a channel assigned before the failing step is released, so that
                // call can assign it again.
                LogEvent("Error: " + ex.Message);
                if (channelState == State.Closed)
                    antChannel.unassignChannel(500);
            }
        }

        private void SwitchToDualTracking(byte radioFrequency, byte deviceType)
        {
            // Only Tracking can enter dual mode. From Closed there is no open channel, and from
            // TrackingDual the toggle fields are already in use.
            if (channelState != State.Tracking)
            {
                return;
            }

            try
            {
                // Save current values for transaction
                alternateRadioFrequency = radioFrequency;
                alternateDeviceType = deviceType;
                // Cleared so the first reload after entering dual mode receives its own event
                // code, as traced in the response handler.
                previousChannelEvent = 0;

                // Toggle into mode to follow 2nd frequency and device type
                ToggleChannelParameters();

                // Halve channel period to run dual streams at normal rate
                if (!antChannel.setChannelPeriod(Convert.ToUInt16(channelParams.ChannelPeriod / 2), 500))
                    throw new Exception("Channel Configuration Failure: Set Channel Period");

                // State changes only after the period is halved. If any step throws, the state
                // stays Tracking, although the frequency and ID may already be switched.
                channelState = State.TrackingDual;
                LogEvent("Enter dual mode...");
            }
            catch (Exception ex)
            {
                LogEvent("Error: " + ex.Message);
            }
        }

        private void SwitchToClosed()
        {
            if (channelState == State.Closed)
            {
                return;
            }

            try
            {
                // Only a channel reported as tracking is closed first. Unassign is attempted in
                // either case.
                ANT_ChannelStatus status = antChannel.requestStatus(500);
                if (status.BasicStatus == BasicChannelStatusCode.TRACKING_0x3)
                    if (!antChannel.closeChannel(1000))
                        throw new Exception("Channel Close Failure - " + status.BasicStatus);

                // If unassign fails, channelState stays unchanged, so a later Close tries again.
                if (!antChannel.unassignChannel(500))
                    throw new Exception("Channel Unassign Failure - " + status.BasicStatus);

                channelState = State.Closed;
                LogEvent("Channel closed");
            }
            catch (Exception ex)
            {
                LogEvent("Error: " + ex.Message);
            }
        }

        private void HandleAntResponses(ANT_Response response)
        {
            lock (stateLock)
            {
                // Drops the leading byte of the message contents. The rest is what is logged and
                // handed to the receive events.
                byte[] payload = response.messageContents.Skip(1).ToArray();
                var messageId = (ANTMessageID)response.responseID;

                if (messageId == ANTMessageID.RESPONSE_EVENT_0x40)
                {
                    var code = response.getChannelEventCode();
                    if (code == ANTEventID.EVENT_TRANSFER_TX_COMPLETED_0x05 || code == ANTEventID.EVENT_TRANSFER_TX_FAILED_0x06)
                    {
                        // Logging happens before the toggle below, so currentDeviceType still
                        // names the stream whose transmission this event completes.
                        LogAntMessage(currentDeviceType, DebugUtils.SerialDirection.Tx, (byte)ANTMessageID.ACKNOWLEDGED_DATA_0x4F, transmitBuffer.ToArray());
                        LogAntMessage(currentDeviceType, DebugUtils.SerialDirection.Rx, (byte)response.responseID, payload);
                    }
                    else if (code == ANTEventID.EVENT_TX_0x03)
                    {
                        LogAntMessage(currentDeviceType, DebugUtils.SerialDirection.Tx, (byte)ANTMessageID.BROADCAST_DATA_0x4E, transmitBuffer.ToArray());
                    }
                }

                // Transmit events have already been logged above
                if (response.responseID != (byte)ANTMessageID.RESPONSE_EVENT_0x40 ||
                    (response.getChannelEventCode() != ANTEventID.EVENT_TX_0x03 &&
                     response.getChannelEventCode() != ANTEventID.EVENT_TRANSFER_TX_COMPLETED_0x05 &&
                     response.getChannelEventCode() != ANTEventID.EVENT_TRANSFER_TX_FAILED_0x06))
                {
                    // Each response not already logged as a transmit event is logged as received,
                    // tagged with the stream currently credited with incoming data.
                    LogAntMessage(receivingDeviceType, DebugUtils.SerialDirection.Rx, response.responseID, payload);
                }

                if (response.responseID == (byte)ANTMessageID.RESPONSE_EVENT_0x40)
                {
                    var code = response.getChannelEventCode();
                    if (code == ANTEventID.EVENT_TX_0x03 || code == ANTEventID.EVENT_TRANSFER_TX_COMPLETED_0x05 ||
                        code == ANTEventID.EVENT_TRANSFER_TX_FAILED_0x06 || code == ANTEventID.EVENT_CHANNEL_COLLISION_0x09)
                    {
                        lock (stateLock)
                        {
                            if (channelState == State.TrackingDual)
                            {
                                try
                                {
                                    // Each transmit, acknowledge or collision event ends one slot.
                                    // Flipping here points the next slot at the other stream
                                    // before its reload event fires.
                                    ToggleChannelParameters();
                                }
                                catch (Exception ex)
                                {
                                    LogEvent("Error: " + ex.Message);
                                    // A failed flip raises no reload event for this slot and
                                    // leaves previousChannelEvent as it was.
                                    return;
                                }

                                // Reload events receive the code one step behind, which is the
                                // event that ended that same stream's previous slot. Example: the
                                // events run e1 (secondary sent), e2 (primary sent), e3. The
                                // reloads are then Primary(e1), since the first slot gets its own
                                // code, then Secondary(e1), then Primary(e2).
                                if (previousChannelEvent == 0)
                                    previousChannelEvent = (byte)code;

                                // After the flip, currentDeviceType names the stream that
                                // transmits next, so that stream is asked for data.
                                if (currentDeviceType == channelParams.DeviceType)
                                {
                                    ReloadPrimaryTransmitBuffer(((ANTEventID)previousChannelEvent));
                                }
                                else
                                {
                                    ReloadSecondaryTransmitBuffer(((ANTEventID)previousChannelEvent));
                                }

                                previousChannelEvent = (byte) code;
                            }
                            else
                            {
                                // Outside dual mode there is no alternation, so the primary stream
                                // is reloaded with the event code as it arrives.
                                ReloadPrimaryTransmitBuffer(code);
                            }
                        }
                    }
                }
                else if (response.responseID == (byte)ANTMessageID.BROADCAST_DATA_0x4E ||
                    response.responseID == (byte)ANTMessageID.ACKNOWLEDGED_DATA_0x4F)
                {
                    lock (stateLock)
                    {
                        if (channelState == State.TrackingDual)
                        {
                            // receivingDeviceType was set to the stream that transmitted before
                            // the last flip, so replies are credited to that stream.
                            if (receivingDeviceType == channelParams.DeviceType)
                            {
                                ReceivedDataPacketOnPrimaryFrequency(payload);
                            }
                            else
                            {
                                ReceivedDataPacketOnSecondaryFrequency(payload);
                            }
                        }
                        else
                        {
                            ReceivedDataPacketOnPrimaryFrequency(payload);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles between the radio frequency and device type. Delay ensures that state has been successfully
        /// set before sending the next message.
        /// </summary>
        /// <exception cref="Exception">Channel Configuration Failure: Set RF Frequency</exception>
        /// <exception cref="Exception">Channel Configuration Failure: Set Channel ID</exception>
        private void ToggleChannelParameters()
        {
            Thread.Sleep(5);

            byte radioFrequency = antNetwork.RadioFrequency;

            if (currentDeviceType == channelParams.DeviceType)
            {
                radioFrequency = alternateRadioFrequency;
                currentDeviceType = alternateDeviceType;
                receivingDeviceType = channelParams.DeviceType;
            }
            else
            {
                currentDeviceType = channelParams.DeviceType;
                receivingDeviceType = alternateDeviceType;
            }

            // Throws on failure; the response handler catches and logs it.
            if (!antChannel.setChannelFreq(radioFrequency, 500))
                throw new Exception("Channel Configuration Failure: Set RF Frequency");

            if (!antChannel.setChannelID(channelParams.DeviceNumber, channelParams.UsePairingBit, currentDeviceType,
                channelParams.TransmissionType, 500))
                throw new Exception("Channel Configuration Failure: Set Channel ID");
        }

        private void LogEvent(string printString)
        {
            Log?.LogEvent(printString);
        }

        private void LogAntMessage(byte deviceType, DebugUtils.SerialDirection dir, byte response, byte[] message)
        {
            Log?.LogAntMessage($"<DT{deviceType:D3}> {DebugUtils.FormatMessage(dir, response, message)}");
        }
    }
}
