namespace GarvaNia.EnterpriseLibrary.Operations
{
    using System;
    using System.Data.SqlClient;

    using GarvaNia.EnterpriseLibrary.Properties;

    /// <summary>
    /// Defines an operation for executing a command that that does not return results.
    /// </summary>
    public class NonQuerySqlOperation : SqlOperation
    {
        private int _recordsAffected;
        private bool _connectionOpened;

        /// <summary>
        /// Initializes the internal state of the <see cref="NonQuerySqlOperation"/>.
        /// </summary>
        /// <param name="command">The <see cref="SqlCommand"/>.</param>
        public NonQuerySqlOperation(SqlCommand command)
            : base(command)
        {
        }

        /// <summary>
        /// Gets the number of rows affected by the <see cref="SqlOperation.Command"/>.
        /// </summary>
        /// <value>
        /// The number of rows affected by the <see cref="SqlOperation.Command"/>.
        /// </value>
        public virtual int RecordsAffected
        {
            get { return _recordsAffected; }
        }

        #region Operation Implementation

        /// <summary>
        /// Executes the operation.
        /// </summary>
        public override void Execute()
        {
            SqlCommand command = Command;

            // Reset before running, so a failed execution leaves zero rather than the count from
            // an earlier run.
            _recordsAffected = 0;
            try
            {
                DatabaseUtility.OpenDatabaseConnection(command, out _connectionOpened);
                _recordsAffected = command.ExecuteNonQuery();
            }
            finally
            {
                // A connection opened above is closed whether the command succeeds or throws.
                DatabaseUtility.CloseDatabaseConnection(command, _connectionOpened);
            }
        }

        /// <summary>
        /// Begins executing the operation asynchronously.
        /// </summary>
        /// <param name="callback">
        /// An optional <see cref="AsyncCallback"/> delegate to be called when the execution is complete.
        /// </param>
        /// <param name="state">An optional expression that is stored with the execution request.</param>
        /// <returns>An <see cref="IAsyncResult"/> that represents the execute request.</returns>
        /// <remarks>
        /// If the delegate instance is null, the operation will not be notified when execution is complete
        /// and cleanup is your responsibility.
        /// </remarks>
        public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
        {
            SqlCommand command = Command;

            // Reset here because the count is only set again by EndExecute; until then the
            // property reads zero.
            _recordsAffected = 0;
            try
            {
                DatabaseUtility.OpenDatabaseConnection(command, out _connectionOpened);
                return command.BeginExecuteNonQuery(callback, state);
            }
            catch (Exception)
            {
                DatabaseUtility.CloseDatabaseConnection(command, _connectionOpened);
                throw;
            }
        }

        /// <summary>
        /// Waits for the pending asynchronous operation to complete.
        /// </summary>
        /// <param name="asyncResult">
        /// The <see cref="IAsyncResult"/> returned by the call to <see cref="Operation.BeginExecute"/>
        /// associated with the execution request.
        /// </param>
        public override void EndExecute(IAsyncResult asyncResult)
        {
            SqlCommand command = Command;

            try
            {
                // The count becomes available only after this call; RecordsAffected reads zero
                // until then.
                _recordsAffected = command.EndExecuteNonQuery(asyncResult);
            }
            finally
            {
                // Closes the connection opened by BeginExecute even when the end call throws.
                DatabaseUtility.CloseDatabaseConnection(command, _connectionOpened);
            }
        }

        /// <summary>
        /// Clones the <see cref="NonQuerySqlOperation"/>.
        /// </summary>
        /// <returns>A clone of the <see cref="NonQuerySqlOperation"/>.</returns>
        public override Operation Clone()
        {
            SqlCommand command = Command;
            // The clone gets its own copy of the command, so the two operations can be executed
            // and disposed independently.
            return new NonQuerySqlOperation(command.Clone());
        }

        #endregion
    }
}
