/*
 * Answers incoming page requests with the page to send back, or null when nothing should be sent,
 * logging each decision through Log. ANT-FS session requests only raise AntfsSessionRequested.
 * Data page requests are first checked against the enabled command types. They are then answered,
 * in this order, from registered pages, from a subpaged page built out of registered subpages, or
 * from a profile-specific handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MelmeTec.Profiles.Common;
using MelmeTec.Utils;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Components
{
  internal class PageRequestee : ILogSource
  {
    #region Definitions

    /// <summary>
    /// Pairs a registered page or subpage with an optional condition; a null condition means it can
    /// always be sent.
    /// </summary>
    private class Requestable<T> where T : class
    {
      internal readonly T RequestableData;
      internal readonly Func<bool> CheckOkToSend;

      internal Requestable(T whatToSend, Func<bool> conditionToSend)
      {
        RequestableData = whatToSend;
        CheckOkToSend = conditionToSend;
      }
    }

    #endregion

    #region Fields and Properties

    private readonly Dictionary<byte, Requestable<DataPage>> requestablePages = new Dictionary<byte, Requestable<DataPage>>();
    private readonly Dictionary<byte, Requestable<SubPage>> requestableSubPages = new Dictionary<byte, Requestable<SubPage>>();
    private readonly Dictionary<byte, Func<byte, byte, DataPage>> customRequests = new Dictionary<byte, Func<byte, byte, DataPage>>();

    private bool subPagesEnabled;
    private byte subPageNumberToSend;

    /// <summary>
    /// Each flag gates one request type. All default to false, so those requests are refused until
    /// a flag is set.
    /// </summary>
    internal bool AntfsRequestEnabled, DataPageRequestEnabled, SlaveDataPageRequestEnabled;

    public ILogger Log
    {
      get;
      set;
    }

    /// <summary>
    /// Empty default delegate so raising it needs no null check.
    /// </summary>
    internal event Action AntfsSessionRequested = () => { };

    #endregion

    #region Methods

    internal void AddPage(DataPage pageToSendOnRequest, Func<bool> conditionToSend = null)
    {
      // A duplicate number is ignored, so the first registration for a page number wins; the other
      // Add methods behave the same way.
      if (!requestablePages.ContainsKey(pageToSendOnRequest.DataPageNumber))
        requestablePages.Add(pageToSendOnRequest.DataPageNumber, new Requestable<DataPage>(pageToSendOnRequest, conditionToSend));
    }

    internal void AddSubPage(SubPage subPageToSend, Func<bool> conditionToSend = null)
    {
      if (!requestableSubPages.ContainsKey(subPageToSend.SubPageNumber))
        requestableSubPages.Add(subPageToSend.SubPageNumber, new Requestable<SubPage>(subPageToSend, conditionToSend));
    }

    internal void AddProfileSpecificRequest(byte pageNumber, Func<byte, byte, DataPage> processRequest)
    {
      if (!customRequests.ContainsKey(pageNumber))
        customRequests.Add(pageNumber, processRequest);
    }

    internal void EnableSubPages(byte subPageNumber)
    {
      // Only a request whose page number equals this value is answered with a subpaged page.
      subPageNumberToSend = subPageNumber;
      subPagesEnabled = true;
    }

    internal DataPage HandleRequest(IRequest request)
    {
      // These stay "Unknown" unless the subpage branch looks them up, for example when a custom
      // handler returns a subpaged page.
      string subPageName1 = "Unknown";
      string subPageName2 = "Unknown";
      if (request.CommandType == Common.Common.CommandType.RequestAntFs)
      {
        LogEvent("ANT-FS session requested");

        if (!AntfsRequestEnabled)
        {
          LogEvent("ANT-FS not supported");
          return null;
        }
        // Only page 67 is accepted for an ANT-FS session request; any other number returns null
        // without raising the event.
        if (request.RequestedPageNumber != 67)
        {
          LogEvent("Invalid page number " + request.RequestedPageNumber + " requested");
          return null;
        }

        // A transmit count or acknowledged mode is only logged as ignored; the session is still
        // requested.
        if (request.RequestedNumberTx != 0)
        {
          LogEvent("Remote device requested number of times to transmit page is not valid for ANT-FS session request. Ignoring this field.");
        }

        if (request.UseAck)
        {
          LogEvent("Remote device requested replies using acknowledged messages, which is not supported. Broadcast messaging will be used");
        }
        AntfsSessionRequested();

        return null;
      }

      if (request.CommandType == Common.Common.CommandType.RequestDataPage ||
                         request.CommandType == Common.Common.CommandType.RequestDataPageFromSlave)
      {
        LogEvent("Data page " + request.RequestedPageNumber + " requested. ");

        if ((request.CommandType == Common.Common.CommandType.RequestDataPage &&
             !DataPageRequestEnabled) ||
            (request.CommandType == Common.Common.CommandType.RequestDataPageFromSlave &&
             !SlaveDataPageRequestEnabled))
        {
          LogEvent("Command Type " + request.CommandType + " not supported");
          return null;
        }

        // A count of 0 is only accepted with acknowledged sending, where it means send until
        // acknowledged.
        if (request.RequestedNumberTx == 0 && !request.UseAck)
        {
          LogEvent("Remote device requested the page to be broadcast 0 times. Ignoring request.");
          return null;
        }

        if (request.UseAck)
        {
          var tempString = "Acknowledged data type requested";
          if (request.RequestedNumberTx == 0)
            tempString += " (send until acknowledged)";
          LogEvent(tempString);
        }

        string pageName;
        var returnPage = getRequested(request.RequestedPageNumber, requestablePages, out pageName);

        if (returnPage == null)
        {
          // Each subpage is looked up from a descriptor byte. The page is returned when at least
          // one subpage resolves.
          if (subPagesEnabled && request.RequestedPageNumber == subPageNumberToSend)
          {
            var returnPage2 = new SubPagedDataPage(request.RequestedPageNumber);
            pageName = request.RequestedPageNumber + " (Subpage Data)";

            returnPage2.SubPage1 = getRequested(request.DescriptorByte1, requestableSubPages, out subPageName1);
            returnPage2.SubPage2 = getRequested(request.DescriptorByte2, requestableSubPages, out subPageName2);

            if (returnPage2.SubPage1 == null && returnPage2.SubPage2 == null)
            {
              LogEvent(" Requested Subpages: " + subPageName1 + " and " + subPageName2);

              LogEvent("No valid subpages to send. Ignoring request");
            }
            else
            {
              returnPage = returnPage2;
            }
          }
          else if(!pageName.Contains("feature not supported"))
          {
            // Custom handlers are skipped when the page is registered but its condition refused
            // it, which is detected through the "feature not supported" name set by getRequested.
            // Example: page 80 registered with a false condition yields "80 (feature not
            // supported)" and is ignored.
            returnPage = GetCustomRequest(request.RequestedPageNumber, request.DescriptorByte1, request.DescriptorByte2, out pageName);

            if (returnPage == null)
            {
              LogEvent("Ignoring request for page " + pageName);
            }
          }
          else
            LogEvent("Ignoring request for page " + pageName);
        }

        if (returnPage != null)
        {
          LogEvent("Requested Page: " + pageName);
          if (returnPage is SubPagedDataPage)
          {
            LogEvent(" Subpages: " + subPageName1 + " and " + subPageName2);
          }
          return returnPage;
        }
      }
      else
        LogEvent("Invalid command type requested. Ignoring request.");

      return null;
    }

    /// <summary>
    /// Returns the registered item when its condition allows, and always sets name for logging. The
    /// name is the number plus its display name, or "feature not supported" when the condition
    /// refuses, or "undefined" when absent. For subpages matching the invalid descriptor it is the
    /// fixed "255 (Invalid)" label.
    /// </summary>
    private T getRequested <T>(byte number, Dictionary<byte, Requestable<T>> table, out string name) where T : class
    {
      if (table.ContainsKey(number))
      {
        if(table[number].CheckOkToSend == null || table[number].CheckOkToSend())
        {
          var myReturnable = table[number].RequestableData;

          name = number.ToString(CultureInfo.InvariantCulture);
          var requestedPageDescriptor = AttributeHelper.GetDisplayNameString(myReturnable.GetType());

          if (requestedPageDescriptor != null)
            name += " (" + requestedPageDescriptor + ")";

          return myReturnable;
        }
        name = number + " (feature not supported)";
      }
      else if (typeof(T) == typeof(SubPage))
      {
        if (number == Common.Common.InvalidRequestedDescriptor)
          name = "255 (Invalid)";
        else
          name = number + " (undefined)";
      }
      else
        name = number + " (undefined)";

      return null;
    }

    private DataPage GetCustomRequest(byte number, byte descr1, byte descr2, out string name)
    {
      if (customRequests.ContainsKey(number))
      {
        // Both descriptor bytes go to the handler; a null result means it could not serve them.
        var myReturnable = customRequests[number](descr1, descr2);

        if (myReturnable != null)
        {
          name = number.ToString(CultureInfo.InvariantCulture);
          var requestedPageDescriptor = AttributeHelper.GetDisplayNameString(myReturnable.GetType());

          if (requestedPageDescriptor != null)
            name += " (" + requestedPageDescriptor + ")";

          return myReturnable;
        }
        name = number + " (feature not supported/invalid request parameters)";
      }
      else
        name = number + " (undefined)";

      return null;
    }

    protected void LogEvent(string printString)
    {
      // Read once so the null check and the call use the same logger.
      var log = Log;
      if (log != null)
        log.LogEvent(printString);
    }

    #endregion
  }
}
