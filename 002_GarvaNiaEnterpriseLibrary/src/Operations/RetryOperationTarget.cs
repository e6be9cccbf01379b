/*
 * Holds the state for one retry of a wrapped operation: it carries the parent async result and
 * owns the timer that fires the retry callback after a delay, and disposing it tears that timer
 * down.
 */
namespace GarvaNia.EnterpriseLibrary.Operations
{
    using System;
    using System.Threading;

    using GarvaNia.EnterpriseLibrary.Threading;

    /// <summary>
    /// Defines the context for retryable operations.
    /// </summary>
    internal sealed class RetryOperationTarget : IDisposable
    {
        private readonly WrapperOperationAsyncResult _asyncResult;
        private Timer _retryTimer;

        /// <summary>
        /// Initializes the internal state of the <see cref="RetryOperationTarget"/>.
        /// </summary>
        /// <param name="asyncResult">The parent <see cref="WrapperOperationAsyncResult"/>.</param>
        public RetryOperationTarget(WrapperOperationAsyncResult asyncResult)
        {
            _asyncResult = asyncResult;
        }

        public WrapperOperationAsyncResult AsyncResult
        {
            get { return _asyncResult; }
        }

        public void QueueRetry(TimerCallback retryCallback, TimeSpan retryInterval)
        {
            // This instance is the timer state, so the callback can get back to AsyncResult.
            _retryTimer = new Timer(retryCallback, this, retryInterval, ThreadUtility.DisabledInterval);
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Swapping in null means only one caller gets the timer, so repeated or concurrent
            // Dispose calls dispose it at most once.
            Timer timer = Interlocked.Exchange(ref _retryTimer, null);
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        #endregion
    }
}
