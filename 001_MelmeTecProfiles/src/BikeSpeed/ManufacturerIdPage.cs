using System.ComponentModel;
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;


namespace MelmeTec.Profiles.BikeSpeed
{
    /// <summary>
    /// Provides access to values in the combined manufacturer and serial number data page.
    /// </summary>
    [DisplayName("Manufacturer ID")]
    public class ManufacturerIdPage : DefaultDataPage
    {

        /// <summary>
        /// These are the defaults until they are changed through the properties.
        /// </summary>
        private byte manufacturerID = 15;
        private ushort serialNumber = 1;

        /// <inheritdoc />
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 2;
            }
        }
        /// <summary>
        /// ANT+ manufacturer ID.
        /// </summary>
        [DisplayName("Manufacturer ID")]
        public byte ManufacturerID
        {
            get
            {
                return manufacturerID;
            }
            set
            {
                Set(ref manufacturerID, value);
            }
        }
        /// <summary>
        /// The 16 least significant bits of the serial number. The remaining bits are located in the ANT device number.
        /// </summary>
        [DisplayName("Serial Number")]
        public ushort SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                Set(ref serialNumber, value);
            }
        }

        /// <inheritdoc />
        public override void Encode(byte[] txBuffer)
        {
            // The speed fields in bytes 4 to 7 come from the base class. Bytes 0 to 3 are replaced
            // with the page number, the manufacturer, and the serial number (little-endian).
            base.Encode(txBuffer);
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = ManufacturerID;
            txBuffer[2] = SerialNumber.GetByte0();
            txBuffer[3] = serialNumber.GetByte1();
        }

        /// <inheritdoc />
        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            ManufacturerID = rxBuffer[1];
            // Setting the serial number raises PropertyChanged, which makes the sensor recompute
            // the full serial number.
            SerialNumber = rxBuffer[2].GetUshort(rxBuffer[3]);
        }
    }
}
