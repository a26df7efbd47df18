/*
 * Fixed page 1 of the geocache profile, carrying a 32-bit PIN and a total page count. Encode
 * writes the page number, a reserved byte, the PIN in bytes 2 to 5, the page count in byte 6 and a
 * reserved byte 7; Decode reads back only the PIN and page count, without checking the page
 * number.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Geocache
{
    public class PinDataPage : DataPage
    {
        /// <summary>
        /// All-ones values marking a PIN and page count that have not been programmed.
        /// </summary>
        public static readonly uint UnprogrammedPin = 0xFFFFFFFF;
        public static readonly byte UnprogrammedTotalPages = 0xFF;

        private uint pin;
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 1; } }
        [DisplayName("PIN")]
        public uint Pin
        {
            get { return pin; }
            set { Set(ref pin, value, nameof(Pin)); }
        }
        [DisplayName("Total Pages")]
        public byte TotalPages
        {
            get { return totalPages; }
            set { Set(ref totalPages, value, nameof(TotalPages)); }
        }
        /// <summary>
        /// Starts as ReservedOnes until set or decoded.
        /// </summary>
        private byte totalPages = ReservedOnes;

        public PinDataPage() : base()
        {
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = BitManipulation.GetByte0(Pin);
            txBuffer[3] = BitManipulation.GetByte1(Pin);
            txBuffer[4] = BitManipulation.GetByte2(Pin);
            txBuffer[5] = BitManipulation.GetByte3(Pin);
            txBuffer[6] = TotalPages;
            txBuffer[7] = ReservedOnes;
        }

        public override void Decode(byte[] rxBuffer)
        {
            Pin = BitManipulation.GetUint(rxBuffer[2], rxBuffer[3], rxBuffer[4], rxBuffer[5]);
            TotalPages = rxBuffer[6];
        }
    }
}
