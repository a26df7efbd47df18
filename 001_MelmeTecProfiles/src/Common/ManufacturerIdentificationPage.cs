/*
 * Carries the manufacturer identification page (0x50): hardware revision, manufacturer ID and
 * model number, packed into an 8-byte payload by Encode and unpacked by Decode at the same
 * offsets.
 */
using System;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using System.ComponentModel;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Common
{
    [DisplayName("Manufacturer's Information")]
    public class ManufacturerIdentificationPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 0x50; } }

        /// <summary>
        /// Encode sends these defaults if neither a setter nor Decode has run.
        /// </summary>
        private Byte hardwareRevision = 0x1;
        private UInt16 manufacturerIdentification = 0xF;
        private UInt16 modelNumber = 0x83C5;

        [DisplayName("Hardware Revision")]
        public Byte HardwareRevision
        {
            get { return hardwareRevision; }
            set { this.Set(ref hardwareRevision, value); }
        }

        [DisplayName("Manufacturer Identification")]
        public UInt16 ManufacturerIdentification
        {
            get { return manufacturerIdentification; }
            set { this.Set(ref manufacturerIdentification, value); }
        }

        [DisplayName("Model Number")]
        public UInt16 ModelNumber
        {
            get { return modelNumber; }
            set { this.Set(ref modelNumber, value); }
        }

        /// <summary>
        /// Bytes 1 and 2 are filled with ReservedOnes (0xFF). Byte 3 takes the backing field
        /// directly, which holds the same value the HardwareRevision property returns.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = DataPage.ReservedOnes;
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = hardwareRevision;
            txBuffer[4] = BitManipulation.GetByte0(ManufacturerIdentification);
            txBuffer[5] = BitManipulation.GetByte1(ManufacturerIdentification);
            txBuffer[6] = BitManipulation.GetByte0(ModelNumber);
            txBuffer[7] = BitManipulation.GetByte1(ModelNumber);
        }

        /// <summary>
        /// Decode skips the page number and the two reserved bytes and starts at index 3, so it
        /// does not check that rxBuffer holds page 0x50.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            HardwareRevision = rxBuffer[3];
            ManufacturerIdentification = BitManipulation.GetUshort(rxBuffer[4], rxBuffer[5]);
            ModelNumber = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
