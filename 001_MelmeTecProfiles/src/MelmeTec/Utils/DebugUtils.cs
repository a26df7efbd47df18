/*
 * Turns ANT message bytes into hyphen-separated hexadecimal text.
 */
using System;
using System.Linq;
using MelmeTec.Types;

namespace MelmeTec.Utils
{
    internal static class DebugUtils
    {
        /// <summary>
        /// Formatted with {0}, so the member name itself, Tx or Rx, starts the line.
        /// </summary>
        internal enum SerialDirection
        {
            Tx,
            Rx
        }

        /// <summary>
        /// One ANT message as text, for example "Tx 0x4E: 00-01-02-03-04-05-06-07-08".
        /// </summary>
        internal static string FormatMessage(SerialDirection direction, byte messageId, byte[] payload)
        {
            // A null payload is replaced by an empty array, which leaves nothing after the colon.
            return String.Format("{0} 0x{1:X2}: {2}", direction, messageId, BitConverter.ToString(payload ?? new byte[0]));
        }

        internal static string GetStringFromBindableByteArray(BindableByteArray array)
        {
            return BitConverter.ToString(array.ToArray());
        }
    }
}
