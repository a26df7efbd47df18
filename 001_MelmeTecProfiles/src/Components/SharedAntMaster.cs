using System;
using MelmeTec.Types;
using static ANT_Managed_Library.ANT_ReferenceLibrary;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// Shared bidirectional master channel implementation.
    /// </summary>
    /// <typeparam name="T">The inherited ANT Profile's ChannelPeriod enumeration.</typeparam>
    /// <seealso cref="BroadcastAntMaster{T}" />
    internal class SharedAntMaster<T> : BroadcastAntMaster<T> where T:struct, IConvertible
    {
        internal SharedAntMaster(MasterChannelParameters<T> channelParameters,
            ANT_Managed_Library.ANT_Channel channel, Network network) : base(channelParameters, channel, network)
        {
            // Adds the shared flag to the master type so several slaves can address this one
            // channel.
            channelType = ChannelType.BASE_Master_Transmit_0x10 | ChannelType.ADV_Shared_0x20;
        }
    }
}
