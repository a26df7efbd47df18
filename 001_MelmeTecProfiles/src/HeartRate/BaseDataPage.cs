/*
 * Heart-rate page 4, built on the default page layout. Base Encode fills bytes 4–7 with event
 * time, beat count and computed rate, and bytes 1–3 with reserved ones. This class then overwrites
 * byte 1 with the manufacturer-specific value and bytes 2–3 with the previous heart-beat event
 * time. Decode reads the base fields first and then these two.
 */
using ANT_Managed_Library;
using MelmeTec.Profiles.Components;
using System.ComponentModel;
using MelmeTec;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.HeartRate
{
    [DisplayName("Base Data")]
    public class BaseDataPage : DefaultDataPage
    {

        ushort previousHeartBeatEventTime;
        byte manufacturerSpecific = ReservedZeroes;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get; } = 4;

        [DisplayName("Previous Heart Beat Event Time (1/1024 s)")]
        public ushort PreviousHeartBeatEventTime { get { return previousHeartBeatEventTime; } set { Set(ref previousHeartBeatEventTime, value); } }

        [DisplayName("Manufacturer Specific")]
        public byte ManufacturerSpecific { get { return manufacturerSpecific; } set { Set(ref manufacturerSpecific, value); } }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ManufacturerSpecific;
            txBuffer[2] = BitManipulation.GetByte0(PreviousHeartBeatEventTime);
            txBuffer[3] = BitManipulation.GetByte1(PreviousHeartBeatEventTime);
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            // The bytes are read from the same positions, in the same order, as Encode writes
            // them, so a round trip gives back the same value.
            PreviousHeartBeatEventTime = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
            ManufacturerSpecific = rxBuffer[1];
        }
    }
	
}
