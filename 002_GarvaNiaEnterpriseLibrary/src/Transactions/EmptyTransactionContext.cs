namespace GarvaNia.EnterpriseLibrary.Transactions
{
	using System;
	using System.Security.Permissions;
	using System.Transactions;

	using GarvaNia.EnterpriseLibrary.Properties;

	/// <summary>
	/// Represents the transaction context of work that runs without a transaction, when there is
	/// no ambient transaction to join.
	/// </summary>
	public sealed class EmptyTransactionContext : TransactionContext
	{
		/// <summary>
		/// The context holds no state, so one instance serves every caller.
		/// </summary>
		private static readonly EmptyTransactionContext _emptyTransactionContext = new EmptyTransactionContext();

		private EmptyTransactionContext()
		{
		}

		/// <summary>
		/// Gets the empty transaction context.
		/// </summary>
		/// <returns>
		/// The empty transaction context.
		/// </returns>
		public static EmptyTransactionContext Create()
		{
			return _emptyTransactionContext;
		}

		/// <summary>
		/// Does nothing, since there is no transaction to commit.
		/// </summary>
		public override void Complete()
		{
		}

		/// <summary>
		/// Does nothing, since there is no transaction to escalate.
		/// </summary>
		[DistributedTransactionPermission(SecurityAction.Demand, Unrestricted = true)]
		public override void Escalate()
		{
		}

		/// <summary>
		/// Does nothing, since there is no transaction to roll back.
		/// </summary>
		/// <param name="exception">
		/// The exception that describes the reason for the rollback or <b>null</b>.
		/// </param>
		public override void Abort(Exception exception)
		{
		}

		/// <summary>
		/// Enters a scope in which the work runs without a transaction.
		/// </summary>
		/// <returns>
		/// The entered transaction scope.
		/// </returns>
		public override TransactionScope EnterTransactionScope()
		{
			return new TransactionScope(TransactionScopeOption.Suppress);
		}

		/// <summary>
		/// Enters a scope in which the work runs without a transaction, specifying the mode in
		/// which the scope is to interop with enterprise services.
		/// </summary>
		/// <param name="transactionInteropOption">
		/// The option for enterprise services interop with the transaction scope.
		/// </param>
		/// <returns>
		/// The entered transaction scope.
		/// </returns>
		[PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
		public override TransactionScope EnterTransactionScope(
			EnterpriseServicesInteropOption transactionInteropOption)
		{
			return new TransactionScope(TransactionScopeOption.Suppress, new TransactionOptions(),
				transactionInteropOption);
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
	}
}
