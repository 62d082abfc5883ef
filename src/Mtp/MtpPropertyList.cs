/*
 * Holds a list of MtpProperty entries that is either built locally with the Add methods for
 * sending, or filled by decoding a received data phase. Chunks are buffered in a lazily created
 * MemoryStream and decoded in one go when the transfer completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaNex.Common;
using System.IO;

namespace BelsaNex.Mtp
{
    //most primitive types: UINT8,UINT16,UINT32,UINT64,UINT128,INT8,INT16,INT32,INT64,INT128
    //string
    //array: byte[],MtpPropertyList,UINT32[],UINT16[],
    //dataset: MtpProperty
    class MtpPropertyList : IDataReceiver,IDisposable
    {
        public List<MtpProperty> mPropList = new List<MtpProperty>();
        public List<MtpProperty> Properties
        {
            get
            {
                return mPropList;
            }
            private set
            {
                mPropList = value;
            }
        }
        private MemoryStream mMemory;
        /// <summary>
        /// Clears the list and drops the buffer. A later receive creates a new buffer, so the
        /// instance keeps working after Dispose.
        /// </summary>
        public void Dispose()
        {
            try
            {
                mPropList.Clear();
                if (mMemory != null)
                {
                    mMemory.Close();
                    mMemory = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpPropertyList:Dispose", ex.Message);
            }
        }
        /// <summary>
        /// Buffers chunks until Transfered reaches Count, then decodes the whole buffer and empties
        /// the stream for the next transfer.
        /// </summary>
        public void OnDataReceived(DataProgress progress)
        {
            if (mMemory == null)
            {
                mMemory = new MemoryStream();
            }
            mMemory.Write(progress.Data, progress.Offset, progress.Length);
            if (progress.Transfered >= progress.Count)
            {
                // The decoded list replaces the current one, so properties added through the Add
                // methods before a receive are lost.
                mPropList = MtpCdec.DecodePropertyList(mMemory.ToArray());
                mMemory.SetLength(0);
            }
        }

        public UInt64 GetDataSize()
        {
            return 0;
        }

        /// <summary>
        /// Each Add method appends a new entry without checking for an existing one with the same
        /// code, so calling one twice yields two entries.
        /// </summary>
        public void AddNameProperty(string name)
        {
            MtpProperty p = new MtpProperty();
            p.ProperyCode = 0xDC44;
            p.DataType = (UInt16)MtpDataType.STR;
            p.PropertyValue = name;
            mPropList.Add(p);
        }
        public void AddFileTypeProperty(MtpFileType type)
        {
            MtpProperty p = new MtpProperty();
            p.ProperyCode = 0xDC02;
            p.DataType = (UInt16)MtpDataType.UINT16;
            // The enum value is narrowed to 16 bits to match the data type.
            p.PropertyValue = (UInt16)type;
            mPropList.Add(p);
        }
        public void AddMimeTypeProperty(string mime)
        {
            MtpProperty p = new MtpProperty();
            // Uses code 0xE003, the same code MtpBasicProperties.Parse reads into MimeType.
            p.ProperyCode = 0xE003;
            p.DataType = (UInt16)MtpDataType.STR;
            p.PropertyValue = mime;
            mPropList.Add(p);
        }
    }
}
