using System.ComponentModel;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Represents the MelmeTec Common DataPage 71 -- 0x47
    /// </summary>
    public class AudioVideoCommandStatusPage : CommandStatusPage
    {
        #region Public Properties
        private AudioVideoCommandIdentifier commandIdentifier;
        /// <summary>
        /// Which ANT+ profile’s command is this a response to. Refer to the ANT+ Audio and Video spec for details.
        /// </summary>
        [DisplayName("Command  Identifier")]
        public AudioVideoCommandIdentifier CommandIdentifier
        {
            get
            {
                return commandIdentifier;
            }
            set
            {
                Set(ref commandIdentifier, value);
            }

        }

        private AudioVideoCommand requestedCommandNumber;
        /// <summary>
        /// Represents the command number in the command that this Command Status page is in response to.
        /// </summary>
        [DisplayName("Requested Command Number")]
        public AudioVideoCommand RequestedCommandNumber
        {
            get
            {
                return requestedCommandNumber;
            }
            set
            {
                Set(ref requestedCommandNumber, value);
            }

        }
        #endregion Public Properties

        #region Encode and Decode
        /// <summary>
        /// Encodes the values of this class into a byte array to be sent over ANT.
        /// </summary>
        /// <param name="txBuffer">The buffer to be acted on by this function. The values of this data page are stored in it</param>
        public override void Encode(byte[] txBuffer)
        {
            // The identifier bit and the 7-bit command share one byte, which is placed in the
            // first byte of the base page's Data before base.Encode copies it out.
            var fData = (byte)0x00;
            BitManipulation.SetBit(ref fData, 7, (CommandIdentifier == AudioVideoCommandIdentifier.Video));
            BitManipulation.SetBits(ref fData, 0, 6, (byte)RequestedCommandNumber);
            Data[0] = fData;
            base.Encode(txBuffer);
        }


        /// <summary>
        /// Decodes the values stored in the byte array into the properties of this class.
        /// </summary>
        /// <param name="rxBuffer">The buffer to be acted on by this function. The values stored in it are given to the properties of this class</param>
        public override void Decode(byte[] rxBuffer)
        {
            // Data is filled only by base.Decode, so the identifier and command must be read after
            // it.
            base.Decode(rxBuffer);
            if (BitManipulation.GetBoolean(Data[0], 7))
            {
                CommandIdentifier = AudioVideoCommandIdentifier.Video;
            }
            else
            {
                CommandIdentifier = AudioVideoCommandIdentifier.Audio;
            }
            RequestedCommandNumber = (AudioVideoCommand)BitManipulation.GetBits(Data[0], 0, 6);
        }
        #endregion Encode and Decode
    }
}
