using System;
using System.Collections.Generic;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Operations;
using GarvaNia.EnterpriseLibrary.Threading;
using GarvaNia.EnterpriseLibrary.Transactions;
namespace GarvaNia.EnterpriseLibrary.Operations
{
    /// <summary>
    /// An operation that performs an number of sub-operations in parallel.
    /// </summary>
    /// <threadsafety static="true" instance="false" />
    public class ParallelOperation : Operation
    {
        // Constant
        /// <summary>
        /// The number of parts that make up the operation execution processing. The parts are: (1) initiating and
        /// (2) completing.
        /// </summary>
        private const int ExecutionParts = 2;
        // Member Variables
        private IList<Operation> _subOperations;
        // Constructors
        /// <summary>
        /// Initializes an instance of the <see cref="ParallelOperation" /> class.
        /// </summary>
        /// <param name="subOperations">The sub-operations.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="subOperations" /> is <see langword="null" />.</exception>
        /// <exception cref="System.ArgumentException">One of the sub-operations is <see langword="null" />.</exception>
        public ParallelOperation(params Operation[] subOperations)
            : this((IList<Operation>)subOperations)
        {
        }
        /// <summary>
        /// Initializes an instance of the <see cref="ParallelOperation" /> class.
        /// </summary>
        /// <param name="subOperations">The sub-operations.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="subOperations" /> is <see langword="null" />.</exception>
        /// <exception cref="System.ArgumentException">One of the sub-operations is <see langword="null" />.</exception>
        public ParallelOperation(IList<Operation> subOperations)
        {
            // Empty collections are allowed and complete at once with no sub-operations started.
            if (subOperations == null)
            {
                throw new ArgumentNullException("subOperations",
                    GarvaNia.EnterpriseLibrary.Properties.Resources.NullSubOperationsCollection);
            }
            foreach (Operation subOperation in subOperations)
            {
                if (subOperation == null)
                {
                    throw new ArgumentException(
                        GarvaNia.EnterpriseLibrary.Properties.Resources.NullItemInSubOperationsCollection,
                        "subOperations");
                }
            }
            // The caller's list is stored, not copied; changing it later changes what runs and
            // what gets disposed.
            _subOperations = subOperations;
        }
        // Protected Properties
        /// <summary>
        /// Gets the collection of sub-operations.
        /// </summary>
        /// <value>The sub-operations collection.</value>
        protected virtual IList<Operation> SubOperations
        {
            get
            {
                IList<Operation> subOperations = _subOperations;
                if (subOperations == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return subOperations;
            }
        }
        // Public Methods
        /// <summary>
        /// Executes all sub-operations in parallel and blocks until all of them have completed.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        /// <exception cref="System.OperationCanceledException">The current operation was canceled.</exception>
        /// <exception cref="GarvaNia.EnterpriseLibrary.Threading.AggregateException">One or more exceptions occurred during execution.</exception>
        /// <remarks>
        /// <para>If an exception occurs on the current thread, the operation will be synchronously canceled before the
        /// exception is allowed to propagate.</para>
        /// </remarks>
        public override void Execute()
        {
            IList<Operation> subOperations = SubOperations;
            // Create the operation status; not include the execution processing by the current thread, because the current
            // thread blocks until all of the parallel work is done and the status must contain exceptions that occurred in multiple
            // threads
            var operationAsyncResult = new WrapperOperationAsyncResult(null, null, this, subOperations.Count);
            // Start executing the sub-operations
            InitiateOperationExecution(operationAsyncResult);
            // Complete the async result and block until the execution has completed
            ConcludeOperationExecution(operationAsyncResult);
        }
        /// <summary>
        /// Initiates the asynchronous execution of the operation using an instance of a class that implements the
        /// <see cref="System.IAsyncResult" /> interface to represent the asynchronous operation's status.
        /// </summary>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other
        /// requests.</param>
        /// <returns>An <see cref="System.IAsyncResult" /> object that represents the status of the operation execution.</returns>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        /// <exception cref="System.InvalidOperationException">A failure occurs starting an underlying asynchronous operation.</exception>
        public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
        {
            IList<Operation> subOperations = SubOperations;
            // Create the operation status
            var operationAsyncResult = new WrapperOperationAsyncResult(callback, state, this, subOperations.Count);
            // Start executing the sub-operations
            InitiateOperationExecution(operationAsyncResult);
            return operationAsyncResult;
        }
        /// <summary>
        /// Waits for all sub-operations from an asynchronous execution to complete then releases all resources used by
        /// the operation.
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
            IList<Operation> subOperations = SubOperations;
            // Clones keep the same order as the originals.
            var subOperationClones = new Operation[subOperations.Count];
            int i = 0;
            foreach (Operation subOperation in subOperations)
            {
                subOperationClones[i] = subOperation.Clone();
                ++i;
            }
            return new ParallelOperation(subOperationClones);
        }
        /// <summary>
        /// Finds the first operation that is assignable to the specified operation type.
        /// </summary>
        /// <typeparam name="T">The type of operation to locate.</typeparam>
        /// <returns>The operation instance, or <see langword="null" /> if an operation of the specified type could not be
        /// found.</returns>
        public override T FindOperation<T>()
        {
            IList<Operation> subOperations = SubOperations;
            T match = base.FindOperation<T>();
            if (match == null)
            {
                foreach (Operation subOperation in subOperations)
                {
                    match = subOperation.FindOperation<T>();
                    if (match != null)
                    {
                        break;
                    }
                }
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
            IList<Operation> subOperations = SubOperations;
            IList<T> thisMatches = base.FindAllOperations<T>();
            // Copied into a new list so that adding sub-operation matches never changes the base
            // result.
            var matches = new List<T>(thisMatches);
            foreach (Operation subOperation in subOperations)
            {
                IList<T> subOperationMatches = subOperation.FindAllOperations<T>();
                matches.AddRange(subOperationMatches);
            }
            return matches;
        }
        // Protected Methods
        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="ParallelOperation" /> class.
        /// </summary>
        /// <param name="disposing"><see langword="true" /> if both managed and native resources should be disposed;
        /// otherwise, <see langword="false" /> if only native resources should be disposed.</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // The exchange makes sure only one caller disposes the sub-operations when Dispose
                // runs more than once or at the same time.
                IList<Operation> subOperations = Interlocked.Exchange(ref _subOperations, null);
                if (disposing && subOperations != null)
                {
                    foreach (Operation subOperation in subOperations)
                    {
                        // Checked again because the stored list can be changed after the
                        // constructor validated it.
                        if (subOperation != null)
                        {
                            subOperation.Dispose();
                        }
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        // Private Methods
        private static void CompleteAsyncOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // Complete the async operation execution, which will unblock the async result in order to wait for
            // the state to complete
            bool hasNoCurrentExceptions = operationAsyncResult.Exceptions.Count == 0;
            operationAsyncResult.Complete(hasNoCurrentExceptions);
        }
        private static void ConcludeOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // Wait for the async part to complete and all sub-operations to end
            OperationUtility.WaitForAsyncOperation(operationAsyncResult);
            // Dispose of the necessary resources, which are guaranteed complete when the entire asynchronous operation
            // completes
            operationAsyncResult.TransactionContext.Dispose();
            operationAsyncResult.Dispose();
            // Throw an exception if one or more exceptions occurred during the execution
            OperationUtility.ThrowAggregateException(operationAsyncResult);
        }
        private void InitiateOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            bool completed;
            try
            {
                // Consider the operation completed if there are no sub-operations to start
                completed = true;
                // Start all of the sub-operations simultaneously, not waiting for a sub-operation to complete before
                // starting the next sub-operation
                IList<Operation> subOperations = SubOperations;
                int subOperationCount = subOperations.Count;
                // With no sub-operations, completed stays true and the result is completed at
                // once.
                if (subOperationCount > 0)
                {
                    // Create the callback only once instead of once for each loop iteration
                    AsyncCallback subOperationCompletedCallback = SubOperationCompletedCallback;
                    // Start all of the asynchronous sub-operations simultaneously
                    ParallelOperationTarget parallelOperationTarget;
                    Exception exception;
                    IAsyncResult subOperationAsyncResult;
                    foreach (Operation subOperation in subOperations)
                    {
                        // Create the sub-operation state object to use to track and finish the sub-operations
                        parallelOperationTarget = new ParallelOperationTarget(operationAsyncResult, subOperation);
                        // Start executing the sub-operations
                        subOperationAsyncResult = OperationUtility.StartSubOperationExecution(operationAsyncResult.TransactionContext,
                                                                                    subOperation,
                                                                                    subOperationCompletedCallback, parallelOperationTarget,
                                                                                    out exception);
                        // Add the sub-operation's async result with the ability to cancel while in scope
                        operationAsyncResult.SubOperationAsyncResults.Add(subOperationAsyncResult);
                        // Complete the asynchronous part of the operation that initiated the execution
                        completed = CompleteAsyncOperationExecutionPart(operationAsyncResult, true, null);
                        // Check if an exception occurred while starting the sub-operation asynchronous execution
                        if (exception != null)
                        {
                            // Complete the asynchronous part of the operation that initiated the execution with the exception
                            completed |= CompleteAsyncOperationExecutionPart(operationAsyncResult, true, exception);
                        }
                    }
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
            // Complete the async result if all parallel operations finished
            if (completed)
            {
                CompleteAsyncOperationExecution(operationAsyncResult);
            }
        }
        private void SubOperationCompletedCallback(IAsyncResult asyncResult)
        {
            if (asyncResult != null)
            {
                // Check that the class really is the expected class, which would only be false if some other
                // component or the user created their own classes that were non-conforming
                var parallelOperationTarget = asyncResult.AsyncState as ParallelOperationTarget;
                if (parallelOperationTarget != null)
                {
                    // Extract the operation async result and sub-operation
                    WrapperOperationAsyncResult operationAsyncResult = parallelOperationTarget.AsyncResult;
                    // Finish the asynchronous execution part of the operation
                    FinishAsyncOperationExecutionPart(operationAsyncResult, parallelOperationTarget.SubOperation, asyncResult);
                }
            }
        }
        private void FinishAsyncOperationExecutionPart(WrapperOperationAsyncResult operationAsyncResult, Operation subOperation,
            IAsyncResult asyncResult)
        {
            bool completed;
            try
            {
                // Finish the asynchronous execution of the sub-operation
                Exception exception;
                OperationUtility.FinishSubOperationExecution(operationAsyncResult.TransactionContext, subOperation, asyncResult,
                    out exception);
                // Complete the asynchronous part of the finishing the sub-operation execution
                completed = CompleteAsyncOperationExecutionPart(operationAsyncResult, asyncResult.CompletedSynchronously,
                    exception);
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
            // Complete the async result if all parallel operations finished
            if (completed)
            {
                CompleteAsyncOperationExecution(operationAsyncResult);
            }
        }
        private bool CompleteAsyncOperationExecutionPart(WrapperOperationAsyncResult operationAsyncResult,
            bool completedSynchronously, Exception exception)
        {
            IList<Operation> subOperations = SubOperations;
            // Complete the async operation and determine if this is the final async work to be done
            int partialCompleteParts = operationAsyncResult.PartialComplete(completedSynchronously, exception);
            // Each sub-operation adds two parts, initiating and completing; for 3 sub-operations
            // the run is complete at 6 parts.
            int completeCount = partialCompleteParts / ExecutionParts;
            // Zero sub-operations are complete at once since 0 >= 0.
            bool completed = completeCount >= subOperations.Count;
            // Complete the transaction context if no exceptions were found in any of the sub-operation executions
            if (completed)
            {
                // NOTE: The entire operation completes even if one parallel operation throws an exception.
                bool hasNoCurrentExceptions = operationAsyncResult.Exceptions.Count == 0;
                if (hasNoCurrentExceptions)
                {
                    // Complete the transaction context
                    Exception exceptionOnComplete;
                    OperationUtility.CompleteTransactionContext(operationAsyncResult.TransactionContext, out exceptionOnComplete);
                    // Capture a possible transaction exception
                    operationAsyncResult.PartialComplete(true, exceptionOnComplete);
                }
            }
            return completed;
        }
        private void CancelOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            IList<Operation> subOperations = SubOperations;
            OperationUtility.CancelSubOperationExecutions(subOperations, operationAsyncResult.SubOperationAsyncResults);
        }
    }
}
