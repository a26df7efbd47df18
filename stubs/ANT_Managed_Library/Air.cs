// Stand-in for the radio medium between ANT devices: one in-process air that runs every open
// channel's period on one background thread, from a Stopwatch so periods do not drift.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ANT_Managed_Library
{
    internal static class Air
    {
        /// <summary>Guards every channel's state and the air itself.</summary>
        internal static readonly object Sync = new object();
        internal static readonly List<ANT_Channel> Open = new List<ANT_Channel>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static Thread scheduler;

        internal static long Now => clock.ElapsedTicks;

        internal static long Ticks(double seconds) => (long)(seconds * Stopwatch.Frequency);

        /// <summary>Puts an opened channel on the air (caller holds Sync).</summary>
        internal static void Add(ANT_Channel channel)
        {
            if (!Open.Contains(channel))
                Open.Add(channel);
            if (scheduler == null)
            {
                scheduler = new Thread(Run) { IsBackground = true, Name = "ANT air" };
                scheduler.Start();
            }
            Monitor.PulseAll(Sync);
        }

        internal static void Remove(ANT_Channel channel) => Open.Remove(channel);

        private static void Run()
        {
            lock (Sync)
            {
                while (true)
                {
                    foreach (var channel in Open.ToArray())
                    {
                        if (channel.Due <= Now)
                            channel.Tick(Now);
                    }
                    long next = long.MaxValue;
                    foreach (var channel in Open)
                        next = Math.Min(next, channel.Due);
                    if (next == long.MaxValue)
                        Monitor.Wait(Sync);
                    else if (next > Now)
                        Monitor.Wait(Sync, (int)Math.Ceiling((next - Now) * 1000.0 / Stopwatch.Frequency));
                }
            }
        }
    }
}
