/*
 * Maps the close-channel command page to and from an 8-byte ANT payload. Encode writes the page
 * number and each property into a fixed byte slot, and Decode reads the same slots back through
 * the property setters, which go through the inherited Set helper. Both methods share one layout,
 * so moving a field in one must be mirrored in the other.
 */
using System;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using System.ComponentModel;

namespace MelmeTec.Profiles.Common
{
    [DisplayName("Close Channel Command Page")]
    public class CloseChannelCommandPage : DataPage
    {
        private byte rfFrequency;
        private byte deviceType;
        private ushort channelPeriod;
        private ushort slaveSerialNumber;
        private byte transmissionType;

        /// <summary>
        /// Returns 75 (0x4B), the same value as CloseChannelCommand in Common.DefinedPages.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 75; } }

        [DisplayName("Slave Serial Number")]
        public UInt16 SlaveSerialNumber
        {
            get { return slaveSerialNumber; }
            set { this.Set(ref slaveSerialNumber, value); }
        }

        [DisplayName("Transmission Type")]
        public byte TransmissionType
        {
            get { return transmissionType; }
            set { this.Set(ref transmissionType, value); }
        }

        [DisplayName("RF Frequency")]
        public byte RfFrequency
        {
            get { return rfFrequency; }
            set { this.Set(ref rfFrequency, value); }
        }

        [DisplayName("Device Type")]
        public byte DeviceType
        {
            get { return deviceType; }
            set { this.Set(ref deviceType, value); }
        }

        [DisplayName("Channel Period")]
        public UInt16 ChannelPeriod
        {
            get { return channelPeriod; }
            set { this.Set(ref channelPeriod, value); }
        }

        /// <summary>
        /// Layout: byte 0 is the page number, 1-2 the slave serial, 3 the transmission type, 4 the
        /// device type, 5 the RF frequency and 6-7 the channel period. txBuffer must hold at least
        /// 8 bytes, or the indexing throws.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = BitManipulation.GetByte0(SlaveSerialNumber);
            txBuffer[2] = BitManipulation.GetByte1(SlaveSerialNumber);
            // Only the low nibble of TransmissionType is carried, and Decode reads it back the
            // same way.
            txBuffer[3] = BitManipulation.GetLowNibble(TransmissionType);
            txBuffer[4] = DeviceType;
            txBuffer[5] = RfFrequency;
            txBuffer[6] = BitManipulation.GetByte0(ChannelPeriod);
            txBuffer[7] = BitManipulation.GetByte1(ChannelPeriod);
        }

        /// <summary>
        /// Byte 0 is neither read nor checked against DataPageNumber, so any buffer of at least 8
        /// bytes decodes.
        /// </summary>
        public override void Decode(byte[] rxBuffer)
        {
            SlaveSerialNumber = BitManipulation.GetUshort(rxBuffer[1], rxBuffer[2]);
            TransmissionType = BitManipulation.GetLowNibble(rxBuffer[3]);
            DeviceType = rxBuffer[4];
            RfFrequency = rxBuffer[5];
            ChannelPeriod = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
