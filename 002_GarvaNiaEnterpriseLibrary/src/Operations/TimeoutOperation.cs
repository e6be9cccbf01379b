using System;
using System.Collections.Generic;
using System.Threading;
using System.Transactions;
using GarvaNia.EnterpriseLibrary.Properties;
using GarvaNia.EnterpriseLibrary.Threading;
using GarvaNia.EnterpriseLibrary.Transactions;

namespace GarvaNia.EnterpriseLibrary.Operations
{
    /// <summary>
    /// Represents an <see cref="Operation"/> that specifies a timeout before execution is aborted.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If the <see cref="Execute"/> or asynchronous execution methods determine that the timeout is
    /// exceeded, the sub-operation's <see cref="Operation.Cancel(IAsyncResult)"/> method is called and execution is concluded
    /// with the <see cref="IsTimedOut"/> property reporting <see langword="true"/>.
    /// </para>
    /// <para>
    /// This class completes the current transaction context once the sub-operation has executed without failures.
    /// </para>
    /// <para>
    /// This class is thread-safe.
    /// </para>
    /// </remarks>
    public class TimeoutOperation : Operation
    {
        // The two parts progress by the two completed asynchronous calls by the subordinate command.
        private const int ExecutionParts = 2;

        // Constant values for operation execution status.
        private const int StartingStatus = 0;
        /// <summary>
        /// Set by the start-up path with a compare-and-swap from Starting, the status that a new
        /// result has; a timer or Cancel that has already claimed the status makes that swap fail,
        /// and that failure is how the race is detected.
        /// </summary>
        private const int ExecutingStatus = 1;
        private const int CompletedStatus = 2;
        /// <summary>
        /// A timer callback writes this unconditionally, so seeing it in Status at conclusion is
        /// what sets IsTimedOut after an asynchronous run.
        /// </summary>
        private const int TimedOutStatus = 3;
        /// <summary>
        /// Written unconditionally by Cancel; InitiateOperationExecution checks for it so a cancel
        /// that arrives before the sub-operation has started is still passed on.
        /// </summary>
        private const int CanceledStatus = 4;

        // Member variables for safe storage and access.
        private Operation _subOperation;
        private TimeSpan _timeout;
        /// <summary>
        /// Plain field that each execution resets and then sets again, so with overlapping
        /// executions it reports whichever execution wrote last.
        /// </summary>
        private bool _isTimedOut;

        /// <summary>
        /// Initializes an instance of the <see cref="TimeoutOperation"/> class.
        /// </summary>
        /// <param name="subOperation">Operation to be executed.</param>
        /// <param name="timeout">Maximum time the operation execution is allowed to proceed.</param>
        /// <exception cref="ArgumentNullException"><paramref name="subOperation"/> is <see langword="null"/> (Nothing in Visual Basic).</exception>
        /// <exception cref="ArgumentException"><paramref name="timeout"/> is negative.</exception>
        public TimeoutOperation(Operation subOperation, TimeSpan timeout)
        {
            if (subOperation == null)
            {
                throw new ArgumentNullException("subOperation", Resources.NullSubOperation);
            }
            // A zero timeout is allowed and means no limit; only negative values are refused.
            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentException(Resources.NegativeTimeout, "timeout");
            }

            _subOperation = subOperation;
            _timeout = timeout;
        }

        /// <summary>
        /// Gets or sets the maximum time the operation execution is allowed to proceed.
        /// </summary>
        /// <value>
        /// A <see cref="TimeSpan"/> value that specifies the duration of time after which the operation execution should be
        /// considered timed-out. A value of <see cref="TimeSpan.Zero"/> disables the timeout.
        /// </value>
        /// <exception cref="ArgumentException">The property is being set to a negative value.</exception>
        public virtual TimeSpan Timeout
        {
            get
            {
                return _timeout;
            }
            set
            {
                // Same rule as the constructor: zero disables the timeout and negative values are
                // refused.
                if (value < TimeSpan.Zero)
                {
                    throw new ArgumentException(Resources.NegativeTimeout, "value");
                }

                _timeout = value;
            }
        }

        /// <summary>
        /// Gets a value indicating that a previous operation execution has timed out and been cancelled.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if the previous operation execution timed out; otherwise, <see langword="false"/>.
        /// </value>
        public virtual bool IsTimedOut
        {
            get
            {
                return _isTimedOut;
            }
        }

        /// <summary>
        /// Gets the operation to be wrapped by the <see cref="TimeoutOperation"/>.
        /// </summary>
        /// <value>
        /// An <see cref="Operation"/> object is wrapped by this class to provide a timeout value and to handle
        /// transaction management.
        /// </value>
        /// <exception cref="ObjectDisposedException">The operation has been disposed.</exception>
        protected virtual Operation SubOperation
        {
            get
            {
                // Read the field once into a local, because Dispose can set it to null on another
                // thread between the check and the use.
                Operation subOperation = _subOperation;

                if (subOperation == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return subOperation;
            }
        }

        /// <summary>
        /// Executes the operation as configured within the element.
        /// </summary>
        /// <exception cref="ObjectDisposedException">The wrapper has been disposed.</exception>
        public override void Execute()
        {
            ValidateNotDisposed();

            // Each synchronous run gets its own context on the ambient transaction, and it is
            // always disposed, even when the sub-operation throws.
            TransactionContext transactionContext = TransactionContext.CreateForAmbientTransaction();

            try
            {
                PerformOperationExecution(transactionContext);
            }
            finally
            {
                transactionContext.Dispose();
            }
        }

        /// <summary>
        /// Initiates the execution of the operation as configured within the element.
        /// </summary>
        /// <param name="callback">A <see cref="AsyncCallback"/> delegate that references the method to invoke when the asynchronous execution is complete.
        /// Specify a <see langword="null"/> (<see langword="Nothing"/> in Visual Basic) reference to disable the callback on execution completion.</param>
        /// <param name="state">A <see cref="Object" /> containing any user data needed or to be saved for the completion callback.</param>
        /// <returns>
        /// An <see cref="IAsyncResult"/> reference that represents the asynchronously executed operation, to be used with the
        /// <see cref="EndExecute(IAsyncResult)"/> or <see cref="Cancel(IAsyncResult)"/> calls.
        /// </returns>
        /// <remarks>
        /// <para>
        /// This is the first step of a multi-step programming pattern that supports asynchronous operation.
        /// </para>
        /// <para>
        /// All calls to this method must eventually complete with a call to the
        /// matching <see cref="EndExecute(IAsyncResult)"/> call.
        /// This helps release any operation execution resources. It is an error to ignore the returned
        /// <see cref="IAsyncResult"/>, and many subordinate <see cref="Operation"/> type may throw exceptions
        /// if operation calls are ignored. The callback handler or method should call EndExecute in order to
        /// free the <see cref="IAsyncResult"/> and any operation results, but errors must be handled through
        /// the handling of exceptions.
        /// </para>
        /// <para>
        /// If a timeout is set and it expires before the sub-operation completes, the sub-operation execution is canceled.
        /// </para>
        /// </remarks>
        /// <exception cref="ObjectDisposedException">The wrapper has been disposed.</exception>
        public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
        {
            ValidateNotDisposed();

            // Asynchronously execution result object is allocated.
            WrapperOperationAsyncResult operationAsyncResult = new WrapperOperationAsyncResult(callback, state, this, 1);

            // Initiates or continues the asynchronous execution.
            InitiateOperationExecution(operationAsyncResult);

            // Returns references to the asynchronous result to allow polling, waiting and auto-dispose.
            return operationAsyncResult;
        }

        /// <summary>
        /// Concludes the execution of the operation started with the <see cref="BeginExecute(AsyncCallback,Object)"/> call.
        /// </summary>
        /// <param name="asyncResult">A reference to the outstanding asynchronous operation request.</param>
        /// <remarks>
        /// <para>All calls <see cref="BeginExecute(AsyncCallback,Object)"/> must eventually complete with a call to the
        /// matching EndExecute call.
        /// This helps release any operation execution resources. It is an error to ignore the returned
        /// <see cref="IAsyncResult"/>, and many subordinate <see cref="Operation"/> type may throw exceptions
        /// if operation calls are ignored. The callback handler or method should call EndExecute in order to
        /// free the <see cref="IAsyncResult"/> and any operation results, but errors must be handled through
        /// the handling of exceptions.</para>
        /// <para>The call waits until the operation execution completes, and then concludes with the proper cleanup.</para>
        /// </remarks>
        /// <exception cref="ObjectDisposedException">The wrapper has been disposed.</exception>
        public override void EndExecute(IAsyncResult asyncResult)
        {
            ValidateNotDisposed();

            // Retrieve conclusion status of the asynchronous operation execution.
            WrapperOperationAsyncResult operationAsyncResult = OperationUtility.GetAsyncResult<WrapperOperationAsyncResult>(asyncResult, this);

            // Finalize operation execution after asynchronous operation execution concludes.
            ConcludeOperationExecution(operationAsyncResult);
        }

        /// <summary>
        /// Cancels the execution of the operation started with the <see cref="BeginExecute(AsyncCallback,Object)"/> call.
        /// </summary>
        /// <param name="asyncResult">A reference to an outstanding and not concluded asynchronous operation execution request.</param>
        /// <exception cref="ObjectDisposedException">The wrapper has been disposed.</exception>
        public override void Cancel(IAsyncResult asyncResult)
        {
            ValidateNotDisposed();

            // Retrieve cancellation status of the asynchronous operation execution.
            WrapperOperationAsyncResult operationAsyncResult = OperationUtility.GetAsyncResult<WrapperOperationAsyncResult>(asyncResult, this);

            // Cancel operation execution while asynchronous operation execution is in progress.
            CancelOperationExecution(operationAsyncResult);
        }

        /// <summary>
        /// Creates a new instance that is logically equivalent to this instance.
        /// </summary>
        /// <returns>
        /// A new instance of a class implementing <see cref="Operation" /> that is cloned from this instance.
        /// </returns>
        public override Operation Clone()
        {
            Operation subOperation = SubOperation;

            // The timeout is copied as it is now, and the clone wraps a clone of the
            // sub-operation, never the shared instance.
            return new TimeoutOperation(subOperation.Clone(), Timeout);
        }

        /// <summary>
        /// Finds the first <see cref="Operation"/> that is assignment compatible with the type specified.
        /// The search starts with the current operation and continues with
        /// the chained operation until a successful match is found or the chain
        /// terminates.
        /// </summary>
        /// <typeparam name="T">Type of <see cref="Operation"/> to locate in the chain.</typeparam>
        /// <returns>
        /// First <see cref="Operation"/> that is assignment compatible to the parameterized type,
        /// or <c>null</c> if a match is not found.
        /// </returns>
        public override T FindOperation<T>()
        {
            // Fetched first so that a disposed wrapper throws ObjectDisposedException before the
            // search starts.
            Operation subOperation = SubOperation;

            T operation = base.FindOperation<T>();

            if (operation == null)
            {
                operation = subOperation.FindOperation<T>();
            }

            return operation;
        }

        /// <summary>
        /// Finds all the <see cref="Operation"/> items that are assignment compatible with the type specified.
        /// The search starts with the current operation and continues with
        /// the chained operation until a successful match is found or the chain
        /// terminates.
        /// </summary>
        /// <typeparam name="T">Type of <see cref="Operation"/> to locate in the chain.</typeparam>
        /// <returns>
        /// A collection of operation instances that are assignment compatible to the parameterized type for that
        /// operation and continuing over all nested operations.
        /// </returns>
        public override IList<T> FindAllOperations<T>()
        {
            Operation subOperation = SubOperation;

            IList<T> operations = base.FindAllOperations<T>();
            IList<T> subOperations = subOperation.FindAllOperations<T>();

            // This wrapper's own matches come first, then the sub-operation's. For example, 1 own
            // match and 2 nested matches give an array of 3 with the own match at index 0.
            T[] results = new T[operations.Count + subOperations.Count];

            operations.CopyTo(results, 0);
            subOperations.CopyTo(results, operations.Count);

            return results;
        }

        /// <summary>
        /// Performs the cleanup of managed and unmanaged resources during the <see cref="Dispose()"/> and finalizer phases.
        /// </summary>
        /// <param name="disposing"><see langword="true"/> if called during <see cref="Dispose()"/>; otherwise, <see langword="false"/> if during the finalizer phase.</param>
        /// <remarks>
        /// <para>This method should be overridden by derived classes to perform additional cleanup operations.</para>
        /// </remarks>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // The atomic swap means only one caller ever receives the sub-operation, so it is
                // disposed at most once, even when Dispose races with itself or with a finalizer.
                Operation operation = Interlocked.Exchange(ref _subOperation, null);

                // The sub-operation is another managed object, so it is disposed only on the
                // Dispose path and never from the finalizer.
                if (disposing && (operation != null))
                {
                    operation.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // Completes an EndExecute asynchronous execution part.
        private static bool CompleteAsyncOperationExecutionPart(WrapperOperationAsyncResult operationAsyncResult, bool completedSynchronously, Exception exception)
        {
            // Register the action of the thread completing the asynchronous execution to allow for global
            // or otherwise conclusion of operation.
            int partials = operationAsyncResult.PartialComplete(completedSynchronously, exception);

            // When both parts have completed.
            bool isComplete = (partials >= ExecutionParts);

            // Both parts are counted with >= rather than ==, because the transaction completion
            // below calls PartialComplete again and pushes the count past 2.
            if (isComplete)
            {
                // Marks status as completed for any outstanding timer.
                operationAsyncResult.ChangeStatus(CompletedStatus, ExecutingStatus);

                // Signaled when both have completed
                if (operationAsyncResult.Exceptions.Count == 0)
                {
                    Exception transactionContextException;

                    // The transaction is completed only when neither part reported an exception. A
                    // failure to complete it is added as an extra partial, so it shows up in
                    // Exceptions and makes Complete report failure.
                    OperationUtility.CompleteTransactionContext(operationAsyncResult.TransactionContext, out transactionContextException);
                    operationAsyncResult.PartialComplete(true, transactionContextException);
                }
            }

            return isComplete;
        }

        // Completes the conclusion phase after last completed asynchronous execution part.
        private static void CompleteAsyncOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // The timeout timer is stopped before completion, so it cannot fire against a result
            // that is being finished.
            operationAsyncResult.CancelAction();

            bool succeeded = (operationAsyncResult.Exceptions.Count == 0);

            // Complete the execution. This completes the operation, and calls the callback if any was provided.
            operationAsyncResult.Complete(succeeded);
        }

        // Performs the actual execution of the operation and mapping the results to the appropriate parameters.
        private void PerformOperationExecution(TransactionContext transactionContext)
        {
            Operation subOperation = SubOperation;

            // Cleared before the run starts, so a timeout from an earlier execution is not
            // reported for this one.
            _isTimedOut = false;

            bool timedOut = false;

            IAsyncResult asyncResult = OperationUtility.StartSubOperationExecution(transactionContext,
                subOperation, null, null);

            TimeSpan timeout = Timeout;

            // With a zero timeout, or a sub-operation that has already finished, there is no wait
            // at all, so a zero timeout never cancels anything.
            if ((timeout > TimeSpan.Zero) && !asyncResult.IsCompleted)
            {
                bool wasSignalled = asyncResult.AsyncWaitHandle.WaitOne(timeout);

                if (!wasSignalled)
                {
                    // Invokes the timeout handler since the timeout expired before the operation finished.
                    TraceUtility.Trace.TraceEvent(System.Diagnostics.TraceEventType.Warning,
                        EventIds.OperationTimedOut, Resources.OperationTimedOut);

                    // After the cancel, execution still goes on to FinishSubOperationExecution
                    // below, so the sub-operation is always ended and its resources are released.
                    subOperation.Cancel(asyncResult);

                    timedOut = true;
                }
            }

            _isTimedOut = timedOut;

            OperationUtility.FinishSubOperationExecution(transactionContext, subOperation,
                asyncResult);

            // If nobody voted for the transaction to be aborted, try to complete our part.
            OperationUtility.CompleteTransactionContext(transactionContext);
        }

        // Initiates the asynchronous execution of the wrapped operation and updates the status of the execution.
        private void InitiateOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // Cleared before the timer is scheduled, so a timeout that fires early is not then
            // overwritten by this reset.
            _isTimedOut = false;

            bool wasCompleted = false;

            try
            {
                // Initiate the asynchronous execution of the underlying operation execution.
                Operation subOperation = SubOperation;

                // Schedules timers and other actions for monitoring of timely completion of operation.
                ScheduleTimeout(operationAsyncResult);

                IAsyncResult asyncResult = OperationUtility.StartSubOperationExecution(operationAsyncResult.TransactionContext,
                    subOperation, SubOperationCompletedCallback, operationAsyncResult);

                // The sub-result is recorded before the status check, so any later cancel, from a
                // timer or from Cancel, can find it.
                operationAsyncResult.SubOperationAsyncResults.Add(asyncResult);

                // The sub-execution can be completed synchronously without a need for locking, since
                // no callback or timer can update the operation at this point of the process.
                int status = operationAsyncResult.ChangeStatus(ExecutingStatus, StartingStatus);

                // If the asynchronous execution of the operation was already canceled or timed out by
                // another thread, cancels the secondary asynchronous execution.
                if ((status == TimedOutStatus) || (status == CanceledStatus))
                {
                    // If a timer or Cancel got in first, they saw a status other than Executing
                    // and did not cancel the sub-operation themselves, so the cancel is done here
                    // instead.
                    NormalCancelOperationExecution(operationAsyncResult);
                }

                // Registers that our part of the asynchronous execution was completed synchronously.
                wasCompleted = CompleteAsyncOperationExecutionPart(operationAsyncResult, true, null);
            }
            catch (Exception ex)
            {
                // Stops any further execution of the underlying operation.
                operationAsyncResult.TransactionContext.Abort(ex);
                // The result is disposed on failure because the caller never gets it back to pass
                // to EndExecute.
                operationAsyncResult.Dispose();

                throw;
            }

            if (wasCompleted)
            {
                // Finalize the execution immediately if the complete asynchronous execution completed.
                CompleteAsyncOperationExecution(operationAsyncResult);
            }
        }

        // Schedules the end of operation once the operation timeout period expires.
        private void ScheduleTimeout(WrapperOperationAsyncResult operationAsyncResult)
        {
            if (Timeout > TimeSpan.Zero)
            {
                // ScheduleAction calls back with this result once the timeout has elapsed;
                // CancelAction removes the pending call.
                operationAsyncResult.ScheduleAction(TimeoutExpiredCallback, this.Timeout);
            }
        }

        // Called after the operation timeout period expires.
        private void TimeoutExpiredCallback(WrapperOperationAsyncResult operationAsyncResult)
        {
            if (operationAsyncResult != null)
            {
                TraceUtility.Trace.TraceEvent(System.Diagnostics.TraceEventType.Warning,
                    EventIds.OperationTimedOut, Resources.OperationTimedOut);

                // This is an unconditional exchange, so a timeout that arrives after completion
                // overwrites Completed. ConcludeOperationExecution then reports IsTimedOut from
                // that value.
                int status = operationAsyncResult.ChangeStatus(TimedOutStatus);

                // If the operation timed out, cancels the sub-operation to prevent any further
                // execution.
                if (status == ExecutingStatus)
                {
                    AttemptCancelOperationExecution(operationAsyncResult);
                }
            }
        }

        // Called when the operation execution completes.
        private void SubOperationCompletedCallback(IAsyncResult asyncResult)
        {
            if (asyncResult != null)
            {
                // Results that were not created by this class are ignored, because only they carry
                // the shared part count.
                WrapperOperationAsyncResult operationAsyncResult = asyncResult.AsyncState as WrapperOperationAsyncResult;

                if (operationAsyncResult != null)
                {
                    FinishAsyncOperationExecution(operationAsyncResult, asyncResult);
                }
            }
        }

        // Completes the asynchronous execution of the operation for the provided status.
        private void FinishAsyncOperationExecution(WrapperOperationAsyncResult operationAsyncResult, IAsyncResult asyncResult)
        {
            bool wasCompleted;

            try
            {
                Operation subOperation = SubOperation;

                Exception operationException;

                // The sub-operation's exception is captured, not thrown, and is recorded as this
                // part's outcome, so it is reported later from EndExecute.
                OperationUtility.FinishSubOperationExecution(operationAsyncResult.TransactionContext, subOperation,
                    asyncResult, out operationException);

                // Registers that our part of the asynchronous execution was completed.
                wasCompleted = CompleteAsyncOperationExecutionPart(operationAsyncResult,
                    asyncResult.CompletedSynchronously, operationException);
            }
            catch (Exception ex)
            {
                operationAsyncResult.TransactionContext.Abort(ex);
                operationAsyncResult.Dispose();

                throw;
            }

            if (wasCompleted)
            {
                // Finalize the execution immediately if the complete asynchronous execution completed.
                CompleteAsyncOperationExecution(operationAsyncResult);
            }
        }

        // Performs final completion of the asynchronous execution and frees the used resources.
        private void ConcludeOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // If the operation has not been completed, waits until it has completed.
            OperationUtility.WaitForAsyncOperation(operationAsyncResult);

            // Releases all of the object held by the operation execution.
            operationAsyncResult.TransactionContext.Dispose();

            // Read before Dispose, while the status is still valid.
            _isTimedOut = (operationAsyncResult.Status == TimedOutStatus);

            // Releases the reference to the operation execution.
            operationAsyncResult.Dispose();

            // Throws an exception if one was queued while executing.
            OperationUtility.ThrowSingleException(operationAsyncResult);
        }

        // Immediately cancels the operation that is being executed.
        private void CancelOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // The timer is stopped first, so it cannot also change the status to TimedOut after
            // this cancel.
            operationAsyncResult.CancelAction();

            int status = operationAsyncResult.ChangeStatus(CanceledStatus);

            // If the wrapper operation execution was in progress and not completed, invokes the
            // operation execution cancellation.

            if (status == ExecutingStatus)
            {
                NormalCancelOperationExecution(operationAsyncResult);
            }
        }

        // Schedules the execution of the subordinate operation to be cancelled based on a
        // normal execution cancellation request.
        private void NormalCancelOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            Operation subOperation = SubOperation;

            IList<Operation> subOperationList = new Operation[]{subOperation};

            OperationUtility.CancelSubOperationExecutions(subOperationList,
                operationAsyncResult.SubOperationAsyncResults);
        }

        // Schedules the execution of the subordinate operations to be cancelled based on a
        // timeout expiration handle execution.
        private void AttemptCancelOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // The field is read directly rather than through SubOperation, because this runs on a
            // timer thread and must not throw when the wrapper has already been disposed.
            Operation subOperation = _subOperation;

            // If the subOperation was disposed while it was already being cancelled, have nothing to do.
            if (subOperation != null)
            {
                try
                {
                    IList<Operation> subOperationList = new Operation[] { subOperation };

                    OperationUtility.CancelSubOperationExecutions(subOperationList,
                        operationAsyncResult.SubOperationAsyncResults);
                }
                catch (ObjectDisposedException)
                {
                    // It is possible, though unlikely, that the subOperation was disposed between our checking
                    // for null and initiating the Cancel.
                }
            }
        }
    }
}
