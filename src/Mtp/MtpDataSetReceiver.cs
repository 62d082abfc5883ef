/*
 * Collects the chunks of a data transfer in memory and decodes them into a T once the last chunk
 * arrives. Only MtpStorageInfo is decoded; for any other T, Object stays unset.
 */
using BelsaNex.Common;
using System;

namespace BelsaNex.Mtp
{
    internal class MtpDataSetReceiver<T> : IDataReceiver
    {
        private Object mObject;
        public T Object { get { return (T)mObject; } }
        public void OnDataReceived(DataProgress progress)
        {
            if (mMemory == null)
            {
                // The stream is created on the first chunk.
                mMemory = new System.IO.MemoryStream();
            }
            mMemory.Write(progress.Data,progress.Offset,progress.Length);
            // Decoding waits until Transfered reaches Count. For example, with Count 100, chunks
            // of 60 and 40 bring Transfered to 100, so the second chunk triggers decoding.
            if(progress.Transfered < progress.Count)
            {
                return;
            }
            mMemory.Seek(0, System.IO.SeekOrigin.Begin);
            if(typeof(T)==typeof(MtpStorageInfo))
            {
                mObject = MtpCdec.DecodeStorageInfo(mMemory.ToArray());
            }
        }
        private System.IO.MemoryStream mMemory;

        public ulong GetDataSize()
        {
            return 0;
        }
    }
}
