namespace GarvaNia.EnterpriseLibrary.Memory
{
	/// <summary>
	/// Implements the <b>Abstract Factory Pattern</b> to create an object. See the base
	/// ResourceFactory for more details.
	/// </summary>
	/// <typeparam name="T">The type of data to be created.</typeparam>
	public class DefaultResourceFactory<T> : ResourceFactory<T> where T : class, new()
	{
        /// <summary>
        /// Initializes an instance of resource the factory.
        /// </summary>
        public DefaultResourceFactory()
		{
		}

		/// <summary>
		/// See <see cref="ResourceFactory{T}.Create()"/>.
		/// </summary>
		public override T Create()
		{
			// Needs a public parameterless constructor, which the new() constraint enforces at
			// compile time.
			return new T();
		}
	}
}
