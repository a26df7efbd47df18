/*
 * Encodes and decodes the generic command page (number 73, which is GenericCommand in
 * Common.DefinedPages) as an 8-byte payload. The slave serial is in bytes 1-2, the slave
 * manufacturer ID in 3-4, the sequence number in 5 and the command number in 6-7.
 */
using System;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System.ComponentModel;

namespace MelmeTec.Profiles.Common
{
    [DisplayName("Generic Command")]
    public class GenericCommandPage : DataPage
    {
        /// <summary>
        /// The slave serial number here is 16 bits wide, unlike the 32-bit one in CommandBurstPage.
        /// </summary>
        private ushort slaveSerialNumber;
        private ushort slaveManufacturerID;
        private Byte sequenceNumber;
        private ushort commandNumber;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 73; } }

        [DisplayName("Slave Serial Number")]
        public UInt16 SlaveSerialNumber
        {
            get { return slaveSerialNumber; }
            set { this.Set(ref slaveSerialNumber, value); }
        }

        [DisplayName("Slave Manufacturer ID")]
        public UInt16 SlaveManufacturerID
        {
            get { return slaveManufacturerID; }
            set { this.Set(ref slaveManufacturerID, value); }
        }

        [DisplayName("Sequence Number")]
        public Byte SequenceNumber
        {
            get { return sequenceNumber; }
            set { this.Set(ref sequenceNumber, value); }
        }

        [DisplayName("Command Number")]
        public UInt16 CommandNumber
        {
            get { return commandNumber; }
            set { this.Set(ref commandNumber, value); }
        }
        
        /// <summary>
        /// Each 16-bit value goes out as GetByte0 then GetByte1, and Decode rebuilds it with
        /// GetUshort taking the bytes in that same order. txBuffer needs at least 8 elements.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = BitManipulation.GetByte0(SlaveSerialNumber);
            txBuffer[2] = BitManipulation.GetByte1(SlaveSerialNumber);
            txBuffer[3] = BitManipulation.GetByte0(SlaveManufacturerID);
            txBuffer[4] = BitManipulation.GetByte1(SlaveManufacturerID);
            txBuffer[5] = SequenceNumber;
            txBuffer[6] = BitManipulation.GetByte0(CommandNumber);
            txBuffer[7] = BitManipulation.GetByte1(CommandNumber);
        }

        /// <summary>
        /// Byte 0 is neither read nor checked, so a buffer holding another page number decodes
        /// without error.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            SlaveSerialNumber = BitManipulation.GetUshort(rxBuffer[1], rxBuffer[2]);
            SlaveManufacturerID = BitManipulation.GetUshort(rxBuffer[3], rxBuffer[4]);
            SequenceNumber = rxBuffer[5];
            CommandNumber = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
