using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using GarvaNia.EnterpriseLibrary.Operations;

namespace GarvaNia.EnterpriseLibrary.SampleWebApplication
{
	/// <summary>
	/// Gets all to-do entries.
	/// </summary>
	internal class GetAllEntriesOperation : Operation
	{
		#region Private Static Fields

		/// <summary>
		/// The command text used to query for all to-do entries.
		/// </summary>
		private const string GetAllEntriesCommandText =
			"SELECT e.EntryId, e.Name, e.PhoneNumber FROM dbo.Entry AS e ORDER BY e.Name;";

		#endregion

		#region Private Instance Fields

		/// <summary>
		/// The operation that performs the work.
		/// </summary>
		private readonly Operation _subOperation;

		#endregion

		#region Public Instance Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="GetAllEntriesOperation"/> class.
		/// </summary>
		public GetAllEntriesOperation()
		{
			// SingleResult matches the single SELECT. CloseConnection closes the command's
			// connection when the reader closes, so the same command and connection can run again
			// on the next use of this pooled instance.
			var databaseOperation = new ResultSetDatabaseOperation<IList<Entry>>(CreateCommand(), new EntriesResultReader(),
				CommandBehavior.SingleResult | CommandBehavior.CloseConnection);
			// The layers nest as timeout, then retry, then transaction, then command. With the
			// default settings, the command gets 30 seconds, the transaction 45 and the whole
			// operation 60. Reordering the layers changes what each limit and each retry covers.
			var transactionOperation = new TransactionOperation(databaseOperation, TransactionOption.Create,
				TimeSpan.FromSeconds(Properties.Settings.Default.DatabaseTransactionTimeoutSeconds), System.Transactions.IsolationLevel.ReadCommitted);
			// Only SqlException and TransactionException lead to another attempt. Any other
			// exception reaches the caller.
			var retryOperation = new RetryOperation(transactionOperation,
				new ExceptionTypeRetryPolicy(typeof(SqlException), typeof(TransactionException)));

			_subOperation = new TimeoutOperation(retryOperation,
				TimeSpan.FromSeconds(Properties.Settings.Default.OperationTimeoutSeconds));
		}

		#endregion

		#region Public Instance Properties

		/// <summary>
		/// Gets the todo-entries.
		/// </summary>
		/// <value>The todo-entries.</value>
		public virtual IList<Entry> Entries
		{
			get
			{
				// The result sits on the innermost database operation, found by searching the
				// wrapped chain. It is only meaningful after Execute or EndExecute has completed.
				var databaseOperation = _subOperation.FindOperation<ResultSetDatabaseOperation<IList<Entry>>>();
				return databaseOperation.Result;
			}
		}

		#endregion

		#region Implementation of Operation

		/// <summary>
		/// Performs the operation.
		/// </summary>
		public override void Execute()
		{
			_subOperation.Execute();
		}

		/// <summary>
		/// Begins performing the operation.
		/// </summary>
		/// <param name="callback">The delegate that is executed when <see cref="Execute"/> completes.</param>
		/// <param name="state">An object containing state information for this asynchronous request.</param>
		/// <returns>The <see cref="IAsyncResult"/> object.</returns>
		public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
		{
			return _subOperation.BeginExecute(callback, state);
		}

		/// <summary>
		/// Waits for the asynchronous execution operation started by a call to <see cref="Execute"/> to complete.
		/// </summary>
		/// <param name="asyncResult">An <see cref="IAsyncResult"/> object returned by a call to <see cref="BeginExecute"/>.</param>
		public override void EndExecute(IAsyncResult asyncResult)
		{
			_subOperation.EndExecute(asyncResult);
		}

		/// <summary>
		/// Cancels an asynchronous execution operation.
		/// </summary>
		/// <param name="asyncResult">The <see cref="IAsyncResult"/> object that was returned by a call to <see cref="BeginExecute"/>.</param>
		/// <exception cref="InvalidOperationException">The operation was not executed.</exception>
		public override void Cancel(IAsyncResult asyncResult)
		{
			_subOperation.Cancel(asyncResult);
		}

		/// <summary>
		/// Creates a clone of the operation.
		/// </summary>
		/// <remarks>
		/// <strong>Clone</strong> does not performing a deep copy because all inner objects are mutated by the outer
		/// objects; any changes made to an inner operation also affect the clone. <strong>Clone</strong> exists as a
		/// convenience for retry operations; a clone should not be performed after <strong>Execute</strong> has been
		/// called.
		/// </remarks>
		/// <returns>A copy of the object.</returns>
		public override Operation Clone()
		{
			// Builds a new chain with its own command and connection instead of copying this one,
			// so the clone shares no state with the original.
			return new GetAllEntriesOperation();
		}

		#endregion

		#region Private Static Methods

		/// <summary>
		/// Creates the <see cref="IDbCommand"/> for this operation.
		/// </summary>
		/// <returns>The <see cref="IDbCommand"/> for this operation.</returns>
		private static SqlCommand CreateCommand()
		{
			// The connection is created once for each instance and is not opened here. It is
			// reused on every execution of that instance.
			var connection = new SqlConnection(Properties.Settings.Default.DatabaseConnectionString);
			var command = new SqlCommand(GetAllEntriesCommandText, connection);
			command.CommandTimeout = Properties.Settings.Default.DatabaseCommandTimeoutSeconds;

			return command;
		}

		#endregion
	}
}
