/*
 * Abstract base for sub-pages that each map one value to and from the shared 16-bit DataField.
 * Subclasses supply SubPageNumber, and 0xFF is reserved as InvalidSubPageNumber.
 */
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Types;
using MelmeTec.Utils;
using BitManipulation = MelmeTec.Utils.BitManipulation;

namespace MelmeTec.Profiles.Components
{
    public abstract class SubPage : BindableObject
    {
        public abstract byte SubPageNumber { get; }
        public static readonly byte InvalidSubPageNumber = 0xFF;

        /// <summary>
        /// Generic data filed
        /// </summary>
        public ushort DataField;

        public abstract void Encode();

        public abstract void Decode();

        public override string ToString()
        {
            return "";
        }
    }
}
