namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    /// <summary>
    /// Aggregated distance & strides.
    /// </summary>
    public struct DistanceStridesData
    {
        /// <summary>
        /// The total strides.
        /// </summary>
        public ulong TotalStrides;
        
        /// <summary>
        /// The total time for these data.
        /// </summary>
        public double TotalTime;

        /// <summary>
        /// The total distance in meters.
        /// </summary>
        public double TotalDistance;

        /// <summary>
        /// Initializes a new instance of the <see cref="DistanceStridesData"/> struct.
        /// </summary>
        /// <param name="distance">The total distance in meters.</param>
        /// <param name="time">The total time in milliseconds.</param>
        /// <param name="strides">The total strides.</param>
        internal DistanceStridesData(double distance, double time, ulong strides)
        {
            this.TotalDistance = distance;
            this.TotalTime = time;
            this.TotalStrides = strides;
        }
    }
}
