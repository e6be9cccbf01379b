using System.Diagnostics;

namespace GarvaNia.EnterpriseLibrary.SampleWebApplication
{
	/// <summary>
	/// An entry in the todo-list.
	/// </summary>
	internal class Entry
	{
		#region Private Instance Fields

		/// <summary>
		/// The ID of the entry.
		/// </summary>		
		private readonly int _entryId;

		/// <summary>
		/// The name of the person.
		/// </summary>
		private readonly string _name;

		/// <summary>
		/// The phone number of the person.
		/// </summary>
		private readonly string _phoneNumber;

		#endregion

		#region Public Instance Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Entry"/> class.
		/// </summary>
		/// <param name="entryId">The ID of the entry.</param>
		/// <param name="name">The name of the person.</param>
		/// <param name="phoneNumber">The phone number of the person.</param>
		public Entry(int entryId, string name, string phoneNumber)
		{
			// These checks run only in debug builds. Release builds accept a zero ID or null
			// strings without complaint.
			Debug.Assert(entryId > 0, "The entry ID is zero or negative.");
			Debug.Assert(name != null, "The name is null.");
			Debug.Assert(phoneNumber != null, "The phone number is null.");

			// All fields are readonly, so an Entry never changes after construction. A changed
			// phone number only shows up in Entries read again later.
			_entryId = entryId;
			_name = name;
			_phoneNumber = phoneNumber;
		}

		#endregion

		#region Public Instance Properties

		/// <summary>
		/// Gets the ID of the entry.
		/// </summary>
		/// <value>The ID of the entry.</value>
		public virtual int EntryId
		{
			get { return _entryId; }
		}

		/// <summary>
		/// Gets the name of the person.
		/// </summary>
		/// <value>The name of the person.</value>
		public virtual string Name
		{
			get { return _name; }
		}

		/// <summary>
		/// Gets the phone number of the person.
		/// </summary>
		/// <value>The phone number of the person.</value>
		public virtual string PhoneNumber
		{
			get { return _phoneNumber; }
		}

		#endregion
	}
}
