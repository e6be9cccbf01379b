namespace GarvaNia.EnterpriseLibrary.Threading
{
	using System;
	using System.Collections.Generic;
    using System.Collections.ObjectModel;

	using GarvaNia.EnterpriseLibrary.Properties;

	/// <summary>
	/// Represents a read-only list of exceptions.
	/// </summary>
	[Serializable]
	public class ReadOnlyExceptionCollection : ReadOnlyCollection<Exception>
	{
		/// <summary>
		/// Initializes an instance of this class with no exceptions.
		/// </summary>
		public ReadOnlyExceptionCollection()
			: base(new Exception[0])
		{
		}

		/// <summary>
		/// Initializes an instance of this class with the specified exceptions.
		/// </summary>
		/// <param name="exceptions">
		/// The exceptions list.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="exceptions"/> is <b>null</b>.
		/// </exception>
		public ReadOnlyExceptionCollection(IList<Exception> exceptions)
			: base(CopyCollection(exceptions))
		{
		}

		/// <summary>
		/// Copies the contents of the given list to an array and then returns the array.
		/// </summary>
		/// <param name="exceptions">
		/// The exceptions list.
		/// </param>
		/// <returns>
		/// The array copy of the list contents.
		/// </returns>
		private static IList<Exception> CopyCollection(IList<Exception> exceptions)
		{
			if (exceptions == null)
			{
				throw new ArgumentNullException("exceptions", Resources.NullExceptionsCollection);
			}

			// Copying into a fresh array cuts the collection off from later changes to the
			// caller's list; an empty list gives an empty collection.
			Exception[] exceptionArray = new Exception[exceptions.Count];
			exceptions.CopyTo(exceptionArray, 0);
			return exceptionArray;
		}
	}
}
