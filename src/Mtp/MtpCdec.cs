/*
 * Converts MTP containers between objects and byte arrays, using PrimitiveTypeCdec for fixed-width
 * numbers and strings and PrimitiveTypeAutoCdec for values whose form depends on a data type code.
 * Each encoded frame starts with a 4-byte total length and a 2-byte container type. Next come a
 * 2-byte code, a 4-byte session ID and a 4-byte transaction ID, then parameters or data. Decoding
 * is split: DecodeContainerHeader reads the length and type, and the other frame decoders expect
 * an offset that already points past them, at the code. Errors caught inside a method are logged
 * and become an empty array, an empty list or a newly constructed object instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaNex.Common;

namespace BelsaNex.Mtp
{

    /// <summary>
    /// Holds only static methods and no shared state. The one required order is to read a frame's
    /// container header before decoding its body.
    /// </summary>
    class MtpCdec
    {
        /// <summary>
        /// Builds a complete command frame in one buffer whose size comes from the payload
        /// constant, not from how many parameters are set. Slots after the last parameter stay zero
        /// because a new byte array is zero-filled.
        /// </summary>
        public static byte[] EncodeOperation(MtpOperation o)
        {
            try
            {
                // The container header, the code, session and transaction, then five 4-byte
                // parameters; more parameters would overflow and land in the catch.
                int length = MtpContainerHeader.PACKET_LEN + MtpHeader.HEADER_LEN + MtpOperation.PAYLOAD_LEN;
                byte[] bs = new byte[length];
                int off = 0;
                // The length field counts the whole frame, including this 4-byte field, so a
                // receiver can read it first to learn how many bytes belong to the frame.
                PrimitiveTypeCdec.EncodeUInt32((uint)length, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt16((ushort)MtpContatinerType.COMMAND, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt16(o.Code, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt32(o.SessionID, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt32(o.TransactionID, bs, ref off);
                for (int i = 0; i < o.Parameters.Length; i++)
                {
                    PrimitiveTypeCdec.EncodeUInt32(o.Parameters[i], bs, ref off);
                }
                return bs;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:EncodeOperation", err.Message);
                // An empty array marks failure; it cannot be mistaken for a frame, since a frame
                // always contains its headers.
                return new byte[0];
            }
        }

        /// <summary>
        /// Uses the same layout as a command frame, but with the event container type and a size
        /// taken from the event payload constant.
        /// </summary>
        public static byte[] EncodeEvent(MtpEvent o)
        {
            try
            {
                // The headers plus three parameters of 4 bytes each; a fourth parameter throws and
                // yields an empty array.
                int length = MtpContainerHeader.PACKET_LEN + MtpHeader.HEADER_LEN + MtpEvent.PAYLOAD_LEN;
                byte[] bs = new byte[length];
                int off = 0;
                PrimitiveTypeCdec.EncodeUInt32((uint)length, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt16((ushort)MtpContatinerType.EVENT, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt16(o.Code, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt32(o.SessionID, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt32(o.TransactionID, bs, ref off);
                for (int i = 0; i < o.Parameters.Length; i++)
                {
                    PrimitiveTypeCdec.EncodeUInt32(o.Parameters[i], bs, ref off);
                }
                return bs;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:EncodeOperation", err.Message);
                return new byte[0];
            }
        }

        /// <summary>
        /// Copies the code, session ID and transaction ID from the operation, so the data phase
        /// carries the same IDs as the command it follows.
        /// </summary>
        public static byte[] EncodeDataHeader(uint dataLen, MtpOperation o)
        {
            try
            {
                // Only the 16-byte header is built here; the payload of dataLen bytes is sent
                // after it, so the length field counts both, e.g. 100 data bytes gives 116.
                byte[] bs = new byte[MtpContainerHeader.PACKET_LEN + MtpHeader.HEADER_LEN];
                int length = (int)dataLen + bs.Length;
                int off = 0;
                PrimitiveTypeCdec.EncodeUInt32((uint)length, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt16((ushort)MtpContatinerType.DATA, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt16(o.Code, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt32(o.SessionID, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt32(o.TransactionID, bs, ref off);
                return bs;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:EncodeOperation", err.Message);
                return new byte[0];
            }
        }


        /// <summary>
        /// Mirrors EncodeOperation with the response container type, so responses and commands
        /// share one frame shape.
        /// </summary>
        public static byte[] EncodeResponse(MtpResponse o)
        {
            try
            {
                // The same frame size as a command: the headers plus five parameters.
                int length = MtpContainerHeader.PACKET_LEN + MtpHeader.HEADER_LEN + MtpResponse.PAYLOAD_LEN;
                byte[] bs = new byte[length];
                int off = 0;
                PrimitiveTypeCdec.EncodeUInt32((uint)length, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt16((ushort)MtpContatinerType.RESPONSE, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt16(o.Code, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt32(o.SessionID, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt32(o.TransactionID, bs, ref off);
                for (int i = 0; i < o.Parameters.Length; i++)
                {
                    PrimitiveTypeCdec.EncodeUInt32(o.Parameters[i], bs, ref off);
                }
                return bs;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:EncodeResponse", err.Message);
                return new byte[0];
            }
        }

        /// <summary>
        /// Reads a response body starting at its code field. A length shorter than the header
        /// returns a default response without logging. That is the same result as after a caught
        /// error, so the result alone cannot tell a short input from a failure.
        /// </summary>
        public static MtpResponse DecodeResponse(byte[] bs, int offset, int length)
        {
            if (length < MtpHeader.HEADER_LEN)
            {
                return new MtpResponse();
            }
            try
            {
                MtpResponse o = new MtpResponse();
                int used = 0;
                o.Code = PrimitiveTypeCdec.DecodeUInt16(bs, offset, out used);
                offset += used;
                o.SessionID = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                offset += used;
                o.TransactionID = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                offset += used;

                // The loop compares the running position in bs with length. It stops when the
                // parameter array is full or that position reaches length, and unread slots keep
                // what the new object held. Example: offset 0 and length 18 leave 8 bytes after
                // the 10 header bytes, which gives two parameters.
                for (int i = 0; i < o.Parameters.Length && offset < length; i++)
                {
                    o.Parameters[i] = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                    offset += used;
                }
                return o;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:DecodeResponse", err.Message);
                return new MtpResponse();
            }
        }

        /// <summary>
        /// Follows the same steps as DecodeResponse but fills an operation, with the same handling
        /// of short input and errors.
        /// </summary>
        public static MtpOperation DecodeOperation(byte[] bs, int offset, int length)
        {
            if (length < MtpHeader.HEADER_LEN)
            {
                return new MtpOperation();
            }
            try
            {
                MtpOperation o = new MtpOperation();
                int used = 0;
                o.Code = PrimitiveTypeCdec.DecodeUInt16(bs, offset, out used);
                offset += used;
                o.SessionID = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                offset += used;
                o.TransactionID = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                offset += used;

                for (int i = 0; i < o.Parameters.Length && offset < length; i++)
                {
                    o.Parameters[i] = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                    offset += used;
                }
                return o;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:DecodeOperation", err.Message);
                return new MtpOperation();
            }
        }

        /// <summary>
        /// Decodes like DecodeResponse. No more parameters are read than the event's parameter
        /// array holds, whatever length allows.
        /// </summary>
        public static MtpEvent DecodeEvent(byte[] bs, int offset, int length)
        {
            if (length < MtpHeader.HEADER_LEN)
            {
                return new MtpEvent();
            }
            try
            {
                MtpEvent o = new MtpEvent();
                int used = 0;
                o.Code = PrimitiveTypeCdec.DecodeUInt16(bs, offset, out used);
                offset += used;
                o.SessionID = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                offset += used;
                o.TransactionID = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                offset += used;

                for (int i = 0; i < o.Parameters.Length && offset < length; i++)
                {
                    o.Parameters[i] = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                    offset += used;
                }
                return o;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:DecodeEvent", err.Message);
                return new MtpEvent();
            }
        }
        /// <summary>
        /// Reads only the code, session ID and transaction ID that all four frame kinds share. No
        /// parameters are read, so the length check covers the header fields alone.
        /// </summary>
        public static MtpHeader DecodeHeader(byte[] bs, int offset, int length)
        {
            if (length < MtpHeader.HEADER_LEN)
            {
                return new MtpHeader();
            }
            try
            {
                MtpHeader o = new MtpHeader();
                int used = 0;
                o.Code = PrimitiveTypeCdec.DecodeUInt16(bs, offset, out used);
                offset += used;
                o.SessionID = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                offset += used;
                o.TransactionID = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                offset += used;

                return o;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:DecodeEvent", err.Message);
                return new MtpHeader();
            }
        }

        /// <summary>
        /// Length here is the whole frame size written by the encoders, headers included. The body
        /// therefore spans Length minus the bytes this method and DecodeHeader consume.
        /// </summary>
        public static MtpContainerHeader DecodeContainerHeader(byte[] bs, int offset, int length)
        {
            if (length < MtpContainerHeader.PACKET_LEN)
            {
                return new MtpContainerHeader();
            }
            try
            {
                MtpContainerHeader o = new MtpContainerHeader();
                int used = 0;
                o.Length = PrimitiveTypeCdec.DecodeUInt32(bs, offset, out used);
                offset += used;
                o.Type = PrimitiveTypeCdec.DecodeUInt16(bs, offset, out used);
                offset += used;
                return o;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:DecodeContainerHeader", err.Message);
                return new MtpContainerHeader();
            }
        }

        /// <summary>
        /// Writes only length and type. h.Length must already hold the full frame size, because
        /// nothing here adds the header bytes, unlike EncodeDataHeader.
        /// </summary>
        public static byte[] EncodeContainerHeader(MtpContainerHeader h)
        {
            try
            {
                byte[] bs = new byte[MtpContainerHeader.PACKET_LEN];
                int off = 0;
                PrimitiveTypeCdec.EncodeUInt32(h.Length, bs, ref off);
                PrimitiveTypeCdec.EncodeUInt16(h.Type, bs, ref off);
                return bs;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:EncodeContainerHeader", err.Message);
                return new byte[0];
            }
        }

        /// <summary>
        /// Expects a 4-byte entry count, then entries made of a handle (4 bytes), a property code
        /// (2), a data type (2) and a value whose encoding PrimitiveTypeAutoCdec picks from that
        /// data type.
        /// </summary>
        public static List<MtpProperty> DecodePropertyList(byte[] bs)
        {
            List<MtpProperty> l = new List<MtpProperty>();
            try
            {
                int off = 0;
                int used = 0;
                // A count above int.MaxValue becomes negative after the cast, so the loop is
                // skipped and an empty list is returned.
                int count = (int)PrimitiveTypeCdec.DecodeUInt32(bs, off, out used);
                off += used;
                for (int i = 0; i < count; i++)
                {
                    MtpProperty p = new MtpProperty();
                    p.ObjectHandle = PrimitiveTypeCdec.DecodeUInt32(bs, off, out used);
                    off += used;
                    p.ProperyCode = PrimitiveTypeCdec.DecodeUInt16(bs, off, out used);
                    off += used;
                    p.DataType = PrimitiveTypeCdec.DecodeUInt16(bs, off, out used);
                    off += used;
                    // The byte size of a value is known only after decoding it, so where the next
                    // entry starts depends on the used count from this call.
                    p.PropertyValue = PrimitiveTypeAutoCdec.Decode(p.DataType, bs, off, out used);
                    off += used;
                    l.Add(p);
                }

                return l;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:DecodePropertyList", err.Message);
                // Entries already decoded are dropped, so a failure at any point yields an empty
                // list, never a partial one.
                return new List<MtpProperty>();
            }
        }

        /// <summary>
        /// Writes the count and then each entry, in the layout DecodePropertyList reads, into an
        /// oversized scratch buffer. It returns a copy trimmed to the bytes actually written.
        /// </summary>
        public static byte[] EncodePropertyList(List<MtpProperty> list)
        {
            try
            {
                // The scratch buffer holds per entry 8 header bytes and a scalar of up to 16 bytes,
                // or a string's or an array's count, elements and terminator.
                byte[] bs = new byte[4 + list.Sum(p => 24 + 2 * ((p.PropertyValue as string) ?? "").Length
                    + 16 * ((p.PropertyValue as Array)?.Length ?? 0))];
                // Example: one property holding the string "ab" gives 4 + 24 + 4 = 32 scratch
                // bytes. An empty list gives 4 bytes, and the result is just the zero count.
                int off = 0;
                PrimitiveTypeCdec.EncodeUInt32((uint)list.Count, bs, ref off);
                for (int i = 0; i < list.Count; i++)
                {
                    MtpProperty p = list[i];
                    PrimitiveTypeCdec.EncodeUInt32(p.ObjectHandle, bs, ref off);
                    PrimitiveTypeCdec.EncodeUInt16(p.ProperyCode, bs, ref off);
                    PrimitiveTypeCdec.EncodeUInt16(p.DataType, bs, ref off);
                    // The value returned by Encode is stored back into the property, so encoding
                    // changes the items in the caller's list.
                    p.PropertyValue = PrimitiveTypeAutoCdec.Encode(p.DataType, p.PropertyValue, bs, ref off);
                }
                // off ends at the number of bytes written, so the copy drops the unused tail of
                // the scratch buffer.
                byte[] data = new byte[off];
                System.Array.Copy(bs, 0, data, 0, off);
                return data;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:EncodePropertyList", err.Message);
                return new byte[0];
            }
        }

        /// <summary>
        /// Reads an array of 32-bit values starting at byte 0 of bs and leaves the count and
        /// element layout to DecodeAUInt32.
        /// </summary>
        public static uint[] DecodeUInt32Array(byte[] bs)
        {
            try
            {
                int used = 0;
                return PrimitiveTypeCdec.DecodeAUInt32(bs, 0, out used);
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:DecodeUInt32Array", err.Message);
                return new uint[0];
            }
        }

        /// <summary>
        /// Reads the fields in a fixed order: three 2-byte values, two 8-byte values, one 4-byte
        /// value, then two strings. Any exception returns a default object and discards the fields
        /// already read.
        /// </summary>
        public static MtpStorageInfo DecodeStorageInfo(byte[] bs)
        {
            try
            {
                MtpStorageInfo info = new MtpStorageInfo();
                int off = 0;
                int used=0;
                info.StorageType = PrimitiveTypeCdec.DecodeUInt16(bs, off, out used); off += used;
                info.FileSystemType = PrimitiveTypeCdec.DecodeUInt16(bs, off, out used); off += used;
                info.AccessCapability = PrimitiveTypeCdec.DecodeUInt16(bs, off, out used); off += used;
                info.MaxCapability = PrimitiveTypeCdec.DecodeUInt64(bs, off, out used);off += used;
                info.FreeSpaceInBytes = PrimitiveTypeCdec.DecodeUInt64(bs, off, out used); off += used;
                info.FreeSpaceInObjects = PrimitiveTypeCdec.DecodeUInt32(bs, off, out used); off += used;
                // The two strings come last because their byte size varies and is known only from
                // the used count after each one is decoded.
                info.StorageDescription = PrimitiveTypeCdec.DecodeString(bs, off, out used);off += used;
                info.VolumeIdentifier = PrimitiveTypeCdec.DecodeString(bs, off, out used);off += used;

                return info;
            }
            catch (Exception err)
            {
                Logger.Instance.Error("MtpCdec:DecodeUInt32Array", err.Message);
                return new MtpStorageInfo();
            }
        }
    }

}
