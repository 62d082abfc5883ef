using System;
using System.Threading;

namespace BelsaNex.Common
{
    /// <summary>
    /// Binary gate on a ManualResetEventSlim: Enter waits for the set state and resets it; Exit
    /// sets it. Wait and reset are two steps, so two threads can both get through.
    /// </summary>
    public class SimpleMonitor
    {
        /// <summary>
        /// Starts signaled so the first Enter passes at once.
        /// </summary>
        private ManualResetEventSlim mSignal = new ManualResetEventSlim(true);  // the state initially being signaled
        public SimpleMonitor()
        {
        }
        public void Enter()
        {
            try
            {
                mSignal.Wait();
                mSignal.Reset();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Enter", e.Message);
            }
        }
        public bool Enter(int ms)
        {
            try
            {
                // A negative ms waits forever; zero only tests the state.
                if (mSignal.Wait(ms))
                {
                    mSignal.Reset();
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Enter(ms)", e.Message);
                return false;
            }
        }
        public bool Enter(int ms,CancellationToken token)
        {
            try
            {
                if (mSignal.Wait(ms,token))
                {
                    mSignal.Reset();
                    return true;
                }
                return false;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Enter(ms,token)", e.Message);
                return false;
            }
        }
        public bool Enter(CancellationToken token)
        {
            try
            {
                mSignal.Wait(token);
                mSignal.Reset();
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Enter(ms,token)", e.Message);
                return false;
            }
        }
        public void Exit()
        {
            try
            {
                mSignal.Set();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Exit", e.Message);
            }
        }
        public bool IsSet()
        {
            return mSignal.IsSet;
        }
        public bool Wait(int ms)
        {
            try
            {
                return mSignal.Wait(ms);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Wait", e.Message);
                return false;
            }
        }
        public bool Wait(CancellationToken token)
        {
            try
            {
                // Waits without taking the gate; canceled waits are logged as errors here.
                mSignal.Wait(token);
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Wait", e.Message);
                return false;
            }
        }
        public void Dispose()
        {
            try
            {
                mSignal.Dispose();
            }
            catch(Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Wait", e.Message);
            }
        }
    }
}
