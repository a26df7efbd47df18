using System;
using System.Diagnostics;
using System.Threading;
using ANT_Managed_Library;
using MelmeTec.Types;
using Xunit;

// Every radio test shares the stand-in's one air, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Two radios on the stand-in's shared air: a profile's sensor (or device) on one,
    /// its display on the other, both on the ANT+ network.
    /// </summary>
    public sealed class Air : IDisposable
    {
        public readonly Network Network = new Network(0, new byte[8], 57);
        public readonly ANT_Device SensorRadio = new ANT_Device();
        public readonly ANT_Device DisplayRadio = new ANT_Device();

        public ANT_Channel SensorChannel => SensorRadio.getChannel(0);
        public ANT_Channel DisplayChannel => DisplayRadio.getChannel(0);

        /// <summary>Polls until the condition holds, for a few seconds at most.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        public void Dispose()
        {
            SensorRadio.Dispose();
            DisplayRadio.Dispose();
        }
    }
}
