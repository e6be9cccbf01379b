namespace GarvaNia.EnterpriseLibrary.Transactions
{
	using System;
	using System.Security.Permissions;
	using System.Transactions;

	using GarvaNia.EnterpriseLibrary.Properties;
	using GarvaNia.EnterpriseLibrary.Threading;

	/// <summary>
	/// Represents a transaction context for transacted data access performed by the framework.
	/// As supported by the .NET Framework, this context may own a committable transaction or may
	/// depend on a transaction that is owned by its creator.
	/// </summary>
	public abstract class TransactionContext : IDisposable
	{
		/// <summary>
		/// Initializes an instance of the <see cref="TransactionContext"/> class.
		/// </summary>
		protected TransactionContext()
		{
		}

		/// <summary>
		/// Commits the transaction context.
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public abstract void Complete();

		/// <summary>
		/// Escalates the transaction context to a distributed transaction.
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		[DistributedTransactionPermission(SecurityAction.Demand, Unrestricted = true)]
		public abstract void Escalate();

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
		public abstract void Abort(Exception exception);

		/// <summary>
		/// Creates a transaction context for the current ambient transaction or an empty
		/// transaction context if there is no ambient transaction.
		/// </summary>
		/// <returns>
		/// The transaction context.
		/// </returns>
		public static TransactionContext CreateForAmbientTransaction()
		{
			TransactionContext transactionContext;

			Transaction ambient = Transaction.Current;
			if (ambient == null)
			{
				transactionContext = EmptyTransactionContext.Create();
			}
			else
			{
				// RollbackIfNotComplete makes the ambient transaction roll back if this dependent
				// clone is disposed without being completed.
				DependentTransaction dependent =
					ambient.DependentClone(DependentCloneOption.RollbackIfNotComplete);
				transactionContext = DependentTransactionContext.Create(dependent);
			}

			return transactionContext;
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
		public abstract TransactionScope EnterTransactionScope();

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
		public abstract TransactionScope EnterTransactionScope(
			EnterpriseServicesInteropOption transactionInteropOption);

		/// <summary>
		/// Completes the specified transaction scope.
		/// </summary>
		/// <param name="scope">
		/// The transaction scope.
		/// </param>
		/// <exception cref="ArgumentException">
		/// <paramref name="scope"/> is <b>null</b>.
		/// </exception>
		public abstract void CompleteTransactionScope(TransactionScope scope);

		/// <summary>
		/// Exits the specified transaction scope.
		/// </summary>
		/// <param name="scope">
		/// The transaction scope.
		/// </param>
		/// <exception cref="ArgumentException">
		/// <paramref name="scope"/> is <b>null</b>.
		/// </exception>
		public abstract void ExitTransactionScope(TransactionScope scope);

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
		public virtual IAsyncResult BeginComplete(AsyncCallback callback, object state)
		{
			// The default does its work in EndComplete: the result comes back already complete,
			// and the callback runs at once on the calling thread before Begin returns.
			SynchronousAsyncResult asyncResult = new SynchronousAsyncResult(state);
			if (callback != null)
			{
				callback(asyncResult);
			}
			return asyncResult;
		}

		/// <summary>
		/// Concludes an asynchronous operation started by a previous call to
		/// <see cref="BeginComplete"/>.
		/// </summary>
		/// <param name="asyncResult">
		/// The asynchronous result that was returned from <see cref="BeginComplete"/>.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="asyncResult"/> is <b>null</b>.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <paramref name="asyncResult"/> was not returned from <b>BeginComplete</b>.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public virtual void EndComplete(IAsyncResult asyncResult)
		{
			if (asyncResult == null)
			{
				throw new ArgumentNullException("asyncResult", Resources.NullAsyncResult);
			}

			SynchronousAsyncResult syncAsyncResult = asyncResult as SynchronousAsyncResult;
			if (syncAsyncResult == null)
			{
				throw new ArgumentException(Resources.InvalidAsyncResult, "asyncResult");
			}

			// Commit happens here, so a failure surfaces from EndComplete as with the truly
			// asynchronous override.
			Complete();
		}

		/// <summary>
		/// Rolls back the transaction context.
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public virtual void Abort()
		{
			// Rolls back with no reason exception.
			Abort(null);
		}

		/// <summary>
		/// Releases the resources held by this instance.
		/// </summary>
		/// <seealso cref="Dispose(Boolean)"/>
		public void Dispose()
		{
			Dispose(true);
			// Subclasses may clear state from a finalizer; suppressing finalization after an
			// explicit dispose stops a second release.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the resources held by this instance, potentially from within the finalizer.
		/// When overridden in a derived class, <b>base.Dispose(Boolean)</b> must be called.
		/// </summary>
		/// <param name="disposing">
		/// <b>true</b> if the resources are to be released or <b>false</b> if the method is being
		/// called from within the finalizer.
		/// </param>
		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
