using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.Common
{
    /// <summary>
    /// Represents the Request Data command shared page type.
    /// </summary>
    [DisplayName("Request Data")]
    public class RequestDataSharedPage : SharedDataPage, IRequest
    {
        /// <summary>
        /// The ANT defined unique data page number for this type, specific to shared data pages defined by the ANT+ Common Interoperability Platform.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 70; } }

        /// <summary>
        /// Both descriptors start at the "not set" marker, so a plain request for a page does not
        /// ask for any optional descriptor.
        /// </summary>
        private byte descriptorByte1 = Common.InvalidRequestedDescriptor;
        /// <summary>
        /// The first descriptor byte of the requested MelmeTec data page. Used when requesting optional data pages. A value of 0xFF means not set.
        /// </summary>
        [DisplayName("Descriptor Byte 1")]
        public byte DescriptorByte1 { get { return descriptorByte1; } set { Set(ref descriptorByte1, value); } }
        
        private byte descriptorByte2 = Common.InvalidRequestedDescriptor;
        /// <summary>
        /// The second descriptor byte of the requested MelmeTec data page. Used when requesting optional data pages. A value of 0xFF means not set.
        /// </summary>
        [DisplayName("Descriptor Byte 2")]
        public byte DescriptorByte2 { get { return descriptorByte2; } set { Set(ref descriptorByte2, value); } }
        
        /// <summary>
        /// Defaults to four transmissions. The hub overrides this to 1 when it polls.
        /// </summary>
        private byte requestedNumberTx = 4;
        /// <summary>
        /// The number of times to transmit the requested data page response. Valid values are 0x00-0x7f, consult ANT+ Common Interoperability Platform Guidelines for more information.
        /// </summary>
        [DisplayName("Number of Times to Transmit Requested Page")]
        public byte RequestedNumberTx { get { return requestedNumberTx; } set { Set(ref requestedNumberTx, value); } }
        
        private bool useAck;
        /// <summary>
        /// A boolean indicating whether to use acknowledged messages in the response.
        /// </summary>
        [DisplayName("Use Acknowledged Messages (if possible)")]
        public bool UseAck { get { return useAck; } set { Set(ref useAck, value); } }
        
        private byte requestedPageNumber;
        /// <summary>
        /// The requested ANT defined unique data page number.
        /// </summary>
        [DisplayName("Requested Page Number")]
        public byte RequestedPageNumber { get { return requestedPageNumber; } set { Set(ref requestedPageNumber, value); } }
        
        private Common.CommandType commandType = Common.CommandType.RequestDataPage;
        /// <summary>
        /// The command type request. Valid values are given by the <see cref="Common.CommandType"/> enum.
        /// </summary>
        [DisplayName("Command Type")]
        public Common.CommandType CommandType { get { return commandType; } set { Set(ref commandType, value); } }

        ///<inheritdoc/>
        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = SharedAddress;
            txBuffer[1] = DataPageNumber;
            txBuffer[2] = ReservedOnes;
            txBuffer[3] = DescriptorByte1;
            txBuffer[4] = DescriptorByte2;
            // Bit 7 of byte 5 is the acknowledged flag and bits 0 to 6 are the count. A
            // RequestedNumberTx above 0x7F would spill into the flag bit before SetBit overwrites
            // it.
            txBuffer[5] = RequestedNumberTx;
            Utils.BitManipulation.SetBit(ref txBuffer[5], 7, UseAck);
            txBuffer[6] = RequestedPageNumber;
            txBuffer[7] = (byte)CommandType;
        }

        ///<inheritdoc/>
        public override void Decode(byte[] rxBuffer)
        {
            SharedAddress = rxBuffer[0];
            DescriptorByte1 = rxBuffer[3];
            DescriptorByte2 = rxBuffer[4];
            // Only the low bits are read back as the count, so the ack flag in bit 7 never leaks
            // into RequestedNumberTx.
            RequestedNumberTx = Utils.BitManipulation.GetBits(rxBuffer[5], 0, 6);
            UseAck = Utils.BitManipulation.GetBoolean(rxBuffer[5], 7);
            RequestedPageNumber = rxBuffer[6];
            // Any byte is cast to CommandType without a check. Out-of-range values are only caught
            // later by ValidationRules.
            CommandType = (Common.CommandType)rxBuffer[7];
        }

        ///<inheritdoc/>
        protected override void ValidationRules(List<string> errors)
        {
            errors.Add(Utils.Validation.ValidateEnum<Common.CommandType>(CommandType));
        }
    }
}
