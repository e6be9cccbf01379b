namespace GarvaNia.EnterpriseLibrary.Transactions
{
	using System;
	using System.Security.Permissions;
	using System.Threading;
	using System.Transactions;

	using GarvaNia.EnterpriseLibrary.Properties;

	/// <summary>
	/// Represents a transaction context which joins a transaction owned by its creator, through a
	/// dependent clone of that transaction.
	/// </summary>
	public sealed class DependentTransactionContext : TransactionContext
	{
		private DependentTransaction _transaction;
		private readonly TimeSpan _timeout;

		/// <summary>
		/// Private, so instances come only from Create, which rejects null.
		/// </summary>
		private DependentTransactionContext(DependentTransaction transaction, TimeSpan timeout)
		{
			_transaction = transaction;
			_timeout = timeout;
		}

		/// <summary>
		/// Gets the dependent transaction which is encapsulated by this instance.
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public DependentTransaction Transaction
		{
			get
			{
				DependentTransaction transaction = _transaction;
				if (transaction == null)
				{
					throw new ObjectDisposedException(GetType().Name);
				}
				return transaction;
			}
		}

		/// <summary>
		/// Creates a transaction context which encapsulates the specified dependent transaction;
		/// its scopes add no timeout of their own.
		/// </summary>
		/// <param name="transaction">
		/// The dependent transaction.
		/// </param>
		/// <returns>
		/// The dependent transaction context.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="transaction"/> is <b>null</b>.
		/// </exception>
		public static DependentTransactionContext Create(DependentTransaction transaction)
		{
			return Create(transaction, TimeSpan.Zero);
		}

		/// <summary>
		/// Creates a transaction context which encapsulates the specified dependent transaction,
		/// whose scopes time out after the specified timeout.
		/// </summary>
		/// <param name="transaction">
		/// The dependent transaction.
		/// </param>
		/// <param name="timeout">
		/// The timeout of the scopes entered, or <see cref="TimeSpan.Zero"/> for none.
		/// </param>
		/// <returns>
		/// The dependent transaction context.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="transaction"/> is <b>null</b>.
		/// </exception>
		public static DependentTransactionContext Create(DependentTransaction transaction, TimeSpan timeout)
		{
			if (transaction == null)
			{
				throw new ArgumentNullException("transaction", Resources.NullTransaction);
			}

			return new DependentTransactionContext(transaction, timeout);
		}

		/// <summary>
		/// Completes the dependent transaction, so that its owner may commit.
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override void Complete()
		{
			DependentTransaction transaction = Transaction;
			transaction.Complete();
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
			DependentTransaction transaction = Transaction;
			// Asking for a propagation token forces promotion to a distributed transaction.
			TransactionInterop.GetTransmitterPropagationToken(transaction);
		}

		/// <summary>
		/// Rolls back the transaction and optionally specifies an exception describing the reason
		/// for the rollback.
		/// </summary>
		/// <param name="exception">
		/// The exception that describes the reason for the transaction rollback or <b>null</b>.
		/// </param>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override void Abort(Exception exception)
		{
			DependentTransaction transaction = Transaction;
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
			DependentTransaction transaction = Transaction;
			return new TransactionScope(transaction, _timeout);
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
			DependentTransaction transaction = Transaction;
			return new TransactionScope(transaction, _timeout, transactionInteropOption);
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
		/// Releases the dependent transaction; one that was not completed rolls its owner back.
		/// </summary>
		/// <param name="disposing">
		/// <b>true</b> if the resources are to be released or <b>false</b> if the method is being
		/// called from within the finalizer.
		/// </param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				DependentTransaction transaction = Interlocked.Exchange(ref _transaction, null);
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
