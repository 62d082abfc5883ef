/*
 * Wraps a running Task together with the CancellationTokenSource that controls it, and reports how
 * the task ended through one Completed callback. Completion reaches OnCompleted by two routes: the
 * task's awaiter calls it when the task finishes, and the Completed setter calls it when a handler
 * is assigned after the task has finished. The mReported flag lets only the first of these report.
 * The outcome is read from the token source first and from the task second. Cancel, Wait and Token
 * all act on the same token source, so one Cancel call ends both the work and any pending Wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BelsaNex.Common;

namespace BelsaNex.Common
{
    /// <summary>
    /// OnCompleted reports only Canceled, Error or Completed; Started is not produced by the code
    /// here.
    /// </summary>
    public enum AsyncStatus
    {
        Started,
        Completed,
        Canceled,
        Error,
    }
    public delegate void AsyncOperationCompletedHandler(AsyncStatus asyncStatus);
    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler Completed { get; set; }
        void Cancel();
        bool Wait();
        CancellationToken Token();
    }
    public class AsyncOperation<TResult>:IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler mCompleted;
        /// <summary>
        /// Holds 0 until the outcome has been reported, then 1. It is set through
        /// Interlocked.Exchange so two racing callers cannot both report.
        /// </summary>
        int mReported;
        /// <summary>
        /// A handler assigned after the task has ended is given the outcome at once.
        /// </summary>
        public AsyncOperationCompletedHandler Completed
        {
            get { return mCompleted; }
            set
            {
                mCompleted = value;
                if (mTask != null && mTask.IsCompleted)
                    OnCompleted();
            }
        }
        CancellationTokenSource mCts;
        Task mTask;
        /// <summary>
        /// Registers OnCompleted to run when t finishes, whether it succeeds, faults or is
        /// canceled.
        /// </summary>
        public AsyncOperation(Task t,CancellationTokenSource cts)
        {
            t.GetAwaiter().OnCompleted(OnCompleted);
            mTask = t;
            mCts = cts;
        }
        public void OnCompleted()
        {
            try
            {
                // Without a handler nothing is reported yet; the setter reports once one is assigned.
                // The outcome is reported once, whichever of the two gets here first.
                if (Completed == null || Interlocked.Exchange(ref mReported, 1) == 1)
                    return;
                // Cancellation is tested before faults. A task that faulted, or even finished
                // normally, after Cancel was called is reported as Canceled.
                if (mCts.IsCancellationRequested)
                {
                    Completed(AsyncStatus.Canceled);
                    return;
                }
                else if (mTask.IsFaulted)
                {
                    Completed(AsyncStatus.Error);
                    return;
                }
                else
                {
                    Completed(AsyncStatus.Completed);
                }
            }
            catch (Exception e)
            {
                // An exception thrown by the handler is logged here and is not passed back to the
                // task continuation or to the setter.
                Logger.Instance.Error("AsyncOperation:OnCompleted", e.Message);
            }
        }
        public void Cancel()
        {
            // Only signals the token. OnCompleted still waits for the task to finish, then reports
            // Canceled because the source is now marked.
            mCts.Cancel();
        }
        public bool Wait()
        {
            try
            {
                // Returns true when the task ran to completion. A fault, a canceled task or a
                // Cancel call during the wait throws, and that is logged and turned into false.
                mTask.Wait(mCts.Token);
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("AsyncOperation:Wait", e.Message);
                return false;
            }
        }
        public CancellationToken Token()
        {
            return mCts.Token;
        }
    }
}
