using System;
using System.Collections.Generic;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Memory;

namespace GarvaNia.EnterpriseLibrary.Threading
{
    /// <summary>
	/// Represents a base class for an <see cref="IAsyncResult" /> to be used with the Asynchronous Programming Model (APM, or "The .NET Framework
	/// Asynchronous Programming Model," http://msdn2.microsoft.com/en-us/library/ms228969.aspx).
	/// </summary>
	/// <remarks>
	/// <para>This class enables modeling operations that have one or more parts that may complete
	/// asynchronously using the Asynchronous Programming Model.</para>
	/// <para>
	/// This class implements most of the properties of the <see cref="IAsyncResult"/> being required.
	/// Implementations using the Asynchronous Programming Model must retain all objects needed for execution using
	/// the <see cref="IAsyncResult.AsyncState"/> object.
	/// </para>
    /// </remarks>
    public abstract class AsyncResultBase : IAsyncResult
    {
		// It is unlikely this class will be used to model asynchronous operations composed by more than two parts,
		// but starting with four ensures no collection resizing for up to two parts. The collection is lazily allocated.
		const int InitialExceptionCollectionSize = 4;

        const int IncompleteCompletionStatus = 0;
        const int SucceededCompletionStatus = 1;
        const int FailedCompletionStatus = 2;

        readonly AsyncCallback _callback;
        readonly object _state;

		/// <summary>
		/// A single empty collection is shared by every result that has no exceptions, and it is
		/// created lazily on first use.
		/// </summary>
		static ReadOnlyExceptionCollection _emptyExceptionCollection;

		ManualResetEvent _waitHandle;
        
		/// <summary>
		/// The value starts at 0 (Incomplete) and moves once, through a compare-and-swap in
		/// Complete, to 1 (Succeeded) or 2 (Failed).
		/// </summary>
		int _completionStatus;

		// Number of parts completed so far.
		int _partialCompletionCount;

        // Set when any part of the operation completed asynchronously.
        bool _hasAsynchronousCompletion;

		// Collection of exceptions that may be produced while executing.
		List<Exception> _exceptions;

        /// <summary>
        /// Initializes an instance of the <see cref="AsyncResultBase"/> class providing a callback with state.
        /// </summary>
        /// <param name="callback">An optional asynchronous callback; otherwise, <see langword="null"/> (<see langword="Nothing"/> in Visual Basic).</param>
        /// <param name="state">A <see cref="Object"/> containing any user data needed for callbacks or other functionality.</param>
        protected AsyncResultBase(AsyncCallback callback, object state)
        {
            _callback = callback;
            _state = state;
        }

        /// <summary>
        /// Gets the state object provided during instantiation.
        /// </summary>
        /// <value>
        /// The state object provided during instantiation.
        /// </value>
		/// <remarks>
		/// No other interpretation of this object is provided by this class.
		/// This provides for an application or library specific use of the field.
		/// </remarks>
        public virtual object AsyncState
        {
            get
            {
                return
                    _state;
            }
        }

        /// <summary>
        /// Gets a synchronization object that can be used to wait for completion of the operation.
        /// </summary>
        /// <value>
        /// A <see cref="WaitHandle"/> that can be used to wait for the operation to complete or timeout.
        /// </value>
        /// <remarks>
        /// <para>This <see cref="WaitHandle" /> is a lazily created synchronization object that is allocated on request.
        /// This is useful since many users will be satisfied with synchronous completion to avoid the overheads of synchronization.</para>
        /// </remarks>
        public virtual WaitHandle AsyncWaitHandle
        {
            get
            {
                if (WaitHandleInternal == null)
                {
                    CreateWaitHandle();
                }

                return
                    WaitHandleInternal;
            }
        }

        /// <summary>
        /// Gets whether the operation in a default context completed synchronously.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if the operation in a default context completed synchronously; otherwise, <see langword="false"/>.
        /// </value>
		/// <remarks>
		/// <para>This property assumes that a default execution context is being used.
		/// In the case where other execution contexts are used, such as using the degree
		/// of compatibility from a context, the property will not be accurate.</para>
		/// </remarks>
		public virtual bool CompletedSynchronously
		{
            get
            {
                // If any part completed asynchronously, the whole result reports asynchronous
                // completion, and an unfinished result always reports false.
                return !_hasAsynchronousCompletion && IsCompleted;
            }
		}

        /// <summary>
        /// Gets a value indicating whether the operation has completed.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if the operation has completed; otherwise, <see langword="false" />.
        /// </value>
		public virtual bool IsCompleted
		{
			get
			{
				return Thread.VolatileRead(ref _completionStatus) >= SucceededCompletionStatus;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the operation has failed.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if the operation failed; otherwise, <see langword="false" />.
		/// </value>
		/// <remarks>
		/// This method is only relevant to provide meaningful results if the <see cref="IsCompleted"/> flag indicates
		/// the operation has completed.
		/// </remarks>
		public virtual bool IsFailed
		{
            get
            {
                return Thread.VolatileRead(ref _completionStatus) == FailedCompletionStatus;
            }
		}

		/// <summary>
		/// Retrieves the exceptions from the <see cref="IAsyncResult"/> after execution has completed.
		/// </summary>
		/// <value>
		/// Any exception that occurred during execution. Since such exceptions may be propagated through different
		/// portions of the processing of the asynchronous call, exceptions are aggregated inside the result
		/// to ensure all exceptions are available to users even if the primary call processing is not aware of them.
		/// </value>
		/// <remarks>
		/// <para>
		/// This is primarily useful when an asynchronous call is running within a transaction scope, and must complete
		/// with the original transaction scope context, and for callback scenarios with the Asynchronous Programming Model
		/// (APM, or "The .NET Framework Asynchronous Programming Model,"
		/// http://msdn2.microsoft.com/en-us/library/ms228969.aspx).
		/// In those cases it is necessary to capture the results and complete silently without reporting
		/// the error until the original call is completed.
		/// Each call returns a snapshot of the exceptions collected so far. If there were no exceptions, a shared empty
		/// <see cref="ReadOnlyExceptionCollection"/> is returned following the Null Object Pattern
		/// (http://en.wikipedia.org/wiki/Null_Object_pattern).
		/// </para>
		/// </remarks>
		public virtual ReadOnlyExceptionCollection Exceptions
		{
			get
			{
                if (ExceptionsInternal == null)
                {
                    return Lazy.GetInstance(ref _emptyExceptionCollection);
                }
                else
                {
                    ReadOnlyExceptionCollection readOnlyCollection;

					// A snapshot is copied under the lock, so callers never see the list while
					// another thread is adding to it.
					lock (ExceptionsInternal)
					{
	                    readOnlyCollection = new ReadOnlyExceptionCollection(ExceptionsInternal);
					}

                    return readOnlyCollection;
                }
			}
		}

		/// <summary>
		/// Gets the list of exceptions that occurred during the execution of the current asynchronous result.
		/// </summary>
		/// <value>
		/// An <see cref="IList{Exception}"/> containing all of the <see cref="Exception"/> objects encountered during
		/// the execution, or <see langword="null"/> (<see langword="Nothing"/> in Visual Basic) if none were encountered.
		/// </value>
		/// <remarks>
		/// <para>The <see cref="PartialComplete"/> method is used to indicate that a portion of the asynchronous
		/// operation has completed and any exceptions be aggregated into the collection.</para>
		/// </remarks>
		protected IList<Exception> ExceptionsInternal
		{
			get
			{
				return
					_exceptions;
			}
		}

		/// <summary>
		/// Gets the class used for synchronization, allowing multiple threads to wait for the operation to complete.
		/// </summary>
		/// <value>
		/// A thread wait handle, or <see langword="null"/> (<see langword="Nothing"/> in Visual Basic) if not allocated.
		/// </value>
        protected EventWaitHandle WaitHandleInternal
        {
            get
            {
                return _waitHandle;
            }
        }

		/// <summary>
		/// Gets the callback to be invoked when the operation is complete.
		/// </summary>
		/// <value>
		/// A <see cref="AsyncCallback"/> delegate or <see langword="null"/> (<see langword="Nothing"/> in Visual Basic).
		/// </value>
		/// <remarks>
		/// <para>This property must not be used outside the scope of this associated <see cref="IAsyncResult"/> instance.</para>
		/// </remarks>
		protected AsyncCallback Callback
		{
			get
			{
				return
					_callback;
			}
		}

        /// <summary>
        /// Marks part of an asynchronous operation complete. 
        /// </summary>
        /// <param name="completedSynchronously">A value indicating whether the operation part completed synchronously or asynchronously.</param>
        /// <param name="exception">An <see cref="Exception"/> being reported from the asynchronous operation part; otherwise, <see langword="null"/> if no exception was encountered.</param>
        /// <returns>The number of parts that have completed based on calls to this method.</returns>
        /// <remarks>
        /// <para>Concurrent execution models may require tracking completion of each part to determine when the
        /// aggregate asynchronous operation has completed. The process state is maintained by this method and
        /// and provided to the user to determine when the operation has completed.</para>
        /// </remarks>
        public virtual int PartialComplete(bool completedSynchronously, Exception exception)
        {
            if (!completedSynchronously)
            {
                // A part that completes synchronously never clears the flag, so a single
                // asynchronous part decides the result.
                _hasAsynchronousCompletion = true;
            }

            if (exception != null)
            {
                // The exception is added before the count is incremented, so whoever sees the
                // final count also sees every exception.
                AddException(exception);
            }

            // Tracks any partial completion on this part of the processing; typically this would be
            // two-parts; the first part and the second part.
            return Interlocked.Increment(ref _partialCompletionCount);
        }

		/// <summary>
		/// Marks the entire operation as complete.
		/// </summary>
		/// <param name="completedSuccessfully"><see langword="true"/> if the asynchronous operation completed successfully; otherwise, <see langword="false"/>.</param>
		/// <remarks>
		/// <para>
		/// In this implementation, if <see cref="AsyncWaitHandle"/> has been accessed,
		/// then the underlying synchronization object will be signaled.
		/// If a <see cref="Callback" /> was provided, then the callback method will be invoked.
		/// </para>
		/// <para>An <see cref="InvalidOperationException"/> is thrown if this method is called more than once.</para>
		/// </remarks>
        public virtual void Complete(bool completedSuccessfully)
        {
            int targetStatus;

            if (completedSuccessfully)
            {
                targetStatus = SucceededCompletionStatus;
            }
            else
            {
                targetStatus = FailedCompletionStatus;
            }

            // The compare-and-swap allows exactly one Complete call to succeed; any later call
            // throws before it can signal the handle or run the callback a second time.
            int completionStatus = Interlocked.CompareExchange(ref _completionStatus, targetStatus, IncompleteCompletionStatus);

			// A prior status other than incomplete means the operation was already completed.
			if (completionStatus > IncompleteCompletionStatus)
			{
				throw new InvalidOperationException(Properties.Resources.AsyncOperationCompleted);
			}
			
			// Signals any waiting threads, if the wait handle was allocated.
			if (WaitHandleInternal != null)
			{
				// The handle is signalled after the status is set, so a waiter that wakes always
				// sees IsCompleted as true.
				WaitHandleInternal.Set();
			}

			// Calls the callback, since one was provided.
			if (Callback != null)
			{
				InvokeUserCallback();
			}
		}

		void AddException(Exception exception)
		{
			if (_exceptions == null)
			{
				// Lazily allocates the exception collection, as typically they may not be used unless there is an error condition.
				List<Exception> exceptions = new List<Exception>(InitialExceptionCollectionSize);

				// If two threads race to allocate the list, only one list is installed; the
				// loser's list is discarded, and both then add to the installed one.
				Interlocked.CompareExchange(ref _exceptions, exceptions, null);
			}
            
			lock (ExceptionsInternal)
			{
				ExceptionsInternal.Add(exception);
			}
		}

        void InvokeUserCallback()
        {
            Callback(this);
        }

        void CreateWaitHandle()
        {
            // On-demand lazy allocation of sync object.
            ManualResetEvent waitHandle = new ManualResetEvent(false);

            ManualResetEvent originalWait = Interlocked.CompareExchange(ref _waitHandle, waitHandle, null);

            if (originalWait == null)
            {
                // This covers the race where Complete ran before the handle existed; without it, a
                // handle created late would never be signalled.
                if (IsCompleted)
                {
                    waitHandle.Set();
                }
            }
            else
            {
                // Another thread installed its handle first, so the extra one is closed to avoid
                // leaking an OS event.
                waitHandle.Close();
            }
        }
    }
}
