/*
 * Page 0 of the geocache profile, carrying a trackable ID of up to nine characters packed as 6-bit
 * codes, or one of two sentinel states. Unprogrammed sends bytes 1 to 7 as zeros and invalid sends
 * them as all ones; otherwise each character from 0x20 to 0x5F is stored as its code minus 0x20
 * and the nine 6-bit values are packed into bytes 1 to 7. The isManualEdit flag decides whether
 * the setter validates: user input is checked and upper-cased, while the sentinel methods and
 * Decode turn it off to assign text directly.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Geocache
{
    public class TrackableIdDataPage : DataPage
    {
        #region Fields

        private readonly byte maxIdLength = 9;

        /// <summary>
        /// Payloads compared by Decode against message bytes 1 to 7 to detect the two sentinel
        /// states.
        /// </summary>
        private static readonly byte[] unprogrammedIdPayload = new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
        private static readonly byte[] invalidIdPayload = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        /// <summary>
        /// True except while SetUnprogrammed, SetInvalid or Decode assign the ID; those texts, such
        /// as the 12-character UNPROGRAMMED, would otherwise fail the length check.
        /// </summary>
        private bool isManualEdit;

        private bool isUnprogrammed;
        private bool isInvalid;

        #endregion Fields

        #region Properties

        [DisplayName("Data Page Number")]
        public override byte DataPageNumber { get { return 0; } }

        private string trackableID;
        [DisplayName("Trackable ID")]
        public string TrackableID
        {
            get
            {
                return trackableID;
            }
            set
            {
                // only validate manual input from user
                if (isManualEdit)
                {
                    // A user edit leaves both sentinel states, so Encode will pack the text.
                    isUnprogrammed = false;
                    isInvalid = false;
                    // set case to upper
                    value = value.ToUpper();

                    // convert string to byte array and back to string in ASCII
                    byte[] bytes = Encoding.Default.GetBytes(value);
                    // Characters outside ASCII turn into the ASCII encoder's replacement, a
                    // question mark, which lies in the accepted range.
                    byte[] convertedBytes = Encoding.Convert(Encoding.Default, Encoding.ASCII, bytes);
                    value = Encoding.ASCII.GetString(convertedBytes);

                    // confirm within length
                    if (value.Length > maxIdLength)
                    {
                        // The page is switched to its invalid state before the exception is
                        // thrown, so the rejected edit leaves INVALID in place.
                        SetInvalid();
                        throw new Exception(string.Format("Input string must be less than {0} characters long.", maxIdLength));
                    }

                    // confirm all characters are valid ASCII 6-bit characters
                    foreach (char c in value)
                    {
                        if (c != 0x00) // null delimiter
                        {
                            // Valid characters run from space (0x20) to underscore (0x5F), the 64
                            // codes that fit in six bits; lower-case letters were already
                            // upper-cased.
                            if (c < 0x20 || c > 0x5F)
                            {
                                SetInvalid();
                                throw new Exception("Character out of range. Please enter a valid string");
                            }
                        }
                    }
                }

                // will not reach here unless inputs pass validation
                Set(ref trackableID, value, nameof(TrackableID));
            }
        }

        #endregion Properties

        public TrackableIdDataPage() : base()
        {
            // A new page starts unprogrammed, encoding as all zeros.
            SetUnprogrammed();
            isManualEdit = true;
        }

        public void SetUnprogrammed()
        {
            isUnprogrammed = true;
            isInvalid = false;
            isManualEdit = false;
            TrackableID = "UNPROGRAMMED";
            isManualEdit = true;
        }

        public void SetInvalid()
        {
            isInvalid = true;
            isUnprogrammed = false;
            isManualEdit = false;
            TrackableID = "INVALID";
            isManualEdit = true;
        }

        public override void Encode(byte[] txBuffer)
        {
            txBuffer[0] = DataPageNumber;

            byte[] idBytes = new byte[9];

            if (isUnprogrammed)
            {
                for (int i = 1; i < txBuffer.Length; i++)
                {
                    txBuffer[i] = ReservedZeroes;
                }

                return;
            }
            else if (isInvalid)
            {
                for (int i = 1; i < txBuffer.Length; i++)
                {
                    txBuffer[i] = ReservedOnes;
                }

                return;
            }
            else
            {
                // 6 bit encoding
                idBytes = get6BitAsciiChars(trackableID);
                Array.Clear(txBuffer, 0, txBuffer.Length);

                // Each group of four 6-bit codes fills three bytes: codes 0 to 3 go into bytes 1
                // to 3 and codes 4 to 7 into bytes 4 to 6. For example, 'A' (0x41) becomes code
                // 0x21, and as the first character with a space after it gives byte 1 = 0x84.
                txBuffer[1] = (byte)((idBytes[0] << 2) & 0xFC |
                                     (idBytes[1] >> 4) & 0x03);

                txBuffer[2] = (byte)((idBytes[1] << 4) & 0xF0 |
                                     (idBytes[2] >> 2) & 0x0F);

                txBuffer[3] = (byte)((idBytes[2] << 6) & 0xC0 |
                                     (idBytes[3] >> 0) & 0x3F);

                txBuffer[4] = (byte)((idBytes[4] << 2) & 0xFC |
                                     (idBytes[5] >> 4) & 0x03);

                txBuffer[5] = (byte)((idBytes[5] << 4) & 0xF0 |
                                     (idBytes[6] >> 2) & 0x0F);

                txBuffer[6] = (byte)((idBytes[6] << 6) & 0xC0 |
                                     (idBytes[7] >> 0) & 0x3F);

                // The ninth code fills the top six bits of byte 7.
                txBuffer[7] = (byte)((idBytes[8] << 2) & 0xFC | 
                                      (isInvalid ? 3 : 0));
            }

        }

        public override void Decode(byte[] rxBuffer)
        {
            byte[] dataBytes = new byte[7];
            // Expects an 8-byte message; bytes 1 to 7 are copied for the sentinel checks.
            for (int i = 0; i < rxBuffer.Length - 1; i++)
            {
                dataBytes[i] = rxBuffer[i + 1];
            }

            if (dataBytes.SequenceEqual<byte>(unprogrammedIdPayload))
            {
                SetUnprogrammed();
                return;
            }
            if (dataBytes.SequenceEqual<byte>(invalidIdPayload))
            {
                SetInvalid();
                return;
            }

            byte[] encodedBytes = new byte[9]; 

            // Reverses the packing in Encode: byte 0x84 in position 1 yields code 0x21 for the
            // first character.
            encodedBytes[0] = (byte)((rxBuffer[1] >> 2) & 0x3F);
            encodedBytes[1] = (byte)(((rxBuffer[1] << 4) & 0x30 ) + ((rxBuffer[2] >> 4) & 0x0F));
            encodedBytes[2] = (byte)(((rxBuffer[2] << 2) & 0x3C) + ((rxBuffer[3] >> 6) & 0x03));
            encodedBytes[3] = (byte)(((rxBuffer[3] >> 0) & 0x3F));
            encodedBytes[4] = (byte)((rxBuffer[4] >> 2) & 0x3F);
            encodedBytes[5] = (byte)(((rxBuffer[4] << 4) & 0x30) + ((rxBuffer[5] >> 4) & 0x0F));
            encodedBytes[6] = (byte)(((rxBuffer[5] << 2) & 0x3C) + ((rxBuffer[6] >> 6) & 0x03));
            encodedBytes[7] = (byte)(((rxBuffer[6] >> 0) & 0x3F));
            encodedBytes[8] = (byte)((rxBuffer[7] >> 2) & 0x3F);

            // Clears the sentinel flags and sets the ID without the manual-edit validation.
            isUnprogrammed = false;
            isInvalid = false;
            isManualEdit = false;
            // The result always has nine characters, since unused codes of 0 come back as spaces:
            // an ID of AB is read as AB followed by seven spaces.
            TrackableID = getAsciiFrom6Bit(encodedBytes);
            isManualEdit = true;
        }

        private byte[] get6BitAsciiChars(string str)
        {
            // Reads the stored ID field; bytes 0x00 and 0xFF stay as code 0, and the ID must be at
            // most nine characters to fit the array.
            byte[] bytes = Encoding.Default.GetBytes(trackableID);
            byte[] convertedBytes = Encoding.Convert(Encoding.Default, Encoding.ASCII, bytes);
            byte[] encodedBytes = new byte[9];

            // convert to 6-bit ASCII
            for (int i = 0; i < convertedBytes.Length; i++)
            {
                if (convertedBytes[i] != 0x00 && convertedBytes[i] != 0xFF) // null delimiter and pad bytes
                {
                    // Subtracting 0x20 maps space to 0 and underscore to 0x3F.
                    encodedBytes[i] = (byte)(convertedBytes[i] - 0x20);
                }
            }

            return encodedBytes;
        }

        private string getAsciiFrom6Bit(byte[] bytes)
        {
            byte[] idBytes = new byte[9];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Adding 0x20 undoes the encoding, mapping code 0 to a space.
                idBytes[i] = (byte)(bytes[i] + 0x20);
            }

            byte[] convertedBytes = Encoding.Convert(Encoding.ASCII, Encoding.Default, idBytes);
            return Encoding.Default.GetString(convertedBytes);
        }
    }
}
