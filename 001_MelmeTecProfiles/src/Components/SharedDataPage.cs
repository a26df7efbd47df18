/*
 * Abstract data page that adds a shared-address byte, 0 by default, stored through the inherited
 * Set helper.
 */
using System.ComponentModel;

namespace MelmeTec.Profiles.Components
{
  public abstract class SharedDataPage : DataPage
  {
    private byte sharedAddress;

    /// <summary>
    /// Range: 0-255
    /// Default: 0
    /// </summary>
    [DisplayName("Shared Address")]
    public byte SharedAddress
    {
      get { return sharedAddress; }
      set { Set(ref sharedAddress, value, "SharedAddress"); }
    }
  }
}
