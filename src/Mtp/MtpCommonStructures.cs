/*
 * Receivers that collect a data payload arriving in chunks and decode it into an array once the
 * last chunk is in. Each keeps a lazily created MemoryStream and appends every chunk to it. When
 * Transfered reaches Count, it decodes the buffer and then empties the stream, so the same
 * receiver can take another payload.
 */
using System;
using System.Linq;
using BelsaNex.Common;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// Only UInt32 and Byte element types are decoded. For any other T, the buffered bytes are
    /// discarded and Vector keeps its previous contents, initially an empty array.
    /// </summary>
    internal class MtpArray<T> : IDataReceiver
    {
        public T[] mList = new T[] { };
        public T[] Vector
        {
            get
            {
                return mList;
            }
            private set
            {
                mList = value;
            }
        }
        private System.IO.MemoryStream mMemory;
        public void OnDataReceived(DataProgress progress)
        {
            if (mMemory == null)
            {
                mMemory = new System.IO.MemoryStream();
            }
            mMemory.Write(progress.Data, progress.Offset, progress.Length);
            if (progress.Transfered >= progress.Count)
            {
                byte[] data = mMemory.ToArray();
                int len = 0;
                if (typeof(T) == typeof(UInt32))
                {
                    // Decoding starts at offset 0 of the whole buffer; the consumed length written
                    // to len is not used.
                    mList = (T[])PrimitiveTypeAutoCdec.Decode((UInt16)MtpDataType.AUINT32, data, 0, out len);
                }
                else if (typeof(T) == typeof(Byte))
                {
                    mList = (T[])PrimitiveTypeAutoCdec.Decode((UInt16)MtpDataType.AUINT8, data, 0, out len);
                }
                mMemory.SetLength(0);
            }
        }
        public UInt64 GetDataSize()
        {
            return 0;
        }
    }
    /// <summary>
    /// Buffers the same way as MtpArray, but always decodes the payload as UInt32 values through
    /// MtpCdec.
    /// </summary>
    internal class MtpUIntArray:IDataReceiver,IDisposable
    {
        public uint[] mList = new uint[] { };
        public uint[] Vector
        {
            get
            {
                return mList;
            }
            private set
            {
                mList = value;
            }
        }
        private System.IO.MemoryStream mMemory;
        /// <summary>
        /// Decodes once the final chunk arrives, then empties the buffer for the next payload.
        /// </summary>
        public void OnDataReceived(DataProgress progress)
        {
            if (mMemory == null)
            {
                mMemory = new System.IO.MemoryStream();
            }
            mMemory.Write(progress.Data, progress.Offset, progress.Length);
            if (progress.Transfered >= progress.Count)
            {
                mList =MtpCdec.DecodeUInt32Array(mMemory.ToArray());
                mMemory.SetLength(0);
            }
        }
        public UInt64 GetDataSize()
        {
            return 0;
        }
        /// <summary>
        /// After Dispose, the next OnDataReceived simply creates a new buffer.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (mMemory != null)
                {
                    mMemory.Dispose();
                }
            }
            catch
            {
            }
            finally
            {
                mMemory = null;
            }
        }
    }
}
