using System;
using System.ComponentModel;
using MelmeTec.Profiles.Common;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Components
{
  /// <summary>
  /// A value of 0 in device number, device type or transmission type leaves that field as a
  /// wildcard when searching.
  /// </summary>
  internal static class SlaveChannelParameters
  {
    internal static readonly byte WildCard = 0;
  }

  /// <summary>
  /// Search settings for a receiving channel. T is the profile's channel period type, which must be
  /// a struct convertible value.
  /// </summary>
  public class SlaveChannelParameters<T> : BindableObject where T : struct, IConvertible
  {
    private ushort deviceNumber = SlaveChannelParameters.WildCard;
    private byte deviceType = SlaveChannelParameters.WildCard;
    private byte transmissionType = SlaveChannelParameters.WildCard;
    private bool usePairingBit;

    private byte radioFrequency = Network.MelmeTecFrequency;
    private T channelPeriod;

    private byte proximityBin;
    /// <summary>
    /// With the default of 10 quarter-second steps this gives 2.5 s. A value of 0 means the search
    /// never times out.
    /// </summary>
    private byte lowPrioritySearchTimeout = 10;
    /// <summary>
    /// The default of 2 steps of 2.5 s gives 5 s. A value of 0 means an infinite search.
    /// </summary>
    private byte highPrioritySearchTimeout = 2;


    [DisplayName("Device Number")]
    public ushort DeviceNumber
    {
      get { return deviceNumber; }
      set { Set(ref deviceNumber, value, "DeviceNumber"); }
    }

    [DisplayName("Device Type")]
    public byte DeviceType
    {
      get { return deviceType; }
      // Only the library can set this, so the profile's device type is preserved.
      internal set { Set(ref deviceType, value, "DeviceType"); }
    }

    [DisplayName("Transmission Type")]
    public byte TransmissionType
    {
      get { return transmissionType; }
      set { Set(ref transmissionType, value, "TransmissionType"); }
    }

    [DisplayName("Use Pairing Bit")]
    public bool UsePairingBit
    {
      get { return usePairingBit; }
      set { Set(ref usePairingBit, value, "UsePairingBit"); }
    }

    [DisplayName("Channel Period")]
    public T ChannelPeriod
    {
      get { return channelPeriod; }
      set { Set(ref channelPeriod, value, "ChannelPeriod"); }
    }

    /// <summary>
    /// Range: 0-125, currently
    /// </summary>
    [Browsable(false)]
    public byte RadioFrequency
    {
      get { return radioFrequency; }
      set { Set(ref radioFrequency, value, "RadioFrequency"); }
    }

    /// <summary>
    /// 0 = Disabled [Default]
    /// [1 - 1F] = BinPosition = ProximityBin - 1 [64 bins]
    /// 
    /// - If the specified threshold is exceeded, the following page will be transmitted once to indicate that the
    /// proximity threshold has been achieved.
    /// 
    /// - If enabled, this parameter can be automatically adjusted by the master device.
    /// </summary>
    [DisplayName("Proximity Search Bin")]
    public byte ProximityBin
    {
      get { return proximityBin; }
      set { Set(ref proximityBin, value, "ProximityBin"); }
    }

    /// <summary>
    /// Range: 0-255
    /// Default: 10 (2.5s)
    /// 
    /// 0 = Infinite search
    /// 1-255: Number of 250ms intervals
    /// </summary>
    [DisplayName("Low Priority Search Timeout")]
    public byte LowPrioritySearchTimeout
    {
      get { return lowPrioritySearchTimeout; }
      set { Set(ref lowPrioritySearchTimeout, value, "LowPrioritySearchTimeout"); }
    }

    /// <summary>
    /// Range: 0-255
    /// Default: 2 (5s)
    /// 
    /// 0 = Infinite search
    /// 1-255: Number of 2500ms intervals
    /// </summary>
    [DisplayName("High Priority Search Timeout")]
    public byte HighPrioritySearchTimeout
    {
      get { return highPrioritySearchTimeout; }
      set { Set(ref highPrioritySearchTimeout, value, "HighPrioritySearchTimeout"); }
    }

    /// <summary>
    /// Always returns an empty string.
    /// </summary>
    public override string ToString()
    {
      var retVal = "";

      return retVal;
    }
  }
}
