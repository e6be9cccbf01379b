namespace GarvaNia.EnterpriseLibrary.Transactions
{
	using System;
	using System.Security;
	using System.Security.Permissions;
	using System.Threading;
	using System.Transactions;

	using GarvaNia.EnterpriseLibrary.Properties;

	/// <summary>
	/// Represents a transaction context which encapsulates a committable transaction.
	/// </summary>
	public sealed class CommittableTransactionContext : TransactionContext
	{
		private CommittableTransaction _transaction;

		/// <summary>
		/// Private, so instances come only from Create, which rejects null.
		/// </summary>
		private CommittableTransactionContext(CommittableTransaction transaction)
		{
			_transaction = transaction;
		}

		/// <summary>
		/// Gets the committable transaction which is encapsulated by this instance.
		/// </summary>
		/// <value>
		/// The committable transaction.
		/// </value>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public CommittableTransaction Transaction
		{
			get
			{
				CommittableTransaction transaction = _transaction;
				if (transaction == null)
				{
					throw new ObjectDisposedException(GetType().Name);
				}
				return transaction;
			}
		}

		/// <summary>
		/// Creates and gets a committable transaction context which encapsulates the specified
		/// committable transaction.
		/// </summary>
		/// <param name="transaction">
		/// The committable transaction.
		/// </param>
		/// <returns>
		/// The committable transaction context.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="transaction"/> is <b>null</b>.
		/// </exception>
		public static CommittableTransactionContext Create(CommittableTransaction transaction)
		{
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction", Resources.NullTransaction);
			}

			return new CommittableTransactionContext(transaction);
		}

		/// <summary>
		/// Commits the transaction context.
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override void Complete()
		{
			CommittableTransaction transaction = Transaction;
			transaction.Commit();
		}

		/// <summary>
		/// Begins an asynchronous completion to commit the transaction context.
		/// </summary>
		/// <param name="callback">
		/// The optional asynchronous callback.
		/// </param>
		/// <param name="state">
		/// The user-provided state.
		/// </param>
		/// <returns>
		/// The asynchronous result of the operation.
		/// </returns>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override IAsyncResult BeginComplete(AsyncCallback callback, object state)
		{
			CommittableTransaction transaction = Transaction;
			return transaction.BeginCommit(callback, state);
		}

		/// <summary>
		/// Concludes an asynchronous operation started by a previous call to
		/// <see cref="BeginComplete"/>.
		/// </summary>
		/// <param name="asyncResult">
		/// The asynchronous result that was returned from <see cref="BeginComplete"/>.
		/// </param>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override void EndComplete(IAsyncResult asyncResult)
		{
			CommittableTransaction transaction = Transaction;
			transaction.EndCommit(asyncResult);
		}

		/// <summary>
		/// Escalates the transaction context to a distributed transaction.
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		[DistributedTransactionPermission(SecurityAction.Demand, Unrestricted = true)]
		public override void Escalate()
		{
			CommittableTransaction transaction = Transaction;

			NamedPermissionSet fullTrust =
				new NamedPermissionSet("FullTrust", PermissionState.Unrestricted);
			// The FullTrust assert lets callers with only the demanded
			// DistributedTransactionPermission reach TransactionInterop; it is reverted in finally
			// so it never outlives this call.
			fullTrust.Assert();

			try
			{
				// Asking for a propagation token forces promotion to a distributed transaction;
				// the token itself is discarded.
				TransactionInterop.GetTransmitterPropagationToken(transaction);
			}
			finally
			{
				CodeAccessPermission.RevertAssert();
			}
		}

		/// <summary>
		/// Rolls back the transaction context and optionally specifies an exception describing
		/// the reason for the rollback.
		/// </summary>
		/// <param name="exception">
		/// The exception that describes the reason for the transaction rollback or <b>null</b>.
		/// </param>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override void Abort(Exception exception)
		{
			CommittableTransaction transaction = Transaction;
			transaction.Rollback(exception);
		}

		/// <summary>
		/// Enters a transaction scope to use inside an using block.
		/// </summary>
		/// <returns>
		/// The entered transaction scope.
		/// </returns>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override TransactionScope EnterTransactionScope()
		{
			CommittableTransaction transaction = Transaction;
			return new TransactionScope(transaction);
		}

		/// <summary>
		/// Enters a transaction scope to use inside an using block, specifying the mode in which
		/// the transaction context is to interop with enterprise services.
		/// </summary>
		/// <param name="transactionInteropOption">
		/// The option for enterprise services interop with the transaction scope.
		/// </param>
		/// <returns>
		/// The entered transaction scope.
		/// </returns>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		[PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
		public override TransactionScope EnterTransactionScope(
			EnterpriseServicesInteropOption transactionInteropOption)
		{
			CommittableTransaction transaction = Transaction;
			// A zero TimeSpan is passed for the timeout, so the scope adds no timeout of its own.
			return new TransactionScope(transaction, TimeSpan.Zero, transactionInteropOption);
		}

		/// <summary>
		/// Completes the specified transaction scope.
		/// </summary>
		/// <param name="scope">
		/// The transaction scope.
		/// </param>
		/// <exception cref="ArgumentException">
		/// <paramref name="scope"/> is <b>null</b>.
		/// </exception>
		public override void CompleteTransactionScope(TransactionScope scope)
		{
			if (scope == null)
			{
				// Null is reported as ArgumentException rather than ArgumentNullException, as the
				// base contract documents.
				throw new ArgumentException(Resources.InvalidTransactionScope, "scope");
			}

			scope.Complete();
		}

		/// <summary>
		/// Exits the specified transaction scope.
		/// </summary>
		/// <param name="scope">
		/// The transaction scope.
		/// </param>
		/// <exception cref="ArgumentException">
		/// <paramref name="scope"/> is <b>null</b>.
		/// </exception>
		public override void ExitTransactionScope(TransactionScope scope)
		{
			if (scope == null)
			{
				throw new ArgumentException(Resources.InvalidTransactionScope, "scope");
			}

			scope.Dispose();
		}

		/// <summary>
		/// Releases the resources held by this instance, potentially from within the finalizer.
		/// When overridden in a derived class, <b>base.Dispose(Boolean)</b> must be called.
		/// </summary>
		/// <param name="disposing">
		/// <b>true</b> if the resources are to be released or <b>false</b> if the method is being
		/// called from within the finalizer.
		/// </param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				// The atomic swap makes sure only one caller gets the transaction to dispose, even
				// when Dispose runs on more than one thread.
				CommittableTransaction transaction =
					Interlocked.Exchange(ref _transaction, null);
				// From the finalizer the transaction is only dropped, not disposed, because it may
				// already have been finalized.
				if (disposing && transaction != null)
				{
					transaction.Dispose();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
