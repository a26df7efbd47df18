/*
 * Holds the command status page: the last command ID received, its sequence number, a status code
 * and four data bytes, mapped to and from an 8-byte payload at fixed offsets. Until Decode or a
 * setter runs, the ID and sequence fields hold Common.NoCommandReceived, Status is Uninitialized
 * and the four data bytes are ReservedOnes, so a page encoded before any command arrives carries
 * those values.
 */
using System;
using System.Collections.Generic;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using System.ComponentModel;

namespace MelmeTec.Profiles.Common
{
    [DisplayName("Command Status")]
    public class CommandStatusPage : DataPage, IConstructWithParameter
    {
        private Byte lastReceivedCommandID = Common.NoCommandReceived;
        private Byte sequenceNumber = Common.NoCommandReceived;
        /// <summary>
        /// Decode writes into this existing array by index instead of replacing it, and Encode
        /// reads exactly indices 0 to 3.
        /// </summary>
        private BindableByteArray data = new BindableByteArray(new List<Byte>(new Byte[] { DataPage.ReservedOnes, DataPage.ReservedOnes, DataPage.ReservedOnes, DataPage.ReservedOnes }));
        private Common.CommandStatus status = Common.CommandStatus.Uninitialized;

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 71; } }

        [DisplayName("Last Received Command ID")]
        public Byte LastReceivedCommandID
        {
            get { return lastReceivedCommandID; }
            set { this.Set(ref lastReceivedCommandID, value); }
        }

        [DisplayName("Sequence Number")]
        public Byte SequenceNumber
        {
            get { return sequenceNumber; }
            set { this.Set(ref sequenceNumber, value); }
        }

        [DisplayName("Status")]
        public Common.CommandStatus Status
        {
            get { return status; }
            set { this.Set(ref status, value); }
        }

        [DisplayName("Data")]
        public BindableByteArray Data
        {
            get { return data; }
            set { this.Set(ref data, value); }
        }

        public CommandStatusPage(Byte lastCommandID)
        {
            this.LastReceivedCommandID = lastCommandID;
        }

        /// <summary>
        /// DataPage.CreateCopy builds copies with Activator.CreateInstance, which needs this
        /// parameterless constructor.
        /// </summary>
        public CommandStatusPage()
        {
            
        }

        /// <summary>
        /// Returns 1, the rxBuffer index that Decode reads LastReceivedCommandID from.
        /// </summary>
        public Byte GetRxBufferLocation()
        {
            return 1;
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = LastReceivedCommandID;
            txBuffer[2] = SequenceNumber;
            txBuffer[3] = (byte) Status;
            txBuffer[4] = Data[0];
            txBuffer[5] = Data[1];
            txBuffer[6] = Data[2];
            txBuffer[7] = Data[3];
        }

        public override void Decode(byte[] rxBuffer)
        {
            LastReceivedCommandID = rxBuffer[1];
            SequenceNumber = rxBuffer[2];
            // The cast accepts any byte, so a value that matches no CommandStatus member is kept
            // as it is.
            Status = (Common.CommandStatus) rxBuffer[3];
            Data[0] = rxBuffer[4];
            Data[1] = rxBuffer[5];
            Data[2] = rxBuffer[6];
            Data[3] = rxBuffer[7];
        }
    }
}
