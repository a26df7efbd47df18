/*
 * Page 2 variant that keeps DefaultDataPage's event time and revolution count in bytes 4–7. It
 * replaces the reserved bytes 1–3 with the manufacturer ID and serial number. ManufacturerID
 * defaults to 15 and SerialNumber to 1.
 */
using System.ComponentModel;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.BikeCadence
{
    [DisplayName("Manufacturer ID")]
    public class ManufacturerIdPage : DefaultDataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 2; } }

        private byte manufacturerID = 15;
        [DisplayName("Manufacturer ID")]
        public byte ManufacturerID
        {
            get { return manufacturerID; }
            set { Set(ref manufacturerID, value, "ManufacturerID"); }
        }

        private ushort serialNumber = 1;
        [DisplayName("Serial Number")]
        public ushort SerialNumber
        {
            get { return serialNumber; }
            set { Set(ref serialNumber, value, "SerialNumber"); }
        }

        public override void Encode(byte[] txBuffer)
        {
            // The base call runs first to fill bytes 4–7, and the lines after it overwrite the
            // reserved bytes 1–3.
            base.Encode(txBuffer);
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ManufacturerID;
            txBuffer[2] = BitManipulation.GetByte0(SerialNumber);
            txBuffer[3] = BitManipulation.GetByte1(serialNumber);
        }

        public override void Decode(byte[] rxBuffer)
        {
            // The base call restores the counters from bytes 4–7; the lines after it read bytes
            // 1–3.
            base.Decode(rxBuffer);
            ManufacturerID = rxBuffer[1];
            SerialNumber = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
        }
    }
}
