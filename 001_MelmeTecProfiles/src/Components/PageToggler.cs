using MelmeTec.Utils;

namespace MelmeTec.Profiles.Components
{
  /// <summary>
  /// Sets bit 7 of byte 0 on messages 0 to 3 of every 8 and leaves it untouched on 4 to 7, so the
  /// bit flips every four messages. The byte counter wraps at 256, which is a multiple of 8, so the
  /// pattern continues across the wrap.
  /// </summary>
  internal class PageToggler
  {
    private byte msgCounter;

    /// <summary>
    /// Checks if the page toggle bit needs to be set
    /// The toggle bit 'flips' every 4 messages
    /// </summary>
    internal void Toggle(byte[] txBuffer)
    {
      if (msgCounter % 8 < 4)
        BitManipulation.SetBit(ref txBuffer[0], 7, true);

      msgCounter++;
    }
  }
}
