/*
 * Holds one crank torque frequency data page, number 0x20, made of an 8-bit event count and three
 * 16-bit values: slope, time stamp and torque ticks. Encode lays out all eight bytes itself, with
 * no base call, and Decode reads them back from the same positions. Each 16-bit value takes two
 * adjacent bytes, with the GetByte1 half at the lower index and the GetByte0 half after it.
 */
using System.ComponentModel;
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.BikePower
{
    [DisplayName("Crank Torque Frequency")]
    public class CrankTorqueFrequencyPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 0x20; } }

        private byte ctfEventCount;
        [DisplayName("CTF Event Count")]
        public byte CtfEventCount
        {
            get
            {
                return ctfEventCount;
            }
            set
            {
                Set(ref ctfEventCount, value, "CtfEventCount");
            }
        }

        private ushort slope;
        [DisplayName("Slope (1/10 Nm/Hz)")]
        public ushort Slope
        {
            get
            {
                return slope;
            }
            set
            {
                Set(ref slope, value, "Slope");
            }
        }

        private ushort timeStamp;
        [DisplayName("Time Stamp (1/2000 s)")]
        public ushort TimeStamp
        {
            get
            {
                return timeStamp;
            }
            set
            {
                Set(ref timeStamp, value, "TimeStamp");
            }
        }

        private ushort torqueTicksStamp;
        [DisplayName("Torque Ticks Stamp")]
        public ushort TorqueTicksStamp
        {
            get
            {
                return torqueTicksStamp;
            }
            set
            {
                Set(ref torqueTicksStamp, value, "TorqueTicksStamp");
            }
        }

        /// <summary>
        /// Writes bytes 0 through 7 unconditionally, so txBuffer must hold at least eight bytes.
        /// The page number comes from DataPageNumber, not from a stored field.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = CtfEventCount;
            txBuffer[2] = BitManipulation.GetByte1(Slope);
            txBuffer[3] = BitManipulation.GetByte0(Slope);
            txBuffer[4] = BitManipulation.GetByte1(TimeStamp);
            txBuffer[5] = BitManipulation.GetByte0(TimeStamp);
            txBuffer[6] = BitManipulation.GetByte1(TorqueTicksStamp);
            txBuffer[7] = BitManipulation.GetByte0(TorqueTicksStamp);
        }

        /// <summary>
        /// Byte 0 is skipped, so the page number in the buffer is neither checked nor stored. For
        /// each ushort, GetUshort receives the two bytes in the reverse of their buffer order,
        /// matching Encode's GetByte1-first layout; for example, Slope is built from byte 3 and
        /// then byte 2.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            CtfEventCount = rxBuffer[1];
            Slope = BitManipulation.GetUshort(rxBuffer[3], rxBuffer[2]);
            TimeStamp = BitManipulation.GetUshort(rxBuffer[5], rxBuffer[4]);
            TorqueTicksStamp = BitManipulation.GetUshort(rxBuffer[7], rxBuffer[6]);
        }
    }

}
