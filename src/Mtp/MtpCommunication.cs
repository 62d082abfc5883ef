/*
 * Runs request/response transactions over an MtpChannel, one at a time. Connect opens the channel
 * and starts MtpReceiver on its input stream. Request then takes the SimpleMonitor, hands the
 * operation to MtpTransaction and blocks in WaitDone until OnResponseReceived or Disconnect sets
 * mTransactionEndSignal, and returns the transaction's response. Send writes raw bytes to the
 * output stream under a lock. Connect must succeed before Request, because the monitor Request
 * enters is created there.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BelsaNex.Common;
using System.IO;

namespace BelsaNex.Mtp
{
    internal class MtpCommunication : IMtpCommunication,IDisposable
    {
        private MtpTransaction mTransaction;

         private MtpChannel mChannel;

        private Stream mOutputStream;
        private Stream mInputStream;
        private MtpReceiver mReceiver;

        /// <summary>
        /// Set when a transaction ends, either by a response or by Disconnect. Request resets it
        /// before starting, and WaitDone resets it after waking.
        /// </summary>
        private ManualResetEventSlim mTransactionEndSignal = new ManualResetEventSlim(false);
        /// <summary>
        /// Set whenever data arrives during a transaction and reset by WaitDone.
        /// </summary>
        private ManualResetEventSlim mTransactionLiveSignal = new ManualResetEventSlim(false);

        private bool bConnected;

        private int DONE_TIME_OUT = 30000;
        private int LIVE_TIME_OUT = 5000;

        private BelsaNex.Common.SimpleMonitor mMonitor;

        private BelsaNex.Common.IFileChanged mFileChangedHandler;      

        public MtpCommunication(BelsaNex.Common.IFileChanged handler)
        {
            mChannel = new MtpChannel();
            mTransaction = new MtpTransaction(this);
            mReceiver = new MtpReceiver();
            mFileChangedHandler = handler;

        }

        /// <summary>
        /// Returns true at once when already connected. Each new connection gets a fresh monitor.
        /// The streams are taken from the channel only after it connects, so on failure both are
        /// left null.
        /// </summary>
        public async Task<bool> Connect(string  hostname, string servicename, bool bEncrypt, CancellationToken token)
        {
            //
            // connect will ,at worst, block for minutes before it returns a failure
            // currently, we don't use connect timeout, because connect operation moves to background thread 
            //
            try
            {
                Logger.Instance.Error("MtpCommunication:Connect", "connect start");
                if (bConnected)
                {
                    return true;
                }
                mMonitor = new BelsaNex.Common.SimpleMonitor();
                bConnected = await mChannel.Connect(hostname, servicename,bEncrypt, token);
                if (bConnected)
                {
                    mOutputStream = mChannel.OutputStream;
                    mInputStream = mChannel.InputStream;
                    mTransaction.Encrypted = bEncrypt;
                    mReceiver.Run(mInputStream, mTransaction, bEncrypt);
                    return true;
                }
                mInputStream = null;
                mOutputStream = null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpCommunication:Connect", ex.Message);
            }
            finally
            {
                Logger.Instance.Error("MtpCommunication:Connect", "connect end");
            }
            return false;
        }

        /// <summary>
        /// The receiver is told to stop and the channel is closed before waiting for the receiver
        /// to exit. The end signal is set in finally, even if a step throws, so a Request blocked
        /// in WaitDone wakes up.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                mReceiver.Stop();
                mChannel.Disconnect();
                mTransaction.CancelTransaction();
                mReceiver.WaitExit();
                bConnected = false;
                mInputStream = null;
                mOutputStream = null;
                if (mMonitor != null)
                {
                    mMonitor.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpCommunication:Disconnect", ex.Message);
            }
            finally
            {
                SetSignal(mTransactionEndSignal);
            }
        }

        public void Register(EventHandler<BelsaNex.Common.ConnectionEventArgs> handler)
        {
            mReceiver.ConnectionNotifier += handler;
        }
        public void UnRegister(EventHandler<BelsaNex.Common.ConnectionEventArgs> handler)
        {
            mReceiver.ConnectionNotifier -= handler;
        }
        /// <summary>
        /// Holds the monitor for the whole transaction, so concurrent callers queue. A caller that
        /// cannot enter within LIVE_TIME_OUT (5000 ms), or is cancelled, gets an empty MtpResponse.
        /// Connection state is checked after entering, so a disconnect that happened while waiting
        /// is seen. WaitDone's result is not checked, so the response returned is whatever
        /// mTransaction holds once the wait ends, whether by response, cancellation or disconnect.
        /// </summary>
        public MtpResponse Request(MtpOperation o, IDataReceiver receiver, IDataReader sender, CancellationToken token)
        {           
            if (!mMonitor.Enter(LIVE_TIME_OUT,token))
            {
                Logger.Instance.Error("MtpCommunication:Request", "can't enter: " + o.TransactionID.ToString());
                return new MtpResponse();
            }
            if (!bConnected)
            {
                Logger.Instance.Error("MtpCommunication:Request", "communication disconnected");
                mMonitor.Exit();
                return new MtpResponse();
            }
            Logger.Instance.Debug("MtpCommunication:Request", "enter: " + o.TransactionID.ToString());
            try
            {
                // Clears any end signal left from a previous response or disconnect, so this wait
                // is not satisfied early.
                ResetSignal(mTransactionEndSignal);
                if (mTransactionEndSignal.IsSet)
                {
                    Logger.Instance.Error("MtpCommunication:BeforeRequest", "mTransactionEndSignal is set");
                }
                mReceiver.BeginOperation();
                // A failed send returns an empty response; the finally block still ends the
                // receiver operation and releases the monitor.
                if (!mTransaction.Request(o, receiver, sender, token))
                {
                    return new MtpResponse();
                }                
                WaitDone(token);
                //or Disconnect is called ,or error occur in receive thread
                if (mTransactionEndSignal.IsSet)
                {
                    Logger.Instance.Error("MtpCommunication:AfterRequest", "mTransactionEndSignal is set");
                }
                return mTransaction.Response;
            }           
            catch(Exception ex)
            {
                Logger.Instance.Error("MtpCommunication:Request", ex.Message);
                return new MtpResponse();
            }
            finally
            {
                mReceiver.EndOperation();
                mMonitor.Exit();
                Logger.Instance.Debug("MtpCommunication:Request", "exit: " + o.TransactionID.ToString());
            }
        }
        
        private void CancelTransaction()
        {
            mReceiver.EndOperation();
            mTransaction.CancelTransaction();
        }
        

        /// <summary>
        /// Events whose encoding is empty are not sent, and any failure is logged rather than
        /// thrown.
        /// </summary>
        public void SendEvent(MtpEvent o)
        {
            try
            {
                byte[] data = MtpCdec.EncodeEvent(o);
                if (null != data && data.Length >= 1)
                {
                    Send(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpCommunication:SendEvent", ex.Message);
            }
        }

        /// <summary>
        /// The lock serialises concurrent callers on the shared output stream. With no output
        /// stream, nothing is written but true is still returned; only an exception from Write or
        /// Flush gives false.
        /// </summary>
        public bool Send(byte[] data, int offset, int length)
        {
            try
            {
                lock (this)
                {
                    if (mOutputStream != null)
                    {
                        mOutputStream.Write(data, offset,length);
                        mOutputStream.Flush();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpCommunication:Send", ex.Message);
                return false;
            }
        }
        public void OnResponseReceived(MtpResponse o)
        {
            SetSignal(mTransactionEndSignal);
        }
        public void OnDataReceived(DataProgress progress)
        {
            SetSignal(mTransactionLiveSignal);
        }

        public void OnEventReceived(MtpEvent o)
        {
            // Only OBJECTADDED is forwarded, and it needs at least three parameters.
            if (o.Code == (ushort)MtpEventCode.OBJECTADDED && mFileChangedHandler != null)
            {
                mFileChangedHandler.OnFileAdded(o.Parameters[0], o.Parameters[1], o.Parameters[2], o.TransactionID);
            }
        }

        private void ResetSignal(ManualResetEventSlim sig)
        {
            try
            {
                sig.Reset();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpCommunication:Signal", ex.Message);
            }
        }
        private void SetSignal(ManualResetEventSlim sig)
        {
            try
            {
                sig.Set();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpCommunication:Signal", ex.Message);
            }
        }
        /// <summary>
        /// Waits with no timeout; only the token, or a response or Disconnect setting the end
        /// signal, ends the wait. On cancellation, the receiver operation is ended and the
        /// transaction cancelled. Both signals are reset in finally, so the next Request starts
        /// from a clear state.
        /// </summary>
        private bool WaitDone(CancellationToken token)
        {
            //
            // not imply data timeout here,because PC and mobile may cost much time to process data
            //
            try
            {
                mTransactionEndSignal.Wait(token);
                return true;
            }
            catch(OperationCanceledException)
            {
                CancelTransaction();
                Logger.Instance.Error("MtpCommunication:WaitDone", "operation canceled ");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpCommunication:WaitDone", ex.Message);
                return false;
            }
            finally
            {
                ResetSignal(mTransactionEndSignal);
                ResetSignal(mTransactionLiveSignal);
            }
        }

        /// <summary>
        /// Only the two signals are released here; the channel is closed through Disconnect.
        /// </summary>
        public void Dispose()
        {
            try
            {
                mTransactionEndSignal.Dispose();
                mTransactionLiveSignal.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpCommunication:Dispose", ex.Message);
            }
        }
    }
}
