namespace GarvaNia.EnterpriseLibrary.Operations
{
	using System;
	using System.Threading;

	using GarvaNia.EnterpriseLibrary.Memory;

	/// <summary>
	/// Represents a synchronization operation's asynchronous result.
	/// </summary>
	internal sealed class SynchronizationOperationAsyncResult : WrapperOperationAsyncResult
	{
		private readonly SynchronizationContext _synchronizationContext;
		private readonly AsyncCallback _completionCallback;
		private static SynchronizationContext _defaultSynchronizationContext;

		/// <summary>
		/// Initializes an instance of this class with the specified argument values.
		/// </summary>
		/// <param name="callback">
		/// The asynchronous callback.
		/// </param>
		/// <param name="state">
		/// The user-provided state.
		/// </param>
		/// <param name="operation">
		/// The operation.
		/// </param>
		public SynchronizationOperationAsyncResult(
			AsyncCallback callback, object state, Operation operation)
			: base(null, state, operation, 1)
		{
			// The callback is kept here rather than in the base class, so that completing the
			// result does not call it: it is called through the synchronization context.
			_completionCallback = callback;
			// The context is captured at construction, on the thread that begins the operation.
			_synchronizationContext = GetSynchronizationContext();
		}

		/// <summary>
		/// Gets the <see cref="SynchronizationContext"/> for this operation.
		/// </summary>
		/// <value>
		/// The <see cref="SynchronizationContext"/> for this operation.
		/// </value>
		public SynchronizationContext SynchronizationContext
		{
			get
			{
				return _synchronizationContext;
			}
		}

		/// <summary>
		/// Gets the callback to be called through the <see cref="SynchronizationContext"/> once
		/// the operation is complete.
		/// </summary>
		/// <value>
		/// The <see cref="AsyncCallback"/> given at construction, or <see langword="null"/>.
		/// </value>
		public AsyncCallback CompletionCallback
		{
			get
			{
				return _completionCallback;
			}
		}

		private static SynchronizationContext GetSynchronizationContext()
		{
			SynchronizationContext synchronizationContext = SynchronizationContext.Current;
			if (synchronizationContext == null)
			{
				// With no current context, every instance shares one lazily created default
				// SynchronizationContext instead of allocating one each time.
				synchronizationContext = Lazy.GetInstance(ref _defaultSynchronizationContext);
			}
			return synchronizationContext;
		}
	}
}
