using System;

namespace MelmeTec.Types
{
    /// <summary>
    /// A time in seconds since UTC midnight 00:00 1 January 1990, or since system start when below <see cref="MinTime"/>.
    /// </summary>
    public class Timestamp
    {
        private static readonly DateTime Epoch = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Values below this (0x10000000 s, mid 1998) count as seconds since system start.
        /// </summary>
        public static uint MinTime = 0x10000000;

        public uint Value { get; }

        public Timestamp(uint value)
        {
            Value = value;
        }

        /// <summary>
        /// The time of day as given, UTC or local, counted from the epoch.
        /// </summary>
        public Timestamp(DateTime time)
        {
            Value = (uint)(time - Epoch).TotalSeconds;
        }

        public static Timestamp Now()
        {
            return new Timestamp(DateTime.UtcNow);
        }

        public static Timestamp LocalNow()
        {
            return new Timestamp(DateTime.Now);
        }

        public override string ToString()
        {
            if (Value < MinTime)
                return Value + " s since system start";
            return Epoch.AddSeconds(Value).ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
