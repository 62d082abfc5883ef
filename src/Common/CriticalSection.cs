/*
 * Non-blocking flag: Enter atomically turns 0 into 1 and returns true only for the winning caller;
 * Exit resets it.
 */
using System.Threading;

namespace BelsaNex.Common
{
    public class CriticalSection
    {
        int mStarted; //0:Idle, 1: Sending
        public void Exit()
        {
            Interlocked.CompareExchange(ref mStarted, 0, 1);
        }
        public bool Enter()
        {
            return Interlocked.CompareExchange(ref mStarted, 1, 0) == 0;
        }
    }
}
