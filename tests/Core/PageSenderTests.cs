/*
 * Drives the two page senders over a simulated air link: PageSenderSlave sends a display's pages
 * as its slave channel hears packets, and PageSenderMaster sends a sensor's queued pages on the
 * master's transmit events. Each live test opens a master and a slave on an Air, waits until the
 * slave is tracking, sends pages, and then waits on lists filled by channel events. Those lists
 * are locked because the events arrive off the test thread. A scripted ISender lets the last test
 * count sends and drive retries by hand, one received packet at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using Xunit;
using static ANT_Managed_Library.ANT_ReferenceLibrary;

namespace Tests
{
    /// <summary>
    /// The page senders as the profiles drive them: a display's slave sender paced by received
    /// packets, a sensor's master sender paced by transmit events.
    /// </summary>
    public class PageSenderTests
    {
        /// <summary>
        /// 8192 counts of 1/32768 s, so one message every quarter second.
        /// </summary>
        internal enum Period : ushort { FourHz = 8192 }

        private static BroadcastAntMaster<Period> OpenMaster(Air air)
        {
            // The device number, type and transmission type give the master its identity. The
            // slave sets only the matching period.
            var master = new BroadcastAntMaster<Period>(
                new MasterChannelParameters<Period> { DeviceNumber = 1, DeviceType = 120, TransmissionType = 1, ChannelPeriod = Period.FourHz },
                air.SensorChannel, air.Network);
            master.Open();
            // The sensor's main page, all zeroes, for the display to track.
            master.SendBroadcastData(new byte[8]);
            return master;
        }

        private static BroadcastAntSlave<Period> OpenSlave(Air air)
        {
            var slave = new BroadcastAntSlave<Period>(new SlaveChannelParameters<Period> { ChannelPeriod = Period.FourHz },
                air.DisplayChannel, air.Network);
            slave.Open();
            return slave;
        }

        [Fact]
        public void DisplayCommandsReachTheSensorInOrderAndReportTheirAcks()
        {
            using var air = new Air();
            var master = OpenMaster(air);
            // Holds the first byte of each packet the sensor receives, which the test compares
            // with the first bytes of the pages sent.
            var reachedSensor = new List<byte>();
            master.ReceivedDataPacket += data => { lock (reachedSensor) reachedSensor.Add(data[0]); };
            var slave = OpenSlave(air);
            var sender = new PageSenderSlave(slave);
            // The sender moves on only when a packet arrives, so it has to be wired to the slave's
            // receive event before pages are queued.
            slave.ReceivedDataPacket += sender.HandleReceive;
            // Sending waits for tracking, since no packets arrive to pace the sender before that.
            Assert.True(Air.WaitFor(() => slave.ChannelState == ChannelStatus.Tracking));

            var acked = new List<bool>();
            // Both pages are sent acknowledged, with a count of 8 and retry-until-acked set. The
            // second is queued behind the first, so the sensor sees them in send order and each
            // callback reports its own ack.
            sender.SendPage(new RequestDataPage(), true, 8, true, false, ok => acked.Add(ok));
            sender.SendPage(new ManufacturerIdentificationPage(), true, 8, true, false, ok => acked.Add(ok));

            Assert.True(Air.WaitFor(() => acked.Count == 2));
            Assert.Equal(new[] { true, true }, acked);
            Assert.True(Air.WaitFor(() => { lock (reachedSensor) return reachedSensor.Count == 2; }));
            lock (reachedSensor)
                Assert.Equal(new byte[] { 0x46, 0x50 }, reachedSensor);

            slave.Close();
            master.Close();
        }

        [Fact]
        public void SensorSendsQueuedPagesOnLaterTransmitEvents()
        {
            using var air = new Air();
            var master = OpenMaster(air);
            var sender = new PageSenderMaster(master);
            // Without this handler the master has no transmit event on which to send the queued
            // pages.
            master.ReloadTransmitBuffer += sender.HandleTransmit;
            var slave = OpenSlave(air);
            var heard = new List<byte>();
            slave.ReceivedDataPacket += data => { lock (heard) heard.Add(data[0]); };
            Assert.True(Air.WaitFor(() => slave.ChannelState == ChannelStatus.Tracking));

            // The first page goes out twice and the second once. Transmit events that carry no
            // queued page send the all-zero main page, which is why the check below filters out
            // zeroes.
            sender.SendPage(new RequestDataPage(), false, 2);
            sender.SendPage(new ManufacturerIdentificationPage(), false, 1);

            Assert.True(Air.WaitFor(() => { lock (heard) return heard.Contains(0x50); }));
            Assert.True(Air.WaitFor(() => !sender.IsBusy));
            lock (heard)
                Assert.Equal(new byte[] { 0x46, 0x50 }, heard.Where(b => b != 0).Distinct());

            slave.Close();
            master.Close();
        }

        [Fact]
        public void SensorReportsAReceivedBurstOnce()
        {
            using var air = new Air();
            var master = OpenMaster(air);
            var reports = new List<bool>();
            master.ReceivedBurstTransfer += (data, full) => { lock (reports) reports.Add(full); };
            var slave = OpenSlave(air);
            Assert.True(Air.WaitFor(() => slave.ChannelState == ChannelStatus.Tracking));

            // 16 bytes make a two-packet burst from the display to the sensor, which must produce
            // exactly one report with the flag set.
            slave.SendBurstTransfer(new byte[16]);
            Assert.True(Air.WaitFor(() => { lock (reports) return reports.Count == 1; }));
            // A later failed-transfer event from the radio finds no burst left to report.
            typeof(BroadcastAntMaster<Period>).GetMethod("ProcessBurst", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(master, new object[] { null });
            lock (reports)
                Assert.Equal(new[] { true }, reports);

            slave.Close();
            master.Close();
        }

        private class ScriptedSender : ISender
        {
            private readonly Queue<MessagingReturnCode> results;
            public int Sends;

            public ScriptedSender(params MessagingReturnCode[] results)
            {
                this.results = new Queue<MessagingReturnCode>(results);
            }

            public void SendBroadcastData(byte[] payload) => Sends++;
            public MessagingReturnCode SendAcknowledgedData(byte[] payload) { Sends++; return results.Count > 0 ? results.Dequeue() : MessagingReturnCode.Fail; }
            public MessagingReturnCode SendBurstTransfer(byte[] payload) => SendAcknowledgedData(payload);
        }

        [Theory]
        [InlineData(false, 3, false, new MessagingReturnCode[0], 3, false)]
        [InlineData(true, 3, false, new[] { MessagingReturnCode.Pass }, 3, false)]
        [InlineData(true, 2, true, new MessagingReturnCode[0], 2, false)]
        [InlineData(true, 0, true, new[] { MessagingReturnCode.Fail, MessagingReturnCode.Fail, MessagingReturnCode.Fail, MessagingReturnCode.Pass }, 4, true)]
        public void RetriesFollowTheRequestedCountOrTheAck(bool ack, byte numberTx, bool untilAcked, MessagingReturnCode[] results, int sends, bool success)
        {
            var channel = new ScriptedSender(results);
            var sender = new PageSenderSlave(channel);
            bool? completed = null;

            sender.SendPage(new RequestDataPage(), ack, numberTx, untilAcked, false, ok => completed = ok);
            // Each received packet lets the sender take its next step. Ten packets bound the loop
            // if the page never completes.
            for (int i = 0; i < 10 && completed == null; i++)
                sender.HandleReceive(new byte[8]);

            Assert.Equal(sends, channel.Sends);
            Assert.Equal(success, completed);
        }
    }
}
