/*
 * Adds opening and closing to a channel that can send data and accept a logger.
 */
using ANT_Managed_Library;

using MelmeTec.Profiles.Common;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Components
{
    interface IMasterChannel : ISender, ILogSource
    {
        void Open();
        void Close();
    }
}
