/*
 * Plain value types for route data: a map point with elevation and slope, and a timed sample of
 * ride readings at one point.
 */
using System;

namespace VWC.Components
{
    /// <summary>
    /// Route Logic.
    /// </summary>

    public struct RoutePosition
    {
        public double Lat;
        public double Lng;
        public double Elevation;
        public double Slope;
    }

    public struct RouteTimePoint
    {
        //time in milliseconds
        public int milliseconds;

        public double speed;
        public double meters;
        public double power;
        public double cadence;
        public double heartrate;
        /// <summary>
        /// As a struct, the position is copied with each sample, so changing one sample's copy
        /// leaves other samples unchanged.
        /// </summary>
        public RoutePosition position;
        public double elevation;
        public DateTime time;
    }
}
