namespace GarvaNia.EnterpriseLibrary.Memory
{
	using System;
	using System.Threading;

	using GarvaNia.EnterpriseLibrary.Properties;

	/// <summary>
	/// Implements optimistically mutually-exclusive <b>Lazy Creation Pattern</b>.
	/// </summary>
	public static class Lazy
	{
		/// <summary>
		/// Gets an instance of type <b>T</b>, creating it if it has not been created already.
		/// </summary>
		/// <typeparam name="T">
		/// The type of data to be lazily instantiated.
		/// </typeparam>
		/// <param name="location">
		/// The singleton instance to be lazily instantiated.
		/// </param>
		/// <returns>
		/// The singleton instance.
		/// </returns>
		public static T GetInstance<T>(ref T location) where T : class, new()
		{
			// Unsynchronized check: racing threads may each build an instance, but only the first
			// to be published is kept.
			if (location == null)
			{
				T resource = new T();
				AttemptSetInstance(ref location, resource);
			}
			// Reads the field again, so a losing thread returns the winner's instance, not its
			// own.
			return location;
		}

		/// <summary>
		/// Gets an instance of type <b>T</b>, creating it with the specified resource factory if it
		/// has not been created already.
		/// </summary>
		/// <typeparam name="T">
		/// The type of data to be lazily instantiated.
		/// </typeparam>
		/// <param name="location">
		/// The singleton instance to be lazily instantiated.
		/// </param>
		/// <param name="resourceFactory">
		/// A factory for creating the singleton instance.
		/// </param>
		/// <returns>
		/// The singleton instance.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="resourceFactory"/> is <b>null</b>.
		/// </exception>
		/// <seealso cref="ResourceFactory{T}.Create()"/>
		public static T GetInstance<T>(ref T location, ResourceFactory<T> resourceFactory)
			where T : class
		{
			if (resourceFactory == null)
			{
				throw new ArgumentNullException("resourceFactory", Resources.NullResourceFactory);
			}
			if (location == null)
			{
				// The factory may run more than once under contention; extra results are
				// discarded.
				T resource = resourceFactory.Create();
				AttemptSetInstance(ref location, resource);
			}
			return location;
		}

		/// <summary>
		/// Attempts to atomically update the existing location value with the new resource if it
		/// is currently <b>null</b>.
		/// </summary>
		/// <typeparam name="T">
		/// The type of data.
		/// </typeparam>
		/// <param name="location">
		/// The singleton instance to be updated.
		/// </param>
		/// <param name="resource">
		/// The new resource instance.
		/// </param>
		private static void AttemptSetInstance<T>(ref T location, T resource) where T : class
		{
			T temp = Interlocked.CompareExchange(ref location, resource, null);
			// A losing instance is disposed if it is IDisposable, so extra instances made in a
			// race do not leak resources.
			if (temp != null && (temp != resource))
			{
				IDisposable disposable = resource as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}
	}
}
