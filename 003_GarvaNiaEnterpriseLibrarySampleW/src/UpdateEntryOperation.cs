using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Transactions;
using GarvaNia.EnterpriseLibrary.Operations;

namespace GarvaNia.EnterpriseLibrary.SampleWebApplication
{
	/// <summary>
	/// Updates a to-do entry.
	/// </summary>
	internal class UpdateEntryOperation : Operation
	{
		#region Private Static Fields

		/// <summary>
		/// The command text used to update a todo-entry.
		/// </summary>
		private const string UpdateEntryCommandText =
			"UPDATE dbo.Entry SET PhoneNumber = @PhoneNumber WHERE EntryId = @EntryId;";

		/// <summary>
		/// The name of the <strong>@EntryId</strong> parameter.
		/// </summary>
		private const string EntryIdParameterName = "@EntryId";

		/// <summary>
		/// The name of the <strong>@PhoneNumber</strong> parameter.
		/// </summary>
		private const string PhoneNumberParameterName = "@PhoneNumber";

		#endregion

		#region Private Instance Fields

		/// <summary>
		/// The database command.
		/// </summary>
		private readonly SqlCommand _databaseCommand;

		/// <summary>
		/// The operation that performs the work.
		/// </summary>
		private readonly Operation _subOperation;

		#endregion

		#region Public Instance Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="UpdateEntryOperation"/> class.
		/// </summary>
		public UpdateEntryOperation()
		{
			// The command is kept in a field so that Initialize sets parameters on the same
			// command the database operation executes.
			_databaseCommand = CreateCommand();
			var databaseOperation = new NonQueryDatabaseOperation(_databaseCommand);
			// Nesting from the inside out: command, transaction, retry, timeout. The default
			// limits are 30, 45 and 60 seconds, so the overall timeout covers every retry attempt.
			var transactionOperation = new TransactionOperation(databaseOperation, TransactionOption.Create,
				TimeSpan.FromSeconds(Properties.Settings.Default.DatabaseTransactionTimeoutSeconds), System.Transactions.IsolationLevel.ReadCommitted);
			// Only SqlException and TransactionException cause another attempt.
			var retryOperation = new RetryOperation(transactionOperation,
				new ExceptionTypeRetryPolicy(typeof(SqlException), typeof(TransactionException)));

			_subOperation = new TimeoutOperation(retryOperation,
				TimeSpan.FromSeconds(Properties.Settings.Default.OperationTimeoutSeconds));
		}

		#endregion

		#region Public Instance Methods

		/// <summary>
		/// Initializes the operation for execution.
		/// </summary>
		/// <param name="entryId">The ID of the entry to update.</param>
		/// <param name="phoneNumber">The phone number of the person.</param>
		public virtual void Initialize(int entryId, string phoneNumber)
		{
			// Checked only in debug builds. In release builds, a zero or negative ID simply
			// matches no row.
			Debug.Assert(entryId > 0, "The entry ID is zero or negative.");
			Debug.Assert(phoneNumber != null, "The phone number is null.");

			// An ID that matches no row updates nothing and raises no error. The page still
			// completes normally.
			_databaseCommand.Parameters[EntryIdParameterName].Value = entryId;
			// The parameter size is 50, so a longer phone number is truncated to its first 50
			// characters. An empty string is stored as empty, not as NULL.
			_databaseCommand.Parameters[PhoneNumberParameterName].Value = phoneNumber;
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
			// The clone gets its own command, with the values given to Initialize.
			var clone = new UpdateEntryOperation();
			clone._databaseCommand.Parameters[EntryIdParameterName].Value = _databaseCommand.Parameters[EntryIdParameterName].Value;
			clone._databaseCommand.Parameters[PhoneNumberParameterName].Value = _databaseCommand.Parameters[PhoneNumberParameterName].Value;
			return clone;
		}

		#endregion

		#region Private Static Methods

		/// <summary>
		/// Creates the <see cref="IDbCommand"/> for this operation.
		/// </summary>
		/// <returns>The <see cref="IDbCommand"/> for this operation.</returns>
		private static SqlCommand CreateCommand()
		{
			// One connection is created per instance. It is not opened here and is reused across
			// pooled executions.
			var connection = new SqlConnection(Properties.Settings.Default.DatabaseConnectionString);
			var command = new SqlCommand(UpdateEntryCommandText, connection);
			command.CommandTimeout = Properties.Settings.Default.DatabaseCommandTimeoutSeconds;

			var entryIdParameter = new SqlParameter(EntryIdParameterName, SqlDbType.Int);
			entryIdParameter.Direction = ParameterDirection.Input;
			command.Parameters.Add(entryIdParameter);

			// NVarChar with size 50 sets the phone number limit. It should agree with the column
			// width in dbo.Entry.
			var phoneNumberParameter = new SqlParameter(PhoneNumberParameterName, SqlDbType.NVarChar, 50);
			phoneNumberParameter.Direction = ParameterDirection.Input;
			command.Parameters.Add(phoneNumberParameter);

			return command;
		}

		#endregion
	}
}
