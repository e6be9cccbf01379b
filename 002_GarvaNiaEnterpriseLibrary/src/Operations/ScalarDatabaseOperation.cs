using System.Data;
using GarvaNia.EnterpriseLibrary.Memory;
using GarvaNia.EnterpriseLibrary.Operations;
namespace GarvaNia.EnterpriseLibrary.Operations
{
    /// <summary>
    /// An operation that executes a database command.
    /// </summary>
    /// <typeparam name="T">The type of result.</typeparam>
    /// <threadsafety static="true" instance="false" />
    public class ScalarDatabaseOperation<T> : ResultSetDatabaseOperation<T>
    {
        // Static Variables
        private static ScalarResultReader<T> _resultReader;
        // Constructors
        /// <summary>
        /// Initializes an instance of the <see cref="ScalarDatabaseOperation{T}" /> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="command" /> is <see langword="null" />.</exception>
        /// <remarks>This constructor enables the <see cref="System.Data.CommandBehavior.SingleResult" />,
        /// <see cref="System.Data.CommandBehavior.SingleRow" />, and <see cref="System.Data.CommandBehavior.CloseConnection" />
        /// <see cref="System.Data.CommandBehavior" /> flags.</remarks>
        public ScalarDatabaseOperation(IDbCommand command)
            : base(command, CreateResultReader(), CommandBehavior.SingleResult | CommandBehavior.SingleRow |
                CommandBehavior.CloseConnection)
        {
        }
        // Public Methods
        /// <summary>
        /// Creates a new operation that is a clone of the current instance.
        /// </summary>
        /// <returns>The new operation.</returns>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        /// <exception cref="System.InvalidOperationException">The current operation is executing.</exception>
        public override Operation Clone()
        {
            IDbCommand command = Command;
            // The original command may be returned if it can't be cloned, and then both operations
            // share it.
            IDbCommand clonedCommand = DatabaseUtility.GetDatabaseCommandCloneOrOriginal(command);
            return new ScalarDatabaseOperation<T>(clonedCommand);
        }
        // Private Methods
        private static ScalarResultReader<T> CreateResultReader()
        {
            // One reader is shared by all instances of the same T; it holds no state, so sharing
            // is possible.
            return Lazy.GetInstance(ref _resultReader);
        }
    }
}
