/*
 * Wraps an ADO.NET command as an operation that runs it through a data reader and stores whatever
 * a result reader builds from that reader. The abstract base owns the command. It rejects null,
 * hands the command out until Dispose swaps it for null, and serializes cancellation under a lock.
 * The generic subclass opens the connection before reading and closes it afterwards, passing along
 * the flag that the open call reported. When the command is a SqlCommand, asynchronous runs use
 * its Begin/EndExecuteReader; any other command goes through a synchronous helper. BeginExecute
 * and EndExecute share the connection flag and the result field, so the two calls must be paired
 * on the same instance.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Memory;
using GarvaNia.EnterpriseLibrary.Properties;

namespace GarvaNia.EnterpriseLibrary.Operations
{
    public abstract class DatabaseOperation : Operation
    {
        /// <summary>
        /// Set once by the constructor. Null means the operation has been disposed, and the Command
        /// getter turns that into ObjectDisposedException.
        /// </summary>
        private IDbCommand _command;
        /// <summary>
        /// Created on first use through SyncRoot. Cancel locks on it.
        /// </summary>
        private object _syncRoot;

        protected DatabaseOperation(IDbCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command", Resources.NullCommand);
            }

            _command = command;
        }

        public virtual IDbCommand Command
        {
            get
            {
                // Reading the field once into a local means a concurrent Dispose that nulls it
                // after the check cannot make this getter return null.
                IDbCommand command = _command;
                if (command == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                return command;
            }
        }

        protected virtual object SyncRoot
        {
            get { return Lazy.GetInstance<object>(ref _syncRoot); }
        }

        public override void Cancel(IAsyncResult asyncResult)
        {
            // Going through Command first makes a disposed operation throw
            // ObjectDisposedException. The warning below is traced before the null check, so a
            // call with a null asyncResult is still logged as a cancellation.
            IDbCommand command = Command;

            TraceUtility.Trace.TraceEvent(TraceEventType.Warning, EventIds.DatabaseOperationCanceled, Resources.DatabaseOperationCanceled);

            if (asyncResult == null)
            {
                throw new ArgumentNullException("asyncResult", Resources.NullAsyncResult);
            }

            // The cancel acts on the whole command, not on the particular asyncResult passed in.
            lock (SyncRoot)
            {
                command.Cancel();
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The exchange hands the command back to only the first Dispose call; later calls
                // get null and do nothing. The command is disposed only when disposing is true,
                // and base.Dispose in the finally block marks the operation disposed even if
                // command.Dispose throws.
                IDbCommand command = Interlocked.Exchange(ref _command, null);
                if (disposing && command != null)
                {
                    command.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

    public class ResultSetDatabaseOperation<T> : DatabaseOperation
    {
        private ResultReader<T> _resultReader;
        private CommandBehavior _behavior;
        private T _result;
        /// <summary>
        /// Filled through the out parameter of OpenDatabaseConnection and passed back unchanged to
        /// CloseDatabaseConnection. Because it is a field, it carries over from BeginExecute to
        /// EndExecute.
        /// </summary>
        private bool _connectionOpened;

        public ResultSetDatabaseOperation(IDbCommand command, ResultReader<T> resultReader)
            : this(command, resultReader, CommandBehavior.Default)
        {
        }

        public ResultSetDatabaseOperation(IDbCommand command, ResultReader<T> resultReader, CommandBehavior behavior)
            : base(command)
        {
            if (resultReader == null)
            {
                throw new ArgumentNullException("resultReader", Resources.NullResultReader);
            }

            _resultReader = resultReader;
            _behavior = behavior;
        }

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

        public virtual CommandBehavior Behavior
        {
            get { return _behavior; }
            set { _behavior = value; }
        }

        public virtual T Result
        {
            get { return _result; }
        }

        public override void Execute()
        {
            IDbCommand command = Command;
            // Resetting first means a run whose reader or ReadResult throws leaves Result at
            // default(T), not at the previous run's value.
            _result = default(T);

            try
            {
                DatabaseUtility.OpenDatabaseConnection(command, out _connectionOpened);
                // The reader is disposed before the connection is closed in the finally block.
                using (IDataReader dataReader = command.ExecuteReader(Behavior))
                {
                    _result = ResultReader.ReadResult(dataReader);
                }

                TraceUtility.Trace.TraceEvent(TraceEventType.Information, EventIds.DatabaseOperationSucceeded, Resources.DatabaseOperationSucceeded);
            }
            catch (Exception exception)
            {
                TraceUtility.Trace.TraceEvent(TraceEventType.Error, EventIds.DatabaseOperationFailed, Resources.DatabaseOperationFailed, exception.ToString());
                // The rethrow keeps the original stack trace, and the finally block still closes
                // the connection.
                throw;
            }
            finally
            {
                DatabaseUtility.CloseDatabaseConnection(command, _connectionOpened);
            }
        }

        public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
        {
            IDbCommand command = Command;
            _result = default(T);

            // Only a SqlCommand takes the native asynchronous path. Every other command type falls
            // through to the synchronous helper at the end.
            var sqlCommand = command as System.Data.SqlClient.SqlCommand;
            if (sqlCommand != null)
            {
                try
                {
                    DatabaseUtility.OpenDatabaseConnection(sqlCommand, out _connectionOpened);

                    // On success the connection stays open. EndExecute closes it after reading the
                    // results.
                    return sqlCommand.BeginExecuteReader(callback, state, Behavior);
                }
                catch (Exception exception)
                {
                    TraceUtility.Trace.TraceEvent(TraceEventType.Error, EventIds.DatabaseOperationFailed, Resources.DatabaseOperationFailed, exception.ToString());
                    // If starting fails, EndExecute will have no reader to end, so the connection
                    // is closed here before rethrowing.
                    DatabaseUtility.CloseDatabaseConnection(sqlCommand, _connectionOpened);
                    throw;
                }
            }

            return OperationUtility.BeginExecuteOperationSynchronous(this, callback, state);
        }

        public override void EndExecute(IAsyncResult asyncResult)
        {
            IDbCommand command = Command;

            // The branch is chosen by command type again, mirroring BeginExecute, so the
            // asyncResult must come from this instance's own BeginExecute.
            var sqlCommand = command as System.Data.SqlClient.SqlCommand;
            if (sqlCommand != null)
            {
                try
                {
                    using (IDataReader dataReader = sqlCommand.EndExecuteReader(asyncResult))
                    {
                        _result = ResultReader.ReadResult(dataReader);
                    }

                    TraceUtility.Trace.TraceEvent(TraceEventType.Information, EventIds.DatabaseOperationSucceeded, Resources.DatabaseOperationSucceeded);
                }
                catch (Exception exception)
                {
                    TraceUtility.Trace.TraceEvent(TraceEventType.Error, EventIds.DatabaseOperationFailed, Resources.DatabaseOperationFailed, exception.ToString());
                    throw;
                }
                finally
                {
                    DatabaseUtility.CloseDatabaseConnection(command, _connectionOpened);
                }
            }
            else
            {
                OperationUtility.EndExecuteOperationSynchronous(this, asyncResult);
            }
        }

        public override Operation Clone()
        {
            IDbCommand command = Command;
            // The clone gets either a copy of the command or the original, as the helper decides.
            // It shares the same ResultReader instance and Behavior, but starts with no result and
            // no connection flag.
            IDbCommand clonedCommand = DatabaseUtility.GetDatabaseCommandCloneOrOriginal(command);

            return new ResultSetDatabaseOperation<T>(clonedCommand, ResultReader, Behavior);
        }
    }
}
