using System.Linq;

using System.ComponentModel;

using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Communicates to the hub from pending peripheral to request an address (shared address 0xFF)
    /// </summary>
    public class RequestAddressPage: SharedDataPage
    {

        private ushort manufacturerID; //ANT assigned manufacturer ID value helping to  identify the manufacturer of the remote control device
        private uint serialNumber; //Unique ID of pending peripheral

        /// <summary>
        /// Constructor
        /// </summary>
        public RequestAddressPage()
        {
            // 0xFF is the address of a peripheral that has not been assigned one yet.
            SharedAddress = 0xFF;
        }

        /// <summary>
        /// Data page number
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 33; }
        }
        

        /// <summary>
        /// ANT assigned manufacturer identification value
        /// helping to help identify the manufacturer of the remote control device
        /// </summary>
        [DisplayName("Manufacturer ID")]
        public ushort ManufacturerID
        {
            get { return manufacturerID; }
            set { Set(ref manufacturerID, value); }
        }

        /// <summary>
        /// Unique ID of pending peripheral
        /// </summary>
        [DisplayName("Serial Number")]
        public uint SerialNumber
        {
            get { return serialNumber; }
            set { Set(ref serialNumber, value); }
        }

        /// <summary>
        /// <see cref="DataPage.Encode(byte[])"/>
        /// </summary>
        /// <param name="txBuffer"> <see cref="DataPage.Encode(byte[])"/></param>
        public override void Encode(byte[] txBuffer)
        {
            /* Shared Page Preamble */
            txBuffer[0] = SharedAddress;
            txBuffer[1] = DataPageNumber;
            // The manufacturer ID goes into bytes 2 and 3, low byte first.
            txBuffer[2] = BitManipulation.GetByte0((uint)ManufacturerID);
            txBuffer[3] = BitManipulation.GetByte1((uint)ManufacturerID);
            // The 32-bit serial number goes into bytes 4 to 7, least significant byte first. The
            // hub later returns only byte 4 in the confirm page.
            txBuffer[4] = BitManipulation.GetByte0(SerialNumber);
            txBuffer[5] = BitManipulation.GetByte1(SerialNumber);
            txBuffer[6] = BitManipulation.GetByte2(SerialNumber);
            txBuffer[7] = BitManipulation.GetByte3(SerialNumber);
        }

        /// <summary>
        /// <see cref="DataPage.Decode(byte[])"/>
        /// </summary>
        /// <param name="rxBuffer"> <see cref="DataPage.Decode(byte[])"/></param>
        public override void Decode(byte[] rxBuffer)
        {
            /* Loaded Page Content */
            SharedAddress = rxBuffer[0];
            ManufacturerID = BitManipulation.GetUshort(rxBuffer[2], rxBuffer[3]);
            SerialNumber = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }
    }
}
