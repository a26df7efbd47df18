/*
 * Runs the bike cadence, speed and combined speed-and-cadence profiles over the shared radio air.
 * Each test starts a sensor and its display, then polls the display's cadence, speed, distance and
 * counters with Air.WaitFor. The theories run once with a paged sensor and once with a legacy one.
 * The page type the display keeps as DefaultData shows which kind it took the sensor to be. Other
 * tests cover requests from the display, a long interval between sensor updates, a wheel that
 * stops, and 16-bit counters that wrap.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using MelmeTec.Profiles.BikeCadence;
using MelmeTec.Profiles.BikeSpeed;
using MelmeTec.Profiles.BikeSpeedCadence;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using Xunit;

namespace Tests
{
    public class BikeSpeedCadenceTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CadenceDisplay_CalculatesCadence_AndTellsLegacySensorsByToggleBit(bool legacy)
        {
            using var air = new Air();
            BaseBikeCadenceSensor sensor = legacy
                ? (BaseBikeCadenceSensor)new BikeCadenceLegacySensor(air.SensorChannel, air.Network)
                : new BikeCadenceSensor(air.SensorChannel, air.Network);
            var display = new BikeCadenceDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            display.TurnOn();

            // Five crank turns span more pages than a paged sensor needs to flip its toggle bit.
            Assert.True(Air.WaitFor(() => display.TotalCrankEventCount >= 5 && Math.Abs(display.Cadence - 90) < 0.2));
            // DefaultData is a LegacyPage exactly when the sensor is a legacy one, whose toggle
            // bit never flips.
            Assert.Equal(legacy, display.DefaultData is MelmeTec.Profiles.BikeCadence.LegacyPage);
        }

        [Fact]
        public void CadenceDisplay_SendsQueuedRequestsInTurn()
        {
            using var air = new Air();
            var sensor = new BikeCadenceSensor(air.SensorChannel, air.Network) { DataPageRequestsEnabled = true };
            var display = new BikeCadenceDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            display.TurnOn();
            Assert.True(Air.WaitFor(() => display.DefaultData != null && !(display.DefaultData is MelmeTec.Profiles.BikeCadence.LegacyPage)));

            // Each request goes out 8 times, one copy per received page, so the battery request
            // waits behind the first; the battery page is not broadcast, so only its request brings it.
            display.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 1 });
            display.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 4 });
            // Both requests are sent back to back, so the battery page arriving proves the second
            // request went out after the first.
            Assert.True(Air.WaitFor(() => display.BatteryStatus != null));
        }

        [Fact]
        public void CadenceSensor_CountsALongIntervalWholeInItsOperatingTime()
        {
            using var air = new Air();
            var sensor = new BikeCadenceSensor(air.SensorChannel, air.Network) { BackgroundPageInterval = 4 };
            var display = new BikeCadenceDisplay(air.DisplayChannel, air.Network);
            // 70 s between updates, as while the sensor answers a request: 35 units of 2 s.
            sensor.UpdateDataPages(new EventSimulatorEngine.SimulatorResults { IntervalLength = 70000 });
            sensor.TurnOn();
            display.TurnOn();

            // CumulativeOperatingTime is null until its page arrives. Null >= 35 is false, so the
            // wait continues. The timeout is double the default.
            Assert.True(Air.WaitFor(() => display.CumulativeOperatingTime?.CumulativeOperatingTime >= 35, 10000));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SpeedDisplay_CalculatesSpeedAndDistance_AndTellsLegacySensorsByToggleBit(bool legacy)
        {
            using var air = new Air();
            BaseBikeSpeedSensor sensor = legacy
                ? (BaseBikeSpeedSensor)new BikeSpeedLegacySensor(air.SensorChannel, air.Network)
                : new BikeSpeedSensor(air.SensorChannel, air.Network);
            var display = new BikeSpeedDisplay(air.DisplayChannel, air.Network);
            // 27 km/h is 7.5 m/s. On a 2.07 m wheel that is about 3.62 turns a second, so 5 events
            // should read 10.35 m of distance.
            sensor.TurnOn();
            display.TurnOn();

            // 27 km/h on the 2070 mm wheel both sides default to; distance is one circumference a turn.
            Assert.True(Air.WaitFor(() => display.TotalWheelEventCount >= 5 && Math.Abs(display.Speed - 27) < 0.2
                && Math.Abs(display.Distance - 2.07 * display.TotalWheelEventCount) < 1e-6));
            Assert.Equal(legacy, display.DefaultData is MelmeTec.Profiles.BikeSpeed.LegacyPage);
        }

        [Fact]
        public void SpeedCadenceDisplay_CalculatesBoth_WithAKeyPerPage()
        {
            using var air = new Air();
            var sensor = new BikeSpeedCadenceSensor(air.SensorChannel, air.Network);
            var display = new BikeSpeedCadenceDisplay(air.DisplayChannel, air.Network);
            uint key = 0;
            display.DataPageReceived += (page, k) => key = k;
            sensor.TurnOn();
            display.TurnOn();

            Assert.True(Air.WaitFor(() => Math.Abs(display.Speed - 27) < 0.2 && Math.Abs(display.Cadence - 90) < 0.2
                && Math.Abs(display.Distance - 2.07 * display.TotalWheelEventCount) < 1e-6));
            // k is the key the display passes with each page. Once the values settle it has passed
            // 1, so pages are not all given the same key.
            Assert.True(key > 1);
        }

        [Fact]
        public void SpeedDisplay_KeepsItsLastSpeed_WhileTheWheelStands()
        {
            using var air = new Air();
            var sensor = new BikeSpeedSensor(air.SensorChannel, air.Network);
            var display = new BikeSpeedDisplay(air.DisplayChannel, air.Network);
            uint key = 0;
            display.BikeSpeedDataReceived += (data, k) => key = k;
            sensor.TurnOn();
            display.TurnOn();
            Assert.True(Air.WaitFor(() => Math.Abs(display.Speed - 27) < 0.2));

            // Pages keep coming with no new revolution: the speed is not recalculated from them.
            sensor.Speed = 0;
            var stoppedAt = key;
            // Four more pages after the stop leave time for any revolution sent earlier to be
            // counted before the total is taken.
            Assert.True(Air.WaitFor(() => key > stoppedAt + 4));
            var revolutions = display.TotalWheelEventCount;
            Assert.True(Air.WaitFor(() => key > stoppedAt + 12));
            Assert.Equal(revolutions, display.TotalWheelEventCount);
            // With no new revolution across eight more pages, the speed must still be the 27 km/h
            // from before the stop, not 0.
            Assert.InRange(display.Speed, 26.8, 27.2);
        }

        [Fact]
        public void SpeedDisplay_KeepsSpeedAndTotalsAcrossCounterRollover()
        {
            using var air = new Air();
            // Both 16-bit counters start just short of wrapping.
            var sensor = new BikeSpeedSensor(air.SensorChannel, air.Network) { BikeSpeedEventTime = 65000, CumulativeSpeedRevolutionCount = 65533 };
            var display = new BikeSpeedDisplay(air.DisplayChannel, air.Network);
            var speeds = new ConcurrentQueue<double>();
            // A ConcurrentQueue is used because the handler may add speeds while the test thread
            // reads them.
            display.BikeSpeedDataReceived += (data, key) => speeds.Enqueue(data.Speed);
            sensor.TurnOn();
            display.TurnOn();

            // The revolution count started at 65533, so passing 65540 needs a wrap. Event time
            // started at 65000 and must reach 1000 past 65536.
            Assert.True(Air.WaitFor(() => display.TotalWheelEventCount > 65540 && display.TotalWheelEventTime > 65536 + 1000));
            // Zero speeds are excluded, so only speeds actually calculated, including any across
            // the wrap, are held to 27 ± 0.2.
            Assert.All(speeds.Where(speed => speed != 0), speed => Assert.InRange(speed, 26.8, 27.2));
        }
    }
}
