using System.Collections.Generic;
using System.Data;
using GarvaNia.EnterpriseLibrary.Operations;

namespace GarvaNia.EnterpriseLibrary.SampleWebApplication
{
	/// <summary>
	/// Reads <see cref="Entry"/> objects from database result sets.
	/// </summary>
	internal class EntriesResultReader : ResultReader<IList<Entry>>
	{
		#region Private Static Fields

		/// <summary>
		/// The name of the <strong>Id</strong> column.
		/// </summary>
		private const string EntryIdColumnName = "EntryId";

		/// <summary>
		/// The name of the <strong>Name</strong> column.
		/// </summary>
		private const string NameColumnName = "Name";

		/// <summary>
		/// The name of the <strong>PhoneNumber</strong> column.
		/// </summary>
		private const string PhoneNumberColumnName = "PhoneNumber";

		#endregion

		#region Implementation of ResultReader<IList<Entry>

		/// <summary>
		/// Reads a result from a database result set.
		/// </summary>
		/// <param name="dataReader">The data reader from which to read the result.</param>
		/// <returns>The result that was read.</returns>
		public override IList<Entry> ReadResult(IDataReader dataReader)
		{
			// Calculate the column ordinals.
			int entryIdOrdinal = dataReader.GetOrdinal(EntryIdColumnName);
			int nameOrdinal = dataReader.GetOrdinal(NameColumnName);
			int phoneNumberOrdinal = dataReader.GetOrdinal(PhoneNumberColumnName);

			// An empty result set yields an empty list, never null.
			var entries = new List<Entry>();
			while (dataReader.Read())
			{
				// These getters throw on a database NULL, so every row must have all three columns
				// filled. Entry asserts the same rule again in debug builds.
				var entryId = dataReader.GetInt32(entryIdOrdinal);
				var name = dataReader.GetString(nameOrdinal);
				var phoneNumber = dataReader.GetString(phoneNumberOrdinal);

				// Add the new Entry to the collection of Entries.
				entries.Add(new Entry(entryId, name, phoneNumber));
			}

			return entries;
		}

		#endregion
	}
}
