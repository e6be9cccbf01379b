using System;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using System.Diagnostics;
using GarvaNia.EnterpriseLibrary.Operations;

namespace GarvaNia.EnterpriseLibrary.SampleWebApplication
{
	/// <summary>
	/// Adds a to-do entry.
	/// </summary>
	internal class AddEntryOperation : Operation
	{
		#region Private Static Fields

		/// <summary>
		/// The command text used to add a todo-entry.
		/// </summary>
		private const string AddEntryCommandText =
			"INSERT dbo.Entry (Name, PhoneNumber) VALUES (@Name, @PhoneNumber);";

		/// <summary>
		/// The name of the <strong>@Name</strong> parameter.
		/// </summary>
		private const string NameParameterName = "@Name";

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
		/// Initializes a new instance of the <see cref="AddEntryOperation"/> class.
		/// </summary>
		public AddEntryOperation()
		{
			// The command is held in a field so that Initialize can fill its parameters. The
			// database operation executes that same command object.
			_databaseCommand = CreateCommand();
			var databaseOperation = new NonQueryDatabaseOperation(_databaseCommand);
			// The transaction wraps only the INSERT. The retry layer wraps the transaction, and
			// the timeout wraps every retry attempt; the default limits are 30, 45 and 60 seconds.
			var transactionOperation = new TransactionOperation(databaseOperation, TransactionOption.Create,
				TimeSpan.FromSeconds(Properties.Settings.Default.DatabaseTransactionTimeoutSeconds), System.Transactions.IsolationLevel.ReadCommitted);
			// Other exception types are not retried and reach the page.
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
		/// <param name="name">The name of the person.</param>
		/// <param name="phoneNumber">The phone number of the person.</param>
		public virtual void Initialize(string name, string phoneNumber)
		{
			// Debug-only checks. Release builds pass null through to the parameter values.
			Debug.Assert(name != null, "The name is null.");
			Debug.Assert(phoneNumber != null, "The phone number is null.");

			// Values stay on the pooled command until the next Initialize, so every use must call
			// Initialize first. EntryId is left to the database and is not returned to the page.
			_databaseCommand.Parameters[NameParameterName].Value = name;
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
			// A fresh instance that carries the values given to Initialize.
			var clone = new AddEntryOperation();
			clone._databaseCommand.Parameters[NameParameterName].Value = _databaseCommand.Parameters[NameParameterName].Value;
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
			// The connection is created here but not opened. The same instance reuses it on every
			// pooled execution.
			var connection = new SqlConnection(Properties.Settings.Default.DatabaseConnectionString);
			var command = new SqlCommand(AddEntryCommandText, connection);
			command.CommandTimeout = Properties.Settings.Default.DatabaseCommandTimeoutSeconds;

			// Both parameters are NVarChar with size 50. Longer name or phone text is truncated to
			// 50 characters before it is sent.
			var nameParameter = new SqlParameter(NameParameterName, SqlDbType.NVarChar, 50);
			nameParameter.Direction = ParameterDirection.Input;
			command.Parameters.Add(nameParameter);

			var phoneNumberParameter = new SqlParameter(PhoneNumberParameterName, SqlDbType.NVarChar, 50);
			phoneNumberParameter.Direction = ParameterDirection.Input;
			command.Parameters.Add(phoneNumberParameter);

			return command;
		}

		#endregion
	}
}
