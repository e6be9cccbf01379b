namespace GarvaNia.EnterpriseLibrary.Operations
{
    using System;
    using System.Data;
    using System.Data.SqlClient;

    using GarvaNia.EnterpriseLibrary.Properties;

    /// <summary>
    /// Defines an operation for executing a <see cref="SqlCommand"/>
    /// that that retrieves a set of results.
    /// </summary>
    public class ResultSetSqlOperation<T> : SqlOperation
    {
        /// <summary>
        /// Never null: the constructor and the setter both reject null.
        /// </summary>
        private ResultReader<T> _resultReader;
        private CommandBehavior _behavior;
        private T _result;
        private bool _connectionOpened;

        /// <summary>
        /// Initializes the internal state of
        /// the <see cref="ResultSetSqlOperation&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="command">The <see cref="SqlCommand"/>.</param>
        /// <param name="resultReader">The <see cref="ResultReader&lt;T&gt;"/>.</param>
        public ResultSetSqlOperation(SqlCommand command, ResultReader<T> resultReader)
            : this(command, resultReader, CommandBehavior.Default)
        {
        }

        /// <summary>
        /// Initializes the internal state of
        /// the <see cref="ResultSetSqlOperation&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="command">The <see cref="SqlCommand"/>.</param>
        /// <param name="resultReader">The <see cref="ResultReader&lt;T&gt;"/>.</param>
        /// <param name="behavior">The <see cref="CommandBehavior"/>.</param>
        public ResultSetSqlOperation(SqlCommand command, ResultReader<T> resultReader, CommandBehavior behavior) 
            : base(command)
        {
            if (resultReader == null)
            {
                throw new ArgumentNullException("resultReader", Resources.NullResultReader);
            }

            _resultReader = resultReader;
            _behavior = behavior;
        }

        /// <summary>
        /// Gets or sets the <see cref="ResultReader{T}"/>.
        /// </summary>
        /// <value>
        /// The <see cref="ResultReader&lt;T&gt;"/>.
        /// </value>
        /// <exception cref="ArgumentNullException">If 'value' is null.</exception>
        public virtual ResultReader<T> ResultReader
        {
            get { return _resultReader; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", Resources.NullResultReader);
                }

                _resultReader = value;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="CommandBehavior"/>.
        /// </summary>
        /// <value>
        /// The <see cref="CommandBehavior"/>.
        /// </value>
        public virtual CommandBehavior Behavior
        {
            get { return _behavior; }
            set { _behavior = value; }
        }

        /// <summary>
        /// Gets the results retrieved by the operation.
        /// </summary>
        public virtual T Result
        {
            get { return _result; }
        }

        #region Operation Implementation

        /// <summary>
        /// Executes the operation.
        /// </summary>
        public override void Execute()
        {
            SqlCommand command = Command;

            // Cleared first, so a failed run leaves default(T) instead of a stale result.
            _result = default(T);
            try
            {
                DatabaseUtility.OpenDatabaseConnection(command, out _connectionOpened);
                // Behavior is passed through, for example SingleRow to read at most one row.
                using (SqlDataReader dataReader = command.ExecuteReader(Behavior))
                {
                    // The using block still disposes the reader if ReadResult throws before the
                    // explicit close.
                    ReadAndCloseResult(dataReader);
                }
            }
            finally
            {
                // Runs after the reader is disposed, so the connection is closed once the reader
                // has released it.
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

            // Result stays default(T) until EndExecute reads the data.
            _result = default(T);
            try
            {
                DatabaseUtility.OpenDatabaseConnection(command, out _connectionOpened);
                return command.BeginExecuteReader(callback, state, Behavior);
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
                // The reader returned here is read and disposed before the connection opened by
                // BeginExecute is closed in finally.
                using (SqlDataReader dataReader = command.EndExecuteReader(asyncResult))
                {
                    ReadAndCloseResult(dataReader);
                }
            }
            finally
            {
                DatabaseUtility.CloseDatabaseConnection(command, _connectionOpened);
            }
        }

        /// <summary>
        /// The clone gets a copy of the command and shares the same ResultReader instance and
        /// Behavior.
        /// </summary>
        public override Operation Clone()
        {
            SqlCommand command = Command;
            return new ResultSetSqlOperation<T>(command.Clone(), ResultReader, Behavior);
        }

        #endregion

        /// <summary>
        /// The result is read before the reader is closed, since the reader's data is unavailable
        /// after closing.
        /// </summary>
        private void ReadAndCloseResult(SqlDataReader dataReader)
        {
            _result = ResultReader.ReadResult(dataReader);
            dataReader.Close();
        }
    }
}
