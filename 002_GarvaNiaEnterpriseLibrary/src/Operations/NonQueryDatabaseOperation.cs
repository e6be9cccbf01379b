using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using GarvaNia.EnterpriseLibrary.Properties;

namespace GarvaNia.EnterpriseLibrary.Operations
{
    /// <summary>
    /// Defines a non-query database operation.
    /// </summary>
    public class NonQueryDatabaseOperation : DatabaseOperation
    {
        #region Fields
        int _recordsAffected;
        bool _connectionOpened;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="NonQueryDatabaseOperation"/> class.
        /// </summary>
        /// <param name="command"></param>
        public NonQueryDatabaseOperation(IDbCommand command)
            : base(command)
        {
        }
        #endregion

        #region Operation implementations
        /// <summary>
        /// Gets the records affected by the operation.
        /// </summary>
        public virtual int RecordsAffected
        {
            get { return _recordsAffected; }
        }

        /// <summary>
        /// Executes the operation.
        /// </summary>
        public override void Execute()
        {
            // Each call reads the Command property once so that open, execute and close all act on
            // the same command object.
            IDbCommand command = this.Command;

            // Reset before running so a failed execution reports zero rather than the count from
            // an earlier run.
            _recordsAffected = 0;

            try
            {
                DatabaseUtility.OpenDatabaseConnection(command, out _connectionOpened);
                // The count is whatever the provider returns from ExecuteNonQuery; it is stored
                // only when the call completes without throwing.
                _recordsAffected = command.ExecuteNonQuery();
                TraceUtility.Trace.TraceEvent(TraceEventType.Information, EventIds.DatabaseOperationSucceeded, Resources.DatabaseOperationSucceeded);
            }
            catch (Exception xc)
            {
                TraceUtility.Trace.TraceEvent(TraceEventType.Error, EventIds.DatabaseOperationFailed, Resources.DatabaseOperationFailed, xc.ToString());
                // The failure is traced with the full exception text, then rethrown unchanged so
                // callers still see the original exception and stack.
                throw;
            }
            finally
            {
                // A connection opened above is closed whether the command succeeded or failed.
                DatabaseUtility.CloseDatabaseConnection(command, _connectionOpened);
            }
        }

        /// <summary>
        /// Begins execution of the operation.
        /// </summary>
        /// <param name="callback">The async callback.</param>
        /// <param name="state">The async state.</param>
        /// <returns></returns>
        public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
        {
            IDbCommand command = this.Command;

            _recordsAffected = 0;

            // Check for a SQL command with asynchronous support.
            SqlCommand sqlCommand = command as SqlCommand;
            if (sqlCommand != null)
            {
                try
                {
                    DatabaseUtility.OpenDatabaseConnection(sqlCommand, out _connectionOpened);
                    // On success the connection stays open, because the command is still running;
                    // EndExecute closes it if it was opened here.
                    return sqlCommand.BeginExecuteNonQuery(callback, state);
                }
                catch (Exception xc)
                {
                    TraceUtility.Trace.TraceEvent(TraceEventType.Error, EventIds.DatabaseOperationFailed, Resources.DatabaseOperationFailed, xc.ToString());
                    // No asynchronous call is pending once Begin has thrown, so EndExecute will
                    // never run for it and the connection must be closed here.
                    DatabaseUtility.CloseDatabaseConnection(sqlCommand, _connectionOpened);
                    throw;
                }
            }

            // Fallback handles async execution.
            return OperationUtility.BeginExecuteOperationSynchronous(this, callback, state);
        }

        /// <summary>
        /// Executes the end of the operation.
        /// </summary>
        /// <param name="asyncResult">The async result.</param>
        public override void EndExecute(IAsyncResult asyncResult)
        {
            IDbCommand command = this.Command;

            // Check for a SQL command with asynchronous support.
            SqlCommand sqlCommand = command as SqlCommand;
            if (sqlCommand != null)
            {
                try
                {
                    // EndExecuteNonQuery waits for completion and rethrows any failure from the
                    // running command.
                    _recordsAffected = sqlCommand.EndExecuteNonQuery(asyncResult);
                    TraceUtility.Trace.TraceEvent(TraceEventType.Information, EventIds.DatabaseOperationSucceeded, Resources.DatabaseOperationSucceeded);
                }
                catch (Exception xc)
                {
                    TraceUtility.Trace.TraceEvent(TraceEventType.Error, EventIds.DatabaseOperationFailed, Resources.DatabaseOperationFailed, xc.ToString());
                    throw;
                }
                finally
                {
                    // Closes the connection opened in BeginExecute, including when the command
                    // failed.
                    DatabaseUtility.CloseDatabaseConnection(sqlCommand, _connectionOpened);
                }
            }
            else
            {
                // Commands other than SqlCommand were started through the synchronous fallback, so
                // they are ended through it too; the record count then comes from Execute.
                OperationUtility.EndExecuteOperationSynchronous(this, asyncResult);
            }
        }

        /// <summary>
        /// Returns a new instance of the operation suitable for use in parallel or multi-threaded execution.
        /// </summary>
        /// <returns></returns>
        public override Operation Clone()
        {
            IDbCommand command = this.Command;
            // The new operation gets either its own copy of the command or the same command
            // instance, depending on what the utility returns.
            IDbCommand commandClone = DatabaseUtility.GetDatabaseCommandCloneOrOriginal(command);
            return new NonQueryDatabaseOperation(commandClone);
        }
        #endregion
    }
}
