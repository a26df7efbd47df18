/*
 * Runs a suspension sensor and a display on one Air and checks both directions. The display first
 * hears the sensor's fork settings. Its damping and auto-unlock commands then change the sensor's
 * fork settings and come back in the display's own settings and status.
 */
using MelmeTec.Profiles.Suspension;
using Xunit;
using static MelmeTec.Profiles.Suspension.Suspension;

namespace Tests
{
    public class SuspensionTests
    {
        [Fact]
        public void DisplayHearsAndCommandsTheSensor()
        {
            using var air = new Air();
            var sensor = new SuspensionSensor(air.SensorChannel, air.Network);
            var display = new SuspensionDisplay(air.DisplayChannel, air.Network);
            sensor.TurnOn();
            display.TurnOn();
            Assert.True(Air.WaitFor(() => display.ForkDeviceSettings != null));

            display.SendDampingSettingsPage((byte)SuspensionDeviceType.Fork, (byte)SuspensionSetting.SetDampingValue, 90);
            Assert.True(Air.WaitFor(() => sensor.ForkDeviceSettings.DampingFactor == 90 && display.ForkDeviceSettings.DampingFactor == 90));
            display.SendDampingSettingsPage((byte)SuspensionDeviceType.Fork, (byte)SuspensionSetting.EnableDisableAutoUnlock, 1);
            // Auto-unlock is checked with the damping still at 90 in the status, so the second
            // command leaves the first one's value in place.
            Assert.True(Air.WaitFor(() => display.ForkDeviceSettings.AutoUnlock && display.SuspensionStatus.DampingFactor == 90));
            display.TurnOff();
            sensor.TurnOff();
        }
    }
}
