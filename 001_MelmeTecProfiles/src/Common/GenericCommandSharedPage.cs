using System.ComponentModel;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.Common
{
    /// <summary>
    /// Represents the Generic Command shared page type.
    /// </summary>
    [DisplayName("Generic Command")]
    public class GenericCommandSharedPage : SharedDataPage, ISynchronizedPage, ICommandSharedPage
    {
        /// <summary>
        /// The ANT defined unique data page number for this type, specific to shared data pages defined by the ANT+ Common Interoperability Platform.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 73; } }

        private byte synchronization;
        /// <summary>
        /// A 4-bit Synchronization byte of values 0x0-0xF.
        /// </summary>
        [DisplayName("Synchronization")]
        public byte Synchronization { get { return synchronization; } set { Set(ref synchronization, value); } }

        private byte group;
        /// <summary>
        /// A 4-bit Group byte of values 0x0-0xF.
        /// </summary>
        [DisplayName("Group")]
        public byte Group { get { return group; } set { Set(ref group, value); } }
        
        private ushort manufacturerIdentification;
        /// <summary>
        /// An unsigned short containing the manufacturer ID value in use at time of transmission.
        /// </summary>
        [DisplayName("Manufacturer Identification")]
        public ushort ManufacturerIdentification { get { return manufacturerIdentification; } set { Set(ref manufacturerIdentification, value); } }

        private byte sequenceNumber;
        /// <summary>
        /// The number of this Generic Command Page from the group of pages relating to a specific command. Valid values are 0x00-0xFF.
        /// </summary>
        [DisplayName("Sequence Number")]
        public byte SequenceNumber { get { return sequenceNumber; } set { Set(ref sequenceNumber, value); } }

        private ushort commandNumber;
        /// <summary>
        /// An unsigned short containing a command number defined for each manufacturer.
        /// </summary>
        [DisplayName("Command Number")]
        public ushort CommandNumber { get { return commandNumber; } set { Set(ref commandNumber, value); } }

        /// <summary>
        /// Encodes a Generic Command Shared Page into into the specified buffer.
        /// </summary>
        /// <param name="txBuffer">The buffer to encode into.</param>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = SharedAddress;
            txBuffer[1] = DataPageNumber;
            // Both nibbles are set inside the caller's byte 2 without clearing it first, so bits
            // from a previous encode can remain if the setters only OR.
            Utils.BitManipulation.SetLowNibble(ref txBuffer[2], Synchronization);
            Utils.BitManipulation.SetHighNibble(ref txBuffer[2], Group);
            // Manufacturer ID and command number are little-endian. For example, 0x00FF becomes FF
            // 00 in bytes 3 and 4.
            txBuffer[3] = Utils.BitManipulation.GetByte0(ManufacturerIdentification);
            txBuffer[4] = Utils.BitManipulation.GetByte1(ManufacturerIdentification);
            txBuffer[5] = SequenceNumber;
            txBuffer[6] = Utils.BitManipulation.GetByte0(CommandNumber);
            txBuffer[7] = Utils.BitManipulation.GetByte1(CommandNumber);
        }

        /// <summary>
        /// Decodes a Generic Command Shared Page from the specified buffer.
        /// </summary>
        /// <param name="rxBuffer">The buffer to decode from.</param>
        public override void Decode(byte[] rxBuffer)
        {
            SharedAddress = rxBuffer[0];
            // Synchronization is the low nibble and Group the high nibble of one byte. For
            // example, 0x5A decodes as Synchronization 0xA and Group 0x5.
            Synchronization = Utils.BitManipulation.GetLowNibble(rxBuffer[2]);
            Group = Utils.BitManipulation.GetHighNibble(rxBuffer[2]);
            ManufacturerIdentification = Utils.BitManipulation.GetUshort(rxBuffer[3], rxBuffer[4]);
            SequenceNumber = rxBuffer[5];
            CommandNumber = Utils.BitManipulation.GetUshort(rxBuffer[6], rxBuffer[7]);
        }
    }
}
