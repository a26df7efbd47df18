/*
 * Runs one ANT channel as a receiving slave: it configures and opens the channel, follows its
 * radio events through the Closed, Searching and Tracking states, and forwards received payloads
 * to subscribers. Open calls SwitchToSearching, which assigns and configures the channel only when
 * it is Closed. From then on, HandleAntResponses (hooked to the channel's response event in the
 * constructor) moves the state on as search timeouts, receive failures and data packets arrive.
 * Each state change raises ChannelStatusChanged, and the first data packet while Searching also
 * raises SensorFound with the master's ID. The send methods transmit only while Tracking.
 */
using System;
using System.Linq;
using ANT_Managed_Library;
using MelmeTec.Types;
using MelmeTec.Utils;


namespace MelmeTec.Profiles.Components
{
	/// <summary>
	/// T is the channel period's type; it goes through Convert.ToUInt16, so its value must fit 0 to
	/// 65535 or configuration fails.
	/// </summary>
	internal class BroadcastAntSlave<T> : ILogSource, ISender, IDisposable where T : struct, IConvertible
	{
		//Public Variables
		internal ChannelStatus ChannelState { get { return channelState; } }
		/// <summary>
		/// Zero logs ANT messages through the overload without a stream; any other value is passed
		/// as the stream number.
		/// </summary>
		internal int DebugStream { get; set; }
		/// <summary>
		/// When not blank, each logged event is prefixed with this text and the channel number.
		/// </summary>
		internal string ChannelDescriptor { get; set; }
		public ILogger Log { get; set; }
		/// <summary>
		/// Every event starts with an empty delegate so it can be raised without a null check, even
		/// with no subscriber.
		/// </summary>
		internal event Action<ushort, byte> SensorFound =
			delegate { };
		internal event Action<ChannelStatus> ChannelStatusChanged =
			delegate { };
		internal event Action<byte[]> ReceivedDataPacket =
			delegate { };

		//Protected Variables
		internal ANT_ReferenceLibrary.ChannelType channelType;

		//Private Variables
		private bool disposed = false;
		private readonly SlaveChannelParameters<T> channelParams;
		protected readonly ANT_Channel antChannel;
		private readonly Network antNetwork;
		private ChannelStatus channelState = ChannelStatus.Closed;
		/// <summary>
		/// Counts receive failures since the last data packet. It is reset by data and by a
		/// successful close.
		/// </summary>
		private byte consecutiveRxFails = 0;
		/// <summary>
		/// Threshold of failures before falling back to searching. It is reset to 8 or 4 from the
		/// channel period on each configuration.
		/// </summary>
		private byte maxRxFails = 8;


		internal BroadcastAntSlave(SlaveChannelParameters<T> channelParameters, ANT_Channel channel, Network network)
		{
			channelParams = channelParameters;
			antChannel = channel;
			antNetwork = network;
			antChannel.channelResponse += HandleAntResponses;
			// Without low-priority search support, the shared parameters object is changed so that
			// only the high-priority search timeout applies.
			if (antChannel.getParentDevice().getDeviceCapabilities().lowPrioritySearch == false)
			{
				channelParams.LowPrioritySearchTimeout = 0;
				channelParams.HighPrioritySearchTimeout = 12;
			}
			DebugStream = 0;
			ChannelDescriptor = "";
		}

		//Public Methods
		//
		public void SendBroadcastData(byte[] payload)
		{
			// Only payloads shorter than 8 bytes are rejected here.
			if (payload.Length < 8)
			{
				throw new ArgumentException("Payload length should be 8 bytes");
			}
			// Sending while Closed or Searching is logged and dropped rather than thrown.
			if (ChannelState != ChannelStatus.Tracking)
			{
				LogEvent("Unable to send message - channel is not open.");
				return;
			}

			LogAntMessage(DebugUtils.SerialDirection.Tx, (byte)ANT_ReferenceLibrary.ANTMessageID.BROADCAST_DATA_0x4E, payload.ToArray());
			antChannel.sendBroadcastData(payload);
		}

		public ANT_ReferenceLibrary.MessagingReturnCode SendAcknowledgedData(byte[] payload)
		{
			if (payload.Length < 8)
			{
				throw new ArgumentException("Payload length should be 8 bytes");
			}
			if (ChannelState != ChannelStatus.Tracking)
			{
				LogEvent("Unable to send message - channel is not open.");
				return ANT_ReferenceLibrary.MessagingReturnCode.Cancelled;
			}

			LogAntMessage(DebugUtils.SerialDirection.Tx, (byte)ANT_ReferenceLibrary.ANTMessageID.ACKNOWLEDGED_DATA_0x4F, payload.ToArray());
			// Blocks up to 1000 ms for the acknowledgement. Cancelled is only produced locally,
			// when the channel is not Tracking.
			return antChannel.sendAcknowledgedData(payload, 1000);
		}

		public ANT_ReferenceLibrary.MessagingReturnCode SendBurstTransfer(byte[] payload)
		{
			// Bursts need at least 16 bytes in whole multiples of 8: 24 passes, while 8 or 20
			// throws.
			if (payload.Length <= 8)
			{
				throw new ArgumentException("Payload length should be larger than 8 bytes");
			}
			if (payload.Length % 8 != 0)
			{
				throw new ArgumentException("Payload length should be a multiple of 8 bytes");
			}
			if (ChannelState != ChannelStatus.Tracking)
			{
				LogEvent("Unable to send message - channel is not open.");
				return ANT_ReferenceLibrary.MessagingReturnCode.Cancelled;
			}

			LogAntMessage(DebugUtils.SerialDirection.Tx, (byte)ANT_ReferenceLibrary.ANTMessageID.BURST_DATA_0x50, payload.ToArray());
			return antChannel.sendBurstTransfer(payload, 500);
		}

		public void Open()
		{
			// Ignored unless Closed, so calling Open while Searching or Tracking never
			// reconfigures the channel.
			if (channelState != ChannelStatus.Closed) { return; }
			SwitchToSearching();
		}

		public void Close()
		{
			SwitchToClosed();
		}

		//Interface Implementation
		public void Dispose()
		{
			Dispose(true);
		}

		//Protected Methods

		// This code added to correctly implement the disposable pattern.
		protected void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls do nothing after the first.
			if (disposed) { return; }
			if (disposing)
			{
				antChannel.channelResponse -= HandleAntResponses;
			}

			disposed = true;
		}

		//Private Methods
		private void SwitchToSearching()
		{
			if (channelState == ChannelStatus.Searching) { return; }
			try
			{
				// Full configuration runs only from Closed. From Tracking, the open channel is
				// left as it is and only the state and event change.
				if (channelState == ChannelStatus.Closed)
				{
					// Assign the channel parameters
					if (!antChannel.assignChannel(channelType, antNetwork.NetworkNumber, 500))
					{
						throw new Exception("Channel Configuration Failure: Assign Channel");
					}
					if (!antChannel.setChannelID(channelParams.DeviceNumber, channelParams.UsePairingBit, channelParams.DeviceType, channelParams.TransmissionType, 500))
					{
						throw new Exception("Channel Configuration Failure: Set Channel ID");
					}
					if (!antChannel.setChannelFreq(channelParams.RadioFrequency, 500))
					{
						throw new Exception("Channel Configuration Failure: Set RF Frequency");
					}
					// An out-of-range period throws here and is caught below like any other
					// configuration failure.
					if (!antChannel.setChannelPeriod(Convert.ToUInt16(channelParams.ChannelPeriod), 500))
					{
						throw new Exception("Channel Configuration Failure: Set Channel Period");
					}
					// Shorter periods tolerate more consecutive misses: a period of 8192 gives 8,
					// and 32768 gives 4.
					if (Convert.ToUInt16(channelParams.ChannelPeriod) < 9000)
					{
						maxRxFails = 8;
					}
					else { maxRxFails = 4; }
					// The && means features the device does not report are skipped, not treated as
					// failures.
					if (antChannel.getParentDevice().getDeviceCapabilities().ProximitySearch && !antChannel.setProximitySearch(channelParams.ProximityBin, 500))
					{
						throw new Exception("Channel Configuration Failure: Set Proximity Search");
					}
					if (antChannel.getParentDevice().getDeviceCapabilities().lowPrioritySearch && !antChannel.setLowPrioritySearchTimeout(channelParams.LowPrioritySearchTimeout, 500))
					{
						throw new Exception("Channel Configuration Failure: Set Low Priority Search Timeout");
					}
					if (!antChannel.setChannelSearchTimeout(channelParams.HighPrioritySearchTimeout, 500))
					{
						throw new Exception("Channel Configuration Failure: Set High Priority Search Timeout");
					}
					if (!antChannel.openChannel(500))
					{
						throw new Exception("Channel Configuration Failure: Open Channel");
					}
				}

				channelState = ChannelStatus.Searching;
				ChannelStatusChanged(channelState);
				LogEvent("Searching for master device...");
			}
			catch (Exception e)
			{
				// Configuration failures are logged and not thrown. If this happens, the state
				// stays Closed, and the channel is unassigned so a later Open can assign it again.
				LogEvent("Error: " + e.Message);
				if (channelState == ChannelStatus.Closed) { antChannel.unassignChannel(500); }
			}
		}

		private void SwitchToClosed()
		{
			if (channelState == ChannelStatus.Closed) { return; }
			try
			{
				// closeChannel is sent only when the device reports Tracking or Searching. In any
				// other state only the unassign runs.
				ANT_ChannelStatus status = antChannel.requestStatus(500);
				if (status.BasicStatus == ANT_ReferenceLibrary.BasicChannelStatusCode.TRACKING_0x3 ||
				    status.BasicStatus == ANT_ReferenceLibrary.BasicChannelStatusCode.SEARCHING_0x2)
				{
					if (!antChannel.closeChannel(1000))
					{
						throw new Exception("Channel Close Failure - " + status.BasicStatus);
					}
				}
				// If close or unassign fails, the catch leaves the state unchanged, so a later
				// Close tries again.
				if (!antChannel.unassignChannel(500))
				{
					throw new Exception("Channel Unassign Failure - " + status.BasicStatus);
				}
				
				consecutiveRxFails = 0;
				channelState = ChannelStatus.Closed;
				ChannelStatusChanged(channelState);
				LogEvent("Channel closed");
			}
			catch (Exception e)
			{
				LogEvent("Error: " + e.Message);
			}
		}

		private void SwitchToTracking()
		{
			// The state changes before requestID, so the channel counts as Tracking even if the ID
			// request fails. Only SensorFound and the log line are lost.
			channelState = ChannelStatus.Tracking;
			ChannelStatusChanged(channelState);
			try
			{
				ANT_ChannelID id = antChannel.requestID(500);
				SensorFound(id.deviceNumber, id.transmissionTypeID);
				string debugstring = $"Connected to master device ({id.deviceNumber}/{id.transmissionTypeID})";
				LogEvent(debugstring);
			}
			catch (Exception e)
			{
				LogEvent("Unable to get ID of connected master device: " + e.Message);
			}
		}

		private void HandleAntResponses(ANT_Response response)
		{
			// The first byte of the message contents is dropped. Both the log and
			// ReceivedDataPacket get the remaining bytes.
			byte[] data = response.messageContents.Skip(1).ToArray();
			LogAntMessage(DebugUtils.SerialDirection.Rx, response.responseID, data);
			ANT_ReferenceLibrary.ANTMessageID messageID = (ANT_ReferenceLibrary.ANTMessageID)response.responseID;
			switch (messageID)
			{
				case ANT_ReferenceLibrary.ANTMessageID.RESPONSE_EVENT_0x40:
					ANT_ReferenceLibrary.ANTEventID eventID = response.getChannelEventCode();
					switch (eventID)
					{
						case ANT_ReferenceLibrary.ANTEventID.EVENT_RX_SEARCH_TIMEOUT_0x01:
							LogEvent("Search timeout!");
							// SwitchToClosed sets the state to Closed when it succeeds, so a later
							// channel-closed event does not restart the search.
							SwitchToClosed();
							break;
						case ANT_ReferenceLibrary.ANTEventID.EVENT_CHANNEL_CLOSED_0x07:
							// A channel-closed event goes back to searching only if the channel
							// was not closed on request. Because the state is not Closed here, the
							// open channel is not configured again.
							if (channelState != ChannelStatus.Closed) { SwitchToSearching(); }
							break;
						case ANT_ReferenceLibrary.ANTEventID.EVENT_RX_FAIL_GO_TO_SEARCH_0x08:
							SwitchToSearching();
							break;
						case ANT_ReferenceLibrary.ANTEventID.EVENT_RX_FAIL_0x02:
							consecutiveRxFails++;
							// With maxRxFails at 8, the eighth failure in a row without data goes
							// back to Searching.
							if (consecutiveRxFails >= maxRxFails) { SwitchToSearching(); }
							break;
					}
					break;
				case ANT_ReferenceLibrary.ANTMessageID.BROADCAST_DATA_0x4E:
				case ANT_ReferenceLibrary.ANTMessageID.ACKNOWLEDGED_DATA_0x4F:
				case ANT_ReferenceLibrary.ANTMessageID.BURST_DATA_0x50:
					// On the first packet while Searching, the tracking events fire before
					// ReceivedDataPacket delivers that same packet.
					if (channelState == ChannelStatus.Searching) { SwitchToTracking(); }
					consecutiveRxFails = 0;
					ReceivedDataPacket(data);
					break;
			}
		}

        private void LogEvent(string printString)
        {
            // Without a logger, logging does nothing, and nothing else depends on it.
            if (Log == null) return;
            if (string.IsNullOrWhiteSpace(ChannelDescriptor))
            {
                Log.LogEvent(printString);
            }
            else
            {
                // With descriptor "HR" on channel 0, this logs "HR (0) Search timeout!".
                Log.LogEvent($"{ChannelDescriptor} ({antChannel.getChannelNum()}) {printString}");
            }
        }

        private void LogAntMessage(DebugUtils.SerialDirection dir, byte response, byte[] message)
        {
            if (Log == null) return;
            // The message is formatted the same way in both branches. Only the overload used
            // differs.
            if (DebugStream == 0)
            {
                Log.LogAntMessage(DebugUtils.FormatMessage(dir, response, message));
            }
            else
            {
                Log.LogAntMessage(DebugUtils.FormatMessage(dir, response, message), DebugStream);
            }
        }

	}
}
