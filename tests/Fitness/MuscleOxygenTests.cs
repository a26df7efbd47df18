/*
 * Runs a muscle oxygen monitor against a display with automatic time setting on. It checks that
 * the display decodes the monitor's data, answers the monitor's request for the time, and passes a
 * session command back to it.
 */
using System.Collections.Generic;
using MelmeTec.Profiles.MuscleOxygen;
using Xunit;
using static MelmeTec.Profiles.MuscleOxygen.MuscleOxygen;

namespace Tests
{
    public class MuscleOxygenTests
    {
        [Fact]
        public void DisplayHearsAndCommandsTheMonitor()
        {
            using var air = new Air();
            var monitor = new MuscleOxygenMonitor(air.SensorChannel, air.Network);
            monitor.MuscleOxygenData.TotalHemoglobinConcentration = 1234;
            monitor.MuscleOxygenData.CurrentSaturatedHemoglobinPercentage = 654;
            // The monitor asks for UTC time, which the display answers through AutoSetTimeEnabled
            // without the test sending anything.
            monitor.MuscleOxygenData.Notifications.UtcTimeRequired = true;
            var commands = new List<CommandID>();
            monitor.CommandsPageReceived += page => commands.Add(page.CommandID);
            var display = new MuscleOxygenDisplay(air.DisplayChannel, air.Network) { AutoSetTimeEnabled = true };
            monitor.TurnOn();
            display.TurnOn();

            Assert.True(Air.WaitFor(() => display.MuscleOxygenData?.TotalHemoglobinConcentration == 1234));
            Assert.Equal(654, display.MuscleOxygenData.CurrentSaturatedHemoglobinPercentage);
            // The display sets the time the monitor asks for, which clears the monitor's request.
            Assert.True(Air.WaitFor(() => !monitor.MuscleOxygenData.Notifications.UtcTimeRequired));
            display.SendCommandsPage(new CommandsPage { CommandID = CommandID.StartSession });
            Assert.True(Air.WaitFor(() => commands.Contains(CommandID.StartSession)));
            // The display's automatic set-time command reached the monitor before the test's own
            // command.
            Assert.Equal(CommandID.SetTime, commands[0]);
            display.TurnOff();
            monitor.TurnOff();
        }
    }
}
