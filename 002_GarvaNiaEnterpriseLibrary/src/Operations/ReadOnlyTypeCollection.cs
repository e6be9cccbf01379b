namespace GarvaNia.EnterpriseLibrary.Operations
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	/// <summary>
	/// Represents a read-only list of types.
	/// </summary>
	[Serializable]
	public class ReadOnlyTypeCollection : ReadOnlyCollection<Type>
	{
		/// <summary>
		/// Initializes an instance of this class with a copy of the specified types.
		/// </summary>
		/// <param name="types">
		/// The types list.
		/// </param>
		public ReadOnlyTypeCollection(IList<Type> types)
			: base(CopyCollection(types))
		{
		}

		/// <summary>
		/// Copies the contents of the given list to an array, so later changes to the caller's
		/// list do not show through.
		/// </summary>
		private static IList<Type> CopyCollection(IList<Type> types)
		{
			Type[] typeArray = new Type[types.Count];
			types.CopyTo(typeArray, 0);
			return typeArray;
		}
	}
}
