/*
 * Declares broadcast, acknowledged and burst sends of a byte payload; the acknowledged and burst
 * sends return an ANT messaging return code, while broadcast returns nothing.
 */
using ANT_Managed_Library;

using MelmeTec.Types;
using MelmeTec.Profiles.Common;
// ReSharper disable InconsistentNaming

namespace MelmeTec.Profiles.Components
{
    interface ISender
    {
        void SendBroadcastData(byte[] payload);
        ANT_ReferenceLibrary.MessagingReturnCode SendAcknowledgedData(byte[] payload);
        ANT_ReferenceLibrary.MessagingReturnCode SendBurstTransfer(byte[] payload);
    }
}
