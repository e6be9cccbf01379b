namespace GarvaNia.EnterpriseLibrary.Memory
{
	/// <summary>
	/// Implements the <b>Abstract Factory Pattern</b> to create resources.
	/// </summary>
	/// <typeparam name="T">
	/// The type of data to be created.
	/// </typeparam>
	public abstract class ResourceFactory<T> where T : class
	{
		/// <summary>
		/// Initializes an instance of resource the factory.
		/// </summary>
		protected ResourceFactory()
		{
		}

		/// <summary>
		/// Constructs an instance of a resource.
		/// </summary>
		/// <returns>
		/// resource instance of type <b>T</b>.
		/// </returns>
		public abstract T Create();
	}
}
