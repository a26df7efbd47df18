/*
 * Runs remotes, controllable devices, hubs and peripherals against each other over the shared Air
 * network and waits for results to arrive through their events. Side builds one audio or video
 * setup, with a remote on the display channel, a device or hub on the sensor channel and, with a
 * hub, a peripheral on display-radio channel 1. Handlers fill concurrent queues and fields that
 * the test thread polls with Air.WaitFor. Each test subscribes its handlers before TurnOn, turns
 * the device or hub on before the remote, waits for the remote to see the device, and only then
 * sends commands and asserts on what crossed the network.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Controls;
using MelmeTec.Types;
using Xunit;
using static MelmeTec.Profiles.Common.Common;
using static MelmeTec.Profiles.Controls.Controls;

namespace Tests
{
    public class ControlsTests
    {
        /// <summary>
        /// The audio and video classes differ only in names; a side holds what the tests need of
        /// one: a remote on the display radio, a device or a hub on the sensor radio (the hub's
        /// shared channel on channel 1) and, with a hub, a peripheral on the display radio's channel 1.
        /// </summary>
        internal sealed class Side
        {
            /// <summary>
            /// Holds either a plain controllable device or a hub; the Hub property casts it back.
            /// </summary>
            internal BaseControllableDevice Device;
            internal BaseManyRemoteControl Remote;
            internal BasePeripheralDevice Peripheral;
            /// <summary>
            /// Wraps the kind-specific send call, passing the command number as a byte.
            /// </summary>
            internal Action<AudioVideoCommand> Send;
            /// <summary>
            /// Each reads a volume from the page the remote last got, and yields null until that
            /// page has arrived, so WaitFor can poll them from the start.
            /// </summary>
            internal Func<byte?> RemoteVolume, ReportedVolume;
            /// <summary>
            /// Set by the remote's status-page handler; null means no status page has come back
            /// yet.
            /// </summary>
            internal AudioVideoCommandStatusPage Status;
            /// <summary>
            /// Filled by the device and peripheral handlers and read by the test thread through
            /// WaitFor, so both sides touch them.
            /// </summary>
            internal readonly ConcurrentQueue<AudioVideoCommand> DeviceGot = new ConcurrentQueue<AudioVideoCommand>();
            internal readonly ConcurrentQueue<AudioVideoCommand> PeripheralGot = new ConcurrentQueue<AudioVideoCommand>();

            /// <summary>
            /// Throws an invalid-cast exception if this Side was built without a hub.
            /// </summary>
            internal BaseControllableHub Hub => (BaseControllableHub)Device;

            internal Side(Air air, bool video, bool withHub)
            {
                // Every command the device or hub gets is answered with Fail, which the first test
                // expects to find in the status page the remote later receives.
                Func<AudioVideoCommand, byte, CommandStatus> onCommand = (c, d) => { DeviceGot.Enqueue(c); return CommandStatus.Fail; };
                Action<AudioVideoCommand, byte> onRelayed = (c, d) => PeripheralGot.Enqueue(c);
                var sharedChannel = air.SensorRadio.getChannel(1);
                var peripheralChannel = air.DisplayRadio.getChannel(1);
                if (video)
                {
                    var remote = new VideoRemoteControl(air.DisplayChannel, air.Network);
                    remote.AudioVideoCommandStatusPageReceived += p => Status = p;
                    (Remote, Send) = (remote, c => remote.SendVideoCommand((byte)c));
                    (RemoteVolume, ReportedVolume) = (() => remote.VideoUpdateData?.Volume, () => remote.ReportedPeripheralVideoUpdate?.Volume);
                    if (withHub)
                    {
                        // The hub and its peripheral start with distinct volumes, 42 and 33, so a
                        // test can tell the hub's own update page apart from the peripheral update
                        // it reports.
                        var hub = new VideoControllableHub(air.SensorChannel, sharedChannel, air.Network);
                        var peripheral = new VideoPeripheralDevice(peripheralChannel, air.Network);
                        (hub.VideoUpdateData.Volume, peripheral.PeripheralVideoUpdate.Volume) = (42, 33);
                        hub.VideoCommandReceived += onCommand;
                        peripheral.VideoCommandReceived += onRelayed;
                        (Device, Peripheral) = (hub, peripheral);
                    }
                    else
                    {
                        var device = new VideoControllableDevice(air.SensorChannel, air.Network);
                        // 42 is the volume TurnOn waits to see at the remote.
                        device.VideoUpdateData.Volume = 42;
                        device.VideoCommandReceived += onCommand;
                        Device = device;
                    }
                }
                else
                {
                    // Mirrors the video branch with the audio types, events and pages.
                    var remote = new AudioRemoteControl(air.DisplayChannel, air.Network);
                    remote.AudioVideoCommandStatusPageReceived += p => Status = p;
                    (Remote, Send) = (remote, c => remote.SendAudioCommand((byte)c));
                    (RemoteVolume, ReportedVolume) = (() => remote.AudioUpdateData?.Volume, () => remote.ReportedPeripheralAudioUpdate?.Volume);
                    if (withHub)
                    {
                        var hub = new AudioControllableHub(air.SensorChannel, sharedChannel, air.Network);
                        var peripheral = new AudioPeripheralDevice(peripheralChannel, air.Network);
                        (hub.AudioUpdateData.Volume, peripheral.PeripheralAudioUpdate.Volume) = (42, 33);
                        hub.AudioCommandReceived += onCommand;
                        peripheral.AudioCommandReceived += onRelayed;
                        (Device, Peripheral) = (hub, peripheral);
                    }
                    else
                    {
                        var device = new AudioControllableDevice(air.SensorChannel, air.Network);
                        device.AudioUpdateData.Volume = 42;
                        device.AudioCommandReceived += onCommand;
                        Device = device;
                    }
                }
            }

            /// <summary>Device and remote first, so the remote hears the hub's report of the peripheral joining.</summary>
            internal void TurnOn()
            {
                Device.TurnOn();
                Remote.TurnOn();
                // Seeing volume 42 at the remote proves it has paired and received the device's
                // update page before the peripheral starts, so the remote is listening when the
                // hub reports the peripheral joining.
                Assert.True(Air.WaitFor(() => RemoteVolume() == 42));
                if (Peripheral == null) return;
                // Address 1 is expected because this peripheral is the first to register with the
                // newly started hub.
                Peripheral.TurnOn();
                Assert.True(Air.WaitFor(() => Peripheral.SharedAddress == 1));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Remote_CommandReachesDevice_AndItsStatusReachesRemote(bool video)
        {
            using var air = new Air();
            var side = new Side(air, video, withHub: false);
            side.TurnOn();

            // The device handler records Pause and answers Fail.
            side.Send(AudioVideoCommand.Pause);
            Assert.True(Air.WaitFor(() => side.DeviceGot.Contains(AudioVideoCommand.Pause)));
            // Page 71 is asked for to get the command status page, which must name Pause, the Fail
            // answer and this side's kind of command.
            side.Remote.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 71 });
            Assert.True(Air.WaitFor(() => side.Status != null));
            var identifier = video ? AudioVideoCommandIdentifier.Video : AudioVideoCommandIdentifier.Audio;
            Assert.Equal((CommandStatus.Fail, AudioVideoCommand.Pause, identifier),
                (side.Status.Status, side.Status.RequestedCommandNumber, side.Status.CommandIdentifier));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Hub_RegistersPeripheral_RelaysRemoteCommand_AndReportsPeripheralPages(bool video)
        {
            using var air = new Air();
            var side = new Side(air, video, withHub: true);
            // Full reporting makes the hub pass the peripheral's pages on to the remote, which the
            // later wait for volume 33 depends on.
            side.Hub.ReportingMode = ReportingMode.Full;
            RegisteredPeripheralDeviceSummary joined = null;
            side.Hub.NewConnectedPeripheral += (address, summary) => joined = summary;
            side.TurnOn();

            Assert.True(Air.WaitFor(() => joined != null));
            // The summary in the connect event carries the same serial number the peripheral
            // holds.
            Assert.Equal(side.Peripheral.PeripheralDeviceID.SerialNumber, joined.SerialNumber);
            // The connect report carries the capabilities the peripheral confirmed its address with.
            Assert.True(Air.WaitFor(() => side.Remote.ReportedPeripheralConnectionStatus != null && side.ReportedVolume() == 33));
            var capabilities = side.Remote.ReportedPeripheralConnectionStatus.Capabilities;
            // An audio peripheral must report only audio control support and a video one only
            // video.
            Assert.Equal((!video, video), (capabilities.AudioControlSupported, capabilities.VideoControlSupported));

            side.Send(AudioVideoCommand.Play);
            // The hub handles Play itself and relays it to its peripheral; the Single check shows
            // the peripheral ran it exactly once.
            Assert.True(Air.WaitFor(() => side.DeviceGot.Contains(AudioVideoCommand.Play) && side.PeripheralGot.Contains(AudioVideoCommand.Play)));
            Assert.Single(side.PeripheralGot);
        }

        [Fact]
        public void Hub_ForwardsRemotesPageRequestToPeripheral_AndReportsTheAnswer()
        {
            using var air = new Air();
            var side = new Side(air, video: false, withHub: true);
            side.TurnOn();

            // Reporting is off, so only the pending request brings the page to the remote.
            side.Remote.SendDataPageRequestToPeripheral(new RequestDataPage { DescriptorByte1 = 1, RequestedPageNumber = 58 });
            // The answer carries the peripheral's serial, while the capabilities page stays null,
            // so only the requested page reached the remote.
            Assert.True(Air.WaitFor(() => side.Remote.ReportedPeripheralDeviceID != null));
            Assert.Equal(side.Peripheral.PeripheralDeviceID.SerialNumber, side.Remote.ReportedPeripheralDeviceID.SerialNumber);
            Assert.Null(side.Remote.ReportedPeripheralDeviceCapabilities);
        }

        [Fact]
        public void Remote_AssignsPeripheralToGroup_ThroughHub_AndOnlyThatGroupsCommandsReachIt()
        {
            using var air = new Air();
            var side = new Side(air, video: false, withHub: true);
            var commandPages = new ConcurrentQueue<AudioVideoCommandSharedPage>();
            // Records every command page this peripheral sees, whether or not it acts on it.
            side.Peripheral.SharedDataPageReceived += p => { if (p is AudioVideoCommandSharedPage c) commandPages.Enqueue(c); };
            // A second peripheral, at address 2, in no group.
            var other = new AudioPeripheralDevice(air.DisplayRadio.getChannel(2), air.Network);
            var otherPages = new ConcurrentQueue<AudioVideoCommandSharedPage>();
            var otherGot = new ConcurrentQueue<AudioVideoCommand>();
            other.SharedDataPageReceived += p => { if (p is AudioVideoCommandSharedPage c) otherPages.Enqueue(c); };
            other.AudioCommandReceived += (c, d) => otherGot.Enqueue(c);
            // The second peripheral starts after the first already has address 1, so it waits for
            // address 2.
            side.TurnOn();
            other.TurnOn();
            Assert.True(Air.WaitFor(() => other.SharedAddress == 2));

            // The group assignment is addressed to shared address 1, so only the first peripheral
            // joins group 3.
            side.Remote.SendSharedFormatBurstCommand(new ICommandSharedPage[]
            {
                new GenericCommandSharedPage { SharedAddress = 1, Group = 3, CommandNumber = (ushort)GenericCommand.AssignToGroup }
            });
            Assert.True(Air.WaitFor(() => side.Peripheral.PeripheralConnectionStatus.AssignedGroups.Group03));

            // Play targets group 4, which neither peripheral belongs to, and Stop targets group 3,
            // which only the first peripheral joined.
            side.Remote.SendSharedFormatBurstCommand(new ICommandSharedPage[]
            {
                new AudioVideoCommandSharedPage { Group = 4, CommandNumber = AudioVideoCommand.Play },
                new AudioVideoCommandSharedPage { Group = 3, CommandNumber = AudioVideoCommand.Stop }
            });
            // Waiting until the first peripheral saw the group 4 page and the second saw the group
            // 3 page ensures both commands reached both peripherals before the checks that nothing
            // else ran.
            Assert.True(Air.WaitFor(() => commandPages.Any(p => p.Group == 4) && side.PeripheralGot.Count > 0 && otherPages.Any(p => p.Group == 3)));
            Assert.Equal(new[] { AudioVideoCommand.Stop }, side.PeripheralGot.ToArray());
            Assert.False(other.PeripheralConnectionStatus.AssignedGroups.Group03);
            Assert.Empty(otherGot);
        }

        [Fact]
        public void TimeCommand_FromRemote_ReachesHub_WhichSetsItsPeripheralsTime()
        {
            using var air = new Air();
            var side = new Side(air, video: false, withHub: true);
            TimeCommandPage hubGot = null;
            TimeCommandSharedPage peripheralGot = null;
            side.Hub.TimeCommandPageReceived += p => hubGot = p;
            side.Peripheral.TimeCommandPageReceived += p => peripheralGot = p;
            side.TurnOn();

            // The remote sends its current time, and the hub passes it on to its peripheral as a
            // shared page.
            side.Remote.SendTimeCommand();
            Assert.True(Air.WaitFor(() => hubGot != null && peripheralGot != null));
            // Both timestamps count whole seconds, and each must fall within the five seconds
            // before now.
            var now = Timestamp.Now().Value;
            Assert.Equal(TimeQualifier.SetUtcTime, hubGot.TimeQualifier);
            Assert.Equal(TimeQualifier.SetUtcTime, peripheralGot.TimeQualifier);
            Assert.InRange(hubGot.CurrentTimestamp.Value, now - 5, now);
            Assert.InRange(peripheralGot.CurrentTimestamp.Value, now - 5, now);
        }

        [Fact]
        public void GenericRemote_CommandAndHighDensitySequence_ReachDevice()
        {
            using var air = new Air();
            var device = new GenericControllableDevice(air.SensorChannel, air.Network);
            var remote = new GenericRemoteControl(air.DisplayChannel, air.Network);
            var got = new ConcurrentQueue<GenericCommand>();
            device.GenericCommandReceived += (command, mfg) => { got.Enqueue(command); return CommandStatus.Pass; };
            GenericCommandStatusPage status = null;
            remote.GenericCommandStatusPageReceived += p => status = p;
            device.TurnOn();
            remote.TurnOn();
            // Waiting for generic-control support shows the remote has received the device's
            // availability page before any command is sent.
            Assert.True(Air.WaitFor(() => remote.DeviceAvailability?.DeviceCapabilities.GenericControlSupported == true));

            remote.SendGenericCommand((ushort)GenericCommand.Lap);
            Assert.True(Air.WaitFor(() => got.Count == 1));
            // The three commands of one high-density sequence arrive after Lap and in their sent
            // order, giving four in all.
            remote.SendHighDensityCommandSequence(new[] { (ushort)GenericCommand.MenuUp, (ushort)GenericCommand.MenuDown, (ushort)GenericCommand.MenuSelect });
            Assert.True(Air.WaitFor(() => got.Count == 4));
            Assert.Equal(new[] { GenericCommand.Lap, GenericCommand.MenuUp, GenericCommand.MenuDown, GenericCommand.MenuSelect }, got.ToArray());

            remote.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 71 });
            Assert.True(Air.WaitFor(() => status != null));
            // The status page names MenuSelect, the last command the device received.
            Assert.Equal((ushort)GenericCommand.MenuSelect, status.RequestedCommandID);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DeviceOrHub_RefusingNewRemotes_TakesAFillerOnlyBurst_WithoutError(bool hub)
        {
            using var air = new Air();
            // A hub is also a controllable device, so one test body covers both, and the hub needs
            // its shared channel on sensor-radio channel 1.
            BaseControllableDevice device = hub
                ? new AudioControllableHub(air.SensorChannel, air.SensorRadio.getChannel(1), air.Network)
                : (BaseControllableDevice)new GenericControllableDevice(air.SensorChannel, air.Network);
            // Set before TurnOn, so the availability page the remote finds already advertises
            // burst support.
            device.DeviceAvailability.DeviceCapabilities.BurstCommandSupported = true;
            var remote = new GenericRemoteControl(air.DisplayChannel, air.Network);
            var bursts = new ConcurrentQueue<DataPage>();
            device.DataPageReceived += p => { if (p is CommandBurstPage) bursts.Enqueue(p); };
            var found = false;
            remote.ControllableDeviceFound += (number, type) => found = true;
            device.TurnOn();
            remote.TurnOn();
            Assert.True(Air.WaitFor(() => found));

            // Flagging the remote limit as reached makes the device refuse new remotes; both
            // bursts of 0xFFFF filler commands must still be taken and raised as CommandBurstPage
            // without an error.
            device.DeviceAvailability.CurrentNotifications.MaximumNumberOfRemotesConnected = true;
            remote.SendHighDensityCommandSequence(new ushort[] { 0xFFFF, 0xFFFF });
            remote.SendHighDensityTimestampedCommandSequence(new[] { new TimestampedCommand(1, 0xFFFF), new TimestampedCommand(2, 0xFFFF) });
            // One burst from the plain sequence and one from the timestamped sequence.
            Assert.True(Air.WaitFor(() => bursts.Count == 2));
        }

        [Fact]
        public void VideoDevice_ThatNeverSetsTimeRemaining_SendsItsDefault()
        {
            using var air = new Air();
            var side = new Side(air, video: true, withHub: false);
            side.TurnOn();

            // The remote already holds the update page that TurnOn waited for, so no further wait
            // is needed before reading the default 0xFFFF.
            Assert.Equal(0xFFFF, ((VideoRemoteControl)side.Remote).VideoUpdateData.TimeRemaining);
        }

        [Fact]
        public void GenericRemote_SwitchesHubsReportingMode()
        {
            using var air = new Air();
            var hub = new AudioControllableHub(air.SensorChannel, air.SensorRadio.getChannel(1), air.Network);
            var remote = new GenericRemoteControl(air.DisplayChannel, air.Network);
            var got = new ConcurrentQueue<GenericCommand>();
            hub.GenericCommandReceived += (command, mfg) => { got.Enqueue(command); return CommandStatus.Pass; };
            var found = false;
            remote.ControllableDeviceFound += (number, type) => found = true;
            hub.TurnOn();
            remote.TurnOn();
            Assert.True(Air.WaitFor(() => found));

            // Each reporting-mode command both changes the hub's mode and still reaches the
            // GenericCommandReceived handler, in the order sent.
            remote.SendGenericCommand((ushort)GenericCommand.ReportingModeOn);
            Assert.True(Air.WaitFor(() => hub.ReportingMode == ReportingMode.Full));
            remote.SendGenericCommand((ushort)GenericCommand.ReportingModeWarningsOnly);
            Assert.True(Air.WaitFor(() => hub.ReportingMode == ReportingMode.WarningsOnly));
            Assert.Equal(new[] { GenericCommand.ReportingModeOn, GenericCommand.ReportingModeWarningsOnly }, got.ToArray());
        }

        [Fact]
        public void KeypadRemote_CharacterReachesDevice_AndItsStatusReachesRemote()
        {
            using var air = new Air();
            var device = new KeypadControllableDevice(air.SensorChannel, air.Network);
            var remote = new KeypadRemoteControl(air.DisplayChannel, air.Network);
            char got = default;
            device.CharacterCommandReceived += c => { got = c; return CommandStatus.Pass; };
            KeypadCommandStatusPage status = null;
            remote.KeypadCommandStatusPageReceived += p => status = p;
            device.TurnOn();
            remote.TurnOn();
            Assert.True(Air.WaitFor(() => remote.DeviceAvailability?.DeviceCapabilities.KeypadControlSupported == true));

            // é lies outside ASCII and takes two bytes in UTF-8, so this checks a multi-byte
            // character arrives intact and comes back unchanged in the status page.
            remote.SendCharacterCommand('é');
            Assert.True(Air.WaitFor(() => got == 'é'));
            remote.SendDataPageRequest(new RequestDataPage { RequestedPageNumber = 71 });
            Assert.True(Air.WaitFor(() => status != null));
            Assert.Equal(('é', CommandStatus.Pass), (status.RequestedUtf8Character, status.Status));
        }
    }
}
