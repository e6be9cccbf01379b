using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Memory;
using GarvaNia.EnterpriseLibrary.Operations;
using GarvaNia.EnterpriseLibrary.Threading;
using GarvaNia.EnterpriseLibrary.Transactions;
namespace GarvaNia.EnterpriseLibrary.Operations
{
    /// <summary>
    /// An operation that retries until the sub-operation succeeds up to a specified number of tries.
    /// </summary>
    /// <threadsafety static="true" instance="false" />
    public class RetryOperation : Operation
    {
        // Constants
        private const int DefaultExceptionLimit = 3;
        /// <summary>
        /// Waited before the first retry only; with the default limit of three attempts, a run that
        /// fails twice waits 200 ms and then 2000 ms.
        /// </summary>
        private const int DefaultInitialRetryIntervalMilliseconds = 200;
        /// <summary>
        /// Used for every wait after the first one, so the retry waits never grow past this value.
        /// </summary>
        private const int DefaultSubsequentRetryIntervalMilliseconds = 2000;
        /// <summary>
        /// The number of parts that make up the whole execution processing. The parts are: (1) initiating, (2) completing,
        /// and (3) waiting.
        /// </summary>
        private const int ExecutionParts = 3;
        /// <summary>
        /// The starting status.
        /// </summary>
        private const int StartingStatus = 0;
        /// <summary>
        /// The executing status.
        /// </summary>
        private const int ExecutingStatus = 1;
        /// <summary>
        /// The finishing status.
        /// </summary>
        private const int FinishingStatus = 2;
        /// <summary>
        /// The waiting status.
        /// </summary>
        private const int WaitingStatus = 3;
        /// <summary>
        /// The completed status.
        /// </summary>
        private const int CompletedStatus = 4;
        /// <summary>
        /// The canceled status.
        /// </summary>
        private const int CanceledStatus = 5;
        // Member Variables
        private Operation _subOperation;
        /// <summary>
        /// Read again on every failure check, so a new policy set during a run applies from the
        /// next failed attempt.
        /// </summary>
        private RetryPolicy _retryPolicy;
        /// <summary>
        /// Counts attempts, not retries: a limit of 1 means the sub-operation runs once and is
        /// never retried.
        /// </summary>
        private int _exceptionLimit;
        /// <summary>
        /// Zero is allowed and makes the first retry start at once; negative values are refused.
        /// </summary>
        private TimeSpan _initialRetryInterval;
        private TimeSpan _subsequentRetryInterval;
        // Mutable Members
        private int _exceptionCount; // Updated by the execution completion thread only.
        // Constructor
        /// <summary>
        /// Initializes an instance of the <see cref="RetryOperation" /> class using default values.
        /// </summary>
        /// <param name="subOperation">The sub-operation to retry.</param>
        /// <param name="retryPolicy">The retry policy.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="subOperation" /> is <see langword="null" />.</para>
        /// <para>-or-</para>
        /// <para><paramref name="retryPolicy" /> is <see langword="null" />.</para>
        /// </exception>
        public RetryOperation(Operation subOperation, RetryPolicy retryPolicy)
            : this(subOperation, retryPolicy, RetryOperation.DefaultExceptionLimit,
                TimeSpan.FromMilliseconds(RetryOperation.DefaultInitialRetryIntervalMilliseconds),
                TimeSpan.FromMilliseconds(RetryOperation.DefaultSubsequentRetryIntervalMilliseconds))
        {
        }
        /// <summary>
        /// Initializes an instance of the <see cref="RetryOperation" /> class.
        /// </summary>
        /// <param name="subOperation">The sub-operation to retry.</param>
        /// <param name="retryPolicy">The retry policy.</param>
        /// <param name="exceptionLimit">The number of allowable attempts, including the original operation and all
        /// subsequent retries before failing.</param>
        /// <param name="initialRetryInterval">The initial amount time to wait before retrying the first retry.</param>
        /// <param name="subsequentRetryInterval">The amount of time to wait before retrying any subsequent retries.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="subOperation" /> is <see langword="null" />.</para>
        /// <para>-or-</para>
        /// <para><paramref name="retryPolicy" /> is <see langword="null" />.</para>
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// <para><paramref name="exceptionLimit" /> is not greater than zero.</para>
        /// <para>-or-</para>
        /// <para><paramref name="initialRetryInterval" /> is less than <see cref="TimeSpan.Zero" />.</para>
        /// <para>-or-</para>
        /// <para><paramref name="subsequentRetryInterval" /> is less than <see cref="TimeSpan.Zero" />.</para>
        /// </exception>
        public RetryOperation(Operation subOperation, RetryPolicy retryPolicy,
            int exceptionLimit, TimeSpan initialRetryInterval, TimeSpan subsequentRetryInterval)
        {
            if (subOperation == null)
            {
                throw new ArgumentNullException("subOperation",
                                                GarvaNia.EnterpriseLibrary.Properties.Resources.NullSubOperation);
            }
            if (retryPolicy == null)
            {
                throw new ArgumentNullException("retryPolicy", GarvaNia.EnterpriseLibrary.Properties.Resources.NullRetryPolicy);
            }
            if (exceptionLimit <= 0)
            {
                throw new ArgumentException(GarvaNia.EnterpriseLibrary.Properties.Resources.NonPositiveExceptionLimit,
                                            "exceptionLimit");
            }
            if (initialRetryInterval < TimeSpan.Zero)
            {
                throw new ArgumentException(
                    GarvaNia.EnterpriseLibrary.Properties.Resources.NegativeInitialRetryInterval,
                    "initialRetryInterval");
            }
            if (subsequentRetryInterval < TimeSpan.Zero)
            {
                throw new ArgumentException(
                    GarvaNia.EnterpriseLibrary.Properties.Resources.NegativeSubsequentRetryInterval,
                    "subsequentRetryInterval");
            }
            // Fields are set only after all checks pass, so a failed constructor leaves no partly
            // set instance.
            _subOperation = subOperation;
            _retryPolicy = retryPolicy;
            _exceptionLimit = exceptionLimit;
            _initialRetryInterval = initialRetryInterval;
            _subsequentRetryInterval = subsequentRetryInterval;
        }
        // Public Properties
        /// <summary>
        /// Gets or sets the retry policy. The retry policy controls the types of exceptions that are allowed to
        /// be retried or that must be treated as fatal operation errors.
        /// </summary>
        /// <value>The retry policy.</value>
        /// <remarks>The retry policy can be modified while the operation is running, which will affect any
        /// pending checks but will not stop a retry attempt that is currently quiescing.</remarks>
        /// <exception cref="System.ArgumentNullException">The set <paramref name="value" /> is <see langword="null" />.</exception>
        public virtual RetryPolicy RetryPolicy
        {
            get { return _retryPolicy; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", GarvaNia.EnterpriseLibrary.Properties.Resources.NullRetryPolicy);
                }
                _retryPolicy = value;
            }
        }
        /// <summary>
        /// Gets or sets the number of allowable attempts, including the original operation and all subsequent retries
        /// before failing.
        /// </summary>
        /// <value>The number of allowable attempts.</value>
        /// <remarks>The exception limit can be modified while the operation is running, but it will only affect
        /// subsequent retries and not the current limit.</remarks>
        /// <exception cref="System.ArgumentException">The set <paramref name="value" /> is not greater than zero.</exception>
        public virtual int ExceptionLimit
        {
            get { return _exceptionLimit; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException(GarvaNia.EnterpriseLibrary.Properties.Resources.NonPositiveExceptionLimit, "value");
                }
                _exceptionLimit = value;
            }
        }
        /// <summary>
        /// Gets or sets the initial retry interval, an amount of time to wait before retrying the first retry.
        /// </summary>
        /// <value>The initial retry interval.</value>
        /// <remarks>The initial retry interval can be modified while the operation is running, which will affect any
        /// pending checks but will not stop a retry attempt that is currently quiescing.</remarks>
        /// <exception cref="System.ArgumentException">The set <paramref name="value" /> is less than <see cref="TimeSpan.Zero" />.</exception>
        public virtual TimeSpan InitialRetryInterval
        {
            get { return _initialRetryInterval; }
            set
            {
                if (value < TimeSpan.Zero)
                {
                    throw new ArgumentException(
                        GarvaNia.EnterpriseLibrary.Properties.Resources.NegativeInitialRetryInterval, "value");
                }
                _initialRetryInterval = value;
            }
        }
        /// <summary>
        /// Gets or sets the subsequent retry interval, an amount of time to wait before retrying any subsequent retries.
        /// </summary>
        /// <value>The subsequent retry interval.</value>
        /// <remarks>The subsequent retry interval can be modified while the operation is running, which will affect any
        /// pending checks but will not stop a retry attempt that is currently quiescing.</remarks>
        /// <exception cref="System.ArgumentException">The set <paramref name="value" /> is less than <see cref="TimeSpan.Zero" />.</exception>
        public virtual TimeSpan SubsequentRetryInterval
        {
            get { return _subsequentRetryInterval; }
            set
            {
                if (value < TimeSpan.Zero)
                {
                    throw new ArgumentException(
                        GarvaNia.EnterpriseLibrary.Properties.Resources.NegativeSubsequentRetryInterval,
                        "value");
                }
                _subsequentRetryInterval = value;
            }
        }
        /// <summary>
        /// Gets the number of failed attempts up to and including the last execution or that is currently
        /// in progress.
        /// </summary>
        /// <value>The number of failed attempts.</value>
        public virtual int ExceptionCount
        {
            get { return _exceptionCount; }
        }
        // Protected Properties
        /// <summary>
        /// Gets the sub-operation, if the current operation has not been disposed.
        /// </summary>
        /// <value>The sub-operation.</value>
        protected virtual Operation SubOperation
        {
            get
            {
                // A local copy is read once so that a Dispose on another thread, which nulls the
                // field, cannot turn the check and the return into two different values.
                Operation subOperation = _subOperation;
                if (subOperation == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return subOperation;
            }
        }
        // Public Methods
        /// <summary>
        /// Executes the operation synchronously, retrying the sub-operation if the inner operation throws an exception
        /// that indicates a transient failure, until the operation succeeds or until the operation has been retried
        /// a specific number of times.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        /// <exception cref="System.OperationCanceledException">The current operation was canceled.</exception>
        /// <exception cref="GarvaNia.EnterpriseLibrary.Threading.AggregateException">One or more exceptions occurred during execution.</exception>
        /// <remarks>If an exception occurs on the current thread, the operation will be synchronously canceled before
        /// the exception is allowed to propagate.</remarks>
        public override void Execute()
        {
            ValidateNotDisposed();
            // Create the transaction context
            TransactionContext transactionContext = TransactionContext.CreateForAmbientTransaction();
            try
            {
                // Perform operation execution
                PerformOperationExecution(transactionContext);
            }
            finally
            {
                // Dispose the transaction context
                transactionContext.Dispose();
            }
        }
        /// <summary>
        /// Initiates the asynchronous execution of the operation using an instance of a class that implements the
        /// <see cref="System.IAsyncResult" /> interface to represent the asynchronous operation's status.
        /// </summary>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other
        /// requests.</param>
        /// <returns>An <see cref="System.IAsyncResult" /> object that represents the status of the asynchronous operation.
        /// </returns>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        /// <exception cref="System.InvalidOperationException">A failure occurs starting an underlying asynchronous
        /// operation.</exception>
        public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
        {
            ValidateNotDisposed();
            // Create the operation status
            var operationAsyncResult = new WrapperOperationAsyncResult(callback, state, this, 1);
            // Start executing the operation
            InitiateOperationExecution(operationAsyncResult);
            return operationAsyncResult;
        }
        /// <summary>
        /// Waits for the pending asynchronous operation to complete then releases all resources used by the operation.
        /// </summary>
        /// <param name="asyncResult">The asynchronous result that was returned by one of the <strong>BeginExecute</strong>
        /// method overloads.</param>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="asyncResult" /> is <see langword="null" />.</exception>
        /// <exception cref="System.ArgumentException">
        /// <para><paramref name="asyncResult" /> did not originate from calling a <strong>BeginExecute</strong> method on the
        /// current operation.</para>
        /// <para>-or-</para>
        /// <para><paramref name="asyncResult" /> corresponds to an operation execution that was canceled.</para>
        /// </exception>
        /// <exception cref="System.InvalidOperationException">The underlying asynchronous operation failed to complete.</exception>
        /// <exception cref="GarvaNia.EnterpriseLibrary.Threading.AggregateException">One or more exceptions occurred during execution.</exception>
        /// <remarks><para>Refer to Understanding Operations to learn more about the lifecycle of a canceled asynchronous
        /// operation.</para><para>If an exception occurs on the current thread, the operation will be synchronously canceled before
        /// the exception is allowed to propagate.</para></remarks>
        public override void EndExecute(IAsyncResult asyncResult)
        {
            ValidateNotDisposed();
            // Get the asynchronous result instance
            WrapperOperationAsyncResult operationAsyncResult =
                OperationUtility.GetAsyncResult<WrapperOperationAsyncResult>(asyncResult, this);
            // Conclude the operation execution
            ConcludeOperationExecution(operationAsyncResult);
        }
        /// <summary>
        /// Cancels an asynchronous operation.
        /// </summary>
        /// <param name="asyncResult">The asynchronous result that was returned by one of the <strong>BeginExecute</strong>
        /// method overloads.</param>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="asyncResult" /> is <see langword="null" />.</exception>
        /// <exception cref="System.ArgumentException">
        /// <para><paramref name="asyncResult" /> did not originate from calling a <strong>BeginExecute</strong> method on the
        /// current operation.</para>
        /// <para>-or-</para>
        /// <para><paramref name="asyncResult" /> corresponds to an operation execution that was already completed or
        /// canceled.</para>
        /// </exception>
        /// <remarks>After the async result has been canceled, the operation should not be executed again, since
        /// an <see cref="System.OperationCanceledException" /> exception will be thrown when <see cref="EndExecute" /> is called.</remarks>
        public override void Cancel(IAsyncResult asyncResult)
        {
            ValidateNotDisposed();
            // Get the asynchronous result instance
            WrapperOperationAsyncResult operationAsyncResult =
                OperationUtility.GetAsyncResult<WrapperOperationAsyncResult>(asyncResult, this);
            // Cancel the operation execution
            CancelOperationExecution(operationAsyncResult);
        }
        /// <summary>
        /// Creates a new operation that is a clone of the current instance.
        /// </summary>
        /// <returns>The new operation.</returns>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        public override Operation Clone()
        {
            Operation subOperation = SubOperation;
            // The sub-operation is cloned but the retry policy instance is shared, so a change to
            // the policy object itself affects both operations.
            return new RetryOperation(subOperation.Clone(), RetryPolicy, ExceptionLimit, InitialRetryInterval,
                                      SubsequentRetryInterval);
        }
        /// <summary>
        /// Finds the first operation that is assignable to the specified operation type.
        /// </summary>
        /// <typeparam name="T">The type of operation to locate.</typeparam>
        /// <returns>The operation instance, or <see langword="null" /> if an operation of the specified type could not be
        /// found.</returns>
        public override T FindOperation<T>()
        {
            Operation subOperation = SubOperation;
            T match = base.FindOperation<T>();
            if (match == null)
            {
                // The current operation is checked first, so a match on this instance hides any
                // match inside the sub-operation.
                match = subOperation.FindOperation<T>();
            }
            return match;
        }
        /// <summary>
        /// Finds all operations that are assignable to the specified operation type.
        /// </summary>
        /// <typeparam name="T">The type of operations to locate.</typeparam>
        /// <returns>A collection of operation instances, which may or may not be a <strong>read-only</strong> collection
        /// depending on how the operation was implemented.</returns>
        public override IList<T> FindAllOperations<T>()
        {
            Operation subOperation = SubOperation;
            IList<T> thisMatches = base.FindAllOperations<T>();
            IList<T> subOperationMatches = subOperation.FindAllOperations<T>();
            // The array is sized exactly to both lists; matches from this instance come first,
            // then those from the sub-operation.
            T[] matches = new T[thisMatches.Count + subOperationMatches.Count];
            thisMatches.CopyTo(matches, 0);
            subOperationMatches.CopyTo(matches, thisMatches.Count);
            return matches;
        }
        // Protected Methods
        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="RetryOperation" /> class.
        /// </summary>
        /// <param name="disposing"><see langword="true" /> if both managed and native resources should be disposed;
        /// otherwise, <see langword="false" /> if only native resources should be disposed.</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // The exchange makes sure only one caller gets the sub-operation to dispose, even
                // if Dispose runs twice or on two threads at once.
                Operation subOperation = Interlocked.Exchange(ref _subOperation, null);
                if (disposing && subOperation != null)
                {
                    subOperation.Dispose();
                }
            }
            finally
            {
                // Base disposal runs even if the sub-operation's Dispose throws.
                base.Dispose(disposing);
            }
        }
        // Private Methods
        private static void CompleteAsyncOperationExecution(WrapperOperationAsyncResult operationAsyncResult,
            bool hasNoCurrentExceptions)
        {
            // Complete the async operation execution, which will unblock the async result in order to wait for
            // the state to complete
            operationAsyncResult.Complete(hasNoCurrentExceptions);
        }
        /// <summary>
        /// Cancellation is recorded as a partial completion carrying an OperationCanceledException,
        /// which closes the waiting part that would otherwise never complete.
        /// </summary>
        private static void ForceCancelOperationExecution(WrapperOperationAsyncResult operationAsyncResult,
            bool canceledSynchronously)
        {
            // Partially complete the async operation execution with a cancellation exception
            operationAsyncResult.PartialComplete(canceledSynchronously, new OperationCanceledException());
        }
        private void PerformOperationExecution(TransactionContext transactionContext)
        {
            Operation subOperation = SubOperation;
            // Reset the result state
            _exceptionCount = 0;
            // The count is kept in a local and published to the field only when the loop ends, so
            // readers never see a count for an attempt still in progress.
            int exceptionCount = 0;
            // Attempt to execute the sub-operation
            // NOTE: Subsequent attempts are only made if the previous attempt resulted in a transient failure.
            List<Exception> exceptions = null;
            while (true)
            {
                // Execute the sub-operation
                bool transactionContextCompleted = false;
                Exception exception;
                OperationUtility.ExecuteSubOperation(transactionContext, subOperation, out exception);
                if (exception == null)
                {
                    // Complete the transaction context
                    OperationUtility.CompleteTransactionContext(transactionContext, out exception);
                    if (exception == null)
                    {
                        // Exit the retry loop since the execution succeeded
                        break;
                    }
                    // A failure to complete the transaction is never retried, because the
                    // transaction can't be completed a second time.
                    transactionContextCompleted = true;
                }
                if (exceptions == null)
                {
                    // Made only on the first failure; a run that succeeds at once allocates no
                    // list.
                    exceptions = new List<Exception>(ExceptionLimit);
                }
                exceptions.Add(exception);
                // Complete the exception counting
                ++exceptionCount;
                // Check if the exception retry count reached the limit, meaning that the operation is a failure
                if (transactionContextCompleted || IsOperationFailed(exceptionCount, exception))
                {
                    // Update the number of failures
                    _exceptionCount = exceptionCount;
                    // Throw the collected exceptions
                    throw new GarvaNia.EnterpriseLibrary.Threading.AggregateException(exceptions);
                }
                // Trace information about the retried operation
                TraceUtility.Trace.TraceEvent(TraceEventType.Warning, EventIds.OperationRetried,
                    GarvaNia.EnterpriseLibrary.Properties.Resources.OperationRetried);
                // Wait for the current retry interval to allow time to recover from transient failures
                TimeSpan retryInterval = DetermineRetryInterval(exceptionCount);
                // Blocks the calling thread for the whole wait; the synchronous path has no way to
                // cancel during this sleep.
                Thread.Sleep(retryInterval);
            }
            // Update the number of failures
            _exceptionCount = exceptionCount;
        }
        private void InitiateOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // Reset the state
            _exceptionCount = 0;
            // Start the first asynchronous execution attempt
            StartAsyncOperationExecutionAttempt(operationAsyncResult, true);
        }
        private void StartAsyncOperationExecutionAttempt(WrapperOperationAsyncResult operationAsyncResult,
            bool startedSynchronously)
        {
            bool completed;
            bool hasNoCurrentExceptions;
            try
            {
                // Start the asynchronous execution of the sub-operation
                Exception exception;
                Operation subOperation = SubOperation;
                IAsyncResult subOperationAsyncResult = OperationUtility.StartSubOperationExecution(
                    operationAsyncResult.TransactionContext, subOperation, SubOperationCompletedCallback,
                    operationAsyncResult, out exception);
                // Add the sub-operation's async result with the ability to cancel while in scope
                operationAsyncResult.SubOperationAsyncResults.Add(subOperationAsyncResult);
                // Change the status to executing and if already canceled then cancel the pending sub-operation execution
                int previousStatus = operationAsyncResult.ChangeStatus(ExecutingStatus, StartingStatus);
                // Cancel may have arrived between the start and this status change; the new
                // sub-operation is canceled here so it can't keep running unseen.
                if (previousStatus == CanceledStatus)
                {
                    NormalCancelOperationExecution(operationAsyncResult);
                }
                // Complete the asynchronous part of the operation that initiated the execution
                completed = CompleteAsyncOperationExecutionPart(operationAsyncResult, startedSynchronously, null,
                    out hasNoCurrentExceptions);
                // Check if an exception occurred while starting the sub-operation asynchronous execution
                if (exception != null)
                {
                    // Complete the asynchronous part of the operation that initiated the execution with the exception
                    completed |= CompleteAsyncOperationExecutionPart(operationAsyncResult, true, exception, out hasNoCurrentExceptions);
                }
            }
            catch (Exception ex)
            {
                // Cancel the transaction context in order to cancel sub-operation executions
                operationAsyncResult.TransactionContext.Abort(ex);
                // Always dispose of the async result for cleanup purposes
                operationAsyncResult.Dispose();
                // Propagate the exception
                throw;
            }
            // If the operation completed, then complete the async result
            if (completed)
            {
                CompleteAsyncOperationExecution(operationAsyncResult, hasNoCurrentExceptions);
            }
        }
        private void SubOperationCompletedCallback(IAsyncResult asyncResult)
        {
            if (asyncResult != null)
            {
                var operationAsyncResult = asyncResult.AsyncState as WrapperOperationAsyncResult;
                if (operationAsyncResult != null)
                {
                    // Finish the asynchronous operation that waits for the execution's sub-operation to complete
                    FinishAsyncOperationExecutionAttempt(operationAsyncResult, asyncResult);
                }
            }
        }
        private void FinishAsyncOperationExecutionAttempt(WrapperOperationAsyncResult operationAsyncResult,
            IAsyncResult asyncResult)
        {
            bool completed;
            bool hasNoCurrentExceptions;
            try
            {
                // Finish the asynchronous operation that waits for the execution's sub-operation to complete
                Exception exception;
                Operation subOperation = SubOperation;
                OperationUtility.FinishSubOperationExecution(operationAsyncResult.TransactionContext, subOperation,
                    asyncResult, out exception);
                // Complete the asynchronous part of the operation that waits for the sub-operation to complete
                completed = CompleteAsyncOperationExecutionPart(operationAsyncResult, asyncResult.CompletedSynchronously, exception, out hasNoCurrentExceptions);
            }
            catch (Exception ex)
            {
                // Cancel the transaction context in order to cancel sub-operation executions
                operationAsyncResult.TransactionContext.Abort(ex);
                // Always dispose of the async result for cleanup purposes
                operationAsyncResult.Dispose();
                // Propagate the exception
                throw;
            }
            // If the operation completed, then complete the async result
            if (completed)
            {
                CompleteAsyncOperationExecution(operationAsyncResult, hasNoCurrentExceptions);
            }
        }
        private bool CompleteAsyncOperationExecutionPart(WrapperOperationAsyncResult operationAsyncResult,
            bool completedSynchronously, Exception exception, out bool hasNoCurrentExceptions)
        {
            // Complete the async operation and determine if this is the final async piece of work to be done
            int partialCompleteParts = operationAsyncResult.PartialComplete(completedSynchronously, exception);
            // Each attempt adds three parts: initiating, completing and waiting. A remainder of 2
            // means the attempt just finished, e.g. 5 parts is the second attempt finishing with
            // one earlier attempt done.
            int part = partialCompleteParts % ExecutionParts;
            bool completed = part == FinishingStatus;
            // Synchronously complete the operation only if the status was finishing and was able to change to completed
            if (completed)
            {
                // Transition from executing to finishing
                operationAsyncResult.ChangeStatus(FinishingStatus, ExecutingStatus);
                // Evaluate the current attempt to find the retry count
                int exceptionCount = partialCompleteParts / ExecutionParts;
                // Exceptions hold one entry per failed attempt, so if there are no more entries
                // than closed attempts, this attempt did not fail.
                hasNoCurrentExceptions = exceptionCount >= operationAsyncResult.Exceptions.Count;
                if (hasNoCurrentExceptions)
                {
                    // Complete the transaction context
                    Exception transactionException;
                    OperationUtility.CompleteTransactionContext(operationAsyncResult.TransactionContext,
                                                                out transactionException);
                    // Capture a possible transaction exception
                    operationAsyncResult.PartialComplete(true, transactionException);
                    // Reset the status to completed
                    hasNoCurrentExceptions = transactionException == null;
                    operationAsyncResult.ChangeStatus(CompletedStatus);
                    // Signal that the async operation is now truly complete
                    completed = true;
                }
                else
                {
                    // Complete the execution part since retrying with wait is really still part of the operation
                    operationAsyncResult.PartialComplete(true, null);
                    // Determine if the operation has already failed
                    int nextExceptionCount = exceptionCount + 1;
                    bool isOperationFailed = IsOperationFailed(nextExceptionCount,
                        operationAsyncResult.Exceptions[nextExceptionCount - 1]);
                    if (isOperationFailed)
                    {
                        // Reset the status to completed
                        operationAsyncResult.ChangeStatus(CompletedStatus);
                        // Signal that the async operation is now truly complete
                        completed = true;
                    }
                    else
                    {
                        // Transition to waiting, to signal that the retry wait is pending
                        int previousStatus = operationAsyncResult.ChangeStatus(WaitingStatus, FinishingStatus);
                        // Cancel happened while the attempt was finishing; no retry is scheduled
                        // and the waiting part is closed so the operation can end.
                        if (previousStatus == CanceledStatus)
                        {
                            // Partially complete to close out the remainder of the retry interval
                            ForceCancelOperationExecution(operationAsyncResult, true);
                            // Signal that the async operation is now complete since it must have been canceled
                            completed = true;
                        }
                        else
                        {
                            // Trace information about the retried operation
                            TraceUtility.Trace.TraceEvent(TraceEventType.Warning, EventIds.OperationRetried,
                                GarvaNia.EnterpriseLibrary.Properties.Resources.OperationRetried);
                            // Reset the member async results so the cancel can cancel new sub-operation executions
                            operationAsyncResult.SubOperationAsyncResults.Clear();
                            // Determine the interval to wait before retrying
                            TimeSpan retryInterval = DetermineRetryInterval(nextExceptionCount);
                            // Schedule the retry to occur after the wait period has elapsed
                            ScheduleRetry(operationAsyncResult, retryInterval);
                            // Signal that the async operation is not complete since quiescing is taking place
                            completed = false;
                        }
                    }
                }
            }
            else
            {
                // Not the last part of the attempt, so there is no failure to report yet.
                hasNoCurrentExceptions = true;
            }
            return completed;
        }
        private void ScheduleRetry(WrapperOperationAsyncResult operationAsyncResult, TimeSpan retryInterval)
        {
            // Schedule the retry on the operation async result, which allows the retry wait to be canceled from an outside source
            operationAsyncResult.ScheduleAction(RetryWaitExpiredCallback, retryInterval);
        }
        private void RetryWaitExpiredCallback(WrapperOperationAsyncResult operationAsyncResult)
        {
            if (operationAsyncResult != null)
            {
                // Only start a new retry attempt if the async result wasn't previously canceled
                int previousStatus = operationAsyncResult.ChangeStatus(StartingStatus, WaitingStatus);
                if (previousStatus == WaitingStatus)
                {
                    // Start a new async execution attempt
                    StartAsyncOperationExecutionAttempt(operationAsyncResult, false);
                }
            }
        }
        private void ConcludeOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // Wait for the operation to complete
            OperationUtility.WaitForAsyncOperation(operationAsyncResult);
            // Dispose of the necessary resources now that the operation execution is guaranteed to complete
            operationAsyncResult.TransactionContext.Dispose();
            // Store the exception count now that the execution is complete. Every failed attempt
            // adds one exception, and so does a failed transaction completion, so this is the
            // number of failures.
            _exceptionCount = operationAsyncResult.Exceptions.Count;
            // Dispose of the asynchronous result for cleanup purposes
            operationAsyncResult.Dispose();
            // Throw an exception if one or more exceptions occurred during the execution
            OperationUtility.ThrowAggregateException(operationAsyncResult);
        }
        private void CancelOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // Cancel the retry timer
            operationAsyncResult.CancelAction();
            // The status before the change decides the path; Starting, Finishing and Completed
            // need no action here because the attempt code sees the Canceled status.
            switch (operationAsyncResult.ChangeStatus(CanceledStatus))
            {
                case ExecutingStatus:
                    // Cancel all executions
                    NormalCancelOperationExecution(operationAsyncResult);
                    break;
                case WaitingStatus:
                    // Special case where the retry is in a retry interval wait and the operation state must be
                    // partially completed in order to avoid a deadlock; note that the partial complete could also
                    // cause the entire operation to be concluded as well
                    ForceCancelOperationExecution(operationAsyncResult, false);
                    // While waiting there is no sub-operation callback to finish the run, so the
                    // cancel path has to complete the async result.
                    CompleteAsyncOperationExecution(operationAsyncResult, false);
                    break;
            }
        }
        private void NormalCancelOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // Cancel the pending execution
            Operation subOperation = SubOperation;
            IList<Operation> subOperations = new Operation[] {subOperation};
            OperationUtility.CancelSubOperationExecutions(subOperations, operationAsyncResult.SubOperationAsyncResults);
        }
        /// <summary>
        /// Fails when the attempt limit is reached or the policy refuses the exception; with a
        /// limit of 1 the first failure always ends the run.
        /// </summary>
        private bool IsOperationFailed(int exceptionCount, Exception exception)
        {
            // Determine if exception count reached the limit or the exception can not be retried
            return exceptionCount >= ExceptionLimit || !RetryPolicy.ShouldPerformRetry(exception);
        }
        private TimeSpan DetermineRetryInterval(int exceptionCount)
        {
            // Determine the amount of time to wait before starting the first or a subsequent retry attempt
            return (exceptionCount == 1) ? InitialRetryInterval : SubsequentRetryInterval;
        }
    }
}
