using System;
using System.Data;
namespace GarvaNia.EnterpriseLibrary.Operations
{
    /// <summary>
    /// A class that converts a <see cref="System.Data.IDataReader" /> result into an object that represents the scalar result.
    /// </summary>
    /// <threadsafety static="true" instance="false" />
    public class ScalarResultReader<T> : ResultReader<T>
    {
        // Constructors
        /// <summary>
        /// Initializes an instance of the <see cref="ScalarResultReader{T}" /> class.
        /// </summary>
        public ScalarResultReader()
        {
        }
        // Public Methods
        /// <summary>
        /// Reads a result from the specified instance.
        /// </summary>
        /// <param name="dataReader">The data reader to read the result from.</param>
        /// <returns>The result.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="dataReader" /> is <see langword="null" />.</exception>
        public override T ReadResult(IDataReader dataReader)
        {
            if (dataReader == null)
            {
                throw new ArgumentNullException("dataReader",
                    GarvaNia.EnterpriseLibrary.Properties.Resources.NullDataReader);
            }
            // Start reading the first row, but only the first value of that row, since this is a scalar
            T result;
            // An empty result set or one with no columns gives default(T), which is null or zero,
            // instead of an error.
            if (dataReader.Read() && dataReader.FieldCount > 0)
            {
                result = ConvertResult(dataReader.GetValue(0));
            }
            else
            {
                result = default(T);
            }
            return result;
        }
        // Protected Methods
        /// <summary>
        /// Converts the raw result into a scalar result for used by the operation.
        /// </summary>
        /// <param name="rawResult">The scalar object retrieved from the data source.</param>
        /// <returns>The scalar result that will be assigned as the <see cref="ResultSetDatabaseOperation{T}.Result" />.</returns>
        /// <remarks>Derived classes can override this operation to customize conversion to any type.</remarks>
        protected virtual T ConvertResult(object rawResult)
        {
            // A value that already is a T is cast; a database null gives default(T), and any
            // other value, e.g. a long for an int, is converted to T (or to T's underlying type
            // when T is nullable).
            if (rawResult is T)
            {
                return (T)rawResult;
            }
            if (rawResult == null || rawResult == DBNull.Value)
            {
                return default(T);
            }
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(rawResult, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
