using System;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Memory;
using GarvaNia.EnterpriseLibrary.Threading;
namespace GarvaNia.EnterpriseLibrary.Threading
{
    /// <summary>
    /// An <see cref="System.IAsyncResult" /> implementation of a synchronous operation.
    /// </summary>
    /// <threadsafety static="true" instance="false" />
    public sealed class SynchronousAsyncResult : IAsyncResult
    {
        // Member Variables
        private readonly object _state;
        /// <summary>
        /// Made only on first request, since most callers never wait on a result that is already
        /// complete.
        /// </summary>
        private SignaledWaitHandle _waitHandle;
        // Constructor
        /// <summary>
        /// Initializes an instance of the <see cref="SynchronousAsyncResult" /> using the specified state.
        /// </summary>
        /// <param name="state">An optional user-provided object that distinguishes this particular asynchronous
        /// request from other requests.</param>
        public SynchronousAsyncResult(object state)
        {
            _state = state;
        }
        // Public Properties
        /// <summary>
        /// Gets the user-defined object that qualifies or contains information about an asynchronous operation.
        /// </summary>
        /// <value>The user-defined object.</value>
        public object AsyncState
        {
            get { return _state; }
        }
        /// <summary>
        /// Gets a <see cref="System.Threading.WaitHandle" /> that is used to wait for an asynchronous operation to complete.
        /// </summary>
        /// <value>The wait handle.</value>
        public WaitHandle AsyncWaitHandle
        {
            // The handle is already signaled, so waiting on it returns at once.
            get { return Lazy.GetInstance(ref _waitHandle); }
        }
        /// <summary>
        /// Gets a value indicating whether the operation completed synchronously.
        /// </summary>
        /// <value><see langword="true" /> if the operation completed synchronously; otherwise, <see langword="false" />.</value>
        public bool CompletedSynchronously
        {
            // Always true, because the work finished before this result was made.
            get { return true; }
        }
        /// <summary>
        /// Gets a value indicating whether the asynchronous operation has completed.
        /// </summary>
        /// <value><see langword="true" /> if the operation is complete; otherwise, <see langword="false" />.</value>
        public bool IsCompleted
        {
            get { return true; }
        }
    }
}
