/*
 * Holds the per-file property record and the two stream adapters that move file data for a
 * CoffeeFile. FileWriter receives chunks through OnDataReceived, writes them to a local file and
 * closes it on completion; on cancellation or error it deletes the partial file and clears the
 * file's LocalPath. FileReader opens a local file, serves chunks through Read and closes it once
 * OnDataReaded reports completion or cancellation. Both pass progress to the IFileTransfer
 * callback given to Load, together with a TransferRecord naming the file and direction.
 */
using BelsaNex.Mtp;
using System;

namespace BelsaNex.Storage
{
    /// <summary>
    /// Pairs a file with its transfer direction so one callback can serve sends and receives.
    /// </summary>
    public class TransferRecord
    {
        public CoffeeFile File { get; private set; }
        public Common.TransferDirect Direct { get; private set; }

        public TransferRecord(CoffeeFile f, Common.TransferDirect direct)
        {
            this.File = f;
            this.Direct = direct;
        }
    }

    // file base
    public class CoffeeFileBasicProperties
    {
        public string Name;
        public UInt64 Size;
        public byte[] Thumbnail;
        public bool IsFolder;
        /// <summary>
        /// Counts files recursively: a folder child contributes its own ChildNum, a file 1.
        /// </summary>
        public Int32 ChildNum;
        public string MimeType;
        public string DateCreated;
        public UInt32 Duration; // 音频/视频 时长，单位为毫秒
        /// <summary>
        /// Number of direct children, files and folders alike.
        /// </summary>
        public Int32 ChildNum_No_Cate;
        /// <summary>
        /// When 0, the parent-based CoffeeFile constructor takes the parent's storage ID instead.
        /// </summary>
        public UInt32 StorageID;
    }

    public class FileWriter : IDataReceiver, IDisposable
    {
        private CoffeeFile mContext = null;
        private System.IO.FileStream mOutputStream = null;
        private TransferRecord mRecord = null;
        private IFileTransfer mDataReceiverDelegate;
        private string mLocalPath;
        private System.Threading.CancellationToken mToken;

        public FileWriter(CoffeeFile context)
        {
            mContext = context;
            // One record per writer, reused for every callback.
            mRecord = new TransferRecord(context, Common.TransferDirect.RECEIVE);
        }

        public bool Load(string file, IFileTransfer cb, System.Threading.CancellationToken token)
        {
            try
            {
                Common.Logger.Instance.Error("FileReceiver:Load", file + " load start " + token.IsCancellationRequested.ToString());

                mToken = token;
                mDataReceiverDelegate = cb;
                mLocalPath = file;
                // File.Create creates or truncates the target. With an empty path no stream is
                // opened, and chunks are then only reported to the callback, not written.
                if (!string.IsNullOrEmpty(file)) 
                    mOutputStream = System.IO.File.Create(mLocalPath);
                else mOutputStream = null;
                return true;
            }
            catch (System.Exception ex)
            {
                Common.Logger.Instance.Error("FileWriter:Load", ex.Message);
                mOutputStream = null;
                return false;
            }
        }

        /// <summary>
        /// Closes the stream, deletes the partial file at mLocalPath and clears the owning file's
        /// LocalPath.
        /// </summary>
        private void OnRecevieFailed()
        {
            DisposeStream();
            FileTool.DeleteFile(mLocalPath);
            mContext.ReceiveFailed();
        }

        public void OnDataReceived(Common.DataProgress progress)
        {
            try
            {
                // Cancellation is checked first and written into progress, so the caller sees the
                // chunk as canceled.
                if (mToken.IsCancellationRequested)
                {
                    Common.Logger.Instance.Info("FileReceiver:OnDataReceived", mLocalPath + " token canceled");
                    progress.Cancled = true;
                    OnRecevieFailed();
                }
                else if (!string.IsNullOrEmpty(mLocalPath) && mOutputStream == null)
                {
                    // A path without a stream means the open failed or the stream is already
                    // closed, so the transfer is canceled and the file deleted; chunks must
                    // therefore stop after the final one.
                    progress.Cancled = true;
                    Common.Logger.Instance.Info("FileReceiver:OnDataReceived", mLocalPath + " filestream open failed");
                    OnRecevieFailed();
                }
                else if (mOutputStream != null)
                {
                    if (progress.Cancled)
                    {
                        Common.Logger.Instance.Info("FileReceiver:OnDataReceived", mLocalPath + " progress canceled");
                        OnRecevieFailed();
                    }
                    else
                    {
                        if (progress.Length > 0 && progress.Data != null)
                            mOutputStream.Write(progress.Data, progress.Offset, progress.Length);

                        // Completion closes the stream. Example: Count 1000 sent in chunks of 400
                        // gives Transfered 400, 800 and 1000, and the third call flushes and
                        // closes.
                        if (progress.Transfered >= progress.Count)
                        {
                            Common.Logger.Instance.Info("FileReceiver:OnDataReceived", mLocalPath + " received done: " + progress.Transfered + ">=" + progress.Count);
                            mOutputStream.Flush();
                            DisposeStream();
                        }
                    }
                }

                // The callback runs after every branch, cancellation included; only an exception
                // skips it, and that path deletes the file.
                if (mDataReceiverDelegate != null)
                    mDataReceiverDelegate.OnFileTransfered(mRecord, progress);
            }
            catch (System.Exception ex)
            {
                Common.Logger.Instance.Error("FileReceiver:OnDataReceived", ex.Message);
                OnRecevieFailed();
            }
        }

        /// <summary>
        /// The field is nulled in finally, so later checks see no stream even if Dispose throws.
        /// </summary>
        private void DisposeStream()
        {
            try
            {
                Common.Logger.Instance.Error("FileReceiver:DisposeStream", mLocalPath + " load ended");
                if (mOutputStream != null)
                    mOutputStream.Dispose();
            }
            catch (System.Exception ex)
            {
                Common.Logger.Instance.Error("FileReceiver:DisposeStream", ex.Message);
            }
            finally
            {
                mOutputStream = null;
            }
        }

        public UInt64 GetDataSize()
        {
            return mContext.BasicProperties.Size;
        }

        /// <summary>
        /// Closes the stream without deleting the file, unlike the failure path.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (mOutputStream != null)
                    mOutputStream.Dispose();
            }
            catch (System.Exception ex)
            {
                Common.Logger.Instance.Error("FileWriter:Dispose", ex.Message);
            }
            finally
            {
                mOutputStream = null;
            }
        }
    }

    public class FileReader : IDataReader, IDisposable
    {
        private CoffeeFile mContext = null;
        private TransferRecord mRecord = null;
        private System.IO.Stream mInputStream = null;
        private IFileTransfer mDataReaderDelegate;

        public FileReader(CoffeeFile context)
        {
            mContext = context;
            mRecord = new TransferRecord(context, Common.TransferDirect.SEND);
        }

        /// <summary>
        /// The token is kept for Read; if the open fails there is no stream and Read returns 0.
        /// </summary>
        public bool Load(string file, IFileTransfer cb, System.Threading.CancellationToken token)
        {
            try
            {
                mToken = token;
                mDataReaderDelegate = cb;
                mInputStream = System.IO.File.OpenRead(file);
                return true;
            }
            catch (System.Exception ex)
            {
                Common.Logger.Instance.Error("FileReceiver:Load", ex.Message);
                mInputStream = null;
                return false;
            }
        }

        public UInt64 GetLength()
        {
            return mContext.BasicProperties.Size;
        }

        private System.Threading.CancellationToken mToken;
        public Int32 Read(byte[] bs, Int32 offset, Int32 length)
        {
            try
            {
                // Returning 0 here, on cancellation and on error tells the caller there is no more
                // data; cancellation also closes the stream.
                if (mInputStream == null)
                    return 0;
                if (mToken.IsCancellationRequested)
                {
                    Dispose();
                    return 0;
                }
                return mInputStream.Read(bs, offset, length);
            }
            catch (System.Exception ex)
            {
                Common.Logger.Instance.Error("FileReader:Read", ex.Message);
                return 0;
            }
        }

        public void OnDataReaded(Common.DataProgress progress)
        {
            try
            {
                // Completion or cancellation closes the input before the callback is told, so
                // later Read calls return 0.
                if (progress.Transfered >= progress.Count || progress.Cancled)
                    Dispose();

                if (mDataReaderDelegate != null)
                    mDataReaderDelegate.OnFileTransfered(mRecord, progress);
            }
            catch (System.Exception ex)
            {
                Common.Logger.Instance.Error("FileReader:OnDataReaded", ex.Message);
            }
        }

        /// <summary>
        /// Once the stream is closed and nulled, calling again does nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (mInputStream != null)
                {
                    mInputStream.Dispose();
                    mInputStream = null;
                }
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error("FileReader:Dispose", ex.Message);
            }
            finally
            {
                mInputStream = null;
            }
        }
    }
}
