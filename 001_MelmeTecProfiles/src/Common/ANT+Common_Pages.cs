/*
 * Defines ANT+ common data pages that pack their properties into an 8-byte buffer in Encode and
 * read them back in Decode: a new-channel request, product information and a data request, plus
 * two high-density command sequences. The two sequence pages keep a list of 4-byte command
 * entries, turn that list into CommandData, and then call the shared base Encode. Property setters
 * go through Set from the DataPage base. Each Encode writes the page number into byte 0, and no
 * Decode here reads byte 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using BitManipulation = MelmeTec.Utils.BitManipulation;

namespace MelmeTec.Profiles.Common
{
    [DisplayName("High Density Command Sequence")]  
    public class HighDensityCommandSequencePage : HighDensityCommandSequence<NumberedCommand>
    {
        /// <summary>
        /// Identifies this sequence variant as 0x02; the timestamped variant returns 0x01.
        /// </summary>
        public override byte RequestedCommandID
        {
            get
            {
                return 0x02;
            }
        }

        /// <summary>
        /// Adds a command to the list
        /// </summary>
        /// <param name="command"></param>
        /// <param name="sequenceNumber"></param>
        public void AddCommand(ushort command, byte sequenceNumber)
        {
            CommandSequence.Add(new NumberedCommand(sequenceNumber, command));
            // Each command takes 4 bytes, so two fit in one 8-byte packet, and BurstLength is half
            // the count rounded up, plus 2. For example, 3 commands give ceil(1.5) = 2, and 2 + 2
            // = 4.
            BurstLength = (byte)(Math.Ceiling((double)(CommandSequence.Count / 2.0)) + 2);
        }

        /// <summary>
        /// Builds an entry from raw fields. number2 is ignored because a numbered command carries
        /// only one sequence byte. Unlike AddCommand, this does not recompute BurstLength.
        /// </summary>
        internal override void AddToSequence(byte number1, byte number2, ushort command)
        {
            CommandSequence.Add(new NumberedCommand(number1, command));
        }

        public override void Encode(byte[] txBuffer)
        {
            // Rebuilt from the whole list on every call at 4 bytes per command, so commands added
            // since the last Encode are included and an empty list gives an empty array.
            CommandData = new byte[CommandSequence.Count * 4];

            var j = 0;
            foreach (var command in CommandSequence)
            {
                // Entry layout is the sequence number, then a reserved byte of ones, then byte 0
                // and byte 1 of the command number.
                CommandData[j] = command.SequenceNumber;
                CommandData[j + 1] = DataPage.ReservedOnes;
                CommandData[j + 2] = BitManipulation.GetByte0(command.CommandNumber);
                CommandData[j + 3] = BitManipulation.GetByte1(command.CommandNumber);
                j += 4;
            }

            // CommandData is fully built before the base Encode runs.
            base.Encode(txBuffer);
        }
    }

    [DisplayName("High Density Timestamped Command Sequence")]
    public class HighDensityTimestampedCommandSequencePage : HighDensityCommandSequence<TimestampedCommand>
    {
        public override byte RequestedCommandID
        {
            get
            {
                return 0x01;
            }
        }

        /// <summary>
        /// Adds a command to the list
        /// </summary>
        /// <param name="command"></param>
        /// <param name="timestamp"></param>
        public void AddCommand(ushort command, ushort timestamp)
        {
            CommandSequence.Add(new TimestampedCommand(timestamp, command));
            // Uses the same packing rule as the numbered page: two 4-byte entries per packet, half
            // the count rounded up, plus 2.
            BurstLength = (byte)(Math.Ceiling((double)(CommandSequence.Count / 2.0)) + 2);
        }

        internal override void AddToSequence(byte number1, byte number2, ushort command)
        {
            // Rebuilds the 16-bit timestamp from the two bytes with GetUshort. The Decode methods
            // in this file use the same argument order to reverse a GetByte0-then-GetByte1 write.
            var timeStamp = BitManipulation.GetUshort(number1, number2);
            CommandSequence.Add(new TimestampedCommand(timeStamp, command));
        }

        public override void Encode(byte[] txBuffer)
        {
            CommandData = new byte[CommandSequence.Count * 4];

            var j = 0;
            foreach (var command in CommandSequence)
            {
                // Unlike the numbered page, all four bytes carry data: timestamp byte 0 and byte
                // 1, then command number byte 0 and byte 1.
                CommandData[j] = BitManipulation.GetByte0(command.Timestamp);
                CommandData[j + 1] = BitManipulation.GetByte1(command.Timestamp);
                CommandData[j + 2] = BitManipulation.GetByte0(command.CommandNumber);
                CommandData[j + 3] = BitManipulation.GetByte1(command.CommandNumber);
                j += 4;
            }

            base.Encode(txBuffer);
        }
    }

    /// <summary>
    /// Defines the channel parameters for a slave to change too.
    /// </summary>
    [DisplayName("New Channel Request Page")]  
    public class NewChannelRequestPage : DataPage
    {
        private ushort slaveSerialNumber;
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => 0x4A;

        /// <summary>
        /// Slave Serial Number (or Broadcast)
        /// </summary>
        [DisplayName("Slave Serial Number")]
        public ushort SlaveSerialNumber
        {
            get { return slaveSerialNumber; }
            set { Set(ref slaveSerialNumber, value); }
        }

        /// <summary>
        /// Sent unchanged in byte 3; its meaning depends on the profile being reconfigured.
        /// </summary>
        private byte profileSpecificByte;
        /// <summary>
        /// Byte 3 will be specific to the profile which will be updated
        /// </summary>
        [DisplayName("Profile Specific Byte")]
        public byte ProfileSpecificByte
        {
            get { return profileSpecificByte; }
            set { Set(ref profileSpecificByte, value); }
        }

        private byte rfFrequency;
        /// <summary>
        /// RF frequency to use when searching.  0-99
        /// </summary>
        [DisplayName("RF Frequency")]
        public byte RfFrequency
        {
            // The 0-99 range in the summary is not checked here; any byte is stored and sent.
            get { return rfFrequency; }
            set { Set(ref rfFrequency, value); }
        }

        private byte deviceType;
        /// <summary>
        /// Device type to turn on when searching 0-127
        /// </summary>
        [DisplayName("Device Type")]
        public byte DeviceType
        {
            get { return deviceType; }
            set { Set(ref deviceType, value); }
        }

        private ushort channelPeriod;
        /// <summary>
        /// Messaging period (in counts of 32768/second) of transmitted messages
        /// </summary>
        [DisplayName("Channel Period")]
        public ushort ChannelPeriod
        {
            get { return channelPeriod; }
            set { Set(ref channelPeriod, value); }
        }

        /// <summary>
        /// Fills all eight bytes: the page number, the serial in bytes 1-2, the profile byte in 3,
        /// the device type in 4, the RF frequency in 5 and the period in 6-7. On the wire the
        /// device type comes before the RF frequency, even though the properties are declared the
        /// other way round.
        /// </summary>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = BitManipulation.GetByte0(SlaveSerialNumber);
            txBuffer[2] = BitManipulation.GetByte1(SlaveSerialNumber);
            txBuffer[3] = ProfileSpecificByte;
            txBuffer[4] = DeviceType;
            txBuffer[5] = RfFrequency;
            txBuffer[6] = BitManipulation.GetByte0(ChannelPeriod);
            txBuffer[7] = BitManipulation.GetByte1(ChannelPeriod);
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Mirrors Encode byte for byte, skipping byte 0. Each value is assigned through its
            // property, so Set is applied to every field.
            SlaveSerialNumber = BitManipulation.GetUshort(rxBuffer[1], rxBuffer[2]);
            ProfileSpecificByte = rxBuffer[3];
            DeviceType = rxBuffer[4];
            RfFrequency = rxBuffer[5];
            ChannelPeriod = BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }

    /// <summary>
    /// Information about required software revisions will be application specific.
    /// </summary>
    [DisplayName("Product Information")]
    public class ProductInformationPage : DataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => 0x51;

        /// <summary>
        /// Defaults to 0xFF, the value the summary says is ignored, so the field goes out as
        /// ignored until it is set.
        /// </summary>
        private byte supplementalSoftwareRevision = 0xFF;
        /// <summary>
        /// If a value of 0xFF is transmitted this field is ignored.
        /// </summary>
        [DisplayName("Supplemental Software Revision")]
        public byte SupplementalSoftwareRevision
        {
            get { return supplementalSoftwareRevision; }
            set { Set(ref supplementalSoftwareRevision, value); }
        }

        private byte softwareRevision = 1;
        /// <summary>
        /// Program revision (e.g. update codes, compile switches)
        /// </summary>
        [DisplayName("Software Revision")]
        public byte SoftwareRevision
        {
            get { return softwareRevision; }
            set { Set(ref softwareRevision, value); }
        }

        /// <summary>
        /// The default of 1 is not the ignored value 0xFFFFFFFF, so a serial number is transmitted
        /// unless it is set to exactly that value.
        /// </summary>
        private uint serialNumber = 1;
        /// <summary>
        /// If a value of 0xFFFFFFFF is transmitted this field is ignored.
        /// </summary>
        [DisplayName("Serial Number")]
        public uint SerialNumber
        {
            get { return serialNumber; }
            set { Set(ref serialNumber, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            // Byte 1 is always ReservedOnes. The serial number fills bytes 4 to 7, starting from
            // its byte 0.
            txBuffer[1] = ReservedOnes;
            txBuffer[2] = SupplementalSoftwareRevision;
            txBuffer[3] = SoftwareRevision;
            txBuffer[4] = BitManipulation.GetByte0(SerialNumber);
            txBuffer[5] = BitManipulation.GetByte1(SerialNumber);
            txBuffer[6] = BitManipulation.GetByte2(SerialNumber);
            txBuffer[7] = BitManipulation.GetByte3(SerialNumber);
        }

        public override void Decode(byte[] rxBuffer)
        {
            // Bytes 0 and 1 are not read, so the reserved byte is neither checked nor stored.
            SupplementalSoftwareRevision = rxBuffer[2];
            SoftwareRevision = rxBuffer[3];
            SerialNumber = BitManipulation.GetUint(rxBuffer[4], rxBuffer[5], rxBuffer[6], rxBuffer[7]);
        }
    }

    /// <summary>
    /// This data page allows the request for a specific data page
    /// </summary>
    [DisplayName("Request Data")]
    public class RequestDataPage : DataPage, IRequest
    {
        /// <summary>
        /// The serial and both descriptors start at the Common invalid values, four transmissions
        /// are requested, and the command type starts as RequestDataPage.
        /// </summary>
        private ushort slaveSerialNumber = (ushort)Common.InvalidSerialNumber;
        private byte descriptorByte1 = Common.InvalidRequestedDescriptor;
        private byte descriptorByte2 = Common.InvalidRequestedDescriptor;
        private byte requestedNumberTx = 4;
        private bool useAck;
        private byte requestedPageNumber;
        private Common.CommandType commandType = Common.CommandType.RequestDataPage;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber => 0x46;

        /// <summary>
        /// Slave Serial Number (or Broadcast)
        /// </summary>
        [DisplayName("Slave Serial Number")]
        public ushort SlaveSerialNumber
        {
            get { return slaveSerialNumber; }
            set { Set(ref slaveSerialNumber, value); }
        }

        [DisplayName("Descriptor Byte 1")]
        public byte DescriptorByte1
        {
            get { return descriptorByte1; }
            set { Set(ref descriptorByte1, value); }
        }

        [DisplayName("Descriptor Byte 2")]
        public byte DescriptorByte2
        {
            get { return descriptorByte2; }
            set { Set(ref descriptorByte2, value); }
        }

        /// <summary>
        /// Number of times to transmit the request before attempting a different burst transfer method
        /// </summary>
        [DisplayName("Number of Times to Transmit Requested Page")]
        public byte RequestedNumberTx
        {
            get { return requestedNumberTx; }
            set { Set(ref requestedNumberTx, value); }
        }

        /// <summary>
        /// If possible used Acknowledge messages (Non-burst) instead of burst transfers to transmit the requested page
        /// </summary>
        [DisplayName("Use Acknowledged Messages (if possible)")]
        public bool UseAck
        {
            get { return useAck; }
            set { Set(ref useAck, value); }
        }

        [DisplayName("Requested Page Number")]
        public byte RequestedPageNumber
        {
            get { return requestedPageNumber; }
            set
            {
                Set(ref requestedPageNumber, value);
            }
        }

        [DisplayName("Command Type")]
        public Common.CommandType CommandType
        {
            get { return commandType; }
            set
            {
                Set(ref commandType, value);
            }
        }


        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = BitManipulation.GetByte0(SlaveSerialNumber);
            txBuffer[2] = BitManipulation.GetByte1(SlaveSerialNumber);
            txBuffer[3] = DescriptorByte1;
            txBuffer[4] = DescriptorByte2;
            txBuffer[5] = RequestedNumberTx;
            // Must come after the assignment above. Bit 7 of byte 5 carries UseAck and replaces
            // bit 7 of RequestedNumberTx, so a count of 130 with UseAck false goes out as 2.
            BitManipulation.SetBit(ref txBuffer[5], 7, UseAck);
            txBuffer[6] = RequestedPageNumber;
            txBuffer[7] = (byte)CommandType;
        }

        public override void Decode(byte[] rxBuffer)
        {
            SlaveSerialNumber = BitManipulation.GetUshort(rxBuffer[1], rxBuffer[2]);
            DescriptorByte1 = rxBuffer[3];
            DescriptorByte2 = rxBuffer[4];
            // Byte 5 is split: the count is taken with GetBits, and bit 7 is read separately as
            // UseAck.
            RequestedNumberTx = BitManipulation.GetBits(rxBuffer[5], 0, 6);
            UseAck = BitManipulation.GetBoolean(rxBuffer[5], 7);
            RequestedPageNumber = rxBuffer[6];
            // Any byte is cast into CommandType, including values the enum does not define;
            // ValidationRules is the check for those.
            CommandType   = (Common.CommandType)rxBuffer[7];
        }
        protected override void ValidationRules(List<string> errors)
        {
            // Adds the ValidateEnum result for CommandType to the shared error list; this is the
            // only rule the page contributes.
            errors.Add(Validation.ValidateEnum<Common.CommandType>(CommandType));
        }
    }
}
