/*
 * Heart-rate page 0, whose layout the other pages build on: byte 0 is the page number, bytes 1–3
 * are reserved ones, bytes 4–5 the beat event time, byte 6 the beat count and byte 7 the computed
 * rate. Subclasses call the base methods first and then overwrite or read their own bytes.
 */
using ANT_Managed_Library;
using MelmeTec.Profiles.Components;
using System.ComponentModel;
using MelmeTec;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.HeartRate
{
	[DisplayName("Default Data")]
	public class DefaultDataPage : DataPage
	{
		
        byte computedHeartRate;
		byte heartBeatCount;
		ushort heartBeatEventTime;

		[DisplayName("Data Page Number")]
		public override byte DataPageNumber { get; } = 0;

		[DisplayName("Computed Heart Rate (bpm)")]
		public byte ComputedHeartRate { get { return computedHeartRate; } set { Set(ref computedHeartRate, value); } }

		[DisplayName("Heart Beat Count")]
		public byte HeartBeatCount { get { return heartBeatCount; } set { Set(ref heartBeatCount, value); } }

		[DisplayName("Heart Beat Event Time (1/1024 s)")]
		public ushort HeartBeatEventTime { get { return heartBeatEventTime; } set { Set(ref heartBeatEventTime, value); } }
        		
		public override void Encode(byte[] txBuffer)
        {
			// DataPageNumber is virtual, so a subclass's own number is written here.
			txBuffer[0] = DataPageNumber;
			txBuffer[1] = ReservedOnes;
			txBuffer[2] = ReservedOnes;
			txBuffer[3] = ReservedOnes;
			txBuffer[4] = BitManipulation.GetByte0(HeartBeatEventTime);
			txBuffer[5] = BitManipulation.GetByte1(HeartBeatEventTime);
			txBuffer[6] = HeartBeatCount; 
			txBuffer[7] = ComputedHeartRate;
		}

		public override void Decode(byte[] rxBuffer)
		{
            // Only bytes 4–7 are read; byte 0 and the reserved bytes are not checked.
            HeartBeatEventTime = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
			HeartBeatCount = rxBuffer[6];
			ComputedHeartRate = rxBuffer[7];
		}
    }
}
