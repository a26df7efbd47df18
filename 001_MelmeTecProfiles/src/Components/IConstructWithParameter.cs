/*
 * Requires one method that reports a receive-buffer location as a single byte.
 */
namespace MelmeTec.Profiles.Components
{
    interface IConstructWithParameter
    {
        byte GetRxBufferLocation();
    }
}
