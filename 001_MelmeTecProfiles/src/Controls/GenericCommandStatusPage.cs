using System.ComponentModel;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Controls
{
    /// <summary>
    /// Represents the MelmeTec Common DataPage 71 -- 0x47
    /// </summary>
    public class GenericCommandStatusPage : CommandStatusPage
    {
        #region Public Properties
        private ushort requestedCommandID;
        /// <summary>
        /// Represents the generic command that the command status is being sent in response to
        /// </summary>
        [DisplayName("Requested Command ID")]
        public ushort RequestedCommandID
        {
            get
            {
                return this.requestedCommandID;
            }
            set
            {
                Set(ref requestedCommandID, value);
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
            // The command ID fills the first two bytes of the base page's shared Data buffer, low
            // byte first, and must be written before base.Encode copies that buffer out.
            this.Data[0] = BitManipulation.GetByte0(RequestedCommandID);
            this.Data[1] = BitManipulation.GetByte1(RequestedCommandID);
            base.Encode(txBuffer);
        }

        /// <summary>
        /// Decodes the values stored in the byte array into the properties of this class.
        /// </summary>
        /// <param name="rxBuffer">The buffer to be acted on by this function. The values stored in it are given to the properties of this class</param>
        public override void Decode(byte[] rxBuffer)
        {
            // base.Decode runs first because it fills Data, which is then read for the ID;
            // reversing the order would read stale bytes.
            base.Decode(rxBuffer);
            this.RequestedCommandID = BitManipulation.GetUshort(this.Data[0], this.Data[1]);
        }
        #endregion Encode and Decode
    }
}
