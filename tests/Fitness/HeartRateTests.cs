using System.Collections.Generic;
using System.Threading;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.HeartRate;
using Xunit;

namespace Tests
{
    public class HeartRateTests
    {
        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void DisplayHearsTheBeats(bool legacy, bool previousEventTime)
        {
            using var air = new Air();
            BaseHeartRateSensor sensor = legacy ? new HeartRateLegacySensor(air.SensorChannel, air.Network)
                : (BaseHeartRateSensor)new HeartRateSensor(air.SensorChannel, air.Network) { PreviousEventTimeEnabled = previousEventTime };
            sensor.HeartRate = 120;
            var display = new HeartRateDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            display.TurnOn();

            // 120 bpm is a beat every 500 ms, 512 ticks of 1/1024 s.
            Assert.True(Air.WaitFor(() => display.TotalHeartBeatCount >= 3 && display.RrInterval > 0));
            Assert.Equal(120, display.HeartRate);
            Assert.Equal(500, display.RrInterval);
            display.TurnOff();
            sensor.TurnOff();
        }

        [Fact]
        public void RrIntervalAcrossTheEventTimeWrap()
        {
            using var air = new Air();
            var sensor = new HeartRateSensor(air.SensorChannel, air.Network) { PreviousEventTimeEnabled = true, HeartRate = 30, HeartBeatEventTime = 63688 };
            var display = new HeartRateDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            // 30 bpm is 2048 ticks a beat: the first beat's time wraps to 200, and it is the
            // first page the display hears.
            Assert.True(Air.WaitFor(() => sensor.HeartBeatEventTime == 200));
            display.TurnOn();

            Assert.True(Air.WaitFor(() => display.RrInterval > 0));
            Assert.Equal(2000, display.RrInterval);
            display.TurnOff();
            sensor.TurnOff();
        }

        [Fact]
        public void SearchTimeoutLeavesTheChannelClosed()
        {
            using var air = new Air();
            var display = new HeartRateDisplay(air.DisplayChannel, air.Network);
            display.ChannelParameters.HighPrioritySearchTimeout = 0;
            display.ChannelParameters.LowPrioritySearchTimeout = 0;
            var states = new List<ChannelStatus>();
            display.ChannelStatusChanged += states.Add;
            display.TurnOn();

            // With no sensor on the air the search times out at once; the radio's closed event
            // that follows must not start a new search.
            Assert.True(Air.WaitFor(() => states.Contains(ChannelStatus.Closed)));
            Thread.Sleep(1000);
            Assert.Equal(new List<ChannelStatus> { ChannelStatus.Searching, ChannelStatus.Closed }, states);
        }

        [Fact]
        public void SensorSendsBackgroundAndRequestedPages()
        {
            using var air = new Air();
            var sensor = new HeartRateSensor(air.SensorChannel, air.Network) { DataPageRequestsEnabled = true, BackgroundPageInterval = 4 };
            var display = new HeartRateDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            display.TurnOn();

            // Background pages take turns every 7 messages: the manufacturer page goes by before
            // the display has seen the toggle bit, and comes round again only after 5 s, so it
            // comes sooner only on request; the product page comes 2 s in.
            Assert.True(Air.WaitFor(() => display.DefaultData != null));
            display.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 2 });
            Assert.True(Air.WaitFor(() => display.ManufacturerID != null, 3000));
            Assert.True(Air.WaitFor(() => display.ProductID != null));
            Assert.Equal(sensor.FullSerialNumber, display.FullSerialNumber);
            display.TurnOff();
            sensor.TurnOff();
        }
    }
}
