namespace GarvaNia.EnterpriseLibrary.Operations
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using GarvaNia.EnterpriseLibrary.Memory;
    using GarvaNia.EnterpriseLibrary.Threading;
    using GarvaNia.EnterpriseLibrary.Transactions;

    /// <summary>
    /// Represents an operation result whose time is consumed by the execution of sub-operations.
    /// </summary>
    public class WrapperOperationAsyncResult : OperationAsyncResult, IDisposable
    {
        #region Declarations

        private readonly TransactionContext _transactionContext;
        private List<IAsyncResult> _subOperationAsyncResults;
        private Timer _actionTimer;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WrapperOperationAsyncResult" /> class with
        /// the specified callback delegate, state object, and operation.
        /// </summary>
        /// <param name="callback">
        /// The optional asynchronous callback to be called when the operation is complete.
        /// </param>
        /// <param name="state">
        /// The state object for the callback.
        /// </param>
        /// <param name="operation">
        /// <para>
        /// The <see cref="Operation" /> task that has been enqueued.
        /// </para>
        /// <para>
        /// -or-
        /// </para>
        /// <para>
        /// A <see langword="null" /> reference for (Nothing in Visual Basic) in the case that this
        /// operation result was constructed as a result of an asynchronous cloning operation.
        /// </para>
        /// </param>
        public WrapperOperationAsyncResult(AsyncCallback callback, object state, Operation operation)
            : base(callback, state, operation)
        {
            // The ambient transaction is captured here, on the constructing thread. Later changes
            // to Transaction.Current do not affect this instance.
            this._transactionContext = TransactionContext.CreateForAmbientTransaction();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WrapperOperationAsyncResult" /> class with
        /// the specified callback delegate, state object, operation, and transaction context.
        /// </summary>
        /// <param name="callback">
        /// The optional asynchronous callback to be called when the operation is complete.
        /// </param>
        /// <param name="state">
        /// The state object for the callback.
        /// </param>
        /// <param name="operation">
        /// <para>
        /// The <see cref="Operation" /> task that has been enqueued.
        /// </para>
        /// <para>
        /// -or-
        /// </para>
        /// <para>
        /// A <see langword="null" /> reference for (Nothing in Visual Basic) in the case that this
        /// operation result was constructed as a result of an asynchronous cloning operation.
        /// </para>
        /// </param>
        /// <param name="transactionContext">
        /// The <see cref="TransactionContext" /> that represents the transaction to be used for
        /// executing this operation.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// The <paramref name="transactionContext" /> is a <see langword="null" />
        /// reference (Nothing in Visual Basic).
        /// </exception>
        public WrapperOperationAsyncResult(AsyncCallback callback, object state, Operation operation, TransactionContext transactionContext)
            : base(callback, state, operation)
        {
            // Unlike the constructors that capture the ambient transaction, this one requires an
            // explicit context and rejects null.
            if (transactionContext == null)
            {
                throw new ArgumentNullException("transactionContext", Properties.Resources.NullTransactionContext);
            }

            this._transactionContext = transactionContext;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WrapperOperationAsyncResult" /> class with
        /// the specified callback delegate, state object, operation, and sub-operation count. This
        /// constructor creates a <see cref="TransactionContext" /> by calling the
        /// <see cref="TransactionContext.CreateForAmbientTransaction" /> method.
        /// </summary>
        /// <param name="callback">
        /// The optional asynchronous callback to be called when the operation is complete.
        /// </param>
        /// <param name="state">
        /// The state object for the callback.
        /// </param>
        /// <param name="operation">
        /// <para>
        /// The <see cref="Operation" /> task that has been enqueued.
        /// </para>
        /// <para>
        /// -or-
        /// </para>
        /// <para>
        /// A <see langword="null" /> reference for (Nothing in Visual Basic) in the case that this
        /// operation result was constructed as a result of an asynchronous cloning operation.
        /// </para>
        /// </param>
        /// <param name="subOperationCount">
        /// A non-negative number representing the number of sub-operations.
        /// </param>
        /// <exception cref="ArgumentException">
        /// <paramref name="subOperationCount" /> is a negative number.
        /// </exception>
        public WrapperOperationAsyncResult(AsyncCallback callback, object state, Operation operation, int subOperationCount)
            : base(callback, state, operation)
        {
            // Negative counts are rejected here because the value is used as the list capacity.
            if (subOperationCount < 0)
            {
                throw new ArgumentException(Properties.Resources.NegativeSubOperationCount, "subOperationCount");
            }

            this._transactionContext = TransactionContext.CreateForAmbientTransaction();
            // This sets the capacity, not the count, so the list always starts empty. For example,
            // subOperationCount 3 gives Count 0 and Capacity 3. Zero is accepted and gives an
            // empty list with no reserved slots.
            this._subOperationAsyncResults = new List<IAsyncResult>(subOperationCount);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WrapperOperationAsyncResult" /> class with
        /// the specified callback delegate, state object, operation, transaction context, and
        /// sub-operation count.
        /// </summary>
        /// <param name="callback">
        /// The optional asynchronous callback to be called when the operation is complete.
        /// </param>
        /// <param name="state">
        /// The state object for the callback.
        /// </param>
        /// <param name="operation">
        /// <para>
        /// The <see cref="Operation" /> task that has been enqueued.
        /// </para>
        /// <para>
        /// -or-
        /// </para>
        /// <para>
        /// A <see langword="null" /> reference for (Nothing in Visual Basic) in the case that this
        /// operation result was constructed as a result of an asynchronous cloning operation.
        /// </para>
        /// </param>
        /// <param name="transactionContext">
        /// The <see cref="TransactionContext" /> that represents the transaction to be used for
        /// executing this operation.
        /// </param>
        /// <param name="subOperationCount">
        /// A non-negative number representing the number of sub-operations.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// The <paramref name="transactionContext" /> is a <see langword="null" />
        /// reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="subOperationCount" /> is a negative number.
        /// </exception>
        public WrapperOperationAsyncResult(AsyncCallback callback, object state, Operation operation, TransactionContext transactionContext, int subOperationCount)
            : base(callback, state, operation)
        {
            if (transactionContext == null)
            {
                throw new ArgumentNullException("transactionContext", Properties.Resources.NullTransactionContext);
            }
            // Both arguments are checked before any field is set, so a failed construction leaves
            // no partially set context.
            if (subOperationCount < 0)
            {
                throw new ArgumentException(Properties.Resources.NegativeSubOperationCount, "subOperationCount");
            }

            this._transactionContext = transactionContext;
            this._subOperationAsyncResults = new List<IAsyncResult>(subOperationCount);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the <see cref="TransactionContext" /> representing the transaction for this operation.
        /// </summary>
        /// <value>
        /// The <see cref="TransactionContext" /> representing the transaction for this operation.
        /// </value>
        public virtual TransactionContext TransactionContext
        {
            get
            {
                return this._transactionContext;
            }
        }

        /// <summary>
        /// Gets the collection of <see cref="IAsyncResult" /> instances representing the sub-operations of this operation.
        /// </summary>
        /// <value>
        /// The collection of <see cref="IAsyncResult" /> instances representing the sub-operations of this operation.
        /// </value>
        public virtual IList<IAsyncResult> SubOperationAsyncResults
        {
            get
            {
                // The constructors without subOperationCount leave the field null. Read the list
                // through this property, not through the field.
                return Lazy.GetInstance<List<IAsyncResult>>(ref this._subOperationAsyncResults);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Schedules a callback to be called at some point in the future.
        /// </summary>
        /// <param name="actionCallback">
        /// The callback to call when <paramref name="actionDelayInterval" /> has elapsed since the
        /// first call to the <see cref="ScheduleAction" /> method.
        /// </param>
        /// <param name="actionDelayInterval">
        /// The amount of time to delay, or <see cref="ThreadUtility.DisabledInterval" /> to
        /// prevent the action from being called.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// The <paramref name="actionCallback" /> is a <see langword="null" /> reference (Nothing
        /// in Visual Basic).
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The <paramref name="actionDelayInterval" /> is negative and not
        /// <see cref="ThreadUtility.DisabledInterval" />.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// An action has already been scheduled for this instance.
        /// </exception>
        /// <remarks>
        /// <para>
        /// The <paramref name="actionCallback" /> will be called via a <see cref="Timer" />
        /// resource. The callback will be called on a <see cref="ThreadPool" /> thread if some
        /// other thread is not explicitly waiting for the result of this action (by calling
        /// <see cref="Operation.EndInvoke" /> for example). An example use of the action callback
        /// is to convince a transaction participant to commit or abort a transaction naturally in
        /// the case where it has been decided not to run a sub-operation.
        /// </para>
        /// <para>
        /// The callback is only called once if enabled. If an action is scheduled via the
        /// <see cref="ScheduleAction" /> method more than once, an
        /// <see cref="InvalidOperationException" /> is thrown.
        /// </para>
        /// </remarks>
        public void ScheduleAction(Action<WrapperOperationAsyncResult> actionCallback, TimeSpan actionDelayInterval)
        {
            if (actionCallback == null)
            {
                throw new ArgumentNullException("actionCallback", Properties.Resources.NullActionCallback);
            }
            // Zero is allowed and makes the callback run on a thread pool thread as soon as
            // possible. DisabledInterval schedules an action that never fires; other negative
            // delays are rejected.
            if (actionDelayInterval < TimeSpan.Zero && actionDelayInterval != ThreadUtility.DisabledInterval)
            {
                throw new ArgumentException(Properties.Resources.NegativeActionDelayInterval, "actionDelayInterval");
            }

            Timer actionTimer = new Timer(this.ActionTimerFiredCallback, actionCallback, ThreadUtility.DisabledInterval, ThreadUtility.DisabledInterval);
            // The timer is created disabled so it cannot fire before it is stored in the field, or
            // at all if another call has already stored a timer. Only the call that installs it
            // arms it.
            Timer originalActionTimer = Interlocked.CompareExchange(ref this._actionTimer, actionTimer, null);

            if (originalActionTimer == null)
            {
                // Only the call whose timer won the exchange starts it. Passing DisabledInterval
                // as the period makes it fire at most once, after actionDelayInterval.
                actionTimer.Change(actionDelayInterval, ThreadUtility.DisabledInterval);
                return;
            }

            // This call lost the race to a timer that is already stored, so its own timer was
            // never started. Dispose it here so it does not leak, then report the duplicate
            // schedule.
            actionTimer.Dispose();

            throw new InvalidOperationException(Properties.Resources.ActionScheduled);
        }

        /// <summary>
        /// Attempts to prevent the action callback from being called.
        /// </summary>
        public void CancelAction()
        {
            // This does nothing if no action was scheduled, or if the action has already fired or
            // been cancelled.
            CloseActionTimer();
        }

        /// <summary>
        /// Releases the resources held by this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // The class declares no finalizer. The call prevents finalization of a derived type
            // that adds one after Dispose has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases this instance's resources.
        /// </summary>
        /// <param name="disposing">
        /// Indicates that the method is called from <see cref="IDisposable.Dispose" />.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // The timer is a managed object, so it is closed only on an explicit Dispose. When
            // called with false, this method releases nothing.
            if (disposing)
            {
                CloseActionTimer();
            }
        }

        /// <summary>
        /// The method called when the action timer fires.
        /// </summary>
        /// <param name="state">
        /// The state passed to the timer constructor.
        /// </param>
        private void ActionTimerFiredCallback(object state)
        {
            // The state is the delegate passed to the Timer constructor in ScheduleAction. The
            // null check only guards the cast.
            Action<WrapperOperationAsyncResult> actionCallback = state as Action<WrapperOperationAsyncResult>;

            if (actionCallback != null)
            {
                // The timer is cleared and disposed before the callback runs. A later CancelAction
                // or Dispose then finds nothing to close, and the timer is released even if the
                // callback throws.
                this.CloseActionTimer();
                // The callback runs even if CancelAction was called after the timer fired.
                // Clearing the field cannot stop a callback that is already dispatched, so
                // CancelAction only attempts to prevent it.
                actionCallback(this);
            }
        }

        /// <summary>
        /// Closes the action timer, if it hasn't been closed already.
        /// </summary>
        private void CloseActionTimer()
        {
            // The exchange lets only one caller take the timer, whether that caller is
            // CancelAction, Dispose or the firing callback. The timer is therefore disposed
            // exactly once, and the other callers see null and do nothing.
            Timer actionTimer = Interlocked.Exchange(ref this._actionTimer, null);

            if (actionTimer != null)
            {
                actionTimer.Dispose();
            }
        }

        #endregion
    }
}
