namespace MelmeTec.Profiles.StrideBasedSpeedDistance
{
    /// <summary>
    /// Instantaneous speed aggregated data from speed capable data pages.
    /// </summary>
    public struct SpeedData
    {
        /// <summary>
        /// The instantaneous speed in kilometers per hour.
        /// </summary>
        public double Speed;
        
        /// <summary>
        /// The instantaneous pace.
        /// </summary>
        public double Pace;

        /// <summary>
        /// Initializes a new instance of the <see cref="SpeedData"/> struct.
        /// </summary>
        /// <param name="speed">The instantaneous speed in kilometers per hour.</param>
        /// <param name="pace">The instantaneous pace.</param>
        internal SpeedData(double speed, double pace)
        {
            this.Speed = speed;
            this.Pace = pace;
        }
    }
}
