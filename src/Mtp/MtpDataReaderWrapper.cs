/*
 * Presents an in-memory byte array as an IDataReader so it can be sent as a data phase. The length
 * is fixed at construction, and Read returns 0 once the array is exhausted.
 */
using System;
using System.IO;
using BelsaNex.Common;

namespace BelsaNex.Mtp
{
    class MtpDataReaderWrapper : IDataReader
    {
        private Stream mInputStream;
        private UInt64 mLength;
        public MtpDataReaderWrapper(byte[] data)
        {
            mLength = (UInt64)(data.Length);
            mInputStream = new MemoryStream(data);
        }
        public int Read(byte[] buf, int offset, int count)
        {
            return mInputStream.Read(buf, offset, count);
        }

        public UInt64 GetLength()
        {
            return mLength;
        }


        public void OnDataReaded(DataProgress progress)
        {
        }
    }
}
