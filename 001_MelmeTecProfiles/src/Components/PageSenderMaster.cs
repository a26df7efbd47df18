using System.Collections.Generic;
using MelmeTec.Profiles.Common;
using MelmeTec.Types;
using ANT_Managed_Library;

namespace MelmeTec.Profiles.Components
{
  /// <summary>
  /// Sends outgoing pages one per transmit event. It keeps an active request plus a FIFO queue, and
  /// state changes happen under StateLock.
  /// </summary>
  internal class PageSenderMaster : ILogSource
  {
    #region Definitions

    private class SendRequest
    {
      public readonly byte RequestedNumberTx;
      public readonly bool UseAck;
      public readonly bool SendUntilAcked;

      public readonly DataPage PageToSend;

      public SendRequest(DataPage page, bool ack, byte numberTx, bool untilAcked)
      {
        PageToSend = page;
        UseAck = ack;
        RequestedNumberTx = numberTx;
        SendUntilAcked = untilAcked;
      }
    }

    private enum PageSenderState
    {
      Idle, SendingPage
    }

    #endregion

    #region Fields and Properties

    private PageSenderState state;
    protected readonly object StateLock = new object();
    private readonly Queue<SendRequest> pageQueue = new Queue<SendRequest>();
    private readonly ISender messageSender;
    private SendRequest activeSendRequest;

    private byte resendCount;
    public ILogger Log
    {
      get;
      set;
    }

    internal bool IsBusy
    {
      get { return state == PageSenderState.SendingPage; }
    }

    internal bool WaitToSendResponse
    {
      get;
      set;
    }

    #endregion


    #region Constructors

    internal PageSenderMaster(ISender sender)
    {
      messageSender = sender;
      WaitToSendResponse = false;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Sends the same message multiple times, decreasing the synchronization value on each send
    /// 
    /// Page is broadcast
    /// </summary>
    internal void SendSynchronizedPage<T>(T page) where T : SharedDataPage, ISynchronizedPage
    {
      // While WaitToSendResponse is set, SendPage only counts the page instead of transmitting it,
      // so the countdown copies go out on later transmit events. Each copy is sent once, counting
      // down to 0 inclusive.
      WaitToSendResponse = true;
      for (int i = page.Synchronization; i >= 0; i--)
      {
        LogEvent("Sending synchronized page: Countdown: " + i);
        // A copy is sent each time so that the queued pages keep their own synchronization value.
        var iClone = DataPage.CreateCopy(page) as ISynchronizedPage;
        // ReSharper disable once PossibleNullReferenceException
        iClone.Synchronization = (byte) i;

        SendPage(iClone as DataPage, false, 1, false, false);
        resendCount = 1;
      }
      WaitToSendResponse = false;
    }

    /// <summary>
    /// Queues up a message to send
    /// Once the queue is triggered, it will put new messages from the queue into the sender's buffer
    /// One message is sent per channel period
    /// </summary>
    /// <param name="page">Message to send</param>
    /// <param name="ack">Send message acknowledged, or broadcast?</param>
    /// <param name="numberTx">Number of times to send the message if sending broadcast</param>
    /// <param name="untilAcked">Should send until client is acknowledged by the client? Will ignore the numberTx parameter.</param>
    /// <param name="jumpQueue">Skip other messages and immediately send this message?</param>
    internal void SendPage(DataPage page, bool ack = true, byte numberTx = 1, bool untilAcked = false, bool jumpQueue = false)
    {
      var request = new SendRequest(page, ack, numberTx, untilAcked);

      lock (StateLock)
      {
        // With jumpQueue set, the active request is replaced even if one is still being sent, and
        // the old one is dropped while the queue is kept.
        if (jumpQueue || (pageQueue.Count == 0 && state == PageSenderState.Idle))
        {
          activeSendRequest = request;
          UpdateResendCount();

          state = PageSenderState.SendingPage;
        }
        else
        {
          pageQueue.Enqueue(request);
          state = PageSenderState.SendingPage;

          LogEvent("... queueing tx");

          // No need to send this time. HandleTransmit() will be continuously called until all the messages are sent.
          return;
        }

        if (WaitToSendResponse)
        {
          resendCount++;
        }
        else
          AttemptSend();
      }
    }

    /// <summary>
    /// Called from the profile when transmit events are received
    /// (Found in each profile in the case statements)
    /// Allows profile to be sender master
    /// </summary>
    internal virtual void HandleTransmit(ANT_Managed_Library.ANT_ReferenceLibrary.ANTEventID eventID)
    {
      lock (StateLock)
      {
        if (state == PageSenderState.Idle)
          return;

        //Assuming the messenger must have completed
        AttemptSend();
      }
    }

    /// <summary>
    /// Closes the queue and assures that no more data is sent by this instance.
    /// </summary>
    internal void CancelPendingSends()
    {
      lock (StateLock)
      {
        state = PageSenderState.Idle;
        resendCount = 0;
        activeSendRequest = null;
        pageQueue.Clear();
      }
    }

    /// <summary>
    /// Attempt to send a message
    /// Set the number of times to send the message
    /// It is alright to send a message multiple times; devices will toss out duplicate pages
    /// </summary>
    private void AttemptSend()
    {

      LogEvent("... sent page " + activeSendRequest.PageToSend.DataPageNumber);
      var page = new byte[8];
      activeSendRequest.PageToSend.Encode(page);
      if (activeSendRequest.UseAck)
      {
        var retVal = messageSender.SendAcknowledgedData(page);
        if (activeSendRequest.SendUntilAcked)
        {
          if (retVal == ANT_Managed_Library.ANT_ReferenceLibrary.MessagingReturnCode.Pass)
          {
            Done();
            return;
          }
          else if (retVal == ANT_Managed_Library.ANT_ReferenceLibrary.MessagingReturnCode.Fail)
          {
            // With send-until-acked and a count of 0, a failed send resets the counter to 2. The
            // decrement below brings it to 1, so it never reaches 0 and the page is retried on the
            // next transmit event.
            if (activeSendRequest.RequestedNumberTx == 0) // Hack alert ... '0' in a message means 'forever'
            {
              resendCount = 2;
            }
          }
        }
      }
      else
      {
        messageSender.SendBroadcastData(page);
      }

      // A count of 0 outside the until-acked case wraps to 255 here, so that many sends happen
      // before Done.
      resendCount--;
      if (resendCount == 0)
      {
        Done();
      }
    }

    private void UpdateResendCount()
    {
      resendCount = activeSendRequest.RequestedNumberTx;
      // Setting 2 for the "until acked" case keeps the counter above zero after the first
      // decrement. Only a passing acknowledged send ends it.
      if (activeSendRequest.SendUntilAcked && activeSendRequest.RequestedNumberTx == 0)
      {
        resendCount = 2;
      }
    }

    /// <summary>
    /// Clean-up step whenever page sending is done
    /// </summary>
    private void Done()
    {
      // Promotes the next queued request, so the following HandleTransmit sends it without another
      // SendPage call.
      lock (StateLock)
      {
        if (pageQueue.Count == 0)
        {
          activeSendRequest = null;
          resendCount = 0;
          state = PageSenderState.Idle;
        }
        else
        {
          activeSendRequest = pageQueue.Dequeue();
          UpdateResendCount();

          state = PageSenderState.SendingPage;
        }
      }
    }

    private void LogEvent(string printString)
    {
      var log = Log;
      if (log != null)
        log.LogEvent(printString);
    }

    #endregion
  }
}
