namespace GarvaNia.EnterpriseLibrary.Operations
{
    using System.Data;
    using System.Data.SqlClient;

    using GarvaNia.EnterpriseLibrary.Memory;

    /// <summary>
    /// Defines an operation for executing a <see cref="SqlCommand"/> 
    /// that retrieves a results as a typed value.
    /// </summary>
    /// <typeparam name="T">
    /// The type of the result.
    /// </typeparam>
    public class ScalarSqlOperation<T> : ResultSetSqlOperation<T>
    {
        /// <summary>
        /// One instance per closed type T, shared by every ScalarSqlOperation of that T.
        /// </summary>
        private static ScalarResultReader<T> _resultReader;

        /// <summary>
        /// Initializes the internal state of the <see cref="ScalarSqlOperation&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="command">The <see cref="SqlCommand"/>.</param>
        public ScalarSqlOperation(SqlCommand command)
            : base(command, CreateResultReader(), CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.CloseConnection)
        {
        }

        public override Operation Clone()
        {
            // Checked first so a disposed operation fails before the command is cloned.
            ValidateNotDisposed();
            // The clone goes through the constructor, so it gets the shared reader and the fixed
            // scalar behavior again.
            return new ScalarSqlOperation<T>(Command.Clone());
        }

        /// <summary>
        /// Creates a new instance of a <see cref="ScalarResultReader{T}"/>.
        /// </summary>
        /// <returns>A new instance of a <see cref="ScalarResultReader{T}"/>.</returns>
        /// <remarks>
        /// Because the instances of a <see cref="ScalarResultReader{T}"/> are stateless,
        /// the same instance is returned for subsequent calls.
        /// </remarks>
        private static ScalarResultReader<T> CreateResultReader()
        {
            // Created on first call and reused afterwards.
            return Lazy.GetInstance(ref _resultReader);
        }
    }
}
