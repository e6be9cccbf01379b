using System;
using System.Collections.Generic;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Properties;

namespace GarvaNia.EnterpriseLibrary.Memory
{
	/// <summary>
	/// Encapsulates access to a pool of <typeparamref name="T"/> items.
	/// </summary>
	/// <typeparam name="T">Resource that will be constructed as needed and destroyed
	/// if the pool size is exceeded, or item is no longer needed.</typeparam>
	/// <remarks>
	/// <para>This class is not intended to be used with unmanaged resources with finalizers.
	/// Such resources will result in race conditions because of non-deterministic finalizer execution.</para>
	/// <para>This class is thread-safe.</para>
	/// </remarks>
	public class ResourcePool<T> where T : class
	{
		// Status of the pool is unlimited reuse by default.
		const int DefaultMinimumResources = 0;
		const int DefaultMaximumResources = Int32.MaxValue;

		readonly Stack<T> _savedResources;

		ResourceFactory<T> _resourceFactory;
		int _minimumResources;
		int _maximumResources;
		
		// Not synchronized; part of best-effort on resources maintained in _savedResources.
		int _targetSavedResources;

		/// <summary>
		/// Initializes an instance of a <see cref="ResourcePool&lt;&gt;"/> class.
		/// </summary>
		/// <param name="resourceFactory"><see cref="ResourceFactory&lt;&gt;"/> that will be used to create resource objects for the pool.</param>
		/// <exception cref="ArgumentNullException"><paramref name="resourceFactory"/> is <see langword="null"/> (<see langword="Nothing"/> in Visual Basic).</exception>
		/// <remarks>
		/// <para>This class is thread-safe.</para>
		/// </remarks>
		public ResourcePool(ResourceFactory<T> resourceFactory)
			:this(resourceFactory, DefaultMinimumResources, DefaultMaximumResources)
		{
		}

		/// <summary>
		/// Initializes an instance of a <see cref="ResourcePool&lt;&gt;"/> class.
		/// </summary>
		/// <param name="resourceFactory"><see cref="ResourceFactory&lt;&gt;"/> that will be used to create resource objects for the pool.</param>
		/// <param name="minimumResources">Minimum number of resources to retain in the pool.</param>
		/// <param name="maximumResources">Maximum number of resources to retain in the pool.</param>
		/// <exception cref="ArgumentNullException"><paramref name="resourceFactory"/> is <see langword="null"/> (<see langword="Nothing"/> in Visual Basic).</exception>
		/// <exception cref="ArgumentException"><paramref name="minimumResources"/> is negative.</exception>
		/// <exception cref="ArgumentException"><paramref name="maximumResources"/> is negative.</exception>
		/// <remarks>
		/// <para>This class is thread-safe.</para>
		/// </remarks>
		public ResourcePool(ResourceFactory<T> resourceFactory, int minimumResources, int maximumResources)
		{
			if (resourceFactory == null)
			{
				throw new ArgumentNullException("resourceFactory", Resources.NullResourceFactory);
			}
			if (minimumResources < 0)
			{
				throw new ArgumentException(Resources.NegativeMinimumResources, "minimumResources");
			}
			// Nothing checks that the minimum is at most the maximum; if it is larger, the clamp
			// in AddSavedResource caps the saved count at the maximum.
			if (maximumResources < 0)
			{
				throw new ArgumentException(Resources.NegativeMaximumResources, "maximumResources");
			}

			_resourceFactory = resourceFactory;

			_minimumResources = minimumResources;
			_maximumResources = maximumResources;

			_savedResources = new Stack<T>();
		}

		/// <summary>
		/// Gets or sets the current instance of the <see cref="ResourceFactory&lt;&gt;"/> used to create resource
		/// items for the pool.
		/// </summary>
		/// <value>
		/// The instance of the <see cref="ResourceFactory&lt;&gt;"/> class that will be used to create resource
		/// items into the pool.
		/// </value>
		/// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/> (<see langword="Nothing"/> in Visual Basic).</exception>
		public virtual ResourceFactory<T> ResourceFactory
		{
			get
			{
				return
					_resourceFactory;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value", Resources.NullResourceFactory);
				}

				_resourceFactory = value;
			}
		}

		/// <summary>
		/// Gets or sets the minimum number of resources within the pool.
		/// </summary>
		/// <value>
		/// The minimum number of resources to consider for the pool.
		/// </value>
		/// <exception cref="ArgumentException">The property is being set to a negative value.</exception>
		public virtual int MinimumResources
		{
			get
			{
				return
					_minimumResources;
			}
			set
			{
				if (value < 0)
				{
					throw new ArgumentException(Resources.NegativeMinimumResources, "value");
				}

				_minimumResources = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum number of resources within the pool.
		/// </summary>
		/// <value>
		/// The maximum number of resources to consider for the pool.
		/// </value>
		/// <exception cref="ArgumentException">The property is being set to a negative value.</exception>
		public virtual int MaximumResources
		{
			get
			{
				return
					_maximumResources;
			}
			set
			{
				if (value < 0)
				{
					throw new ArgumentException(Resources.NegativeMaximumResources, "value");
				}

				_maximumResources = value;
			}
		}

		/// <summary>
		/// Acquires a resource from the pool.
		/// </summary>
		/// <returns>
		/// The next resource from the pool. If the pool is empty, a new instance of the resource is created.
		/// </returns>
		public virtual T Acquire()
		{
			// Look for an available resource.
			T resource = FindSavedResource();

			// Construct the resource, if none were available.
			if (resource == null)
			{
				// The factory is called outside the pool lock, so slow creation does not block
				// other threads that are acquiring or releasing.
				resource = CreateResource();
			}

			return resource;
		}

		/// <summary>
		/// Release a resource returning it to the pool, if the pool maximum is not exceeded.
		/// </summary>
		/// <param name="resource">The item that should no longer be used by the class.</param>
		/// <remarks>
		/// <para>
		/// If the pool maximum number of resources has been exceeded, the item will be destroyed
		/// if resource is derived from the <see cref="IDisposable"/> interface.
		/// </para>
		/// </remarks>
		/// <exception cref="ArgumentNullException"><paramref name="resource"/> is <see langword="null"/> (<see langword="Nothing"/> in Visual Basic).</exception>
		public virtual void Release(T resource)
		{
			if (resource == null)
			{
				throw new ArgumentNullException("resource", Resources.NullResource);
			}

			if (!AddSavedResource(resource))
			{
				// Resources that do not implement IDisposable are simply dropped and left for the
				// garbage collector.
				DestroyResource(resource);
			}
		}

		/// <summary>
		/// Destroys the item provided and releases any memory it was using.
		/// </summary>
		/// <param name="resource">Item no longer needed or acquired from the pool.</param>
		static void DestroyResource(T resource)
		{
			IDisposable disposable = resource as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		/// <summary>
		/// Creates the next <typeparamref name="T"/>  resource object.
		/// </summary>
		/// <returns>The new instance of the item.</returns>
		T CreateResource()
		{
			return ResourceFactory.Create();
		}

		/// <summary>
		/// Finds the next resource available within the pool.
		/// </summary>
		/// <returns>The next instance of the item in the pool.</returns>
		T FindSavedResource()
		{
			// Registers the demand for one more resource in use.
			Interlocked.Increment(ref _targetSavedResources);

			lock (_savedResources)
			{
				if (_savedResources.Count > 0)
				{
					return _savedResources.Pop();
				}
			}

			return default(T);
		}

		/// <summary>
		/// Adds the provided resource to the saved pool.
		/// </summary>
		/// <param name="resource">The instance of the resource to add to the pool.</param>
		/// <returns><see langword="true"/> if the resource was added to the pool; otherwise <see langword="false"/>.</returns>
		bool AddSavedResource(T resource)
		{
			// Saves the resource in our pool of resources.

			// The _targetSavedResources may race from any other thread currently adding another resource, but
			// this is just an expected estimate, and not intended to be fully synchronized with our own physical pool,
			// which is a fully synchronized object in-and-of-itself.
			int targetSavedResources = Interlocked.Decrement(ref _targetSavedResources) + 1;

			// The demand is clamped into the range [Minimum, Maximum]. For example, with min 2,
			// max 5 and demand 7, the target is 5; with demand 1, it is 2.
			targetSavedResources = Math.Min(MaximumResources, Math.Max(MinimumResources, targetSavedResources));

			lock (_savedResources)
			{
				// The resource is kept only while the stack is below the target, so the stack
				// never grows beyond the clamped demand.
				if (_savedResources.Count < targetSavedResources)
				{
					// Save the resource for future use.
					_savedResources.Push(resource);

					return true;
				}
			}

			// Release resource now, since we exceeded our pool size.
			return false;
		}
	}
}
