using System.ComponentModel;

using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Communicates the commands to all paired peripheral device
    /// </summary>
    [DisplayName("Audio/Video Command")]
    public class AudioVideoCommandSharedPage : SharedDataPage, ISynchronizedPage, ICommandSharedPage
    {
        /// <summary>
        /// Device’s data page number
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get { return 16; }
        }

        private byte synchronization;

        /// <summary>
        /// ISynchronizedPage
        /// See <see cref="ISynchronizedPage"/>
        /// </summary>
        [DisplayName("Synchronization")]
        public byte Synchronization
        {
            get { return synchronization; }
            set { Set(ref synchronization, value); }
        }

        private byte group;

        /// <summary>
        /// ICommandSharedPage
        /// See <see cref="ICommandSharedPage"/>
        /// </summary>
        [DisplayName("Group")]
        public byte Group
        {
            get { return group; }
            set { Set(ref group, value); }
        }
        
        private byte sequenceNumber;

        /// <summary>
        /// ICommandSharedPage
        /// See <see cref="ICommandSharedPage"/>
        /// </summary>
        [DisplayName("Sequence Number")]
        public byte SequenceNumber
        {
            get { return sequenceNumber; }
            set { Set(ref sequenceNumber, value); }
        }

        private byte commandData;

        /// <summary>
        /// ICommandSharedPage
        /// See <see cref="ICommandSharedPage"/>
        /// </summary>        
        [DisplayName("Command Data")]
        public byte CommandData
        {
            get { return commandData; }
            set { Set(ref commandData, value); }
        }

        private AudioVideoCommandIdentifier commandIdentifier;

        /// <summary>
        /// Audio or Video identifier
        /// </summary>
        [DisplayName("Command  Identifier")]
        public AudioVideoCommandIdentifier CommandIdentifier
        {
            get { return commandIdentifier; }
            set { Set(ref commandIdentifier, value); }
        }

        private AudioVideoCommand commandNumber;

        /// <summary>
        /// The command being executed by the device. Defined by the command number table.
        /// </summary>
        [DisplayName("Command Number")]
        public AudioVideoCommand CommandNumber
        {
            get { return commandNumber ; }
            set { Set(ref commandNumber, value); }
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
            txBuffer[2] = ReservedZeroes;
            // Synchronization takes the low nibble and Group the high nibble, so each holds 0 to
            // 15. Values above that are not checked in the shown code.
            BitManipulation.SetLowNibble(ref txBuffer[2], Synchronization); //Synchronization Manager Role
            BitManipulation.SetHighNibble(ref txBuffer[2], Group); //Group Number
            txBuffer[3] = SequenceNumber;
            txBuffer[4] = ReservedOnes;
            txBuffer[5] = ReservedOnes;
            txBuffer[6] = CommandData;
            // Bit 7 of byte 7 is set only for Video. Every other identifier is encoded as Audio.
            BitManipulation.SetBit(ref txBuffer[7], 7, commandIdentifier == AudioVideoCommandIdentifier.Video); //Command Audio/Video Identifier
            // The command number has 7 bits (0 to 6). For example, command 5 with Video gives
            // 0x85.
            BitManipulation.SetBits(ref txBuffer[7], 0, 6, (byte)CommandNumber); //Command Number
        }

        /// <summary>
        /// <see cref="DataPage.Decode(byte[])"/>
        /// </summary>
        /// <param name="rxBuffer"> <see cref="DataPage.Decode(byte[])"/></param>
        public override void Decode(byte[] rxBuffer)
        {
            /* Loaded Page Content */
            SharedAddress = rxBuffer[0];
            Synchronization = BitManipulation.GetLowNibble(rxBuffer[2]); //Synchronization Manager Role
            Group = BitManipulation.GetHighNibble(rxBuffer[2]); //Group Number
            SequenceNumber = rxBuffer[3];
            CommandData = rxBuffer[6];
            // Any received value with bit 7 clear decodes as Audio, so the two identifiers are the
            // only possible results.
            if (BitManipulation.GetBoolean(rxBuffer[7], 7)) //Command Audio/Video Identifier
            {
                CommandIdentifier = AudioVideoCommandIdentifier.Video;
            }
            else
            {
                CommandIdentifier = AudioVideoCommandIdentifier.Audio;
            }
            // The 7-bit value is cast straight to the enum, so numbers with no named member still
            // come through as unnamed values.
            CommandNumber = (AudioVideoCommand)BitManipulation.GetBits(rxBuffer[7], 0, 6); //Command Number
        }
    }
}
