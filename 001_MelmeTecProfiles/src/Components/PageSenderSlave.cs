using System;
using System.Collections.Generic;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// Encapsulates the requirements for sending a page as a broadcast, acknowledged, burst, or broadcast until acknowledged or timeout.
    /// </summary>
    internal class PageSenderSlave : Types.ILogSource
    {
        /// <summary>
        /// Represents the state of the page sender.
        /// </summary>
        private enum PageSenderState
        {
            /// <summary>
            /// The sender is presently idle.
            /// </summary>
            Idle,
            /// <summary>
            /// The sender is attempting to send a page or burst transfer.
            /// </summary>
            SendingPage
        }

        // State of the page sender
        private PageSenderState state;

        // Communications parameters / settings
        private readonly ISender messageSender;

        /// <summary>
        /// Implementation of ILogSource
        /// </summary>
        public Types.ILogger Log { get; set; }

        /// <summary>
        /// Encapsulates the page to send, communications parameters, and delegates for the page send request.
        /// </summary>
        private class SendRequest
        {
            public readonly byte RequestedNumberTx;
            public readonly bool UseAck;
            public readonly bool SendUntilAcked; // Send until acked or timeout
            public readonly DataPage PageToSend;
            public readonly Action<bool> CompletedRequest;

            public SendRequest(DataPage page, bool ack, byte numberTx, bool untilAcked, Action<bool> onCompleted)
            {
                PageToSend = page;
                UseAck = ack;
                RequestedNumberTx = numberTx;
                SendUntilAcked = untilAcked;
                CompletedRequest = onCompleted;
            }
        }
        /// <summary>
        /// Null while idle; AttemptSend and Done dereference it, so they must only run while a
        /// request is active.
        /// </summary>
        private SendRequest activeSendRequest;

        // Page and communications state variables
        private byte resendCount;
        /// <summary>
        /// Requests waiting behind the active one, served in arrival order by Done.
        /// </summary>
        private readonly Queue<SendRequest> pageQueue = new Queue<SendRequest>();

        internal bool IsBusy
        {
            get
            {
                return state == PageSenderState.SendingPage;
            }
        }

        /// <summary>
        /// Guards state, resendCount, activeSendRequest and the queue; SendPage, HandleReceive and
        /// CancelPendingSends all take it before touching them.
        /// </summary>
        protected readonly object StateLock = new object();

        /// <summary>
        /// Initialize a new page sender.
        /// </summary>
        /// <param name="sender">The module to be used to send data.</param>
        internal PageSenderSlave(ISender sender)
        {
            messageSender = sender;
        }

        /// <summary>
        /// Request a page to be sent. If a previous request is still in the middle of being fulfilled, behavior is controlled by the jumpQueue parameter.
        /// </summary>
        /// <param name="page">The page to send.</param>
        /// <param name="ack">If true, will be sent as an acknowledged page. False is broadcast page.</param>
        /// <param name="numberTx">The number of times to transmit the page. A value of zero sends the page indefinitely until acked or timeout is true.</param>
        /// <param name="untilAcked">Will send until acked, or to the limit of the number specified during initialization.</param>
        /// <param name="jumpQueue">If true, and an existing transfer is in progress, will truncate the transfer and send this page instead.</param>
        /// <param name="onComplete">A callback invoked when this request has been decommissioned. Parameter is true if an acknowledged page was successfully sent.</param>
        internal void SendPage(DataPage page, bool ack = true, byte numberTx = 1, bool untilAcked = false, bool jumpQueue = false, Action<bool> onComplete = null)
        {
            lock (StateLock)
            {
                var newRequest = new SendRequest(page, ack, numberTx, untilAcked, onComplete);

                // A jumping request replaces the active one without calling its completion
                // callback, and the queue is kept, so queued pages still follow.
                if (jumpQueue || (pageQueue.Count == 0 && state == PageSenderState.Idle)) // send page immediately
                {
                    activeSendRequest = newRequest;
                    UpdateResendCount();
                    state = PageSenderState.SendingPage;
                }
                else // queue page to send
                {
                    pageQueue.Enqueue(newRequest);
                    // Setting SendingPage here keeps HandleReceive driving transmissions until the
                    // queue drains.
                    state = PageSenderState.SendingPage;
                    LogEvent("... queueing tx");
                    return;
                }

                // Sends the first copy immediately; every further copy is triggered by a receive
                // through HandleReceive.
                AttemptSend();
            }
        }

        /// <summary>
        /// Will process received data for info on whether a requested acknowledged page is still being waiting for, or if device is ready to receive new data.
        /// </summary>
        /// <param name="data">Recieved data to process.</param>
        internal void HandleReceive(byte[] data)
        {
            lock (StateLock)
            {
                // While idle there is nothing active, so AttemptSend would dereference a null
                // request.
                if (state == PageSenderState.Idle)
                    return;

                // One transmission per received message paces resends to the channel rate.
                AttemptSend();
            }
        }

        /// <summary>
        /// Immediately discontinue attempting to send any pages.
        /// </summary>
        internal void CancelPendingSends()
        {
            lock (StateLock)
            {
                // Callbacks of the dropped active and queued requests are never invoked.
                state = PageSenderState.Idle;
                resendCount = 0;
                activeSendRequest = null;
                pageQueue.Clear();
            }
        }

        /// <summary>
        /// Attempt to send the page once. Resend count is decremented and checked to see if state needs to change.
        /// </summary>
        private void AttemptSend()
        {
            LogEvent(String.Format("... sent page {0}", activeSendRequest.PageToSend.DataPageNumber));
            // The buffer size follows the page's own length, so pages longer than 8 bytes yield a
            // buffer that is sent as a burst.
            var txBuffer = new byte[activeSendRequest.PageToSend.DataPageLength]; // In the run time of this program we can assume that all datapages have a fixed length
            activeSendRequest.PageToSend.Encode(txBuffer);

            if (activeSendRequest.UseAck)
            {
                ANT_Managed_Library.ANT_ReferenceLibrary.MessagingReturnCode response;

                if (activeSendRequest.PageToSend.DataPageLength > 8)
                    response = messageSender.SendBurstTransfer(txBuffer); // Responsible for breaking buffer into 8 byte chunks
                else
                    response = messageSender.SendAcknowledgedData(txBuffer);

                // Only until-acked requests look at the send result; other acknowledged sends just
                // count down.
                if (activeSendRequest.SendUntilAcked)
                {
                    // A TX result completes the request early, reporting success regardless of
                    // remaining count.
                    if (response == ANT_Managed_Library.ANT_ReferenceLibrary.MessagingReturnCode.TX) // done
                    {
                        LogEvent("Tx success");
                        Done(true);
                        return;
                    }
                    else if (response == ANT_Managed_Library.ANT_ReferenceLibrary.MessagingReturnCode.FAIL
                        && activeSendRequest.RequestedNumberTx == 0) // retry at least 2 more times
                        resendCount = 2;
                }
            }
            else
                messageSender.SendBroadcastData(txBuffer);

            // A count of zero from the request wraps this byte to 255 on the first send; otherwise
            // N requested copies end after N attempts. A FAIL with RequestedNumberTx zero resets
            // to 2 so the decrement leaves 1 more try each time, repeating indefinitely until TX.
            resendCount--;

            if (resendCount == 0)
            {
                // Completion is reported as false when the count runs out without a TX result.
                Done(false);
            }
        }

        private void UpdateResendCount()
        {
            // RequestedNumberTx is the number of attempts; zero without until-acked wraps on the
            // first decrement.
            resendCount = activeSendRequest.RequestedNumberTx;
            if (activeSendRequest.SendUntilAcked && activeSendRequest.RequestedNumberTx == 0)
                resendCount = 2; // This ensures 4Hz messaging continues until successfull ack, with a minimum of 2 attempts sent
        }

        /// <summary>
        /// The callback runs before the next request is dequeued, while still holding StateLock, so
        /// it must not expect to re-enter from another thread.
        /// </summary>
        private void Done(bool untilAckSuccess)
        {
            if (activeSendRequest.CompletedRequest != null)
            {
                activeSendRequest.CompletedRequest(untilAckSuccess);
            }

            if (pageQueue.Count == 0) // this means queue is empty
            {
                activeSendRequest = null;
                resendCount = 0;
                state = PageSenderState.Idle;
            }
            else
            {
                // The dequeued request is not sent here; its first copy goes out on the next
                // HandleReceive.
                activeSendRequest = pageQueue.Dequeue();
                UpdateResendCount();
                state = PageSenderState.SendingPage;
            }
        }

        #region private helper functions

        /// <summary>
        /// Pass a string to the Log module.
        /// </summary>
        /// <param name="printString">The string to be written to log.</param>
        private void LogEvent(string printString)
        {
            var logger = Log;
            if (logger != null)
                logger.LogEvent(printString);
        }
        #endregion
    }
}
