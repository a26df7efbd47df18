using System;

using System.ComponentModel;

using MelmeTec.Profiles.Components;
using MelmeTec.Profiles.Common;

using MelmeTec.Utils;
using MelmeTec.Types;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Sends the correct time to a peripheral device and contains a page for setting the time of a remote control device
    /// </summary>
    public class TimeCommandPage : DataPage
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public TimeCommandPage()
        {
            // This sets the backing field directly, so no change notification is raised during
            // construction.
            currentTimestamp = Timestamp.Now(); //Get the current time for default
        }

        /// <summary>
        /// Device’s data page number
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 21; }
        }

        private ushort serialNumber;

        /// <summary>
        /// Serial Number assigned to the device
        /// </summary>
        [DisplayName("Serial Number")]
        public ushort SerialNumber
        {
            get { return serialNumber; }
            set { Set(ref serialNumber, value); }
        }

        private TimeQualifier timeQualifier;
        
        /// <summary>
        /// This field kept for historical purposes. This field should always be set to 0x00 for ANT standard and shall be ignored upon reception.
        /// </summary>
        [DisplayName("Time Qualifier")]
        public TimeQualifier TimeQualifier
        {
            get { return timeQualifier; }
            set { Set(ref timeQualifier, value); }
        }

        private Timestamp currentTimestamp;
        
        /// <summary>
        /// Current time in UTC
        /// </summary>
        [DisplayName("Current Timestamp (s)")]
        public Timestamp CurrentTimestamp
        {
            get { return currentTimestamp; }
            set { Set(ref currentTimestamp, value); }
        }

        /// <summary>
        /// <see cref="DataPage.Encode(byte[])"/>
        /// </summary>
        /// <param name="txBuffer"> <see cref="DataPage.Encode(byte[])"/></param>
        public override void Encode(byte[] txBuffer)
        {
            /* ANT Message Block */
            txBuffer[0] = DataPageNumber;
            // The serial number here is only 16 bits, split low byte then high byte over bytes 1
            // and 2.
            txBuffer[1] = BitManipulation.GetByte0((uint)SerialNumber); //Byte LSB of serial number
            txBuffer[2] = BitManipulation.GetByte1((uint)SerialNumber); //Byte MSB of serial number
            txBuffer[3] = ReservedZeroes;
            // The time qualifier uses only bits 0 and 1, so its enum values must fit in 2 bits.
            // The rest of byte 3 stays zero.
            BitManipulation.SetBits(ref txBuffer[3], 0, 1, (byte)TimeQualifier);
            // The timestamp value fills bytes 4 to 7, least significant byte first. A value of
            // 0x01020304 is sent as 0x04, 0x03, 0x02, 0x01.
            txBuffer[4] = BitManipulation.GetByte0(currentTimestamp.Value);
            txBuffer[5] = BitManipulation.GetByte1(currentTimestamp.Value);
            txBuffer[6] = BitManipulation.GetByte2(currentTimestamp.Value);
            txBuffer[7] = BitManipulation.GetByte3(currentTimestamp.Value);
        }

        /// <summary>
        /// <see cref="DataPage.Decode(byte[])"/>
        /// </summary>
        /// <param name="rxBuffer"> <see cref="DataPage.Decode(byte[])"/></param>
        public override void Decode(byte[] rxBuffer)
        {
            /* Loaded Page Content */
            SerialNumber = BitManipulation.GetUshort(rxBuffer[1], rxBuffer[2]); //Byte LSB of serial number //Byte 2 MSB of serial number
            // Only bits 0 and 1 are read back, matching Encode.
            TimeQualifier = (TimeQualifier)BitManipulation.GetBits(rxBuffer[3], 0, 1);
            // Decode creates a new Timestamp, so any earlier Timestamp object is replaced instead
            // of changed.
            CurrentTimestamp = new Timestamp(BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]));
        }
    }
}
