using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Components
{
    /// <summary>
    /// A DataPage encapsulates the page format for an 8-byte page of ANT data.
    /// Each DataPage has various properties that represent the fields encapsulated by the 8-byte message.
    /// When a message from an ANT profile is received, the correct DataPage child class will be instantiated (by calling 'Decode') and the fields will be initialized with data contained in the Ant message.
    /// <para> Additionally, the internal representation of the data page can be stored in a byte[] array of length 8 (by calling 'Encode') so that it can be sent via the ANT network. </para>
    /// <para> Classes inheriting from DataPage must implement decoding and encoding methods. </para>
    /// </summary>
    public abstract class DataPage : BindableObject
    {
        /// <summary>
        /// Fill value written into reserved fields when encoding; decoders skip those fields rather
        /// than checking them.
        /// </summary>
        public static readonly byte ReservedOnes = 0xFF;
        public static readonly byte ReservedZeroes = 0x00;

        /// <summary>
        /// Page-number ranges, inclusive at both ends. Numbers from 0x80 to 0xEF fall in none of
        /// them.
        /// </summary>
        public static readonly byte DeviceTypeSpecificMin = 0x00;
        public static readonly byte DeviceTypeSpecificMax = 0x3F;
        public static readonly byte GlobalMin = 0x40;
        public static readonly byte GlobalMax = 0x5D;
        public static readonly byte BroadcastFitMin = 0x5E;
        public static readonly byte BroadcastFitMax = 0x7F;
        public static readonly byte ManufacturerSpecificMin = 0xF0;
        public static readonly byte ManufacturerSpecificMax = 0xFF;

        /// <summary>
        /// Data page number for this particular page.
        /// </summary>
        public abstract byte DataPageNumber { get; }

        /// <summary>
        /// Converts contents of this DataPage to a byte array that can be sent via ANT to other devices.
        /// </summary>
        /// <param name="txBuffer">Byte array to write with the DataPage contents.</param>
        public abstract void Encode(byte[] txBuffer);

        /// <summary>
        /// Constructs a DataPage from a collection of 8 bytes that have been sent or received via ANT.
        /// </summary>
        /// <param name="rxBuffer">The contents of the message received via ANT.</param>
        public abstract void Decode(byte[] rxBuffer);

        /// <summary>
        /// The length of the data page.
        /// </summary>
        internal virtual byte DataPageLength
        {
            // Single-packet pages are always 8 bytes. Burst pages override this to report their
            // full length.
            get { return 8; }
        }

        /// <summary>
        /// This method creates a copy of the contents of the source data page into the destination DataPage.
        /// For non-creational page types, this method is just a deep copy.
        /// </summary>
        /// <param name="src">Source DataPage to copy.</param>
        /// <param name="dst">Destination DataPage where the source DataPage will be copied.</param>
        public static void Copy(DataPage src, DataPage dst)
        {
            // Copying goes through the wire format, so only fields that Encode writes carry over.
            // Any state that is not encoded stays at the destination's current value.
            var msg = new byte[8];
            src.Encode(msg);
            // The source and destination need not be the same type. Dst reads the bytes with its
            // own layout.
            dst.Decode(msg);
        }

        /// <summary>
        /// This method copies the data of a DataPage to a new DataPage.
        /// </summary>
        /// <param name="src">Source data page from which to copy.</param>
        /// <returns>Destination page where data is copied.</returns>
        public static DataPage CreateCopy(DataPage src)
        {
            var type = src.GetType();
            // This needs a public parameterless constructor. A type without one makes
            // CreateInstance throw.
            var dest = (DataPage)Activator.CreateInstance(type);
            DataPage.Copy(src, dest);
            return dest;
        }

        /// <summary>
        /// This method converts the source shared data page into and into a copy of the specified destination DataPage.
        /// For non-paired pages, this method is a shallow copy.
        /// </summary>
        /// <param name="src">Source SharedDataPage to convert.</param>
        /// <param name="dst">Converted destination DataPage (normal, not shared)</param>
        public static void Convert(SharedDataPage src, DataPage dst)
        {
            var msg = new byte[8];
            src.Encode(msg);
            // A shared page and a normal page keep bytes 0 and 1 in opposite places. Swapping them
            // lets each side's Decode find its page number and its first field where it expects
            // them.
            byte temp = msg[0];
            msg[0] = msg[1];
            msg[1] = temp;
            dst.Decode(msg);
        }

        /// <summary>
        /// This method converts the source data page into a copy of the specified destination SharedDataPage.
        /// This method is a shallow copy.
        /// </summary>
        /// <param name="src">Source DataPage to convert.</param>
        /// <param name="dst">Converted destination SharedDataPage</param>
        public static void Convert(DataPage src, SharedDataPage dst)
        {
            // Same swap as the other overload, in the opposite direction. For example, encoded
            // bytes {A, B, ...} reach dst as {B, A, ...}.
            var msg = new byte[8];
            src.Encode(msg);
            byte temp = msg[0];
            msg[0] = msg[1];
            msg[1] = temp;
            dst.Decode(msg);
        }

        /// <summary>
        /// Gathers every message from ValidationRules and throws once with all of them. Null
        /// entries are ignored, so a rule can add null to mean that it passed.
        /// </summary>
        internal void Validate()
        {
            var errs = new List<string>();
            ValidationRules(errs);

            if (errs.Count(s => s != null) > 0)
            {
                var errStr = new StringBuilder();
                errStr.Append($"Error decoding page {DataPageNumber}:");
                foreach (var s in errs.Where(s => s != null))
                {
                    errStr.Append($"\n *** {s}");
                }

                throw new ArgumentException(errStr.ToString());
            }
        }

        /// <summary>
        /// The default adds no rules, so Validate never throws unless a subclass overrides this.
        /// </summary>
        protected virtual void ValidationRules(List<string> errors)
        { }

        /// <summary>
        /// Returns a string representation of this data page.
        /// </summary>
        /// <returns>String representation of the data page.</returns>
        public override string ToString()
        {
            // Returns an empty string rather than the type name, unless a subclass overrides it.
            return "";
        }
    }
}
