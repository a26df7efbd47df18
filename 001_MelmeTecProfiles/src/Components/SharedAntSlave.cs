/*
 * Wraps a broadcast slave channel set to the advanced shared type, and adds two calls: one
 * broadcasts the shared address as an encoded 8-byte page, the other changes the channel period.
 */
using ANT_Managed_Library;
using MelmeTec.Profiles.Controls;
using MelmeTec;
using MelmeTec.Types;


namespace MelmeTec.Profiles.Components
{
    internal class SharedAntSlave<T> : BroadcastAntSlave<T> where  T : struct, System.IConvertible
    {
        internal SharedAntSlave(SlaveChannelParameters<T> channelParameters, ANT_Channel channel, Network network)
            : base(channelParameters, channel, network)
        {
            // Assigned after the base constructor runs, so it replaces any channel type the base
            // left.
            channelType = ANT_ReferenceLibrary.ChannelType.ADV_Shared_0x20;
        }

        internal void SetSharedAddress(byte address)
        {
            byte[] txBuffer = new byte[8];
            SetSlaveAddressSharedPage page = new SetSlaveAddressSharedPage() { SharedAddress = address };
            page.Encode(txBuffer);
            antChannel.sendBroadcastData(txBuffer);

        }

        internal void SetChannelPeriod(ushort newPeriod)
        {
            antChannel.setChannelPeriod(newPeriod);
        }

    }
}
