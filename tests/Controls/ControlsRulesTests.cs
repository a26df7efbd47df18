/*
 * Checks hub address allocation, slave duplicate tracking, peripheral command filtering and page
 * encoding in isolation, with no radio. The hub is driven directly through its shared-page and
 * transmit-event handlers, the slave registry is called directly, and pages are encoded into plain
 * byte buffers. Handshake plays one peripheral's address request followed by its confirm. Transmit
 * advances the hub's transmit cycle and reports one address as answering each time. The hub tests
 * record the addresses its connect and disconnect events report, in the order raised, so the order
 * of Handshake and Transmit calls within a test decides the expected lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Controls;
using Xunit;
using static MelmeTec.Profiles.Controls.Controls;

namespace Tests
{
    public class ControlsRulesTests
    {
        /// <summary>Stands in for the hub's shared channel: everything it sends is taken.</summary>
        private sealed class NoChannel : ISender
        {
            public void SendBroadcastData(byte[] payload) { }
            /// <summary>
            /// Returns Pass so every acknowledged or burst send from the hub counts as delivered,
            /// and nothing is ever queued or retried.
            /// </summary>
            public ANT_ReferenceLibrary.MessagingReturnCode SendAcknowledgedData(byte[] payload) => ANT_ReferenceLibrary.MessagingReturnCode.Pass;
            public ANT_ReferenceLibrary.MessagingReturnCode SendBurstTransfer(byte[] payload) => ANT_ReferenceLibrary.MessagingReturnCode.Pass;
        }

        /// <summary>
        /// Sends a request carrying the full serial, then a confirm carrying only a low byte; the
        /// first test shows that a confirm whose byte differs from the requesting serial's low byte
        /// is ignored, which leaves that handshake open until it times out.
        /// </summary>
        private static void Handshake(Hub hub, uint serial, byte confirmedLsb)
        {
            hub.HandleSharedPage(new RequestAddressPage { SerialNumber = serial, ManufacturerID = 15 });
            hub.HandleSharedPage(new ConfirmAcquirePage { SerialNumberLsb = confirmedLsb });
        }

        /// <summary>
        /// Each pass marks one address as having answered a poll, then reports one completed
        /// transmission, so `times` counts hub transmit cycles; the default 0 is below the first
        /// address the hub hands out, so no registered peripheral is marked as answering.
        /// </summary>
        private static void Transmit(Hub hub, int times, byte alive = 0)
        {
            for (var i = 0; i < times; i++)
            {
                hub.PollingSuccess(alive);
                hub.HandleTransmitShared(ANT_ReferenceLibrary.ANTEventID.EVENT_TX_0x03);
            }
        }

        [Fact]
        public void Hub_AllocatesAddressesAboveTheHighest_ReclaimsSilentOnes()
        {
            var hub = new Hub(new NoChannel());
            var joined = new List<byte>();
            var left = new List<byte>();
            hub.NewConnectedPeripheral += (address, summary) => joined.Add(address);
            hub.DisconnectedPeripheral += (address, summary) => left.Add(address);
            hub.TurnOn();

            // Serials 0x101 and 0x202 confirm with their own low bytes and get addresses 1 and 2.
            Handshake(hub, 0x101, 0x01);
            Handshake(hub, 0x202, 0x02);
            // A confirm from another device is ignored, and the handshake times out.
            Handshake(hub, 0x303, 0x04);
            // Advancing by exactly the hub's own handshaking timeout expires the pending 0x303
            // request, so the next request can start a fresh handshake.
            Transmit(hub, hub.HandshakingTimeout);
            // A device registering again drops its old address and takes the next one.
            Handshake(hub, 0x101, 0x01);
            // Traced: 0x101 gets 1, 0x202 gets 2, 0x303 gets none, and 0x101 again gets 3, not the
            // freed 1, because allocation goes above the highest address in use; its old address 1
            // is the only one reported as left.
            Assert.Equal(new byte[] { 1, 2, 3 }, joined);
            Assert.Equal(new byte[] { 1 }, left);

            // Address 2 stays silent through the polling cycles; address 3 answers.
            Transmit(hub, 60, alive: 3);
            // Sixty cycles with only address 3 reported alive are enough for the hub to drop the
            // silent address 2, while 3 stays registered.
            Assert.Equal(new byte[] { 1, 2 }, left);
        }

        [Fact]
        public void Hub_StopsRegistering_WhenAllAddressesAreTaken_UntilTurnedOff()
        {
            var hub = new Hub(new NoChannel());
            var joined = new List<byte>();
            hub.NewConnectedPeripheral += (address, summary) => joined.Add(address);
            hub.TurnOn();
            // Serials 1 to 254 each confirm with their own low byte; only 253 of them get an
            // address, so the last handshake is refused once the pool is exhausted.
            for (uint serial = 1; serial <= 254; serial++)
                Handshake(hub, serial, (byte)serial);
            Assert.Equal(253, joined.Count);
            // The hub's advertised address-available flag clears once no address is left.
            Assert.False(hub.AddressAvailable.Flags.AddressesAvailable);

            // Turning off and on again clears every registration, so the flag returns and the next
            // peripheral starts over at address 1.
            hub.TurnOff();
            hub.TurnOn();
            Assert.True(hub.AddressAvailable.Flags.AddressesAvailable);
            // Serial 300 is 0x12C, so its confirm must carry the low byte 0x2C, which is 44.
            Handshake(hub, 300, 300 & 0xFF);
            Assert.Equal(1, joined.Last());
        }

        [Fact]
        public void SlaveRegistry_TellsRepeats_AndAdmitsOnlyKnownSlavesWhenFull()
        {
            var registry = new SlaveRegistry();
            // With no slave known yet, adding one while new slaves are disallowed throws; once
            // slave 7/1 is known, the same call with the flag set only updates it and does not
            // throw.
            Assert.Throws<UnauthorizedAccessException>(() => registry.AddOrUpdateSlave(7, 1, disallowNewSlaves: true));
            registry.AddOrUpdateSlave(7, 1);
            registry.AddOrUpdateSlave(7, 1, disallowNewSlaves: true);

            // The first check of sequence 5 records it, so asking about 5 again reports a repeat,
            // while 6 is still new.
            Assert.Equal(new[] { false, true, false },
                new[] { registry.IsDuplicate(7, 1, 5), registry.IsDuplicate(7, 1, 5), registry.IsDuplicate(7, 1, 6) });
            // A burst resent with new commands appended: the ones up to the last seen run again never.
            var first = new[] { new NumberedCommand(7, 1), new NumberedCommand(8, 2), new NumberedCommand(8, 0xFFFF) };
            var resent = new[] { new NumberedCommand(7, 1), new NumberedCommand(8, 2), new NumberedCommand(9, 3) };
            // Nothing in `first` was seen before, so no entry counts as a duplicate.
            Assert.Equal(0, registry.GetNumberOfDuplicatesInSequence(7, 1, first.AsEnumerable()));
            // The resent burst repeats the first two entries of `first` and then differs; exactly
            // those two are counted, so only the third command is left to run.
            Assert.Equal(2, registry.GetNumberOfDuplicatesInSequence(7, 1, resent.AsEnumerable()));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Peripheral_RunsACommandOnce_OnlyForItsKindAndGroups(bool video)
        {
            // Air supplies the display channel and network the peripheral is built on, and is
            // disposed when the test ends.
            using var air = new Air();
            var got = new List<AudioVideoCommand>();
            BasePeripheralDevice peripheral;
            if (video)
            {
                var device = new VideoPeripheralDevice(air.DisplayChannel, air.Network);
                device.VideoCommandReceived += (command, data) => got.Add(command);
                peripheral = device;
            }
            else
            {
                var device = new AudioPeripheralDevice(air.DisplayChannel, air.Network);
                device.AudioCommandReceived += (command, data) => got.Add(command);
                peripheral = device;
            }
            // `kind` is the identifier this peripheral acts on; otherKind sends 1 - kind, meant as
            // the other of audio and video.
            var kind = video ? AudioVideoCommandIdentifier.Video : AudioVideoCommandIdentifier.Audio;
            // Both helpers hand pages straight to the peripheral's shared-page handler, so the
            // order of calls below is the exact order the peripheral sees.
            void Command(byte sequence, AudioVideoCommand command, byte synchronization = 0, byte group = 0, bool otherKind = false) =>
                peripheral.HandleSharedPage(new AudioVideoCommandSharedPage
                {
                    SequenceNumber = sequence, CommandNumber = command, Synchronization = synchronization, Group = group,
                    CommandIdentifier = otherKind ? 1 - kind : kind
                });
            void Generic(byte sequence, GenericCommand command, byte group) =>
                peripheral.HandleSharedPage(new GenericCommandSharedPage { SequenceNumber = sequence, CommandNumber = (ushort)command, Group = group });

            // A synchronized command comes as countdown copies with one sequence number.
            foreach (byte synchronization in new byte[] { 3, 2, 1, 0 })
                Command(1, AudioVideoCommand.Play, synchronization);
            // Sequence 2 carries the other kind's identifier and is dropped.
            Command(2, AudioVideoCommand.Stop, otherKind: true);
            // Sequence 3 targets group 5 before the peripheral belongs to it, so Stop never runs.
            Command(3, AudioVideoCommand.Stop, group: 5);
            // Group changes in order: join 5, also join 6, leave 5, then assign to group 0, which
            // leaves group 6 in place, as the final check shows.
            Generic(4, GenericCommand.AssignToGroup, 5);
            Generic(5, GenericCommand.AssignToAdditionalGroup, 6);
            Generic(6, GenericCommand.ClearFromGroup, 5);
            Generic(7, GenericCommand.AssignToGroup, 0);
            // The peripheral is now in group 6 but not 5, so Pause at sequence 8 is dropped and
            // Pause at sequence 9 runs.
            Command(8, AudioVideoCommand.Pause, group: 5);
            Command(9, AudioVideoCommand.Pause, group: 6);
            // Play appears once although four countdown copies arrived, because they share
            // sequence number 1.
            Assert.Equal(new[] { AudioVideoCommand.Play, AudioVideoCommand.Pause }, got.ToArray());

            var groups = peripheral.PeripheralConnectionStatus.AssignedGroups;
            Assert.Equal((false, true), (groups.Group05, groups.Group06));
        }

        [Fact]
        public void SharedFormatBurst_DecodedTwice_HoldsOnlyItsOwnCommands()
        {
            // Two different command types go into one burst, sized by the page's own BurstLength
            // counted in 8-byte packets.
            var sent = new SharedFormatCommandPage();
            sent.AddCommand(new AudioVideoCommandSharedPage { CommandNumber = AudioVideoCommand.Play });
            sent.AddCommand(new GenericCommandSharedPage { CommandNumber = (ushort)GenericCommand.Lap });
            var buffer = new byte[sent.BurstLength * 8];
            sent.Encode(buffer);

            // Decoding the same bytes twice into one page must leave two commands, not four, so
            // Decode replaces the list; re-encoding must still fit a buffer of the same size.
            var got = new SharedFormatCommandPage();
            got.Decode(buffer);
            got.Decode(buffer);
            Assert.Equal(2, got.Commands.Count());
            got.Encode(new byte[buffer.Length]);
        }

        [Fact]
        public void PeripheralInformation_SendsNoCapabilityBitsLeftInTheBuffer()
        {
            // Byte 2 of both buffers starts as 0xFF; with no capability set, encoding must write
            // the byte as 0 rather than merge into the old bits.
            var page = new byte[8];
            var shared = new byte[8];
            page[2] = shared[2] = 0xFF;
            new PeripheralDeviceInformationPage().Encode(page);
            new PeripheralDeviceInformationSharedPage().Encode(shared);
            Assert.Equal(new byte[] { 0, 0 }, new[] { page[2], shared[2] });
        }

        [Fact]
        public void Pages_CarryWhatTheirPeersRead()
        {
            byte[] Encode(DataPage page)
            {
                var buffer = new byte[8];
                page.Encode(buffer);
                return buffer;
            }

            // CreateCopy must carry ChannelPeriod here, and DeviceState below, into the new page
            // instance.
            var available = (AddressAvailablePage)DataPage.CreateCopy(new AddressAvailablePage { ChannelPeriod = HubChannelPeriod.EightHz });
            Assert.Equal(HubChannelPeriod.EightHz, available.ChannelPeriod);

            var update = (AudioUpdateDataPage)DataPage.CreateCopy(new AudioUpdateDataPage { DeviceState = AudioDeviceState.Unknown });
            Assert.Equal(AudioDeviceState.Unknown, update.DeviceState);

            // Every page carrying the peripheral's capabilities puts video control in bit 5.
            var confirm = new ConfirmAcquirePage();
            var status = new PeripheralConnectionStatusSharedPage();
            var information = new PeripheralDeviceInformationSharedPage();
            confirm.PeripheralDeviceCapabilities.VideoControlSupported = true;
            status.Capabilities.VideoControlSupported = true;
            information.PeripheralDeviceCapabilities.VideoControlSupported = true;
            // Masking with 0x24 checks that bit 5 is set and bit 2 is clear; the three pages hold
            // the capabilities byte at offsets 2, 7 and 2.
            Assert.All(new[] { Encode(confirm)[2], Encode(status)[7], Encode(information)[2] }, b => Assert.Equal(0x20, b & 0x24));
        }
    }
}
