/*
 * Reads and writes the protocol's primitive values in byte buffers. PrimitiveTypeAutoCdec chooses
 * a PrimitiveTypeCdec method from an MtpDataType code, turning a type code plus a buffer into a
 * boxed value and its byte count, or writing a boxed value. Decoders take an offset and report the
 * bytes consumed through len. Encoders write at offset and advance it by reference, so consecutive
 * calls lay fields end to end. Arrays are a 4-byte element count followed by the elements, checked
 * against the buffer before allocation. Strings are a 1-byte unit count, UTF-16 text and a
 * terminator.
 */
using System;
using System.Globalization;
using BelsaNex.Common;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// Signed and unsigned scalar codes share the unsigned codec. INT8 through INT64 therefore
    /// decode to byte, UInt16, UInt32 or UInt64 and must be encoded from those types.
    /// </summary>
    class PrimitiveTypeAutoCdec
    {
        /// <summary>
        /// Returns null with len 0 for a code not in the switch. Example: UINT32 over the bytes 00
        /// 00 01 00 gives 256 with len 4.
        /// </summary>
        public static object Decode(ushort dataCode, byte[] bs, int offset, out int len)
        {
            object v = null;
            len = 0;
            switch (dataCode)
            {
                case (ushort)MtpDataType.INT8:
                case (ushort)MtpDataType.UINT8:
                    // INT8 also decodes to an unsigned byte, so a signed value stored as 0xFF
                    // comes back as 255, not -1.
                    v = PrimitiveTypeCdec.DecodeUInt8(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.INT16:
                case (ushort)MtpDataType.UINT16:
                    v = PrimitiveTypeCdec.DecodeUInt16(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.INT32:
                case (ushort)MtpDataType.UINT32:
                    v = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.INT64:
                case (ushort)MtpDataType.UINT64:
                    v = PrimitiveTypeCdec.DecodeUInt64(bs, offset, out len);
                    break;
                // Both 128-bit codes give a BigInteger holding the 16 bytes in reversed order.
                case (ushort)MtpDataType.INT128:
                case (ushort)MtpDataType.UINT128:
                    v = PrimitiveTypeCdec.DecodeUInt128(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.STR:
                    v = PrimitiveTypeCdec.DecodeString(bs, offset, out len);
                    break;

                case (ushort)MtpDataType.AINT8:
                    // Signed byte arrays, unlike the signed scalar codes, have their own decoder
                    // and come back as sbyte[].
                    v = PrimitiveTypeCdec.DecodeAInt8(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.AUINT8:
                    v = PrimitiveTypeCdec.DecodeAUInt8(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.AINT16:
                    v = PrimitiveTypeCdec.DecodeAInt16(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.AUINT16:
                    v = PrimitiveTypeCdec.DecodeAUInt16(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.AINT32:
                    v = PrimitiveTypeCdec.DecodeAInt32(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.AUINT32:
                    v = PrimitiveTypeCdec.DecodeAUInt32(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.AINT64:
                    v = PrimitiveTypeCdec.DecodeAInt64(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.AUINT64:
                    v = PrimitiveTypeCdec.DecodeAUInt64(bs, offset, out len);
                    break;
                case (ushort)MtpDataType.AINT128:
                // Signed and unsigned 128-bit arrays share one decoder.
                case (ushort)MtpDataType.AUINT128:
                    v = PrimitiveTypeCdec.DecodeAUInt128(bs, offset, out len);
                    break;
            }


            return v;
        }
        /// <summary>
        /// Each cast is an unboxing cast, so v must hold exactly the listed type; a boxed int
        /// passed with UINT8 throws InvalidCastException. An unknown code writes nothing and leaves
        /// offset unchanged. v is returned as passed.
        /// </summary>
        public static object Encode(ushort dataCode, object v, byte[] bs, ref int offset)
        {
            switch (dataCode)
            {
                case (ushort)MtpDataType.INT8:
                case (ushort)MtpDataType.UINT8:
                    // v must be a boxed byte, which is what Decode returns for both INT8 and
                    // UINT8.
                    PrimitiveTypeCdec.EncodeUInt8((byte)v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.INT16:
                case (ushort)MtpDataType.UINT16:
                    PrimitiveTypeCdec.EncodeUInt16((ushort)v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.INT32:
                case (ushort)MtpDataType.UINT32:
                    PrimitiveTypeCdec.EncodeUInt32((uint)v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.INT64:
                case (ushort)MtpDataType.UINT64:
                    PrimitiveTypeCdec.EncodeUInt64((ulong)v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.INT128:
                case (ushort)MtpDataType.UINT128:
                    PrimitiveTypeCdec.EncodeUInt128((BigInteger)v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.STR:
                    // An empty string writes a single zero byte; see EncodeString for the full
                    // layout.
                    PrimitiveTypeCdec.EncodeString((string)v, bs, ref offset);
                    break;

                case (ushort)MtpDataType.AINT8:
                    PrimitiveTypeCdec.EncodeAInt8((sbyte[])v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.AUINT8:
                    PrimitiveTypeCdec.EncodeAUInt8((byte[])v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.AINT16:
                    PrimitiveTypeCdec.EncodeAInt16((Int16[])v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.AUINT16:
                    PrimitiveTypeCdec.EncodeAUInt16((UInt16[])v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.AINT32:
                    PrimitiveTypeCdec.EncodeAInt32((Int32[])v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.AUINT32:
                    PrimitiveTypeCdec.EncodeAUInt32((UInt32[])v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.AINT64:
                    PrimitiveTypeCdec.EncodeAInt64((Int64[])v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.AUINT64:
                    PrimitiveTypeCdec.EncodeAUInt64((UInt64[])v, bs, ref offset);
                    break;
                case (ushort)MtpDataType.AINT128:
                case (ushort)MtpDataType.AUINT128:
                    PrimitiveTypeCdec.EncodeAUInt128((BigInteger[])v, bs, ref offset);
                    break;
            }

            return v;
        }
    }
    /// <summary>
    /// Codec for the protocol's primitive types. Scalars are stored big-endian on the wire here:
    /// the decoders and the encoders reverse a copy, on little-endian hosts.
    /// </summary>
    class PrimitiveTypeCdec
    {
        /// <summary>
        /// Layout used by DecodeDateTime and EncodeDateTime: four-digit year, month, day, a space,
        /// then hours, minutes and seconds on a 24-hour clock.
        /// </summary>
        public const string FORMAT_DATETIME = "yyyyMMdd HHmmss";
        // 8 bits
        public static byte DecodeUInt8(byte[] bs, int offset, out int len)
        {
            // A single byte has no byte order, so it is read directly with len 1.
            len = 1;
            return bs[offset];
        }
        // 16 bits
        public static UInt16 DecodeUInt16(byte[] bs, int offset, out int len)
        {
            len = 2;
            // The reversal is done on a copy, so the caller's buffer is left as it was.
            byte[] d = new byte[len];
            Array.Copy(bs, offset, d, 0, len);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(d);
            // Example: the bytes 12 34 are reversed to 34 12 on a little-endian host and read as
            // 0x1234.
            return BitConverter.ToUInt16(d, 0);
        }
        public static void EncodeUInt8(byte x, byte[] bs, ref int offset)
        {
            bs[offset] = x;
            offset++;
        }
        public static Int16 DecodeInt16(byte[] bs, int offset, out int len)
        {
            // The unsigned value is cast to short, which in the default unchecked context keeps
            // the bits, so 0xFFFF becomes -1. len is set by DecodeUInt16.
            return (short)DecodeUInt16(bs, offset, out len);
        }
        // 32 bits
        public static UInt32 DecodeUInt32(byte[] bs, int offset, out int len)
        {
            len = 4;
            byte[] d = new byte[len];
            Array.Copy(bs, offset, d, 0, len);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(d);
            return BitConverter.ToUInt32(d, 0);
        }
        public static Int32 DecodeInt32(byte[] bs, int offset, out int len)
        {
            // Same bit-preserving cast as DecodeInt16: 0xFFFFFFFF becomes -1.
            return (int)DecodeUInt32(bs, offset, out len);
        }
        // 64 bits
        public static UInt64 DecodeUInt64(byte[] bs, int offset, out int len)
        {
            len = 8;
            byte[] d = new byte[len];
            Array.Copy(bs, offset, d, 0, len);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(d);
            return BitConverter.ToUInt64(d, 0);
        }
        public static Int64 DecodeInt64(byte[] bs, int offset, out int len)
        {
            return (long)DecodeUInt64(bs, offset, out len);
        }
        // 128 bits
        public static BigInteger DecodeUInt128(byte[] bs, int offset, out int len)
        {
            len = 16;
            // Unlike the smaller widths this reversal is unconditional; it too works on a copy.
            byte[] d = new byte[len];
            // The 16 bytes are copied out so the returned value does not share the source buffer.
            Array.Copy(bs, offset, d, 0, len);
            Array.Reverse(d);
            return new BigInteger(d);
        }

        public static void EncodeUInt16(UInt16 x, byte[] bs, ref int offset)
        {
            // GetBytes yields host order, so on a little-endian host 0x1234 comes out as 34 12 and
            // is reversed to 12 34 before copying. offset then advances by 2.
            byte[] d = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(d);
            Array.Copy(d, 0, bs, offset, d.Length);
            offset += d.Length;
        }
        public static void EncodeUInt32(UInt32 x, byte[] bs, ref int offset)
        {
            byte[] d = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(d);
            Array.Copy(d, 0, bs, offset, d.Length);
            offset += d.Length;
        }
        public static void EncodeUInt64(UInt64 x, byte[] bs, ref int offset)
        {
            byte[] d = BitConverter.GetBytes(x);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(d);
            Array.Copy(d, 0, bs, offset, d.Length);
            offset += d.Length;
        }
        public static void EncodeUInt128(BigInteger x, byte[] bs, ref int offset)
        {
            int len = 16;
            int pos = 0;
            // ToByteArray returns the BigInteger's own Data array, so the Array.Reverse below
            // works on that array itself.
            byte[] d = x.ToByteArray();
            if (d.Length > len)
            {
                // With more than 16 bytes, only the last 16 are reversed and written. An 18-byte
                // array gives pos 2, so bytes 2 to 17 are sent.
                pos = d.Length - len;
            }
            Array.Reverse(d, pos, len);
            Array.Copy(d, pos, bs, offset, len);
            offset += len;
        }

        /// <summary>
        /// Writes a length byte holding the UTF-16 unit count plus one for the terminator, then the
        /// units little-endian, then a two-byte zero terminator. "AB" gives 3, then 4 bytes of text,
        /// then 0 0, 7 bytes in all.
        /// </summary>
        public static void EncodeString(string s, byte[] bs, ref int offset)
        {
            // An empty string is a single zero count byte, with no text and no terminator.
            if (s == "")
            {
                bs[offset] = 0;
                offset += 1;
                return;
            }
            // Encoding.Unicode gives little-endian UTF-16 at 2 bytes per unit, so d.Length / 2 is
            // the unit count; a surrogate pair counts as two units.
            byte[] d = System.Text.Encoding.Unicode.GetBytes(s);
            // The count is cast to byte, so only counts up to 255 are carried intact. The caller's
            // buffer must have room for d.Length plus 3 bytes.
            bs[offset] = (byte)(d.Length / 2 + 1);
            offset++;
            Array.Copy(d, 0, bs, offset, d.Length);
            offset += d.Length;
            bs[offset] = 0;
            bs[offset + 1] = 0;
            offset += 2;
        }
        /// <summary>
        /// This overload returns a new buffer in the same layout; the last two bytes stay zero as
        /// the terminator.
        /// </summary>
        public static byte[] EncodeString(string s)
        {
            if (s == "")
            {
                return new byte[1];
            }
            byte[] d = System.Text.Encoding.Unicode.GetBytes(s);
            // For "AB" this is 4 + 1 + 2 = 7 bytes, with r[0] = 3.
            byte[] r = new byte[d.Length + 1 + 2];
            r[0] = (byte)(d.Length / 2 + 1);
            Array.Copy(d, 0, r, 1, d.Length);
            return r;
        }
        public static string DecodeString(byte[] bs, int offset, out int len)
        {
            // The count includes the terminator, so 2 * (count - 1) bytes of text are decoded. len
            // covers the count byte, the text and the terminator: a count of 3 reads 4 text bytes
            // and gives len 7. A count of 0 means an empty string with len 1.
            int charCount = bs[offset];
            offset++;
            len = 1;
            if (charCount == 0)
                return "";
            len = (2 * charCount + 1);
            // Decoded as little-endian UTF-16 to match EncodeString, unlike the big-endian
            // numbers.
            return System.Text.Encoding.Unicode.GetString(bs, offset, (2 * (charCount - 1)));
        }

        public static System.DateTime DecodeDateTime(byte[] bs, int offset, out int len)
        {
            // len is the length of the string field as read by DecodeString; the text is then
            // parsed like any other date string.
            return DecodeDateTime(DecodeString(bs, offset, out len));
        }
        /// <summary>
        /// Rejects an offset outside the buffer, or a count larger than the whole elements left
        /// after offset. The division rounds down, so with 10 bytes left and 4-byte elements at
        /// most 2 are allowed. Callers run this before allocating, so a large count read from the
        /// buffer fails with ArgumentOutOfRangeException instead of allocating.
        /// </summary>
        private static void CheckArrayCount(byte[] bs, int offset, uint cnt, int elementSize)
        {
            if (offset < 0 || offset > bs.Length || cnt > (uint)((bs.Length - offset) / elementSize))
                throw new ArgumentOutOfRangeException("bs", "array count exceeds buffer length");
        }
        public static System.DateTime DecodeDateTime(string s)
        {
            // Turns a 'T' separator into the space the format expects; every T in the string is
            // replaced.
            s = s.Replace("T", " ");
            // Everything from the first dot on, such as fractional seconds, is dropped before
            // parsing.
            int pos = s.IndexOf(".");
            if (pos >= 0)
                s = s.Substring(0, pos);
            System.DateTime dt = new DateTime();
            // The TryParseExact result is ignored. Text that still does not match the format, such
            // as a trailing zone suffix, leaves dt as DateTime.MinValue, and that value is
            // returned.
            DateTime.TryParseExact(s, FORMAT_DATETIME, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
            return dt;
        }
        public static byte[] EncodeDateTime(System.DateTime dt)
        {
            // Writes the space-separated form, which DecodeDateTime(string) parses without the T
            // replacement; fractions of a second are not written.
            return EncodeString(dt.ToString(FORMAT_DATETIME));
        }
        public static byte[] DecodeAUInt8(byte[] bs, int offset, out int len)
        {
            // len is 4 after the count is read. offset is a value parameter, so moving it past the
            // count affects only this method.
            UInt32 cnt = DecodeUInt32(bs, offset, out len);
            offset += len;
            CheckArrayCount(bs, offset, cnt, 1);
            if (cnt < 1)
            {
                // For an empty array len stays 4, since only the count field was read.
                return new byte[0];
            }
            byte[] r = new byte[cnt];
            // The count was checked above, so the copy stays inside bs. The (int) cast is exact
            // because a count that passes the check cannot exceed the buffer length.
            Array.Copy(bs, offset, r, 0, (int)cnt);
            // len grows to the whole field size, here and in the wider decoders.
            len += (int)cnt;
            return r;
        }
        public static void EncodeAUInt8(byte[] v, byte[] bs, ref int offset)
        {
            // Writes the 4-byte count first, then the raw bytes. Example: {7, 8} writes 00 00 00
            // 02 07 08 and advances offset by 6.
            EncodeUInt32((UInt32)v.Length, bs, ref offset);
            for (int i = 0; i < v.Length; i++)
            {
                // Bytes are placed at offset + i, and offset is moved once after the loop.
                bs[i + offset] = v[i];
            }
            offset += v.Length;
        }
        public static sbyte[] DecodeAInt8(byte[] bs, int offset, out int len)
        {
            UInt32 cnt = DecodeUInt32(bs, offset, out len);
            offset += len;
            // Same checks and layout as DecodeAUInt8, with the elements returned as signed bytes.
            CheckArrayCount(bs, offset, cnt, 1);

            if (cnt < 1)
            {
                return new sbyte[0];
            }
            sbyte[] r = new sbyte[cnt];
            Array.Copy(bs, offset, r, 0, (int)cnt);
            len += (int)cnt;
            return r;
        }
        public static void EncodeAInt8(sbyte[] v, byte[] bs, ref int offset)
        {
            EncodeUInt32((UInt32)v.Length, bs, ref offset);
            for (int i = 0; i < v.Length; i++)
            {
                // The cast keeps the bit pattern, so -1 is written as 0xFF.
                bs[i + offset] = (byte)v[i];
            }
            offset += v.Length;
        }
        public static UInt16[] DecodeAUInt16(byte[] bs, int offset, out int len)
        {
            UInt32 cnt = DecodeUInt32(bs, offset, out len);
            offset += len;
            CheckArrayCount(bs, offset, cnt, 2);
            // A count of 0 passes the check and yields an empty array with len 4.
            UInt16[] r = new UInt16[cnt];
            for (int i = 0; i < cnt; i++)
            {
                // The loop reuses len for each element's size; after the loop it is overwritten
                // with the size of the whole field.
                r[i] = DecodeUInt16(bs, offset, out len);
                offset += len;
            }
            // Three elements give 4 + 2 * 3 = 10 bytes.
            len = 4 + 2 * r.Length;
            return r;
        }
        public static void EncodeAUInt16(UInt16[] v, byte[] bs, ref int offset)
        {
            EncodeUInt32((UInt32)v.Length, bs, ref offset);
            for (int i = 0; i < v.Length; i++)
            {
                // Each element is written big-endian through EncodeUInt16, which also advances
                // offset.
                EncodeUInt16(v[i], bs, ref offset);
            }
        }
        public static Int16[] DecodeAInt16(byte[] bs, int offset, out int len)
        {
            // In an unchecked context, a count above Int32.MaxValue wraps to a negative int here.
            // The (uint) cast in the check restores the original value, so the check still rejects
            // it before any allocation.
            Int32 cnt = (Int32)DecodeUInt32(bs, offset, out len);
            offset += len;
            CheckArrayCount(bs, offset, (uint)cnt, 2);
            short[] r = new short[cnt];
            for (int i = 0; i < cnt; i++)
            {
                r[i] = DecodeInt16(bs, offset, out len);
                offset += len;
            }
            len = 4 + 2 * r.Length;
            return r;
        }
        public static void EncodeAInt16(Int16[] v, byte[] bs, ref int offset)
        {
            EncodeUInt32((UInt32)v.Length, bs, ref offset);
            for (int i = 0; i < v.Length; i++)
            {
                // The (UInt16) cast keeps the bits, so -1 is written as FF FF.
                EncodeUInt16((UInt16)v[i], bs, ref offset);
            }
        }
        public static UInt32[] DecodeAUInt32(byte[] bs, int offset, out int len)
        {
            Int32 cnt = (Int32)DecodeUInt32(bs, offset, out len);
            offset += len;
            CheckArrayCount(bs, offset, (uint)cnt, 4);
            UInt32[] r = new UInt32[cnt];
            for (int i = 0; i < cnt; i++)
            {
                r[i] = DecodeUInt32(bs, offset, out len);
                offset += len;
            }
            // The count field plus 4 bytes per element: 2 elements give 12.
            len = 4 + 4 * r.Length;
            return r;
        }
        public static void EncodeAUInt32(UInt32[] v, byte[] bs, ref int offset)
        {
            EncodeUInt32((UInt32)v.Length, bs, ref offset);
            for (int i = 0; i < v.Length; i++)
            {
                EncodeUInt32(v[i], bs, ref offset);
            }
        }
        public static Int32[] DecodeAInt32(byte[] bs, int offset, out int len)
        {
            Int32 cnt = (Int32)DecodeUInt32(bs, offset, out len);
            offset += len;
            CheckArrayCount(bs, offset, (uint)cnt, 4);
            Int32[] r = new Int32[cnt];
            for (int i = 0; i < cnt; i++)
            {
                r[i] = DecodeInt32(bs, offset, out len);
                offset += len;
            }
            len = 4 + 4 * r.Length;
            return r;
        }
        public static void EncodeAInt32(Int32[] v, byte[] bs, ref int offset)
        {
            EncodeUInt32((UInt32)v.Length, bs, ref offset);
            for (int i = 0; i < v.Length; i++)
            {
                // Signed values are reinterpreted as unsigned so the same big-endian encoder
                // applies.
                EncodeUInt32((UInt32)v[i], bs, ref offset);
            }
        }
        public static UInt64[] DecodeAUInt64(byte[] bs, int offset, out int len)
        {
            Int32 cnt = (Int32)DecodeUInt32(bs, offset, out len);
            offset += len;
            CheckArrayCount(bs, offset, (uint)cnt, 8);
            UInt64[] r = new UInt64[cnt];
            for (int i = 0; i < cnt; i++)
            {
                r[i] = DecodeUInt64(bs, offset, out len);
                offset += len;
            }
            // The count field plus 8 bytes per element: 1 element gives 12.
            len = 4 + 8 * r.Length;
            return r;
        }
        public static void EncodeAUInt64(UInt64[] v, byte[] bs, ref int offset)
        {
            EncodeUInt32((UInt32)v.Length, bs, ref offset);
            for (int i = 0; i < v.Length; i++)
            {
                EncodeUInt64(v[i], bs, ref offset);
            }
        }
        public static Int64[] DecodeAInt64(byte[] bs, int offset, out int len)
        {
            Int32 cnt = (Int32)DecodeUInt32(bs, offset, out len);
            offset += len;
            CheckArrayCount(bs, offset, (uint)cnt, 8);
            Int64[] r = new Int64[cnt];
            for (int i = 0; i < cnt; i++)
            {
                r[i] = DecodeInt64(bs, offset, out len);
                offset += len;
            }
            len = 4 + 8 * r.Length;
            return r;
        }
        public static void EncodeAInt64(Int64[] v, byte[] bs, ref int offset)
        {
            EncodeUInt32((UInt32)v.Length, bs, ref offset);
            for (int i = 0; i < v.Length; i++)
            {
                EncodeUInt64((UInt64)v[i], bs, ref offset);
            }
        }
        public static BigInteger[] DecodeAUInt128(byte[] bs, int offset, out int len)
        {
            Int32 cnt = (Int32)DecodeUInt32(bs, offset, out len);
            offset += len;
            // Each element needs 16 bytes, so 32 bytes after the count allow at most 2 elements.
            CheckArrayCount(bs, offset, (uint)cnt, 16);
            BigInteger[] r = new BigInteger[cnt];
            for (int i = 0; i < cnt; i++)
            {
                r[i] = DecodeUInt128(bs, offset, out len);
                offset += len;
            }
            // The count field plus 16 bytes per element: 2 elements give 36.
            len = 4 + 16 * r.Length;
            return r;
        }
        public static void EncodeAUInt128(BigInteger[] v, byte[] bs, ref int offset)
        {
            EncodeUInt32((UInt32)v.Length, bs, ref offset);
            for (int i = 0; i < v.Length; i++)
            {
                EncodeUInt128(v[i], bs, ref offset);
            }
        }
    }
}
