/*
 * Constants for the heart-rate profile. The page numbers match the DataPageNumber each page class
 * overrides, and the transmission type halves are combined in the sensor constructor. The master
 * period is the same value as SlaveChannelPeriod.FourHz.
 */
using MelmeTec;

namespace MelmeTec.Profiles.HeartRate
{
	public static class HeartRate
	{
        internal enum DefinedPages : byte
        {
            DefaultData = 0,
            CumulativeOperatingTime = 1,
            ManufacturerId = 2,
            ProductId = 3,
            BaseData = 4
        }

		public static readonly byte DeviceType = 120;
		public static readonly byte LowerTransmissionType = 1;
		public static readonly byte UpperTransmissionType = 0;
		public static readonly ushort MasterChannelPeriod = 8070;
		
		//for calculating previous heart beat event time and decimation
		public static readonly byte MaximumDecimationFactor = 4;


		public enum SlaveChannelPeriod : ushort
		{
			FourHz = 8070,
			TwoHz = 16140,
			OneHz = 32280
		}

		

		public static readonly byte BackgroundInterval = 65;
	}
	
}
