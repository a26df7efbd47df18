/*
 * Converts data page 2 between its fields and an 8-byte buffer: the days elapsed since the sensor
 * term started and a four-byte timestamp. Encode writes the page number, a reserved byte and then
 * both fields, and Decode reads the same positions back through the setters.
 */
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using MelmeTec.Types;
using System.ComponentModel;

namespace MelmeTec.Profiles.PressureSensorArray
{
    public class CurrentAndTermTimePage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 2; } }

        ushort elapsedTimeSinceSensorTermStart = 0;
        /// <summary>
        /// Bytes 2-3
        /// </summary>
        [DisplayName("Elapsed Time Since Sensor Term Start (days)")]
        public ushort ElapsedTimeSinceSensorTermStart
        {
            get { return elapsedTimeSinceSensorTermStart; }
            set { Set(ref elapsedTimeSinceSensorTermStart, value); }
        }

        /// <summary>
        /// This is evaluated when the page is constructed, so a page whose timestamp is never set
        /// encodes the moment of construction, not the moment Encode runs.
        /// </summary>
        Timestamp currentTimestamp = Timestamp.Now();
        /// <summary>
        /// Bytes 4-7
        /// </summary>
        [DisplayName("Current Timestamp")]
        public Timestamp CurrentTimestamp
        {
            get { return currentTimestamp; }
            set { Set(ref currentTimestamp, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedZeroes;
            // Byte 0 of the value goes to the lower buffer index, and Decode passes these two
            // bytes to GetUshort in the same order.
            txBuffer[2] = BitManipulation.GetByte0(ElapsedTimeSinceSensorTermStart);
            txBuffer[3] = BitManipulation.GetByte1(ElapsedTimeSinceSensorTermStart);
            txBuffer[4] = CurrentTimestamp.Value.GetByte0();
            txBuffer[5] = CurrentTimestamp.Value.GetByte1();
            txBuffer[6] = CurrentTimestamp.Value.GetByte2();
            txBuffer[7] = CurrentTimestamp.Value.GetByte3();
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Bytes 0 and 1 are not read, so the page number is not checked here.
            ElapsedTimeSinceSensorTermStart = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
            CurrentTimestamp = new Timestamp(BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]));
        }
    }
}
