namespace GarvaNia.EnterpriseLibrary.Operations
{
    using System;
    using System.Threading;

    using GarvaNia.EnterpriseLibrary.Threading;

    /// <summary>
    /// Encapulates the state information related to a timeout operation.
    /// </summary>
    internal sealed class TimeoutOperationAsyncResult : WrapperOperationAsyncResult, IDisposable
    {
        private Timer _timeoutTimer;

        /// <summary>
        /// Initializes the internal state of the <see cref="TimeoutOperationAsyncResult"/>.
        /// </summary>
        /// <param name="callback">The <see cref="AsyncCallback"/>.</param>
        /// <param name="state">An optional application specific piece of information.</param>
        /// <param name="operation">The wrapped <see cref="Operation"/>.</param>
        public TimeoutOperationAsyncResult(AsyncCallback callback, object state, Operation operation, int subOperationCount)
            : base(callback, state, operation, subOperationCount)
        {
        }

        public void QueueTimeout(TimerCallback timeoutCallback, TimeSpan timeout)
        {
            // A zero or negative timeout starts no timer, so the operation never times out.
            if (timeout > TimeSpan.Zero)
            {
                // The timer fires once and never repeats; this result is passed as the callback
                // state.
                _timeoutTimer = new Timer(timeoutCallback, this, timeout, ThreadUtility.DisabledInterval);
            }
        }

        /// <summary>
        /// Called when the wrapped work finishes, so the pending timeout can no longer fire.
        /// </summary>
        public void CompleteTimeout()
        {
            ClearTimeoutTimer();
        }

        #region IDisposable Members

        public void Dispose()
        {
            ClearTimeoutTimer();
        }

        #endregion

        private void ClearTimeoutTimer()
        {
            // The exchange makes CompleteTimeout and Dispose safe to call in either order or
            // concurrently; only one of them disposes the timer.
            Timer timer = Interlocked.Exchange(ref _timeoutTimer, null);
            if (timer != null)
            {
                timer.Dispose();
            }
        }
    }
}
