using System;
using System.Diagnostics;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// Provides a simulation engine that represents notional events that occur at a fixed
    /// interval on a monotonic timebase. On each update call, the engine will provide
    /// a decision matrix that informs which events to update with new values.
    /// </summary>
    internal class EventSimulatorEngine
    {
        internal struct SimulatorResults
        {
            internal double ElapsedEvents;
            internal double ElapsedTime;
            internal double IntervalLength;
            internal double EventLatency;
        }

        private readonly Stopwatch stopWatch;
        /// <summary>
        /// Time in milliseconds of the last whole event; advances only in whole intervals.
        /// </summary>
        private double lastEventTime;
        private long currentTime;

        internal EventSimulatorEngine()
        {
            stopWatch = new Stopwatch();
        }

        internal void Start()
        {
            currentTime = 0;
            lastEventTime = 0;
            stopWatch.Restart();
        }

        internal void Stop()
        {
            stopWatch.Stop();
        }

        internal SimulatorResults Next(double eventInterval)
        {
            SimulatorResults results = new SimulatorResults();

            var previousTime = currentTime;
            currentTime = stopWatch.ElapsedMilliseconds;

            results.IntervalLength = currentTime - previousTime;
            // Only whole intervals count; e.g. 620 ms since the last event at a 250 ms interval
            // gives 2 events.
            results.ElapsedEvents = Math.Floor((currentTime - lastEventTime) / eventInterval);
            results.ElapsedTime = results.ElapsedEvents * eventInterval;

            // Advancing by whole event time keeps remainders for later calls; e.g. 500 of 620 ms,
            // leaving latency 120.
            lastEventTime += results.ElapsedTime;
            results.EventLatency = currentTime - lastEventTime;

            return results;
        }
    }
}
