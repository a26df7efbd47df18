/*
 * Serializes Glucose page 0x02. It carries a 24-bit elapsed time since sensor term start in bytes
 * 1 to 3 and a 32-bit current time in bytes 4 to 7. Decode rebuilds both values through the
 * properties, so each raises a change notification.
 */
using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Glucose
{
    [DisplayName("Sensor Current Time & Term Duration")]
    public class SensorTimeAndTermPage : DataPage
    {
        [DisplayName("Data Page Number")] public override byte DataPageNumber { get { return 0x02; } }
        [DisplayName("Elapsed Time since Sensor Term Start (s)")] public UInt32 ElapsedTimeSensorTerm { get { return elapsedTimeSensorTerm; } set { Set(ref elapsedTimeSensorTerm, value, "ElapsedTimeSensorTerm"); } }
        [DisplayName("Current Time (s)")] public Timestamp CurrentTime { get { return currentTime; } set { Set(ref currentTime, value, "CurrentTime"); } }

        UInt32 elapsedTimeSensorTerm;
        Timestamp currentTime;

        public SensorTimeAndTermPage()
            : base()
        {
            // The current time defaults to the moment the page is constructed.
            currentTime = Timestamp.Now();
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Only the three lower bytes are sent, so an elapsed time above 0xFFFFFF loses its top
            // byte on encode.
            txBuffer[1] = BitManipulation.GetByte0(elapsedTimeSensorTerm);
            txBuffer[2] = BitManipulation.GetByte1(elapsedTimeSensorTerm);
            txBuffer[3] = BitManipulation.GetByte2(elapsedTimeSensorTerm);
            txBuffer[4] = BitManipulation.GetByte0(currentTime.Value);
            txBuffer[5] = BitManipulation.GetByte1(currentTime.Value);
            txBuffer[6] = BitManipulation.GetByte2(currentTime.Value);
            txBuffer[7] = BitManipulation.GetByte3(currentTime.Value);
        }

        public override void Decode(byte[] rxBuffer)
        {
            // The missing fourth byte is supplied as 0x00, so a decoded elapsed time never exceeds
            // 0xFFFFFF.
            ElapsedTimeSensorTerm = BitManipulation.GetUint(rxBuffer[1], rxBuffer[2], rxBuffer[3], 0x00);
            CurrentTime = new Timestamp(BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]));
        }
    }
}
