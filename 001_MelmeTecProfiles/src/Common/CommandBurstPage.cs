using System;
using System.Linq;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System.ComponentModel;

namespace MelmeTec.Profiles.Common
{
    [DisplayName("Command Burst")]
    public class CommandBurstPage : DataPage
    {
        private Byte sequenceNumber;
        private Byte requestedCommandID;
        private Byte burstLength;
        private UInt16 slaveManufacturerID;
        private UInt16 slaveProductID;
        private UInt32 slaveSerialNumber;
        private Byte[] commandData;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 72; } }

        internal override byte DataPageLength
        {
            // The length is counted in 8-byte packets. For example, BurstLength 3 gives 24 bytes.
            // The byte cast wraps once BurstLength is above 31.
            get { return (byte)(this.BurstLength * 8); }
        }

        [DisplayName("Sequence Number")]
        public Byte SequenceNumber
        {
            get { return sequenceNumber; }
            set { this.Set(ref sequenceNumber, value); }
        }

        [DisplayName("Requested Command ID")]
        public virtual Byte RequestedCommandID
        {
            get { return requestedCommandID; }
            set { this.Set(ref requestedCommandID, value); }
        }

        [DisplayName("Burst Length")]
        public Byte BurstLength
        {
            get { return burstLength; }
            set { this.Set(ref burstLength, value); }
        }

        [DisplayName("Slave Serial Number")]
        public UInt32 SlaveSerialNumber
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

        [DisplayName("Slave Product ID")]
        public UInt16 SlaveProductID
        {
            get { return slaveProductID; }
            set { this.Set(ref slaveProductID, value); }
        }

        [DisplayName("Command Data")]
        public Byte[] CommandData
        {
            get { return commandData; }
            set { this.Set(ref commandData, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            // Verify that the burst length is equal to the length of the page 
            var calculatedLength = System.Convert.ToByte(txBuffer.Length / 8);
            if (BurstLength != calculatedLength)
            {
                throw new FormatException("Burst length does not match actual data length");
            }

            // Verify that the population of the command data field makes sense, plus 2 for header bits
            if ((byte)(CommandData.Length / 8) + 2 > BurstLength)
            {
                throw new FormatException("Command data field is too long");
            }

            // Fill out the first few parts of the packet with what we know
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = RequestedCommandID;
            txBuffer[2] = SequenceNumber;
            txBuffer[3] = BurstLength;

            // Bytes 4 to 7 are reserved.
            txBuffer[4] = DataPage.ReservedOnes;
            txBuffer[5] = DataPage.ReservedOnes;
            txBuffer[6] = DataPage.ReservedOnes;
            txBuffer[7] = DataPage.ReservedOnes;

            // Fill in the miscellanea on the message
            txBuffer[8] = BitManipulation.GetByte0(SlaveManufacturerID);
            txBuffer[9] = BitManipulation.GetByte1(SlaveManufacturerID);
            txBuffer[10] = BitManipulation.GetByte0(SlaveProductID);
            txBuffer[11] = BitManipulation.GetByte1(SlaveProductID);
            txBuffer[12] = BitManipulation.GetByte0(SlaveSerialNumber);
            txBuffer[13] = BitManipulation.GetByte1(SlaveSerialNumber);
            txBuffer[14] = BitManipulation.GetByte2(SlaveSerialNumber);
            txBuffer[15] = BitManipulation.GetByte3(SlaveSerialNumber);

            // Copy the command data into the message
            Array.Copy(CommandData, 0, txBuffer, 16, CommandData.Length);
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Verify the length of the byte array received
            if (rxBuffer.Length % 8 != 0)
            {
                throw new ArgumentException("Invalid burst length");
            }

            // The check above guarantees the length is a whole number of packets. ToByte throws
            // OverflowException for buffers over 2040 bytes.
            var expectedLength = System.Convert.ToByte(rxBuffer.Length / 8);

            // Verify that the burst length field equals the length of the byte array passed
            BurstLength = rxBuffer[3];
            if (BurstLength != expectedLength)
            {
                throw new FormatException("Burst length does not match actual data length");
            }

            // Verify that this is a command burst and received burst is at least 3 packets long
            if (rxBuffer[0] != this.DataPageNumber || BurstLength < 3)
            {
                throw new ArgumentException("This is not a valid command burst page");
            }

            // Fill out the first few parts of the packet with what we know
            RequestedCommandID = rxBuffer[1];
            SequenceNumber = rxBuffer[2];

            // Fill in the miscellanea on the message
            SlaveManufacturerID = BitManipulation.GetUshort(rxBuffer[8], rxBuffer[9]);
            SlaveProductID = BitManipulation.GetUshort(rxBuffer[10], rxBuffer[11]);
            SlaveSerialNumber = BitManipulation.GetUint(rxBuffer[12], rxBuffer[13], rxBuffer[14], rxBuffer[15]);

            // Copy the rest of the received bytes into the command data portion of the page
            CommandData = rxBuffer.Skip(16).ToArray();
        }
    }
}
