/*
 * Turns delegates into an operation. It can be built from a synchronous action, from a
 * begin/end/cancel triple, or from both, and the missing side is filled in from the side supplied.
 * With only an execute action, BeginExecute queues that action on the thread pool and completes
 * the async result with any exception it raised; the end step waits and rethrows it, and cancel
 * does nothing. With only the triple, Execute runs begin and then end on a fresh async result on
 * the calling thread. Dispose nulls all four delegates, after which every accessor throws
 * ObjectDisposedException. Clone tells the generated delegates apart by checking whether their
 * Target is this instance.
 */
using System;
using GarvaNia.EnterpriseLibrary.Properties;
using GarvaNia.EnterpriseLibrary.Threading;

namespace GarvaNia.EnterpriseLibrary.Operations
{
    public class DelegateOperation : Operation
    {
        /// <summary>
        /// After any constructor all four fields are non-null. They become null only in Dispose.
        /// </summary>
        private Action _executeAction;
        private Action<OperationAsyncResult> _beginExecuteAction;
        private Action<OperationAsyncResult> _endExecuteAction;
        private Action<OperationAsyncResult> _cancelAction;

        public DelegateOperation(Action executeAction)
        {
            if (executeAction == null)
            {
                throw new ArgumentNullException("executeAction", Resources.NullExecuteAction);
            }

            _executeAction = executeAction;
            // InitiateActionExecution is an instance method bound to this object, so its Target is
            // this. Clone relies on that to know the async side was generated here.
            _beginExecuteAction = InitiateActionExecution;
            _endExecuteAction = ConcludeActionExecution;
            _cancelAction = CancelActionExecution;
        }

        public DelegateOperation(Action<OperationAsyncResult> beginExecuteAction, Action<OperationAsyncResult> endExecuteAction, Action<OperationAsyncResult> cancelAction)
        {
            if (beginExecuteAction == null)
            {
                throw new ArgumentNullException("beginExecuteAction", Resources.NullBeginExecuteAction);
            }

            if (endExecuteAction == null)
            {
                throw new ArgumentNullException("endExecuteAction", Resources.NullEndExecuteAction);
            }

            if (cancelAction == null)
            {
                throw new ArgumentNullException("cancelAction", Resources.NullCancelAction);
            }

            // Bound to this object, so Clone can tell that the synchronous side was generated and
            // not supplied.
            _executeAction = PerformActionExecution;
            _beginExecuteAction = beginExecuteAction;
            _endExecuteAction = endExecuteAction;
            _cancelAction = cancelAction;
        }

        public DelegateOperation(Action executeAction, Action<OperationAsyncResult> beginExecuteAction, Action<OperationAsyncResult> endExecuteAction, Action<OperationAsyncResult> cancelAction)
        {
            if (executeAction == null)
            {
                throw new ArgumentNullException("executeAction", Resources.NullExecuteAction);
            }

            if (beginExecuteAction == null)
            {
                throw new ArgumentNullException("beginExecuteAction", Resources.NullBeginExecuteAction);
            }

            if (endExecuteAction == null)
            {
                throw new ArgumentNullException("endExecuteAction", Resources.NullEndExecuteAction);
            }

            if (cancelAction == null)
            {
                throw new ArgumentNullException("cancelAction", Resources.NullCancelAction);
            }

            _executeAction = executeAction;
            _beginExecuteAction = beginExecuteAction;
            _endExecuteAction = endExecuteAction;
            _cancelAction = cancelAction;
        }

        public virtual Action ExecuteAction
        {
            get
            {
                // Reading the field once into a local keeps a concurrent Dispose from turning the
                // checked value into a returned null. The three getters below follow the same
                // pattern.
                Action executeAction = _executeAction;
                if (executeAction == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return executeAction;
            }
        }

        public virtual Action<OperationAsyncResult> BeginExecuteAction
        {
            get
            {
                Action<OperationAsyncResult> beginExecuteAction = _beginExecuteAction;
                if (beginExecuteAction == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return beginExecuteAction;
            }
        }

        public virtual Action<OperationAsyncResult> EndExecuteAction
        {
            get
            {
                Action<OperationAsyncResult> endExecuteAction = _endExecuteAction;
                if (endExecuteAction == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return endExecuteAction;
            }
        }

        public virtual Action<OperationAsyncResult> CancelAction
        {
            get
            {
                Action<OperationAsyncResult> cancelAction = _cancelAction;
                if (cancelAction == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return cancelAction;
            }
        }

        public override void Execute()
        {
            // Going through the property makes a disposed operation throw before anything runs.
            Action executeAction = ExecuteAction;
            executeAction();
        }

        public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
        {
            Action<OperationAsyncResult> beginExecuteAction = BeginExecuteAction;

            // Each call gets a new result carrying the caller's callback and state. The begin
            // action must eventually complete it, because EndExecute waits on it.
            var operationAsyncResult = new OperationAsyncResult(callback, state, this);
            beginExecuteAction(operationAsyncResult);

            return operationAsyncResult;
        }

        public override void EndExecute(IAsyncResult asyncResult)
        {
            Action<OperationAsyncResult> endExecuteAction = EndExecuteAction;

            // Recovers the OperationAsyncResult that BeginExecute handed out, checked against this
            // operation.
            OperationAsyncResult operationAsyncResult = OperationUtility.GetAsyncResult<OperationAsyncResult>(asyncResult, this);
            // The end action runs only after the result has completed. The generated
            // ConcludeActionExecution waits again, which returns at once by then.
            OperationUtility.WaitForAsyncOperation(operationAsyncResult);
            endExecuteAction(operationAsyncResult);
        }

        public override void Cancel(IAsyncResult asyncResult)
        {
            Action<OperationAsyncResult> cancelAction = CancelAction;

            OperationAsyncResult operationAsyncResult = OperationUtility.GetAsyncResult<OperationAsyncResult>(asyncResult, this);
            cancelAction(operationAsyncResult);
        }

        public override Operation Clone()
        {
            Action executeAction = ExecuteAction;
            Action<OperationAsyncResult> beginExecuteAction = BeginExecuteAction;
            Action<OperationAsyncResult> endExecuteAction = EndExecuteAction;
            Action<OperationAsyncResult> cancelAction = CancelAction;

            // If any of the async delegates targets this instance, the async side was generated
            // from executeAction. The clone is then built from executeAction alone, so it
            // generates its own helpers bound to itself instead of reusing this instance's.
            if (ReferenceEquals(beginExecuteAction.Target, this) ||
                ReferenceEquals(endExecuteAction.Target, this) ||
                ReferenceEquals(cancelAction.Target, this))
            {
                // Delegate.Clone returns a shallow copy that has the same target and method.
                return new DelegateOperation((Action)executeAction.Clone());
            }

            // Here the synchronous side is the generated PerformActionExecution, so only the
            // supplied triple is carried over.
            if (ReferenceEquals(executeAction.Target, this))
            {
                return new DelegateOperation((Action<OperationAsyncResult>)beginExecuteAction.Clone(), (Action<OperationAsyncResult>)endExecuteAction.Clone(), (Action<OperationAsyncResult>)cancelAction.Clone());
            }

            // All four delegates were supplied by the caller, so all four are copied.
            return new DelegateOperation((Action)executeAction.Clone(), (Action<OperationAsyncResult>)beginExecuteAction.Clone(), (Action<OperationAsyncResult>)endExecuteAction.Clone(), (Action<OperationAsyncResult>)cancelAction.Clone());
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Nothing is disposed here. Clearing the fields is enough to make every accessor
                // throw ObjectDisposedException from now on.
                _executeAction = null;
                _beginExecuteAction = null;
                _endExecuteAction = null;
                _cancelAction = null;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private static void CompleteActionExecution(OperationAsyncResult operationAsyncResult, bool completedSynchronously, Exception exception)
        {
            // Records the exception on the result, where ConcludeActionExecution's
            // ThrowSingleException finds it. The success flag passed to Complete is simply whether
            // an exception was recorded.
            operationAsyncResult.PartialComplete(completedSynchronously, exception);

            bool succeeded = exception == null;
            operationAsyncResult.Complete(succeeded);
        }

        /// <summary>
        /// This is the default end step. It waits for the queued work, then rethrows the exception
        /// it recorded, if any.
        /// </summary>
        private static void ConcludeActionExecution(OperationAsyncResult operationAsyncResult)
        {
            OperationUtility.WaitForAsyncOperation(operationAsyncResult);

            OperationUtility.ThrowSingleException(operationAsyncResult);
        }

        /// <summary>
        /// This is the default cancel step and does nothing. A queued execute action runs to its
        /// end regardless.
        /// </summary>
        private static void CancelActionExecution(OperationAsyncResult operationAsyncResult)
        {
        }

        /// <summary>
        /// This is the synchronous Execute for the triple-only constructor. It runs begin and then
        /// end on the calling thread, with no callback or state because no caller observes this
        /// result. The end action is what waits for completion.
        /// </summary>
        private void PerformActionExecution()
        {
            Action<OperationAsyncResult> beginExecuteAction = BeginExecuteAction;
            Action<OperationAsyncResult> endExecuteAction = EndExecuteAction;

            var operationAsyncResult = new OperationAsyncResult(null, null, this);

            beginExecuteAction(operationAsyncResult);
            endExecuteAction(operationAsyncResult);
        }

        private void InitiateActionExecution(OperationAsyncResult operationAsyncResult)
        {
            // BeginExecute returns as soon as the work is queued. The action itself runs later on
            // a pool thread.
            ThreadUtility.QueueThreadPoolWorkItem(ActionQueuedCallback, operationAsyncResult);
        }

        private void ActionQueuedCallback(object state)
        {
            // The state is the result queued in InitiateActionExecution. Any other kind of state
            // is ignored.
            var operationAsyncResult = state as OperationAsyncResult;
            if (operationAsyncResult != null)
            {
                PerformAsyncActionExecution(operationAsyncResult);
            }
        }

        private void PerformAsyncActionExecution(OperationAsyncResult operationAsyncResult)
        {
            Action executeAction = ExecuteAction;

            Exception exception;
            // A failure comes back through the out parameter, so it can be recorded on the result.
            ThreadUtility.InvokeAction(executeAction, out exception);

            // False, because completion happens on the pool thread rather than inside
            // BeginExecute.
            CompleteActionExecution(operationAsyncResult, false, exception);
        }
    }
}
