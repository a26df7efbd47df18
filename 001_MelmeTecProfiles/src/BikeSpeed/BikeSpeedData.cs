/*
 * A plain value holder for computed speed, distance and cumulative wheel event totals; only code
 * in this assembly can use the four-value constructor.
 */
using System;

namespace MelmeTec.Profiles.BikeSpeed
{
    public struct BikeSpeedData
    {
        public Double Speed;
        public Double Distance;
        public UInt64 TotalWheelEventCount;
        public UInt64 TotalWheelEventTime;

        internal BikeSpeedData(Double speed, Double distance, UInt64 eventCount, UInt64 eventTime)
        {
            Speed = speed;
            Distance = distance;
            TotalWheelEventCount = eventCount;
            TotalWheelEventTime = eventTime;
        }
    }
}
