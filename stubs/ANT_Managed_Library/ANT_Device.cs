// Stand-in for the ANT USB radio: a device with 8 channels on the shared in-process air. Each
// device raises its channels' events on its own background thread, in order. Network keys are
// accepted and not kept: channels on the same network number hear each other.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace ANT_Managed_Library
{
    public class ANT_DeviceCapabilities
    {
        public readonly bool lowPrioritySearch = true;
        public readonly bool ProximitySearch = true;
        public readonly bool perChannelTransmitPower = true;
    }

    public class ANT_Device : IDisposable
    {
        private static readonly List<ANT_Device> opened = new List<ANT_Device>();
        private readonly ANT_Channel[] channels = new ANT_Channel[8];
        private readonly BlockingCollection<Action> events = new BlockingCollection<Action>();
        private readonly ANT_DeviceCapabilities capabilities = new ANT_DeviceCapabilities();
        private readonly int usbDeviceNum;
        internal bool Disposed;

        public ANT_Device()
        {
            lock (Air.Sync)
            {
                for (byte i = 0; i < channels.Length; i++)
                    channels[i] = new ANT_Channel(this, i);
                // Like USB device numbers: the lowest number no open device holds.
                while (opened.Exists(d => d.usbDeviceNum == usbDeviceNum))
                    usbDeviceNum++;
                opened.Add(this);
            }
            new Thread(DispatchEvents) { IsBackground = true, Name = "ANT device " + usbDeviceNum }.Start();
        }

        public void ResetSystem()
        {
            lock (Air.Sync)
            {
                foreach (var channel in channels)
                    channel.Reset();
            }
        }

        public bool setNetworkKey(byte netNumber, byte[] networkKey)
        {
            lock (Air.Sync)
            {
                return !Disposed;
            }
        }

        public int getNumChannels() => channels.Length;

        public ANT_Channel getChannel(int num) => channels[num];

        public ANT_DeviceCapabilities getDeviceCapabilities() => capabilities;

        public int getOpenedUSBDeviceNum() => usbDeviceNum;

        public void Dispose()
        {
            lock (Air.Sync)
            {
                if (Disposed) return;
                ResetSystem();
                Disposed = true;
                opened.Remove(this);
                events.CompleteAdding();
            }
        }

        /// <summary>Queues a channel's message for this device's event thread (caller holds Air.Sync).</summary>
        internal void Post(Action raise)
        {
            if (!Disposed)
                events.Add(raise);
        }

        private void DispatchEvents()
        {
            foreach (var raise in events.GetConsumingEnumerable())
            {
                if (Disposed) break;
                try
                {
                    raise();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("ANT channel event handler failed: " + e);
                }
            }
        }
    }
}
