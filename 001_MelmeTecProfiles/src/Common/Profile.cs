/*
 * Base for profiles: subclasses supply their channel numbers and a Close step, while this class
 * routes log output. Events logged before a logger is set are cached and replayed by
 * FlushEventLog. ANT messages logged while no logger is set are dropped rather than cached.
 * Assigning Log also pushes the logger to every source in LogSources at that moment.
 */
using System.Collections.Generic;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Components
{
  /// <summary>
  /// The base profile class
  /// Contains the base logic for a profile:
  ///   Channel numbers
  ///   Logging
  /// </summary>
  public abstract class Profile : BindableObject, IUsesAntChannels
  {
    #region Fields and Properties

    /// <summary>
    /// Holds events logged while no logger is set, in arrival order, until FlushEventLog runs.
    /// </summary>
    private readonly List<string> logEventCache = new List<string>();

    private ILogger log;

    public abstract byte[] ChannelNumbers { get; }

    internal List<ILogSource> LogSources = new List<ILogSource>();

    internal abstract void Close();

    /// <summary>
    /// This setter is write-only. Only sources already in LogSources are given the logger; sources
    /// added later do not get it from this setter.
    /// </summary>
    internal ILogger Log
    {
      set
      {
        log = value;
        foreach (var item in LogSources)
        {
          item.Log = value;
        }
      }
    }

    #endregion

    internal void LogEvent(string printString)
    {
      var mlog = log;
      if (mlog != null)
      {
        mlog.LogEvent(printString);
      }
      else
      {
        logEventCache.Add(printString);
      }
    }

    internal void LogAntMessage(DebugUtils.SerialDirection dir, byte response, byte[] message)
    {
      var mlog = log;
      if (mlog != null)
      {
        mlog.LogAntMessage(DebugUtils.FormatMessage(dir, response, message));
      }
    }

    internal void LogAntMessage(DebugUtils.SerialDirection dir, byte response, byte[] message, int channel)
    {
      var mlog = log;
      if (mlog != null)
      {
        mlog.LogAntMessage(DebugUtils.FormatMessage(dir, response, message), channel);
      }
    }

    internal void FlushEventLog()
    {
      if (logEventCache.Count > 0)
      {
        var mlog = log;
        if (mlog != null)
        {
          foreach (var message in logEventCache)
            mlog.LogEvent(message);
        }
        // The cache is cleared even when no logger is set, so flushing without a logger discards
        // the cached events.
        logEventCache.Clear();
      }
    }
  }
}
