/*
 * Runs a stride-based speed and distance sensor against its display and checks decoded values,
 * requested and background pages, and the running totals the display keeps. Each test sets the
 * sensor up before both ends turn on. The battery test also turns the display off and on again to
 * see what it keeps.
 */
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.StrideBasedSpeedDistance;
using Xunit;

namespace Tests
{
    public class StrideBasedSpeedDistanceTests
    {
        [Fact]
        public void DisplayHearsTheSensor()
        {
            using var air = new Air();
            // Supplementary pages carry the calories, and enabling requests lets the display ask
            // for the capabilities page below.
            var sensor = new StrideBasedSpeedDistanceSensor(air.SensorChannel, air.Network) { SupplementaryPagesEnabled = true, DataPageRequestsEnabled = true };
            sensor.Capabilities.CadenceCapability = true;
            sensor.Capabilities.CalorieCapability = true;
            sensor.Calories.Calories = 40;
            var display = new StrideBasedSpeedDistanceDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            display.TurnOn();

            Assert.True(Air.WaitFor(() => display.Calories != null && display.TotalStrides > 0 && display.TotalDistance > 0));
            Assert.Equal(1.125, display.Speed);
            Assert.Equal(180, display.Cadence);
            Assert.Equal((ulong)40, display.TotalCalories);
            // The next wait relies on this request to bring in the capabilities page.
            display.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 0x16 });
            Assert.True(Air.WaitFor(() => display.Capabilities != null));
            Assert.True(display.Capabilities.CalorieCapability);
            display.TurnOff();
            sensor.TurnOff();
        }

        [Fact]
        public void SpeedCapabilityOffClearsSpeedOnTheBasePage()
        {
            using var air = new Air();
            var sensor = new StrideBasedSpeedDistanceSensor(air.SensorChannel, air.Network) { SupplementaryPagesEnabled = true };
            var display = new StrideBasedSpeedDistanceDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            display.TurnOn();
            Assert.True(Air.WaitFor(() => display.BaseData?.InstantaneousSpeed > 0));

            // The capability is changed while the sensor runs, so the next base page must report
            // zero speed instead of the measured one.
            sensor.Capabilities.SpeedCapability = false;

            Assert.True(Air.WaitFor(() => display.BaseData.InstantaneousSpeed == 0));
            display.TurnOff();
            sensor.TurnOff();
        }

        /// <summary>300000 ticks of 16 s are 4.8e9 ms, past what a uint holds.</summary>
        [Fact]
        public void BatteryPageKeepsLongOperatingTimesUntilTurnOn()
        {
            using var air = new Air();
            var sensor = new StrideBasedSpeedDistanceSensor(air.SensorChannel, air.Network) { BatteryStatusPageEnabled = true, BackgroundPageInterval = 2 };
            sensor.BatteryStatus.CumulativeOperatingTimeResolution = Common.Resolution.SixteenSeconds;
            sensor.BatteryStatus.CumulativeOperatingTime = 300000;
            var display = new StrideBasedSpeedDistanceDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            display.TurnOn();

            Assert.True(Air.WaitFor(() => display.BatteryStatus != null));
            // The value is compared as the raw count of 16-second ticks, kept whole rather than
            // converted.
            Assert.Equal(300000u, display.BatteryStatus.CumulativeOperatingTime);
            sensor.TurnOff();
            display.TurnOff();
            display.TurnOn();
            // TurnOn clears the battery page heard in the previous session, and no sensor is on to
            // send a new one.
            Assert.Null(display.BatteryStatus);
            display.TurnOff();
        }

        /// <summary>Time wraps after 51199/200 s, distance after 4095/16 m and strides after 255, each 2 s in.</summary>
        [Fact]
        public void TotalsRunOnPastEachFieldsWrap()
        {
            using var air = new Air();
            var sensor = new StrideBasedSpeedDistanceSensor(air.SensorChannel, air.Network);
            // 50800/200 is 254 s, 4060/16 is 253.75 m, and 250 strides is five short of the wrap,
            // so each field starts just short of its wrap.
            sensor.DefaultData.Time = 50800;
            sensor.DefaultData.Distance = 4060;
            sensor.DefaultData.StrideCount = 250;
            var display = new StrideBasedSpeedDistanceDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            display.TurnOn();

            // The totals start from these raw values rather than zero, so passing 256 means each
            // wrap was crossed. Staying at or below 258 shows the wrap was counted once, not
            // twice.
            Assert.True(Air.WaitFor(() => display.TotalStrides > 256 && display.TotalDistance > 256 && display.TotalTime > 256));
            Assert.InRange(display.TotalTime, 256, 258);
            Assert.InRange(display.TotalDistance, 256, 258);
            display.TurnOff();
            sensor.TurnOff();
        }
    }
}
