/*
 * Carries one keypad character in a command status page by writing its UTF-8 bytes into the first
 * four data bytes before the base encoding, and reading them back after the base decoding.
 */
using System.ComponentModel;
using System.Linq;
using System.Text;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;

namespace MelmeTec.Profiles.Controls
{
    public class KeypadCommandStatusPage : CommandStatusPage
    {
        private char requestedUtf8Character;
        [DisplayName("Requested UTF-8 Character")]
        public char RequestedUtf8Character
        {
            get { return requestedUtf8Character; }
            set { Set(ref requestedUtf8Character, value); }
        }

        public override void Encode(byte[] txBuffer)
        {
            // A single UTF-16 char encodes to at most three UTF-8 bytes, so it fits in Data[0..3].
            byte[] rawData = Encoding.UTF8.GetBytes(new char[] { RequestedUtf8Character });
            // Clears the four bytes so a shorter character leaves no leftover bytes from an
            // earlier one.
            Data[0] = DataPage.ReservedZeroes;
            Data[1] = DataPage.ReservedZeroes;
            Data[2] = DataPage.ReservedZeroes;
            Data[3] = DataPage.ReservedZeroes;
            for (int i = 0; i < rawData.Length; i++)
            {
                Data[i] = rawData[i];
            }
            // Runs last so the base encoding sees the filled Data bytes.
            base.Encode(txBuffer);
        }
        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            // Zero bytes after the character decode as extra '\0' chars, and only the first char
            // is kept.
            RequestedUtf8Character = Encoding.UTF8.GetChars(Data.ToArray())[0];
        }
    }
}
