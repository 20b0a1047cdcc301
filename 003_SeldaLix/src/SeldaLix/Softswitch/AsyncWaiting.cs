using System;

namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Runs an action once a test allows it, checking again on the softswitch's 10 ms timer; when
    /// maxWaitTime passes first, the operation ends with a TimeoutException that carries the
    /// test's last reason.
    /// </summary>
    public static class AsyncWaiting
    {
        public delegate bool Test(ref string reason);

        static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(10);

        public static void BeginExecute(SoftswitchKernel ssk, Action action, Test test, Operation op, TimeSpan maxWaitTime)
        {
            BeginExecute(ssk, action, test, op, DateTime.UtcNow + maxWaitTime);
        }

        /// <summary>
        /// Without a maximum wait time the test is retried until it allows the action.
        /// </summary>
        public static void BeginExecute(SoftswitchKernel ssk, Action action, Test test, Operation op)
        {
            BeginExecute(ssk, action, test, op, DateTime.MaxValue);
        }

        static void BeginExecute(SoftswitchKernel ssk, Action action, Test test, Operation op, DateTime deadlineUtc)
        {
            string reason = null;
            if (test(ref reason))
            {
                try
                {
                    action();
                }
                catch (Exception exc)
                {
                    op.DoCallbackWithException(exc);
                }
                return;
            }
            if (DateTime.UtcNow >= deadlineUtc)
            {
                op.DoCallbackWithException(new TimeoutException("waiting timed out: " + reason));
                return;
            }
            ssk.DelayedEvents.Add(RetryInterval, () => BeginExecute(ssk, action, test, op, deadlineUtc));
        }
    }
}
