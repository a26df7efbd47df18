/*
 * Holds fixed profile constants; the display and sensor read the device type and channel periods
 * from here.
 */
using MelmeTec.Types;

namespace MelmeTec.Profiles.BikeSpeedCadence
{
	public static class BikeSpeedCadence
	{
		public static readonly byte DeviceType = 121;
		public static readonly byte LowerTransmissionType = 1;
		public static readonly byte UpperTransmissionType = 0;
		public static readonly byte LegacyTransmissionType = 1;
		public static readonly ushort MasterChannelPeriod = 8086;
		public static readonly byte MaximumDecimationFactor = 4;
		/// <summary>
		/// TwoHz and OneHz are two and four times the 8086 master period, and four equals
		/// MaximumDecimationFactor.
		/// </summary>
		public enum SlaveChannelPeriod : ushort
		{
			FourHz = 8086,
			TwoHz = 16172,
			OneHz = 32344
		};
	}
}
