using System;

using System.ComponentModel;

using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Communicates next available address to the host when the hub is busy (shared address 0xFE)
    /// </summary>
    public class BusyAcquiringPage : SharedDataPage
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public BusyAcquiringPage()
        {
            // 0xFE marks these pages as busy or acquire replies from the hub. The constructor sets
            // it so a new page encodes with that address.
            SharedAddress = 0xFE;
        }

        /// <summary>
        /// Data page number
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 34; }
        }

        private uint serialNumber; //Unique ID of peripheral requesting an address assignment

        /// <summary>
        /// Device’s serial number
        /// </summary>
        [DisplayName("Serial Number")]
        public uint SerialNumber
        {
            get { return serialNumber; }
            set { Set(ref serialNumber, value); }
        }

        private byte nextAddress; //This is the next available address assigned to the device prepared to accept a connection request

        /// <summary>
        /// Next predicted address to be assign to new peripheral devices
        /// </summary>
        [DisplayName("Next Address")]
        public byte NextAddress
        {
            get { return nextAddress; }
            set { Set(ref nextAddress, value); }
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
            txBuffer[2] = ReservedOnes; //Byte 2 reserved
            // Byte 2 is reserved ones. Byte 3 holds the address the hub expects to assign next.
            txBuffer[3] = NextAddress;
            // The serial number is written least significant byte first, in the same layout
            // RequestAddressPage uses.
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
            NextAddress = rxBuffer[3];
            SerialNumber = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }
    }
}
