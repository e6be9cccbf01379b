namespace GarvaNia.EnterpriseLibrary.Operations
{
    using System;
    using System.Threading;
    using System.Data.SqlClient;

    using GarvaNia.EnterpriseLibrary.Properties;
    using GarvaNia.EnterpriseLibrary.Memory;
    
    /// <summary>
    /// Defines behavior specific to data operations against data access Sql connections.
    /// </summary>
    public abstract class SqlOperation : Operation
    {
        /// <summary>
        /// Cleared to null on dispose; the Command getter treats null as disposed.
        /// </summary>
        private SqlCommand _command;
        private object _syncRoot;

        /// <summary>
        /// Initializes the internal state of the <see cref="SqlOperation"/>.
        /// </summary>
        /// <param name="command">The <see cref="SqlCommand"/>.</param>
        protected SqlOperation(SqlCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command", Resources.NullCommand);
            }

            _command = command;
        }

        /// <summary>
        /// Gets the <see cref="SqlCommand"/> used when executing.
        /// </summary>
        /// <value>
        /// The <see cref="SqlCommand"/> used when executing.
        /// </value>
        public virtual SqlCommand Command
        {
            get
            {
                // Reading the field once into a local keeps a concurrent Dispose from nulling it
                // between the check and the return.
                SqlCommand command = _command;
                if (command == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return command;
            }
        }

        protected virtual object SyncRoot
        {
            // Created on first use, so instances that never cancel allocate no lock object.
            get { return Lazy.GetInstance(ref _syncRoot); }
        }

        #region Operation Implementation

        /// <summary>
        /// Cancels the specified asychronous operation.
        /// </summary>
        /// <param name="asyncResult">
        /// A <see cref="IAsyncResult"/> that represents the request for an asychronous operation
        /// that should be canceled.
        /// </param>
        public override void Cancel(IAsyncResult asyncResult)
        {
            // Reading Command first makes a disposed operation throw ObjectDisposedException
            // before the argument check.
            SqlCommand command = Command;
            if (asyncResult == null)
            {
                throw new ArgumentNullException("asyncResult", Resources.NullAsyncResult);
            }

            // Cancel calls are serialized on SyncRoot, so two callers never enter
            // SqlCommand.Cancel at the same time.
            lock (SyncRoot)
            {
                command.Cancel();
            }
        }

        #endregion

        /// <summary>
        /// Disposes the <see cref="SqlOperation"/>.
        /// </summary>
        /// <param name="disposing">True if explicitly disposed, false if during finalization.</param> 
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Swapping the field to null marks the operation disposed even during
                // finalization, when the command itself is left undisposed because it may already
                // be finalized.
                SqlCommand sqlCommand = Interlocked.Exchange(ref _command, null);
                if (disposing && sqlCommand != null)
                {
                    sqlCommand.Dispose();
                }
            }
            finally
            {
                // Runs in finally so base cleanup still happens if disposing the command throws.
                base.Dispose(disposing);
            }
        }
    }
}
