using System;
using System.Threading;
namespace GarvaNia.EnterpriseLibrary.Threading
{
    internal static class ThreadUtility
    {
        public static TimeSpan DisabledInterval
        {
            // Timeout.Infinite is -1, so this is a TimeSpan of -1 ms, which the timer methods read
            // as disabled.
            get { return TimeSpan.FromMilliseconds(Timeout.Infinite); }
        }
        public static void QueueThreadPoolWorkItem(WaitCallback callback, object state)
        {
            // QueueUserWorkItem returns false when the item can't be queued; that becomes an
            // exception so the failure isn't lost.
            bool queued = ThreadPool.QueueUserWorkItem(callback, state);
            // Check if the work item was successfully queued
            if (!queued)
            {
                throw new ThreadPoolQueueException(
                    GarvaNia.EnterpriseLibrary.Properties.Resources.QueueWorkItemFailed);
            }
        }
        public static void InvokeAction(Action action, out Exception exception)
        {
            // Invoke the target method
            // NOTE: Purposely, handling all exceptions, instead of excluding them to allow all information to be captured.
            try
            {
                action();
                exception = null;
            }
            // They really should be handled by the runtime
            catch (OutOfMemoryException)
            {
                // These exceptions are thrown again so the process can't run on in a broken state;
                // all others are returned through the out parameter.
                throw;
            }
            catch (StackOverflowException)
            {
                throw;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            // Don't want to catch this one, because it indicates a serious error, but just in case it comes up
            catch (AccessViolationException)
            {
                throw;
            }
            // Don't want to catch this one, because it indicates a serious error
            catch (ExecutionEngineException)
            {
                throw;
            }
            // Capture the exception in case it occurred
            catch (Exception ex)
            {
                // Returning the exception instead of throwing lets callers record it as a partial
                // failure.
                exception = ex;
            }
        }
    }
}
