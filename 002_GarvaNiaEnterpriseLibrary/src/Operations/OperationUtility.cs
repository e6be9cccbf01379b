using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Transactions;
using GarvaNia.EnterpriseLibrary.Properties;
using GarvaNia.EnterpriseLibrary.Threading;
using GarvaNia.EnterpriseLibrary.Transactions;

namespace GarvaNia.EnterpriseLibrary.Operations
{
    /// <summary>
    /// The steps that the operations share: running sub-operations inside a transaction context,
    /// completing that context, and validating, waiting for and concluding asynchronous results.
    /// A form with an <c>out Exception</c> hands back what the plain form throws.
    /// </summary>
    internal static class OperationUtility
    {
        /// <summary>
        /// The asynchronous path of an operation that only runs synchronously: the operation is
        /// executed at once on the calling thread, and the result comes back completed.
        /// </summary>
        public static IAsyncResult BeginExecuteOperationSynchronous(Operation operation, AsyncCallback callback, object state)
        {
            // Execute runs on this thread, inside whatever ambient transaction the caller set up,
            // so the result needs no transaction context of its own.
            var operationAsyncResult = new WrapperOperationAsyncResult(callback, state, operation, EmptyTransactionContext.Create());

            Exception exception;
            ThreadUtility.InvokeAction(operation.Execute, out exception);

            operationAsyncResult.PartialComplete(true, exception);
            operationAsyncResult.Complete(exception == null);

            return operationAsyncResult;
        }

        /// <summary>
        /// Concludes <see cref="BeginExecuteOperationSynchronous"/>, throwing what Execute threw.
        /// </summary>
        public static void EndExecuteOperationSynchronous(Operation operation, IAsyncResult asyncResult)
        {
            WrapperOperationAsyncResult operationAsyncResult = GetAsyncResult<WrapperOperationAsyncResult>(asyncResult, operation);

            WaitForAsyncOperation(operationAsyncResult);
            ThrowSingleException(operationAsyncResult);
        }

        /// <summary>
        /// Checks that the asynchronous result is a <typeparamref name="T"/> made by the operation.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="asyncResult"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="asyncResult"/> did not come from the operation.</exception>
        public static T GetAsyncResult<T>(IAsyncResult asyncResult, Operation operation) where T : OperationAsyncResult
        {
            if (asyncResult == null)
            {
                throw new ArgumentNullException("asyncResult", Resources.NullAsyncResult);
            }

            var operationAsyncResult = asyncResult as T;
            if (operationAsyncResult == null || operationAsyncResult.Operation != operation)
            {
                throw new ArgumentException(Resources.InvalidAsyncResult, "asyncResult");
            }

            return operationAsyncResult;
        }

        /// <summary>
        /// Blocks until the asynchronous result has completed.
        /// </summary>
        public static void WaitForAsyncOperation(IAsyncResult asyncResult)
        {
            if (!asyncResult.IsCompleted)
            {
                asyncResult.AsyncWaitHandle.WaitOne();
            }
        }

        /// <summary>
        /// Throws the first exception that a failed asynchronous result collected.
        /// </summary>
        public static void ThrowSingleException(AsyncResultBase asyncResult)
        {
            if (asyncResult.IsFailed)
            {
                // Rethrown with its original stack trace.
                ExceptionDispatchInfo.Capture(asyncResult.Exceptions[0]).Throw();
            }
        }

        /// <summary>
        /// Throws the library's <see cref="Threading.AggregateException"/> holding every exception
        /// that a failed asynchronous result collected. A result that completed successfully
        /// throws nothing, although it may hold the exceptions of attempts that were retried.
        /// </summary>
        public static void ThrowAggregateException(AsyncResultBase asyncResult)
        {
            if (asyncResult.IsFailed)
            {
                throw new Threading.AggregateException(asyncResult.Exceptions);
            }
        }

        /// <summary>
        /// Executes the sub-operation inside the transaction context's scope.
        /// </summary>
        public static void ExecuteSubOperation(TransactionContext transactionContext, Operation subOperation)
        {
            RunInTransactionScope(transactionContext, subOperation.Execute);
        }

        public static void ExecuteSubOperation(TransactionContext transactionContext, Operation subOperation, out Exception exception)
        {
            ThreadUtility.InvokeAction(() => ExecuteSubOperation(transactionContext, subOperation), out exception);
        }

        /// <summary>
        /// Commits the transaction context.
        /// </summary>
        public static void CompleteTransactionContext(TransactionContext transactionContext)
        {
            transactionContext.Complete();
        }

        public static void CompleteTransactionContext(TransactionContext transactionContext, out Exception exception)
        {
            ThreadUtility.InvokeAction(transactionContext.Complete, out exception);
        }

        /// <summary>
        /// Begins the sub-operation inside the transaction context's scope, so that the work it
        /// starts enlists in the context's transaction.
        /// </summary>
        public static IAsyncResult StartSubOperationExecution(TransactionContext transactionContext, Operation subOperation, AsyncCallback callback, object state)
        {
            IAsyncResult asyncResult = null;
            RunInTransactionScope(transactionContext, () => asyncResult = subOperation.BeginExecute(callback, state));
            return asyncResult;
        }

        /// <summary>
        /// As the plain form; on failure the exception is handed back and no result is returned.
        /// </summary>
        public static IAsyncResult StartSubOperationExecution(TransactionContext transactionContext, Operation subOperation, AsyncCallback callback, object state, out Exception exception)
        {
            IAsyncResult asyncResult = null;
            ThreadUtility.InvokeAction(() => asyncResult = StartSubOperationExecution(transactionContext, subOperation, callback, state), out exception);
            return asyncResult;
        }

        /// <summary>
        /// Ends the sub-operation inside the transaction context's scope.
        /// </summary>
        public static void FinishSubOperationExecution(TransactionContext transactionContext, Operation subOperation, IAsyncResult asyncResult)
        {
            RunInTransactionScope(transactionContext, () => subOperation.EndExecute(asyncResult));
        }

        public static void FinishSubOperationExecution(TransactionContext transactionContext, Operation subOperation, IAsyncResult asyncResult, out Exception exception)
        {
            ThreadUtility.InvokeAction(() => FinishSubOperationExecution(transactionContext, subOperation, asyncResult), out exception);
        }

        /// <summary>
        /// Begins committing the transaction context; on failure the exception is handed back,
        /// and the callback is not called.
        /// </summary>
        public static IAsyncResult StartTransactionContextCompletion(TransactionContext transactionContext, AsyncCallback callback, object state, out Exception exception)
        {
            // Mono 6.8's CommittableTransaction.BeginCommit may call back on another thread before
            // it has set up the result that it returns, whose members then throw; so a callback on
            // another thread waits until the begin call has returned. A callback made within the
            // begin call, on this thread, does not wait.
            var begun = new ManualResetEvent(false);
            Thread beginThread = Thread.CurrentThread;
            AsyncCallback awaitingCallback = completedAsyncResult =>
            {
                if (Thread.CurrentThread != beginThread)
                {
                    begun.WaitOne();
                }
                callback(completedAsyncResult);
            };

            IAsyncResult asyncResult = null;
            ThreadUtility.InvokeAction(() => asyncResult = transactionContext.BeginComplete(awaitingCallback, state), out exception);
            begun.Set();
            return asyncResult;
        }

        public static void FinishTransactionContextCompletion(TransactionContext transactionContext, IAsyncResult asyncResult, out Exception exception)
        {
            ThreadUtility.InvokeAction(() => transactionContext.EndComplete(asyncResult), out exception);
        }

        /// <summary>
        /// Cancels each sub-operation's pending execution; the results pair with the
        /// sub-operations by index, and a missing result is skipped.
        /// </summary>
        public static void CancelSubOperationExecutions(IList<Operation> subOperations, IList<IAsyncResult> asyncResults)
        {
            int count = Math.Min(subOperations.Count, asyncResults.Count);
            for (int index = 0; index < count; index++)
            {
                IAsyncResult asyncResult = asyncResults[index];
                if (asyncResult != null)
                {
                    subOperations[index].Cancel(asyncResult);
                }
            }
        }

        /// <summary>
        /// Runs the action inside the transaction context's scope, which is completed only when
        /// the action succeeds.
        /// </summary>
        private static void RunInTransactionScope(TransactionContext transactionContext, Action action)
        {
            TransactionScope scope = transactionContext.EnterTransactionScope();
            try
            {
                action();
                transactionContext.CompleteTransactionScope(scope);
            }
            finally
            {
                transactionContext.ExitTransactionScope(scope);
            }
        }
    }
}
