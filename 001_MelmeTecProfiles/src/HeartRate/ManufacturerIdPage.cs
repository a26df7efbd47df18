/*
 * Data page 2, carrying a one-byte manufacturer ID and a 16-bit serial number that default to 15
 * and 1. Encode lets the base page fill the buffer and then overwrites bytes 0 to 3, and Decode
 * reads bytes 1 to 3 back after the base has decoded.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.HeartRate
{
    [DisplayName("Manufacturer ID")]
    public class ManufacturerIdPage : DefaultDataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 2; }
        }

        [DisplayName("Manufacturer ID")]
        public byte ManufacturerID
        {
            get { return manufacturerID; }
            set { Set(ref manufacturerID, value, "ManufacturerID"); }
        }

        [DisplayName("Serial Number")]
        public ushort SerialNumber
        {
            get { return serialNumber; }
            set { Set(ref serialNumber, value, "SerialNumber"); }
        }

        private byte manufacturerID = 15;
        private ushort serialNumber = 1;

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);

            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ManufacturerID;
            // GetByte0 goes into byte 2 and GetByte1 into byte 3, and Decode joins the same two
            // positions with GetUshort. Setting SerialNumber raises the change the heart rate
            // sensor uses to recompute its full serial number.
            txBuffer[2] = BitManipulation.GetByte0(SerialNumber);
            txBuffer[3] = BitManipulation.GetByte1(serialNumber);
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);

            ManufacturerID = rxBuffer[1];
            SerialNumber = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
        }
    }
}
