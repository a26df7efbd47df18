/*
 * Bundles one set of calculated heart rate values into a value type whose public fields can still
 * be changed after construction.
 */
namespace MelmeTec.Profiles.HeartRate
{
    /// <summary>
    /// Calculated heart rate values
    /// </summary>
    public struct HeartRateData
    {
        public byte HeartRate;
        public double RrInterval;
        public ulong TotalHeartBeatCount;
        public ulong TotalHeartBeatEventTime;

        /// <summary>
        /// Internal, so code outside the assembly can only start from the default struct with every
        /// field zero.
        /// </summary>
        internal HeartRateData(byte heartRate, double rrInterval, ulong eventCount, ulong eventTime)
        {
            HeartRate = heartRate;
            RrInterval = rrInterval;
            TotalHeartBeatCount = eventCount;
            TotalHeartBeatEventTime = eventTime;
        }
    }
}
