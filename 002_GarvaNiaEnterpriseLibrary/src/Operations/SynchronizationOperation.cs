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
    /// Represents an <see cref="Operation"/> wrapper that is used to synchronize usage of another
    /// subordinate <see cref="Operation"/>.
    /// </summary>
    /// <remarks>
    /// <para>The callback of an asynchronous execution is called through the synchronization context
    /// held by the asynchronous result, so that it runs within that context.</para>
    /// </remarks>
    public class SynchronizationOperation : Operation
    {
        // The two parts progress by the synchronous initiation and the completed asynchronous call by the subordinate operation.
        private const int ExecutionParts = 2;

        // Member variables for safe storage and access.
        private Operation _subOperation;

        /// <summary>
        /// Initializes an instance of the <see cref="SynchronizationOperation"/> class.
        /// </summary>
        /// <param name="subOperation">Operation to be executed.</param>
        /// <exception cref="ArgumentNullException"><paramref name="subOperation"/> is <see langword="null"/>.</exception>
        public SynchronizationOperation(Operation subOperation)
        {
            if (subOperation == null)
            {
                throw new ArgumentNullException("subOperation", Resources.NullSubOperation);
            }

            // Unlike TimeoutOperation, this wrapper keeps no status: completion is counted only
            // through the two partial parts.
            _subOperation = subOperation;
        }

        /// <summary>
        /// Gets the operation to be protected by the <see cref="SynchronizationOperation"/>.
        /// </summary>
        /// <value>
        /// An <see cref="Operation"/> object wrapped by this class.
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

            // The synchronous path runs directly on the caller's thread, so it does not use the
            // synchronization context.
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
        /// Initiates the execution of the operation.
        /// </summary>
        /// <param name="callback">A <see cref="AsyncCallback"/> delegate that references the method to invoke when the asynchronous execution is complete.
        /// Specify a null reference to disable the callback on execution completion.</param>
        /// <param name="state">A user-provided value containing any application specific data that is necessary to save for the completion callback.</param>
        /// <returns>
        /// A reference that represents the asynchronously executed operation.
        /// The intent is for this reference to be used with the <see cref="EndExecute(IAsyncResult)"/> call
        /// at a later time.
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
        /// </remarks>
        /// <exception cref="ObjectDisposedException">The wrapper has been disposed.</exception>
        public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
        {
            ValidateNotDisposed();

            // Asynchronously execution result object is allocated.
            SynchronizationOperationAsyncResult operationAsyncResult = new SynchronizationOperationAsyncResult(callback, state, this);

            // Initiates or continues the asynchronous execution.
            InitiateOperationExecution(operationAsyncResult);

            // Returns references to the asynchronous result to allow polling, waiting and auto-dispose.
            return operationAsyncResult;
        }

        /// <summary>
        /// Concludes the execution of the operation started with the <see cref="BeginExecute(AsyncCallback,Object)"/> call.
        /// </summary>
        /// <param name="asyncResult">A reference to the outstanding asynchronous operation.</param>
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
            SynchronizationOperationAsyncResult operationAsyncResult = OperationUtility.GetAsyncResult<SynchronizationOperationAsyncResult>(asyncResult, this);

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
            SynchronizationOperationAsyncResult operationAsyncResult = OperationUtility.GetAsyncResult<SynchronizationOperationAsyncResult>(asyncResult, this);

            // Cancel operation execution while asynchronous operation execution is in progress.
            CancelOperationExecution(operationAsyncResult);
        }

        /// <summary>
        /// Creates a new instance that is logically equivalent to this instance.
        /// </summary>
        /// <returns>
        /// A new instance of a class implementing <see cref="Operation"/> that is cloned from this instance.
        /// </returns>
        public override Operation Clone()
        {
            Operation subOperation = SubOperation;

            return new SynchronizationOperation(subOperation.Clone());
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
                // The atomic swap means only one caller ever disposes the sub-operation, and only
                // on the Dispose path, never from the finalizer.
                Operation operation = Interlocked.Exchange(ref _subOperation, null);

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
        private static bool CompleteAsyncOperationExecutionPart(SynchronizationOperationAsyncResult operationAsyncResult, bool completedSynchronously, Exception exception)
        {
            // Register the action of the thread completing the asynchronous execution to allow for global
            // or otherwise conclusion of operation.
            int partials = operationAsyncResult.PartialComplete(completedSynchronously, exception);

            // When both parts have completed.
            bool isComplete = (partials >= ExecutionParts);

            // Tested with >= because the transaction completion below adds a further partial
            // beyond the two parts.
            if (isComplete)
            {
                // Signaled when both have completed
                if (operationAsyncResult.Exceptions.Count == 0)
                {
                    Exception transactionContextException;

                    // The transaction is completed only when no part failed. If completing it
                    // fails, that exception is added to Exceptions, so the operation completes as
                    // failed.
                    OperationUtility.CompleteTransactionContext(operationAsyncResult.TransactionContext, out transactionContextException);
                    operationAsyncResult.PartialComplete(true, transactionContextException);
                }
            }

            return isComplete;
        }

        // Completes the conclusion phase after last completed asynchronous execution part.
        private static void CompleteAsyncOperationExecution(SynchronizationOperationAsyncResult operationAsyncResult)
        {
            // Signal the completion of the operation.
            operationAsyncResult.SynchronizationContext.OperationCompleted();

            bool succeeded = (operationAsyncResult.Exceptions.Count == 0);

            // Complete the execution on this thread, so that an EndExecute that waits on the
            // context's own thread is released.
            operationAsyncResult.Complete(succeeded);

            // Have the original synchronization context call the callback.
            operationAsyncResult.SynchronizationContext.Send(CompleteWithSynchronizationContext, operationAsyncResult);
        }

        // Invoked using the synchronization context of the outer asynchronous call.
        private static void CompleteWithSynchronizationContext(object state)
        {
            SynchronizationOperationAsyncResult operationAsyncResult = state as SynchronizationOperationAsyncResult;

            // The state is checked rather than cast, because Send passes it through as a plain
            // object.
            if (operationAsyncResult != null && operationAsyncResult.CompletionCallback != null)
            {
                // Calls the callback that was provided.
                operationAsyncResult.CompletionCallback(operationAsyncResult);
            }
        }

        // Performs final completion of the asynchronous execution and frees the used resources.
        private static void ConcludeOperationExecution(SynchronizationOperationAsyncResult operationAsyncResult)
        {
            // If the operation has not been completed, waits until it has completed.
            OperationUtility.WaitForAsyncOperation(operationAsyncResult);

            // Release all of the object held by the operation execution.
            operationAsyncResult.TransactionContext.Dispose();

            // The result is disposed before its exceptions are thrown. ThrowSingleException reads
            // only the exception collection that was already gathered.
            operationAsyncResult.Dispose();

            // Throws an exception if one was queued while executing.
            OperationUtility.ThrowSingleException(operationAsyncResult);
        }

        // Performs the actual execution of the operation and mapping the results to the appropriate parameters.
        private void PerformOperationExecution(TransactionContext transactionContext)
        {
            Operation subOperation = SubOperation;

            // The synchronous path simply delegates and then completes the transaction. It never
            // throws an exception captured from a completion callback.
            OperationUtility.ExecuteSubOperation(transactionContext, subOperation);

            OperationUtility.CompleteTransactionContext(transactionContext);
        }

        // Initiates the asynchronous execution of the sub-operation and updates the status of the execution.
        private void InitiateOperationExecution(SynchronizationOperationAsyncResult operationAsyncResult)
        {
            bool completed;

            try
            {
                // Initiate the asynchronous execution of the underlying operation.
                Operation subOperation = SubOperation;

                IAsyncResult asyncResult = OperationUtility.StartSubOperationExecution(operationAsyncResult.TransactionContext,
                    subOperation, SubOperationCompletedCallback, operationAsyncResult);

                // The sub-result is recorded before the part is counted, so Cancel can always find
                // it once BeginExecute has returned.
                operationAsyncResult.SubOperationAsyncResults.Add(asyncResult);

                // Notifies the synchronization context that an asynchronous operation has started.
                operationAsyncResult.SynchronizationContext.OperationStarted();

                // Registers that our part of the asynchronous execution was completed synchronously.
                completed = CompleteAsyncOperationExecutionPart(operationAsyncResult, true, null);
            }
            catch (Exception ex)
            {
                // Stops any further execution of the underlying operation.
                operationAsyncResult.TransactionContext.Abort(ex);

                // The caller never gets the result back to pass to EndExecute, so it and its
                // transaction context are released here.
                operationAsyncResult.TransactionContext.Dispose();
                operationAsyncResult.Dispose();
                throw;
            }

            if (completed)
            {
                // Finalize the execution immediately if the complete asynchronous execution completed.
                CompleteAsyncOperationExecution(operationAsyncResult);
            }
        }

        // Called when the sub-operation execution completes.
        private void SubOperationCompletedCallback(IAsyncResult asyncResult)
        {
            if (asyncResult != null)
            {
                SynchronizationOperationAsyncResult operationAsyncResult = asyncResult.AsyncState as SynchronizationOperationAsyncResult;

                if (operationAsyncResult != null)
                {
                    FinishAsyncOperationExecution(operationAsyncResult, asyncResult);
                }
            }
        }

        // Completes the asynchronous execution of the operation for the provided status.
        private void FinishAsyncOperationExecution(SynchronizationOperationAsyncResult operationAsyncResult, IAsyncResult asyncResult)
        {
            bool completed;

            try
            {
                Operation subOperation = SubOperation;

                Exception operationException;

                OperationUtility.FinishSubOperationExecution(operationAsyncResult.TransactionContext, subOperation,
                    asyncResult, out operationException);

                // Registers that our part of the asynchronous execution was completed.
                completed = CompleteAsyncOperationExecutionPart(operationAsyncResult,
                    asyncResult.CompletedSynchronously, operationException);
            }
            catch (Exception ex)
            {
                operationAsyncResult.TransactionContext.Abort(ex);
                // Disposed here because the exception escapes into the sub-operation's callback
                // thread, and no EndExecute will follow for this result.
                operationAsyncResult.Dispose();

                throw;
            }

            if (completed)
            {
                // Finalize the execution immediately if the complete asynchronous execution completed.
                CompleteAsyncOperationExecution(operationAsyncResult);
            }
        }

        // Cancels the execution of the operation for the provided status.
        private void CancelOperationExecution(SynchronizationOperationAsyncResult operationAsyncResult)
        {
            Operation subOperation = SubOperation;

            IList<Operation> subOperationList = new Operation[] { subOperation };

            // There is no status check, so every recorded sub-result is handed to the cancel,
            // whether it has finished or not.
            OperationUtility.CancelSubOperationExecutions(subOperationList,
                operationAsyncResult.SubOperationAsyncResults);
        }
    }
}
