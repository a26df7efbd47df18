using System;

namespace MelmeTec.Types
{
    /// <summary>
    /// Turns a device's rolling counter into a running total. The total starts at the first raw sample.
    /// </summary>
    internal class Accumulator<T> where T : struct
    {
        private bool started;
        private ulong lastRaw;

        /// <summary>
        /// The unwrapped total.
        /// </summary>
        internal ulong Value { get; private set; }

        /// <summary>
        /// The change since the previous sample; 0 for the first sample after a reset.
        /// </summary>
        internal ulong Delta { get; private set; }

        /// <summary>
        /// Adds a sample of a counter that rolls over after T's maximum value.
        /// </summary>
        internal void Accumulate(T raw)
        {
            Accumulate(raw, (T)typeof(T).GetField("MaxValue").GetValue(null));
        }

        /// <summary>
        /// Adds a sample of a counter that rolls over after maxValue.
        /// </summary>
        internal void Accumulate(T raw, T maxValue)
        {
            var sample = Convert.ToUInt64(raw);
            if (!started)
            {
                started = true;
                Delta = 0;
                Value = sample;
            }
            else
            {
                var range = Convert.ToUInt64(maxValue) + 1;
                Delta = (sample + range - lastRaw) % range;
                Value += Delta;
            }
            lastRaw = sample;
        }

        internal void Reset()
        {
            started = false;
            Value = 0;
            Delta = 0;
        }
    }
}
