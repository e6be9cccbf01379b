/*
 * Runs one sub-operation inside a transaction context chosen by TransactionOption. The context may
 * be a dependent clone of the ambient transaction, a new committable transaction, an empty
 * context, or a suppressed one. Execute creates the context, escalates it when asked, runs and
 * completes the sub-operation, and always disposes the context. The asynchronous path counts
 * completion parts on a WrapperOperationAsyncResult. Starting the run and the sub-operation's
 * callback are parts one and two. If both succeed, completion of the transaction is started, and
 * starting it and its callback are parts three and four. Every asynchronous step aborts the
 * context and disposes the result on an unexpected exception. EndExecute waits, disposes both and
 * rethrows the single recorded exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Transactions;
using GarvaNia.EnterpriseLibrary.Properties;
using GarvaNia.EnterpriseLibrary.Transactions;

namespace GarvaNia.EnterpriseLibrary.Operations
{
    public class TransactionOperation : Operation
    {
        /// <summary>
        /// Two parts for starting and finishing the sub-operation, plus two for starting and
        /// finishing transaction completion, giving 4.
        /// </summary>
        private const int ExecutionParts = 2 + 2;

        /// <summary>
        /// Fixed at construction. Timeout, isolation level and escalation can still be changed
        /// through their properties.
        /// </summary>
        private readonly TransactionOption _transactionOption;
        private Operation _subOperation;
        private TimeSpan _timeout;
        private IsolationLevel _isolationLevel;
        private TransactionEscalation _transactionEscalation;

        public TransactionOperation(Operation subOperation)
            : this(subOperation, TransactionOption.Create, TimeSpan.Zero, IsolationLevel.Unspecified, TransactionEscalation.Automatic)
        {
        }

        public TransactionOperation(Operation subOperation, TransactionOption transactionOption)
            : this(subOperation, transactionOption, TimeSpan.Zero, IsolationLevel.Unspecified, TransactionEscalation.Automatic)
        {
        }

        public TransactionOperation(Operation subOperation, TransactionOption transactionOption, TimeSpan timeout)
            : this(subOperation, transactionOption, timeout, IsolationLevel.Unspecified, TransactionEscalation.Automatic)
        {
        }

        public TransactionOperation(Operation subOperation, TransactionOption transactionOption, TimeSpan timeout, IsolationLevel isolationLevel)
            : this(subOperation, transactionOption, timeout, isolationLevel, TransactionEscalation.Automatic)
        {
        }

        public TransactionOperation(Operation subOperation, TransactionOption transactionOption, TimeSpan timeout, IsolationLevel isolationLevel, TransactionEscalation transactionEscalation)
        {
            if (subOperation == null)
            {
                throw new ArgumentNullException("subOperation", Resources.NullSubOperation);
            }

            // The range check treats the valid options as the values lying between Allow and
            // Suppress; the escalation check below works the same way.
            if (transactionOption < TransactionOption.Allow || transactionOption > TransactionOption.Suppress)
            {
                throw new ArgumentOutOfRangeException("transactionOption", Resources.InvalidTransactionOption);
            }

            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentException(Resources.NegativeTimeout, "timeout");
            }

            if (transactionEscalation < TransactionEscalation.Automatic || transactionEscalation > TransactionEscalation.Immediate)
            {
                throw new ArgumentOutOfRangeException("transactionEscalation", Resources.InvalidTransactionEscalation);
            }

            _subOperation = subOperation;
            _transactionOption = transactionOption;
            _timeout = timeout;
            // The isolation level is not validated here. For a dependent context it is compared
            // against the parent transaction later.
            _isolationLevel = isolationLevel;
            _transactionEscalation = transactionEscalation;
        }

        public virtual TransactionOption TransactionOption
        {
            get { return _transactionOption; }
        }

        public virtual TimeSpan Timeout
        {
            get { return _timeout; }
            set
            {
                if (value < TimeSpan.Zero)
                {
                    throw new ArgumentException(Resources.NegativeTimeout, "value");
                }

                _timeout = value;
            }
        }

        public virtual IsolationLevel IsolationLevel
        {
            get { return _isolationLevel; }
            set { _isolationLevel = value; }
        }

        public virtual TransactionEscalation TransactionEscalation
        {
            get { return _transactionEscalation; }
            set
            {
                if (value < TransactionEscalation.Automatic || value > TransactionEscalation.Immediate)
                {
                    throw new ArgumentOutOfRangeException("value", Resources.InvalidTransactionEscalation);
                }

                _transactionEscalation = value;
            }
        }

        protected virtual Operation SubOperation
        {
            get
            {
                Operation subOperation = _subOperation;
                if (subOperation == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return subOperation;
            }
        }

        public override void Execute()
        {
            ValidateNotDisposed();

            // The context is created before the try block, so if creating it fails there is
            // nothing to dispose.
            TransactionContext transactionContext = CreateTransactionContext();
            try
            {
                PerformOperationExecution(transactionContext);
            }
            finally
            {
                transactionContext.Dispose();
            }
        }

        public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
        {
            ValidateNotDisposed();

            TransactionContext transactionContext = CreateTransactionContext();
            // The result owns the context from here on. It is released either by EndExecute or by
            // the abort-and-dispose path of a failing step.
            var operationAsyncResult = new WrapperOperationAsyncResult(callback, state, this, transactionContext, 1);

            // If starting fails, InitiateOperationExecution has already aborted the context and
            // disposed the result before the exception reaches the caller.
            InitiateOperationExecution(operationAsyncResult);

            return operationAsyncResult;
        }

        public override void EndExecute(IAsyncResult asyncResult)
        {
            ValidateNotDisposed();

            WrapperOperationAsyncResult operationAsyncResult = OperationUtility.GetAsyncResult<WrapperOperationAsyncResult>(asyncResult, this);
            ConcludeOperationExecution(operationAsyncResult);
        }

        public override void Cancel(IAsyncResult asyncResult)
        {
            ValidateNotDisposed();

            WrapperOperationAsyncResult operationAsyncResult = OperationUtility.GetAsyncResult<WrapperOperationAsyncResult>(asyncResult, this);
            CancelOperationExecution(operationAsyncResult);
        }

        public override Operation Clone()
        {
            Operation subOperation = SubOperation;

            // The sub-operation is copied with its own Clone, which throws NotSupportedException
            // when it does not override Clone. The current settings are carried over to the copy.
            return new TransactionOperation(subOperation.Clone(), TransactionOption, Timeout, IsolationLevel, TransactionEscalation);
        }

        public override T FindOperation<T>()
        {
            Operation subOperation = SubOperation;

            // This instance takes precedence, and the sub-operation is searched only when this is
            // not a T.
            T operation = base.FindOperation<T>();
            if (operation == null)
            {
                operation = subOperation.FindOperation<T>();
            }

            return operation;
        }

        public override IList<T> FindAllOperations<T>()
        {
            Operation subOperation = SubOperation;

            IList<T> operations = base.FindAllOperations<T>();
            IList<T> subOperations = subOperation.FindAllOperations<T>();

            // This instance's matches come first, followed by the sub-operation's. For example, if
            // this is a T and the sub-operation returns 2 matches, the array holds 3 items with
            // this one at index 0.
            var composedOperations = new T[operations.Count + subOperations.Count];
            operations.CopyTo(composedOperations, 0);
            subOperations.CopyTo(composedOperations, operations.Count);

            return composedOperations;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Same hand-off pattern as for the command: only the first Dispose gets the
                // sub-operation back and disposes it.
                Operation subOperation = Interlocked.Exchange(ref _subOperation, null);
                if (disposing && subOperation != null)
                {
                    subOperation.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private static void CompleteAsyncOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // Success is decided only by whether any exception was recorded across the parts.
            bool succeeded = operationAsyncResult.Exceptions.Count == 0;
            operationAsyncResult.Complete(succeeded);
        }

        private static void ConcludeOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            // The context and the result are released before any recorded exception is rethrown,
            // so they are freed on failure too.
            OperationUtility.WaitForAsyncOperation(operationAsyncResult);

            operationAsyncResult.TransactionContext.Dispose();
            operationAsyncResult.Dispose();

            OperationUtility.ThrowSingleException(operationAsyncResult);
        }

        private TransactionContext CreateTransactionContext()
        {
            TransactionContext transactionContext;

            switch (TransactionOption)
            {
                case TransactionOption.Create:
                {
                    // Transaction.Current is the ambient transaction of the calling thread. Create
                    // joins it when there is one and starts a new transaction otherwise.
                    Transaction transaction = Transaction.Current;
                    if (transaction != null)
                    {
                        transactionContext = CreateDependentTransactionContext(transaction);
                    }
                    else
                    {
                        transactionContext = CreateCommittableTransactionContext();
                    }
                    break;
                }
                case TransactionOption.CreateNew:
                {
                    // CreateNew ignores any ambient transaction.
                    transactionContext = CreateCommittableTransactionContext();
                    break;
                }
                case TransactionOption.Allow:
                {
                    Transaction transaction = Transaction.Current;
                    if (transaction != null)
                    {
                        transactionContext = CreateDependentTransactionContext(transaction);
                    }
                    else
                    {
                        // Allow without an ambient transaction runs the sub-operation with no
                        // transaction at all.
                        transactionContext = EmptyTransactionContext.Create();
                    }
                    break;
                }
                // Every value not matched above is treated as Suppress, and the assertion flags
                // any other value in debug builds.
                default:
                {
                    Debug.Assert(TransactionOption == TransactionOption.Suppress);

                    transactionContext = SuppressedTransactionContext.Create();
                    break;
                }
            }

            return transactionContext;
        }

        private TransactionContext CreateDependentTransactionContext(Transaction parentTransaction)
        {
            // A dependent clone cannot choose its own isolation level, so Unspecified means
            // inherit the parent's. For example, asking for Serializable inside a ReadCommitted
            // ambient transaction throws.
            if (IsolationLevel != IsolationLevel.Unspecified && IsolationLevel != parentTransaction.IsolationLevel)
            {
                throw new InvalidOperationException(Resources.MismatchedIsolationLevel);
            }

            // With RollbackIfNotComplete, the parent transaction rolls back if this clone has not
            // completed by the time the parent tries to commit.
            DependentTransaction dependentTransaction = parentTransaction.DependentClone(DependentCloneOption.RollbackIfNotComplete);
            return DependentTransactionContext.Create(dependentTransaction, Timeout);
        }

        private TransactionContext CreateCommittableTransactionContext()
        {
            var transactionOptions = new TransactionOptions
            {
                Timeout = Timeout,
                IsolationLevel = IsolationLevel
            };

            TransactionContext transactionContext;
            CommittableTransaction committableTransaction = null;

            try
            {
                committableTransaction = new CommittableTransaction(transactionOptions);
                transactionContext = CommittableTransactionContext.Create(committableTransaction);
            }
            catch (Exception)
            {
                // Nothing else holds the new transaction yet, so it is disposed here if wrapping
                // it in a context fails.
                if (committableTransaction != null)
                {
                    committableTransaction.Dispose();
                }

                throw;
            }

            return transactionContext;
        }

        private void PerformOperationExecution(TransactionContext transactionContext)
        {
            Operation subOperation = SubOperation;

            // Escalation happens before the sub-operation runs, so the sub-operation's work runs
            // in the already-escalated transaction.
            EscalateTransaction(transactionContext);

            OperationUtility.ExecuteSubOperation(transactionContext, subOperation);
            OperationUtility.CompleteTransactionContext(transactionContext);
        }

        private void InitiateOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            bool completed;
            try
            {
                Operation subOperation = SubOperation;

                EscalateTransaction(operationAsyncResult.TransactionContext);

                IAsyncResult subOperationAsyncResult = OperationUtility.StartSubOperationExecution(operationAsyncResult.TransactionContext, subOperation, SubOperationCompletedCallback, operationAsyncResult);
                // Stored so that Cancel can pass the sub-operation's own async result back to it.
                operationAsyncResult.SubOperationAsyncResults.Add(subOperationAsyncResult);

                // Counts the start as part one, flagged as synchronous because it runs on the
                // caller's thread. If the sub-operation already finished and its callback counted
                // first, this call makes part two and starts the commit from here.
                completed = CompleteAsyncOperationExecutionPart(operationAsyncResult, true, null);
            }
            catch (Exception exception)
            {
                // Any failure while starting aborts the transaction with that exception and
                // disposes the result before rethrowing.
                operationAsyncResult.TransactionContext.Abort(exception);
                operationAsyncResult.Dispose();

                throw;
            }

            // Completion runs outside the try block, so an exception raised while completing does
            // not abort the context or dispose the result a second time.
            if (completed)
            {
                CompleteAsyncOperationExecution(operationAsyncResult);
            }
        }

        private void EscalateTransaction(TransactionContext transactionContext)
        {
            if (TransactionEscalation == TransactionEscalation.Immediate)
            {
                transactionContext.Escalate();
            }
        }

        private void SubOperationCompletedCallback(IAsyncResult asyncResult)
        {
            if (asyncResult != null)
            {
                // The state is the wrapper result passed when the sub-operation was started.
                var operationAsyncResult = asyncResult.AsyncState as WrapperOperationAsyncResult;
                if (operationAsyncResult != null)
                {
                    FinishAsyncOperationExecution(operationAsyncResult, asyncResult);
                }
            }
        }

        private void FinishAsyncOperationExecution(WrapperOperationAsyncResult operationAsyncResult, IAsyncResult asyncResult)
        {
            bool completed;
            try
            {
                Operation subOperation = SubOperation;

                Exception exception;
                // A failure of the sub-operation comes back through the out parameter and is
                // counted as a part rather than thrown here.
                OperationUtility.FinishSubOperationExecution(operationAsyncResult.TransactionContext, subOperation, asyncResult, out exception);

                completed = CompleteAsyncOperationExecutionPart(operationAsyncResult, asyncResult.CompletedSynchronously, exception);
            }
            catch (Exception exception)
            {
                operationAsyncResult.TransactionContext.Abort(exception);
                operationAsyncResult.Dispose();

                throw;
            }

            if (completed)
            {
                CompleteAsyncOperationExecution(operationAsyncResult);
            }
        }

        private void TransactionContextCompletedCallback(IAsyncResult asyncResult)
        {
            if (asyncResult != null)
            {
                var operationAsyncResult = asyncResult.AsyncState as WrapperOperationAsyncResult;
                if (operationAsyncResult != null)
                {
                    FinishAsyncTransactionCompletion(operationAsyncResult, asyncResult);
                }
            }
        }

        private void FinishAsyncTransactionCompletion(WrapperOperationAsyncResult operationAsyncResult, IAsyncResult asyncResult)
        {
            bool completed;
            try
            {
                Exception exception;
                // A failure while completing the transaction is likewise returned through the out
                // parameter and counted as the fourth part.
                OperationUtility.FinishTransactionContextCompletion(operationAsyncResult.TransactionContext, asyncResult, out exception);

                completed = CompleteAsyncOperationExecutionPart(operationAsyncResult, asyncResult.CompletedSynchronously, exception);
            }
            catch (Exception exception)
            {
                operationAsyncResult.TransactionContext.Abort(exception);
                operationAsyncResult.Dispose();

                throw;
            }

            if (completed)
            {
                CompleteAsyncOperationExecution(operationAsyncResult);
            }
        }

        private bool CompleteAsyncOperationExecutionPart(WrapperOperationAsyncResult operationAsyncResult, bool completedSynchronously, Exception exception)
        {
            // Tracing the parts: the count is 1 after starting, 2 after the sub-operation
            // finishes, 3 once completion has started, and 4 after its callback.
            int count = operationAsyncResult.PartialComplete(completedSynchronously, exception);

            bool completed = count >= ExecutionParts;
            if (!completed)
            {
                // Two parts means the start and the sub-operation have both been counted. With no
                // errors, completion of the transaction is started. With errors, the run ends at
                // two parts without committing, and EndExecute disposes the context.
                bool prematurelyCompleted = count == 2;
                if (prematurelyCompleted)
                {
                    bool success = operationAsyncResult.Exceptions.Count == 0;
                    if (success)
                    {
                        Exception commitException;
                        OperationUtility.StartTransactionContextCompletion(operationAsyncResult.TransactionContext, TransactionContextCompletedCallback, operationAsyncResult, out commitException);

                        // Counts the start of completion as part three. A commit failure reported
                        // synchronously is counted as part four, so the run completes without
                        // waiting for the callback.
                        count = operationAsyncResult.PartialComplete(true, null);
                        if (commitException != null)
                        {
                            count = operationAsyncResult.PartialComplete(true, commitException);
                        }

                        completed = count >= ExecutionParts;
                    }
                    else
                    {
                        completed = true;
                    }
                }
            }

            return completed;
        }

        /// <summary>
        /// Cancellation is forwarded only to the sub-operation's execution, through the async
        /// results stored when it was started. The transaction context itself is not aborted here.
        /// </summary>
        private void CancelOperationExecution(WrapperOperationAsyncResult operationAsyncResult)
        {
            Operation subOperation = SubOperation;

            var subOperations = new[] {subOperation};

            OperationUtility.CancelSubOperationExecutions(subOperations, operationAsyncResult.SubOperationAsyncResults);
        }
    }
}
