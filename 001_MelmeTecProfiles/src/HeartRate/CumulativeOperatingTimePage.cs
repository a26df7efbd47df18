/*
 * Heart-rate page 1. Base Encode writes the default layout, then bytes 0–3 are overwritten with
 * the page number and three bytes of cumulative operating time, so bytes 4–7 still carry event
 * time, beat count and rate. Decode reads the base fields first.
 */
using ANT_Managed_Library;
using MelmeTec.Profiles.Components;
using System.ComponentModel;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.HeartRate
{
	[DisplayName("Cumulative Operating Time")]
	public class CumulativeOperatingTimePage : DefaultDataPage
	{
		
		uint cumulativeOperatingTime = 0;
		
		[DisplayName("Data Page Number")]
		public override byte DataPageNumber { get; } = 1;

		[DisplayName("Cumulative Operating Time (2 s interval")]
		public uint CumulativeOperatingTime { get { return cumulativeOperatingTime; } set { Set(ref cumulativeOperatingTime, value); } }

		public override void Encode(byte[] txBuffer)
        {
			base.Encode(txBuffer);
			txBuffer[0] = DataPageNumber;
			txBuffer[1] = BitManipulation.GetByte0(CumulativeOperatingTime);
			txBuffer[2] = BitManipulation.GetByte1(CumulativeOperatingTime);
			txBuffer[3] = BitManipulation.GetByte2(CumulativeOperatingTime);
		}

		public override void Decode(byte[] rxBuffer)
		{
			base.Decode(rxBuffer);
			// The fourth byte is fixed at zero because only three bytes go on air, so any value
			// above 16,777,215 cannot survive an Encode and Decode round trip.
			CumulativeOperatingTime = BitManipulation.GetUint(rxBuffer[1], rxBuffer[2], rxBuffer[3], 0);           
		}
    }
	
}
