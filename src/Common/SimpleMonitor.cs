/*
 * Blocking gate that serializes callers without tracking an owner. Each of the four Enter forms
 * waits for the gate to open and then takes it through Take. Exit reopens the gate and may be
 * called from any thread. Wait and IsSet only observe the gate and never take it. Failures and
 * cancellation are turned into a false result or a log line instead of exceptions.
 */
using System;
using System.Threading;

namespace BelsaNex.Common
{
    /// <summary>
    /// Binary gate on a ManualResetEventSlim: Enter waits for the set state and resets it; Exit
    /// sets it. Of threads woken together only the one that takes the gate gets through.
    /// </summary>
    public class SimpleMonitor
    {
        /// <summary>
        /// Starting in the set state lets the first Enter through without any earlier Exit.
        /// </summary>
        private ManualResetEventSlim mSignal = new ManualResetEventSlim(true);  // the state initially being signaled
        public SimpleMonitor()
        {
        }
        public void Enter()
        {
            try
            {
                do
                {
                    // Waits without a timeout. A thread that loses the race in Take loops back and
                    // waits for the next Exit.
                    mSignal.Wait();
                } while (!Take());
            }
            catch (Exception e)
            {
                // After Dispose, Wait throws ObjectDisposedException, which is logged here; this
                // overload has no result to report it with.
                Logger.Instance.Error("SimpleMonitor:Enter", e.Message);
            }
        }
        public bool Enter(int ms)
        {
            try
            {
                // The timeout applies to each wait, not to the whole call, so a thread that is
                // woken several times and keeps losing Take can block for a multiple of ms. A
                // timeout returns false. An ms of 0 only tests the gate, and -1 waits without
                // limit.
                while (mSignal.Wait(ms))
                {
                    if (Take())
                    {
                        return true;
                    }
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
                // Same loop as Enter(ms) with the token added. Cancellation ends the wait with
                // OperationCanceledException, which is turned into false below without logging.
                while (mSignal.Wait(ms,token))
                {
                    if (Take())
                    {
                        return true;
                    }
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
                do
                {
                    // No timeout here: only the token or a successful Take ends the loop.
                    mSignal.Wait(token);
                } while (!Take());
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Enter(ms,token)", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Tests and resets the gate in one step, so only one of the threads woken by an Exit
        /// takes it; the others wait again.
        /// </summary>
        private bool Take()
        {
            lock (mSignal)
            {
                if (!mSignal.IsSet)
                {
                    return false;
                }
                mSignal.Reset();
                return true;
            }
        }
        public void Exit()
        {
            try
            {
                // Opens the gate whoever calls it. An Exit without a matching Enter leaves the
                // gate open for the next Enter. Two Exits in a row still let only one caller
                // through, because Take resets the gate.
                mSignal.Set();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Exit", e.Message);
            }
        }
        public bool IsSet()
        {
            // A snapshot only; the state can change before the caller acts on it.
            return mSignal.IsSet;
        }
        public bool Wait(int ms)
        {
            try
            {
                // Waits for the gate to be open but does not take it, so other threads can still
                // Enter ahead of the caller.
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
                // Unlike the Enter overloads, cancellation here is caught by the general handler
                // and logged before false is returned.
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
                // After this, every Enter and Wait overload logs the resulting
                // ObjectDisposedException and returns false; Enter() returns without having
                // entered.
                mSignal.Dispose();
            }
            catch(Exception e)
            {
                Logger.Instance.Error("SimpleMonitor:Wait", e.Message);
            }
        }
    }
}
