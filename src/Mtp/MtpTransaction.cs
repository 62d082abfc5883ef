/*
 * Tracks one outstanding MTP operation and passes its traffic to one of three phase objects. The
 * request phase sends the command and any outgoing data; the data and response phases handle what
 * the receiver delivers. Request, ReceiveData, ReceiveResponse and CancelTransaction take one
 * SimpleMonitor, so these four never overlap between the caller's thread and the receiver task.
 * Incoming data and responses are accepted only if their transaction ID matches the current
 * command. Clear returns the transaction to the request phase and passes a fresh response to the
 * communication object.
 */
using BelsaNex.Common;
using System;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// These values are used as indexes into mStates, so their order must match the assignments in
    /// the constructor.
    /// </summary>
    enum MtpTransactionPhase
    {
        RequestPhase = 0,
        DataPhase,
        ResponsePhase,
    }
    class MtpTransaction
    {
        private uint mId;
        private IMtpCommunication mCommunication;
        private IMtpPhaseState[] mStates = new IMtpPhaseState[3];
        private IMtpPhaseState mCurrentState;
        private MtpOperation mCommand;
        private MtpEvent mEvent;
        private MtpResponse mResponse;
        private IDataReceiver mData;
        public bool Encrypted;

        SimpleMonitor mMonitor = new SimpleMonitor();
        private int TIME_OUT = 10000;
        public MtpTransaction(IMtpCommunication communication)
        {
            mCommunication = communication;
            mStates[(int)MtpTransactionPhase.RequestPhase] = new MtpRequestPhaseState();
            mStates[(int)MtpTransactionPhase.DataPhase] = new MtpDataPhaseState();
            mStates[(int)MtpTransactionPhase.ResponsePhase] = new MtpResponsePhaseState();
            mCurrentState = mStates[(int)MtpTransactionPhase.RequestPhase];
        }

        /// <summary>
        /// Wraps before reaching UInt32.MaxValue, so MaxValue is never returned. For example, from
        /// 4294967294 the next ID is 1.
        /// </summary>
        public UInt32 Increase()
        {
            ++mId;
            if (mId == UInt32.MaxValue)
            {
                mId = 1;
            }
            return mId;
        }
        public IMtpCommunication Communication { get { return mCommunication; } }
        public uint TransactionId { get { return mId; } }
        public MtpOperation Command { get { return mCommand; } set { mCommand = value; } }
        public MtpEvent Event { get { return mEvent; } set { mEvent = value; } }
        public MtpResponse Response { get { return mResponse; } set { mResponse = value; } }
        /// <summary>
        /// Set by Request and Clear and read by the receiver task through GetDataSize, hence the
        /// lock.
        /// </summary>
        public IDataReceiver Data
        {
            get 
            {
                lock (this)
                {
                    return mData;
                }
            }
            private set {
                lock (this)
                {
                    mData = value;
                }
            }
        }

        /// <summary>
        /// Installs the receiver and a blank response and event before sending, so anything the
        /// receiver task delivers for the new command finds them in place. The monitor stays held
        /// for the whole send, including a full file upload. If it cannot be taken within TIME_OUT,
        /// the method returns false.
        /// </summary>
        public bool Request(MtpOperation o,IDataReceiver receiver,IDataReader sender,System.Threading.CancellationToken token)
        {
            if (!mMonitor.Enter(TIME_OUT))
            {
                Logger.Instance.Error("MtpTransaction:Request", "can't get signal");
                return false;
            }
            try
            {
                Data = receiver;
                Response = new MtpResponse();
                Event = new MtpEvent();
                return mCurrentState.Send(this, o, sender, token);
            }
            catch(Exception e)
            {
                Logger.Instance.Error("MtpTransaction:Request", e.Message);
                return false;
            }
            finally
            {
                mMonitor.Exit();
            }
            
        }
        /// <summary>
        /// Drops data whose transaction ID differs from the current command. Otherwise the current
        /// phase handles it while the monitor is held.
        /// </summary>
        public void ReceiveData(MtpHeader header, DataProgress progress)
        {
            if (!mMonitor.Enter(TIME_OUT))
            {
                Logger.Instance.Error("MtpTransaction:ReceiveData", "can't get signal");
                return;
            }
            try
            {
                if (header.TransactionID != Command.TransactionID)
                {
                    Logger.Instance.Error("MtpTransaction:ReceiveData", "received illegal data: "+header.TransactionID+" != "+Command.TransactionID);
                    return;
                }
                mCurrentState.ReceiveData(this, progress);
            }
            catch(Exception e)
            {
                Logger.Instance.Error("MtpTransaction:ReceiveData", e.Message);
            }
            finally
            {
                mMonitor.Exit();
            }
            
        }
        /// <summary>
        /// Runs without the monitor and without an ID check; the communication object gets every
        /// event.
        /// </summary>
        public void ReceiveEvent(MtpEvent o)
        {
            this.Event = o;
            mCommunication.OnEventReceived(o);
        }
        public void ReceiveResponse(MtpResponse o)
        {
            if (!mMonitor.Enter(TIME_OUT))
            {
                Logger.Instance.Error("MtpTransaction:ReceiveResponse", "can't get signal");
                return;
            }
            try
            {
                if (o.TransactionID != Command.TransactionID)
                {
                    Logger.Instance.Error("MtpTransaction:ReceiveResponse", "received illegal response: " 
                        + o.TransactionID+" != "+Command.TransactionID);
                    return;
                }
                mCurrentState.ReceiveResponse(this, o);
            }
            catch(Exception e)
            {
                Logger.Instance.Error("MtpTransaction:ReceiveResponse", e.Message);
            }
            finally
            {
                mMonitor.Exit();
            }
            
        }
        /// <summary>
        /// An out-of-range phase throws inside the array access; the exception is logged and the
        /// current state stays as it was.
        /// </summary>
        public void Transition(MtpTransactionPhase phase)
        {
            try
            {
                 mCurrentState = mStates[(int)phase];
            }
            catch(Exception e)
            {
                Logger.Instance.Error("MtpTransaction:Transition", e.Message);
            }
            finally
            {

            }
        }

        public void SendEvent(MtpEvent o)
        {
            try
            {
                mCurrentState.Send(this, o);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MtpTransaction:SendEvent", e.Message);
            }
        }
        /// <summary>
        /// Waits up to TIME_OUT for the monitor. A Request that is still sending holds it, so the
        /// cancel can give up before the send ends.
        /// </summary>
        public void CancelTransaction()
        {
            Logger.Instance.Info("MtpTransaction:CancelTransaction", "begin");
            if (!mMonitor.Enter(TIME_OUT))
            {
                Logger.Instance.Error("MtpTransaction:CancelTransaction", "can't get signal");
                return;
            }
            try
            {
                Clear();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MtpTransaction:CancelTransaction", e.Message);
            }
            finally
            {
                Logger.Instance.Info("MtpTransaction:CancelTransaction", "end");
                mMonitor.Exit();
            }
        }

        /// <summary>
        /// Called from the receiver task when its loop ends. It clears the transaction without
        /// taking the monitor.
        /// </summary>
        public void OnDisconnected()
        {
            
            try
            {
                Clear();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MtpTransaction:Clear", e.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// For a GETOBJECT in progress, the current phase first receives a Cancled progress. The
        /// transaction then returns to the request phase, its command, data, response and event are
        /// replaced, and the blank response is passed to the communication object.
        /// </summary>
        private void Clear()
        {
            DataProgress progress = new DataProgress();
            progress.Cancled = true;
            if (Command != null && Command.Code == (ushort)MtpOperationCode.GETOBJECT)
            {
                Logger.Instance.Error("MtpTransaction:Clear", Command.TransactionID+" operation canceled");
                mCurrentState.ReceiveData(this, progress);
            }
            Transition(MtpTransactionPhase.RequestPhase);
            Command = new MtpOperation();
            Data = null;
            Response = new MtpResponse();
            Event = new MtpEvent();
            mCommunication.OnResponseReceived(Response);
        }
    }
}
