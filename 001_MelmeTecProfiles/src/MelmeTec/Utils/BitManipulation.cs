namespace MelmeTec.Utils
{
    /// <summary>
    /// Packs and unpacks the bytes and bit fields of ANT pages. Multi-byte values are little-endian: byte 0 is the least significant.
    /// </summary>
    internal static class BitManipulation
    {
        #region Bytes of a value
        internal static byte GetByte0(this ushort value) { return (byte)value; }
        internal static byte GetByte1(this ushort value) { return (byte)(value >> 8); }
        internal static byte GetByte0(this short value) { return (byte)value; }
        internal static byte GetByte1(this short value) { return (byte)(value >> 8); }
        internal static byte GetByte0(this uint value) { return (byte)value; }
        internal static byte GetByte1(this uint value) { return (byte)(value >> 8); }
        internal static byte GetByte2(this uint value) { return (byte)(value >> 16); }
        internal static byte GetByte3(this uint value) { return (byte)(value >> 24); }

        /// <summary>
        /// The two's complement byte of a signed value.
        /// </summary>
        internal static byte GetByte(this sbyte value) { return (byte)value; }

        internal static byte GetByte(byte lowNibble, byte highNibble)
        {
            return (byte)((lowNibble & 0x0F) | (highNibble << 4));
        }

        internal static sbyte GetSbyte(this byte value) { return (sbyte)value; }
        #endregion

        #region Values from bytes
        internal static ushort GetUshort(this byte lowByte, byte highByte)
        {
            return (ushort)(lowByte | (highByte << 8));
        }

        internal static short GetShort(this byte lowByte, byte highByte)
        {
            return (short)GetUshort(lowByte, highByte);
        }

        internal static uint GetUint(this byte byte0, byte byte1, byte byte2, byte byte3)
        {
            return (uint)(byte0 | (byte1 << 8) | (byte2 << 16) | (byte3 << 24));
        }

        internal static uint GetUint(this byte byte0, byte byte1, byte byte2)
        {
            return GetUint(byte0, byte1, byte2, 0);
        }

        /// <summary>
        /// The upper word gives the upper 16 bits and the lower word the lower 16 bits.
        /// </summary>
        internal static uint GetUint(this ushort upper, ushort lower)
        {
            return (uint)((upper << 16) | lower);
        }

        /// <summary>
        /// The upper value gives the upper 32 bits and the lower value the lower 16 bits.
        /// </summary>
        internal static ulong GetUlong(uint upper, ushort lower)
        {
            return ((ulong)upper << 32) | lower;
        }
        #endregion

        #region Bits
        internal static bool GetBoolean(this byte value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        /// <summary>
        /// Bits start to end, inclusive, shifted down to bit 0.
        /// </summary>
        internal static byte GetBits(this byte value, int start, int end)
        {
            return (byte)((value >> start) & ((1 << (end - start + 1)) - 1));
        }

        /// <summary>
        /// Bits start to end, inclusive, shifted down to bit 0.
        /// </summary>
        internal static byte GetBits(ushort value, int start, int end)
        {
            return (byte)((value >> start) & ((1 << (end - start + 1)) - 1));
        }

        internal static byte GetLowNibble(this byte value) { return (byte)(value & 0x0F); }
        internal static byte GetHighNibble(this byte value) { return (byte)(value >> 4); }

        /// <summary>
        /// Sets or clears one bit.
        /// </summary>
        internal static void SetBit(ref byte target, int bit, bool value)
        {
            if (value)
                target |= (byte)(1 << bit);
            else
                target &= (byte)~(1 << bit);
        }

        /// <summary>
        /// Clears bits start to end, inclusive, then ORs in the value shifted up to start. A value wider than the field spills into the bits above it.
        /// </summary>
        internal static void SetBits(ref byte target, int start, int end, byte value)
        {
            var mask = ((1 << (end - start + 1)) - 1) << start;
            target = (byte)((target & ~mask) | (value << start));
        }

        internal static void SetLowNibble(ref byte target, byte value)
        {
            target = (byte)((target & 0xF0) | (value & 0x0F));
        }

        internal static void SetHighNibble(ref byte target, byte value)
        {
            target = (byte)((target & 0x0F) | (value << 4));
        }
        #endregion
    }
}
