using System;
using System.Data;
using GarvaNia.EnterpriseLibrary.Properties;

namespace GarvaNia.EnterpriseLibrary.Operations
{
	/// <summary>
	/// Represents a base class for a <see cref="IDataReader"/> result extraction.
	/// </summary>
	/// <typeparam name="T">Type of result being extracted.</typeparam>
	public abstract class ResultReader<T>
	{
		/// <summary>
		/// Reads the current result from the provided data reader.
		/// </summary>
		/// <param name="dataReader">Reader containing data results.</param>
		/// <returns>Results typed per the implementation.</returns>
		/// <remarks>
		/// <para>This method should be overridden by derived classes to convert the reader's current result into
		/// data results.</para>
		/// </remarks>
		public abstract T ReadResult(
			IDataReader dataReader
			);
	}
}
