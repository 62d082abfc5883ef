/*
 * Reads MTP containers from a stream on a background task and hands the decoded events, responses
 * and data to an MtpTransaction. Run takes the mCritical monitor and starts MainLoop. Each pass of
 * the loop reads one container header into mBuf and then calls the method for that container type,
 * which reads the rest of the container. Data containers take one of four paths, chosen by whether
 * the current command is GETOBJECT and whether encryption is on; file data keeps a running byte
 * count across containers in mTransfered. Stop closes the stream, so the next read fails, the loop
 * ends, and the monitor that WaitExit waits on is released. BeginOperation and EndOperation
 * bracket a file transfer.
 */
using BelsaNex.Common;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Net.Sockets;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// mBuf, mPos, mHeader and mTransfered are changed only by methods that MainLoop calls.
    /// mInputStream and mbInOperation are also changed from other threads, through Stop,
    /// BeginOperation and EndOperation.
    /// </summary>
    internal class MtpReceiver
    {
        private MtpContainerHeader mHeader = new MtpContainerHeader();
        /// <summary>
        /// 1 MiB, which is 1,048,576 bytes. It caps each read in ReceiveFileData, and
        /// MtpRequestPhaseState.SendFileData also uses it as its outgoing block size.
        /// </summary>
        public const int BUF_SIZE = 1048576;
        private const int CONTAINER_HEADER_SIZE = MtpContainerHeader.PACKET_LEN;
        private const int DATA_HEADER_SIZE = MtpHeader.HEADER_LEN;
        /// <summary>
        /// Scratch buffer for headers, short payloads and file chunks. Every Process method writes
        /// into it from offset 0, so its earlier contents never survive a later read.
        /// </summary>
        private byte[] mBuf = new byte[BUF_SIZE];
        private Stream mInputStream;
        private MtpTransaction mTransaction;
        private const int TIME_OUT = 10000;
        /// <summary>
        /// Held for the whole life of a receive loop: Run takes it and MainLoop's finally releases
        /// it. A second Run therefore waits up to TIME_OUT for the previous loop to end.
        /// </summary>
        SimpleMonitor mCritical = new SimpleMonitor();
        /// <summary>
        /// Number of bytes placed in mBuf so far for the part being read. Every Process method sets
        /// it to 0 at the start and again at the end.
        /// </summary>
        private int mPos;
        public event EventHandler<ConnectionEventArgs> ConnectionNotifier;
        Task mReceiverTask;
        private bool mEncrypted;
        /// <summary>
        /// BUF_SIZE * 3 / 2 = 1,572,864 bytes. It holds one whole encrypted file container.
        /// Payloads larger than this are checked against the current command in ProcessData and are
        /// gathered through ReadBlock.
        /// </summary>
        private byte[] mFileBuf = new byte[BUF_SIZE * 3 / 2];
        /// <summary>
        /// Running total of file bytes delivered over consecutive GETOBJECT data containers.
        /// BeginOperation resets it to 0; for encrypted transfers it counts plaintext bytes.
        /// </summary>
        private ulong mTransfered;
        public MtpReceiver()
        {

        }
        /// <summary>
        /// Returns without starting anything if either argument is null. It logs and returns if the
        /// monitor is still held after TIME_OUT. The fields are assigned before the task is
        /// started, so MainLoop sees them.
        /// </summary>
        public void Run(Stream inStream, MtpTransaction t,bool bEncrypt)
        {
            if (inStream == null || t == null)
            {
                return;
            }
            if (!mCritical.Enter(TIME_OUT))
            {
                Logger.Instance.Error("MtpReceiver:Run", "run failed: can't get signal.");
                return;
            }
            mEncrypted = bEncrypt;
            mInputStream = inStream;
            mTransaction = t;
            mReceiverTask = new Task(this.MainLoop);
            mReceiverTask.Start();
        }

        /// <summary>
        /// Closes the stream inside lock(this) and sets the field to null even if Dispose throws.
        /// IsStopped takes the same lock, so a null stream means "stopped" to both threads.
        /// </summary>
        private void Dispose()
        {
            lock(this)
            try
            {
                if (mInputStream != null)
                {
                    mInputStream.Dispose();

                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MtpReceiver:Dispose", e.Message);
            }
            finally
            {
                mInputStream = null;
            }
            
        }

        /// <summary>
        /// Closing the stream from the calling thread makes a Read blocked in MainLoop fail. Read
        /// rethrows that failure as a SocketException, which ends the loop.
        /// </summary>
        public void Stop()
        {
            try
            {
                Dispose();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MtpReceiver:Stop", e.Message);
            }
        }
        /// <summary>
        /// Waits up to TIME_OUT on the monitor that MainLoop releases in its finally block, and
        /// returns the result of that wait.
        /// </summary>
        public bool WaitExit()
        {
            return mCritical.Wait(TIME_OUT);
        }

        /// <summary>
        /// The loop ends only when an exception escapes the inner try. A SocketException always
        /// does. A NullReferenceException does so only once Dispose has nulled the stream. Any
        /// other exception is logged, and the loop goes on to read the next header. On exit,
        /// OnDisconnected runs first, then the stream is disposed and the monitor is released.
        /// </summary>
        private void MainLoop()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        ProcessUndefined();
                        switch (mHeader.Type)
                        {
                            case (ushort)MtpContatinerType.EVENT:
                                ProcessEvent();
                                break;
                            case (ushort)MtpContatinerType.RESPONSE:
                                ProcessResponse();
                                break;
                            case (ushort)MtpContatinerType.COMMAND:
                                break;
                            case (ushort)MtpContatinerType.DATA:
                                ProcessData();
                                break;
                        }
                    }
                    catch (SocketException e)
                    {
                        Logger.Instance.Error("MtpCommunication:MainLoop", "SocketException: "+e.Message);
                        throw e;
                    }
                    catch (NullReferenceException e)
                    {
                        Logger.Instance.Error("MtpCommunication:MainLoop",
                            "NullReferenceException: " + e.Message + " : "+(mInputStream == null).ToString());
                        // While the stream is still open, this failure is treated as one bad
                        // container and the loop continues.
                        if (mInputStream == null)
                        {
                            throw e;
                        }
                    }
                    catch(Exception e)
                    {
                        Logger.Instance.Error("MtpCommunication:MainLoop", "Exception: "+e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MtpCommunication:MainLoop", "MainLoop Exited: "+e.Message);
                OnDisconnected();
            }
            finally
            {
                Dispose();
                mCritical.Exit();
                Logger.Instance.Info("MtpCommunication:MainLoop", "RECEIVER TASK ENDED");
            }
        }

        /// <summary>
        /// Becomes true once Dispose has run. This separates a stop asked for through Stop from a
        /// connection that failed while the stream was still set.
        /// </summary>
        private bool IsStopped()
        {
            lock(this)
            {
                return mInputStream == null;
            }
        }
        /// <summary>
        /// Always clears the transaction first. The DISCONNECTED event is raised only when the
        /// stream was not closed by Stop. It is raised on a separate task, so MainLoop goes on to
        /// its finally and releases mCritical without waiting for the handler.
        /// </summary>
        private void OnDisconnected()
        {
            try
            {
                if (mTransaction != null)
                {
                    mTransaction.OnDisconnected();
                }
                if (ConnectionNotifier != null && !IsStopped())
                {
                    Logger.Instance.Info("MtpCommunication:OnDisconnected", "Execute OnDisconnected delegate");
                    Task.Run(() =>
                    {
                        ConnectionNotifier(this, new ConnectionEventArgs(ConnectionState.DISCONNECTED));
                    });
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MtpReceiver:OnDisconnected", e.Message);
            }
            finally
            {

            }
        }
        /// <summary>
        /// Every failure is logged and rethrown as a SocketException so that MainLoop exits. This
        /// includes an IO error, a stream closed by Stop, and a null stream, which fails with a
        /// NullReferenceException caught here.
        /// </summary>
        private int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return mInputStream.Read(buffer, offset, count);
            }
            catch(Exception e)
            {
                Logger.Instance.Error("MtpReceiver:Read", e.Message);
                throw new SocketException();
            }
        }
        /// <summary>
        /// Reads exactly CONTAINER_HEADER_SIZE bytes. It loops because a stream read may return
        /// fewer bytes than were asked for.
        /// </summary>
        private void ProcessUndefined()
        {
            int received = 0;
            mPos = 0;
            while ((received = Read(mBuf, mPos, CONTAINER_HEADER_SIZE - mPos)) > 0)
            {
                mPos += received;
                if (mPos >= CONTAINER_HEADER_SIZE)
                {
                    break;
                }
            }
            Logger.Instance.Debug("MtpCommunication:ProcessUndefined", string.Format("mPos={0},received={1}",mPos,received));
            // A read of 0 bytes means the stream has ended. The SocketException thrown here ends
            // MainLoop.
            if (received <= 0)
            {
                throw new SocketException();
            }
            mHeader = MtpCdec.DecodeContainerHeader(mBuf, 0, mPos);
            
            // Type numbers above EVENT are replaced by 0 before MainLoop switches on the type.
            if (mHeader.Type > (ushort)MtpContatinerType.EVENT)
            {
                mHeader.Type = 0;
            }
            mPos = 0;
            mHeader.Print();
        }

        private void ProcessResponse()
        {
            int received = 0;
            // Payload length is the container's length field minus the header already read. It is
            // limited to one response's header plus PAYLOAD_LEN so that it fits in mBuf.
            int rest = (int)mHeader.Length - CONTAINER_HEADER_SIZE;
            mPos = 0;
            if (rest > MtpHeader.HEADER_LEN + MtpResponse.PAYLOAD_LEN)
            {
                Logger.Instance.Error("MtpCommunication:ProcessResponse", "illegal response header format,length = "
                    + rest);
                return;
            }
            while ((received = Read(mBuf, mPos, rest - mPos)) > 0)
            {
                mPos += received;
                if (mPos >= rest)
                {
                    break;
                }
            }
            var response = MtpCdec.DecodeResponse(mBuf, 0, mPos);
            response.Print();
            // The transaction drops the response unless its TransactionID matches the current
            // command.
            mTransaction.ReceiveResponse(response);
            mPos = 0;
        }
        private void ProcessEvent()
        {
            int received = 0;
            // Same framing as ProcessResponse, with the size limit taken from
            // MtpEvent.PAYLOAD_LEN.
            int rest = (int)mHeader.Length - CONTAINER_HEADER_SIZE;
            mPos = 0;
            if (rest > MtpHeader.HEADER_LEN + MtpEvent.PAYLOAD_LEN)
            {
                Logger.Instance.Error("MtpCommunication:ProcessEvent", "illegal event header format,length = "
                    + rest);
                return;
            }
            while ((received = Read(mBuf, mPos, rest - mPos)) > 0)
            {
                mPos += received;
                if (mPos >= rest)
                {
                    break;
                }
            }
            var ev = MtpCdec.DecodeEvent(mBuf, 0, mPos);
            ev.Print();
            // Events are passed on without a transaction-ID check and without taking the
            // transaction's monitor.
            mTransaction.ReceiveEvent(ev);
            mPos = 0;
        }
        /// <summary>
        /// Decodes the command and prints it; nothing is passed to the transaction.
        /// </summary>
        private void ProcessCommand()
        {
            int received = 0;
            int rest = (int)mHeader.Length - CONTAINER_HEADER_SIZE;
            mPos = 0;
            if (rest > MtpHeader.HEADER_LEN + MtpOperation.PAYLOAD_LEN)
            {
                Logger.Instance.Error("MtpCommunication:ProcessCommand", "illegal event header format,length = "
                    + rest);
                return;
            }
            while ((received = Read(mBuf, mPos, rest - mPos)) > 0)
            {
                mPos += received;
                if (mPos >= rest)
                {
                    break;
                }
            }
            var command = MtpCdec.DecodeOperation(mBuf, 0, mPos);
            command.Print();
            mPos = 0;
        }
        /// <summary>
        /// After the container header, a data container carries a DATA_HEADER_SIZE block, which
        /// DecodeHeader turns into the session, transaction and operation code. Whatever follows is
        /// the payload.
        /// </summary>
        private void ProcessData()
        {
            int received = 0;
            int rest = (int)mHeader.Length - CONTAINER_HEADER_SIZE;
            mPos = 0;
            while ((received = Read(mBuf, mPos, DATA_HEADER_SIZE - mPos)) > 0)
            {
                mPos += received;
                if (mPos >= DATA_HEADER_SIZE)
                {
                    break;
                }
            }
            var header = MtpCdec.DecodeHeader(mBuf, 0, mPos);
            header.DbgPrint();
            mPos = 0;
            // Payload size is the length field - CONTAINER_HEADER_SIZE - DATA_HEADER_SIZE. A
            // negative result means a malformed length, and the container is skipped.
            rest = rest - DATA_HEADER_SIZE;
            if (rest < 0)
            {
                Logger.Instance.Error("MtpCommunication:ProcessData", "illegal data,length = "
                    + rest);
                return;
            }
            // A payload too big for mFileBuf is accepted only if all three IDs match the current
            // command. Otherwise it is read through ReadBlock and thrown away, so the next header
            // read starts at a container boundary.
            if (rest > mFileBuf.Length)
            {
                if (header.SessionID != mTransaction.Command.SessionID
                || header.TransactionID != mTransaction.Command.TransactionID
                || header.Code != mTransaction.Command.Code)
                {
                    Logger.Instance.Error("MtpCommunication:ProcessData", "illegal data,length = "
                    +rest);
                    ReadBlock(rest);
                    return;
                }
            }
            // The path is chosen by the command, not by the code in the container: GETOBJECT file
            // data is streamed, and any other data is delivered in one piece.
            if (mTransaction.Command.Code == (ushort)MtpOperationCode.GETOBJECT)
            {
                if (mEncrypted)
                {
                    ReceiveFileDataEncrypted(header, rest);
                }
                else
                {
                    ReceiveFileData(header,rest);
                }
            }
            else if (mEncrypted)
            {
                ReceiveDataEncrypted(header, rest);
            }
            else
            {
                ReceiveData(header, rest);
            }
            mPos = 0;
        }

        /// <summary>
        /// Delivers a non-file payload as one DataProgress. Up to mBuf's size it is read straight
        /// into mBuf; larger payloads are collected into a new array. Count and Length end up as
        /// the payload size.
        /// </summary>
        private void ReceiveData(MtpHeader header,int rest)
        {
            DataProgress progress = new DataProgress();
            progress.Count = (ulong)rest;
            progress.Data = mBuf;
            progress.Offset = 0;
            int received = 0;
            // When ReadBlock stops early at end of stream, Count and Length use the bytes actually
            // read, not the declared size.
            if(rest >mBuf.Length)
            {
                progress.Data = ReadBlock(rest);
                progress.Transfered = (ulong)progress.Data.Length;
                progress.Count = (ulong)progress.Data.Length;
            }
            else
            {
                while ((received = Read(progress.Data, (int)progress.Transfered, rest)) > 0)
                {
                    progress.Transfered += (ulong)received;
                    rest -= received;
                    if (rest <= 0)
                    {
                        break;
                    }
                }
            }
            progress.Length = (int)progress.Count;
            mTransaction.ReceiveData(header, progress);
        }

        /// <summary>
        /// Reads up to count bytes in pieces no bigger than mBuf and collects them into a new
        /// array. It stops early when a read returns 0, so the result can be shorter than count. It
        /// reuses mBuf, so anything the caller had there is overwritten.
        /// </summary>
        private byte[] ReadBlock(int count)
        {
            using (MemoryStream block = new MemoryStream())
            {
                int received;
                while (count > 0 && (received = Read(mBuf, 0, Math.Min(count, mBuf.Length))) > 0)
                {
                    block.Write(mBuf, 0, received);
                    count -= received;
                }
                return block.ToArray();
            }
        }
        /// <summary>
        /// Reads the whole encrypted payload and then decrypts it in one call. The DataProgress
        /// handed on describes the plaintext, which is shorter than the received bytes because of
        /// the padding.
        /// </summary>
        private void ReceiveDataEncrypted(MtpHeader header, int rest)
        {
            DataProgress progress = new DataProgress();
            progress.Count = (ulong)rest;
            progress.Data = mBuf;
            progress.Offset = 0;
            int received = 0;
            if (rest > mBuf.Length)
            {
                progress.Data = ReadBlock(rest);
                progress.Transfered = (ulong)progress.Data.Length;
            }
            else
            {
                while ((received = Read(progress.Data, progress.Offset, rest)) > 0)
                {
                    rest -= received;
                    progress.Offset += received;
                    progress.Transfered += (ulong)received;
                    if (rest <= 0)
                    {
                        break;
                    }
                }
            }
            // Decrypt returns an empty array on any failure, so a payload that does not decrypt
            // reaches the transaction as zero bytes.
            byte[] origin = MtpSecurity.Decrypt(progress.Data, 0, (int)progress.Transfered);
            progress.Data = origin;
            progress.Offset = 0;
            progress.Length = origin.Length;
            progress.Transfered = (ulong)origin.Length;
            progress.Count = (ulong)origin.Length;
            mTransaction.ReceiveData(header, progress);
        }

        /// <summary>
        /// Set from the caller's thread and read by the receiver task, hence the lock. When it is
        /// false at the end of a file container, the data is reported as cancelled.
        /// </summary>
        private  bool mbInOperation;
        private bool InOperation
        {
            get
            {
                lock (this)
                {
                    return mbInOperation;
                }
            }
            set
            {
                lock (this)
                {
                    mbInOperation  = value;
                }
            }
        }

        /// <summary>
        /// Expected total file size from the transaction's receiver, or 0 when there is no receiver
        /// or it throws. It becomes DataProgress.Count for file transfers.
        /// </summary>
        private ulong GetDataSize()
        {
            try
            {
                ulong dataSize = 0;
                if (mTransaction.Data != null)
                {
                    dataSize = mTransaction.Data.GetDataSize();
                }
                return dataSize;
            }
            catch(Exception e)
            {
                Logger.Instance.Error("MtpReceiver:GetDataSize", e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Streams one GETOBJECT container to the transaction in chunks of at most BUF_SIZE.
        /// Transfered continues from mTransfered, so a file that arrives as several containers is
        /// counted as one running total against Count.
        /// </summary>
        private void ReceiveFileData(MtpHeader header, int rest)
        {
            Logger.Instance.Debug("MtpReceiver:ReceiveFileData", string.Format("received data length: {0}", rest));
            DataProgress progress = new DataProgress();
            progress.Transfered = mTransfered;
            progress.Count = GetDataSize();
            progress.Data = mBuf;
            int received = 0;
            // An empty container marks the end of the file. If fewer bytes than expected have
            // arrived, the transaction receives a progress with Cancled set.
            if (rest < 1)
            {
                if(progress.Transfered < progress.Count)
                {
                    Logger.Instance.Debug("MtpReceiver:ReceiveFileData", string.Format("file receive canceled"));
                    progress.Cancled = true;
                    mTransaction.ReceiveData(header, progress);
                }
                Logger.Instance.Debug("MtpReceiver:ReceiveFileData", string.Format("file receive done"));
                return;
            }
            int expectRead = 0;
            // For example, rest = 2,500,000 asks for at most 1,048,576, then 1,048,576, then
            // 402,848 bytes, and each chunk is passed on as it arrives.
            expectRead = rest > BUF_SIZE ? BUF_SIZE : rest;
            while ((received = Read(mBuf, 0, expectRead)) > 0)
            {

                progress.Length = received;
                progress.Transfered += (ulong)received;
                mTransfered = progress.Transfered;
                Logger.Instance.Debug("MtpReceiver:ReceiveFileData", string.Format("{0} {1} {2} ", received,expectRead,rest));
                // An overrun is only logged; the chunk is still delivered.
                if (progress.Transfered > progress.Count)
                {
                    Logger.Instance.Debug("MtpReceiver:ReceiveFileData", "*************************illegal data*********************************");
                }
                
                rest -= received;
                expectRead = rest > BUF_SIZE ? BUF_SIZE : rest;
                // mBuf is refilled by the next Read, so the receiver has to copy or write out
                // progress.Data before this call returns.
                mTransaction.ReceiveData(header, progress);
                if (rest <= 0)
                {
                    break;
                }
            }
            // After EndOperation, one more zero-length progress with Cancled set follows the
            // chunks already delivered.
            if (!InOperation)
            {
                progress.Length = 0;
                progress.Cancled = true;
                mTransaction.ReceiveData(header, progress);
            }
        }
        /// <summary>
        /// The sender encrypts each block separately and sends it as its own container. So each
        /// container is collected whole, in mFileBuf or in a ReadBlock array when larger, and
        /// decrypted as one unit. The whole ciphertext is needed to remove the PKCS7 padding.
        /// </summary>
        private void ReceiveFileDataEncrypted(MtpHeader header, int rest)
        {
            DataProgress progress = new DataProgress();
            progress.Count = GetDataSize();
            progress.Transfered = mTransfered;
            if (rest < 1)
            {
                if(progress.Transfered < progress.Count)
                {
                    Logger.Instance.Info("MtpReceiver:ReceiveFileDataEncrypted", "file receive canceled");
                    progress.Cancled = true;
                    mTransaction.ReceiveData(header, progress);
                }
                Logger.Instance.Info("MtpReceiver:ReceiveFileDataEncrypted", "file receive done");
                return;
            }
            int received = 0;
            int offset = 0;
            int total = rest;
            byte[] block = mFileBuf;
            if (rest > mFileBuf.Length)
            {
                block = ReadBlock(rest);
                total = block.Length;
            }
            else
            {
                while ((received = Read(mFileBuf, offset, rest)) > 0)
                {
                    Logger.Instance.Debug("MtpReceiver:ReceiveFileDataEncrypted",
                        string.Format("{0} {1} {2}",received,offset,rest));
                    offset += received;
                    rest -= received;
                    if (rest <= 0)
                    {
                        break;
                    }
                }
            }
            // Cancellation is checked only after the whole container has been read, so the next
            // header read still starts at a container boundary. The ciphertext is then dropped
            // without being decrypted.
            if (!InOperation)
            {
                progress.Length = 0;
                progress.Cancled = true;
                mTransaction.ReceiveData(header, progress);
                return;
            }
            // mTransfered grows by the plaintext length, so the total is comparable with the file
            // size from GetDataSize.
            byte[] origin = MtpSecurity.Decrypt(block, 0, total);
            progress.Data = origin;
            progress.Offset = 0;
            progress.Length = origin.Length;
            progress.Transfered += (ulong)origin.Length;
            mTransfered = progress.Transfered;
            mTransaction.ReceiveData(header, progress);
        }

        /// <summary>
        /// Takes effect when the current file container finishes, through the InOperation checks at
        /// the end of the file receive methods.
        /// </summary>
        public void EndOperation()
        {
            InOperation = false;
        }
        /// <summary>
        /// Call this before a GETOBJECT transfer starts, so the running byte count begins at 0 and
        /// chunks are not reported as cancelled.
        /// </summary>
        public void BeginOperation()
        {
            InOperation = true;
            mTransfered = 0;
        }
    }
}
