using System;
using System.Collections.Generic;
using GarvaNia.EnterpriseLibrary.Properties;
using GarvaNia.EnterpriseLibrary.Threading;
using AggregateException = GarvaNia.EnterpriseLibrary.Threading.AggregateException;

namespace GarvaNia.EnterpriseLibrary.Operations
{
	/// <summary>
	/// Provides a default implementation of the <see cref="RetryPolicy"/> that
	/// retries an operation based on the types of <see cref="Exception"/>s thrown during the operation.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This class is thread-safe based on it being immutable.
	/// </para>
	/// </remarks>
    public class ExceptionTypeRetryPolicy : RetryPolicy
    {
		readonly ReadOnlyTypeCollection _retryExceptionTypes;

		/// <summary>
		/// Initializes an instance of the <see cref="ExceptionTypeRetryPolicy"/> class.
		/// </summary>
		/// <param name="retryExceptionTypes">Array of <see cref="Exception"/> types that trigger a retry on the operation.</param>
		/// <exception cref="ArgumentNullException"><paramref name="retryExceptionTypes"/> is <see langword="null"/> (Nothing
		/// in Visual Basic).</exception>
		/// <exception cref="ArgumentException">One of the items in <paramref name="retryExceptionTypes"/> is <see langword="null"/> (Nothing
		/// in Visual Basic) or is not a type of <see cref="Exception"/>.</exception>
		public ExceptionTypeRetryPolicy(params Type[] retryExceptionTypes)
			:this((IList<Type>) retryExceptionTypes)
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="ExceptionTypeRetryPolicy"/> class.
		/// </summary>
		/// <param name="retryExceptionTypes">List of <see cref="Exception"/> types that trigger a retry on the operation.</param>
		/// <exception cref="ArgumentNullException"><paramref name="retryExceptionTypes"/> is <see langword="null"/> (Nothing
		/// in Visual Basic).</exception>
		/// <exception cref="ArgumentException">One of the items in <paramref name="retryExceptionTypes"/> is <see langword="null"/> (Nothing
		/// in Visual Basic) or is not a type of <see cref="Exception"/>.</exception>
		public ExceptionTypeRetryPolicy(IList<Type> retryExceptionTypes)
		{
			if (retryExceptionTypes == null)
			{
				throw new ArgumentNullException("retryExceptionTypes", Resources.NullRetryExceptionTypesCollection);
			}

			foreach (Type type in retryExceptionTypes)
			{
				// NOTE: This will catch a null.
				if (!typeof(Exception).IsAssignableFrom(type))
				{
					throw new ArgumentException(Resources.NonConvertibleItemInRetryExceptionTypesCollection, "retryExceptionTypes");
				}
			}

			// The types are copied into a read-only collection, which is what makes the policy
			// immutable and thread-safe.
			_retryExceptionTypes = new ReadOnlyTypeCollection(retryExceptionTypes);
		}

		/// <summary>
		/// Gets the collection of <see cref="Exception"/> type that triggers a retry of an operation.
		/// </summary>
		/// <value>
		/// <see cref="ReadOnlyTypeCollection"/> is a collection of <see cref="Type"/> where each item represents an
		/// <see cref="Exception"/> being thrown during an operation that should trigger a retry.
		/// </value>
		/// <remarks>
		/// A retry will be triggered if a failure occurs and the <see cref="Exception"/> thrown is of a type contained
		/// here as the criterion determines that it fits within the policy criteria for retrying the operation.
		/// </remarks>
		public virtual ReadOnlyTypeCollection RetryExceptionTypes
		{
			get { return _retryExceptionTypes; }
		}

		/// <summary>
		/// Indicates whether an operation should be retried when an <see cref="Exception"/> is thrown.
		/// </summary>
		/// <param name="exception"><see cref="Exception"/> that may indicate the operation should be retried.</param>
		/// <returns><see langword="true"/> if the operation should be retried; otherwise, <see langword="false"/>.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="exception"/> is <see langword="null"/> (Nothing
		/// in Visual Basic).</exception>
		public override bool ShouldPerformRetry(Exception exception)
		{
			if (exception == null)
			{
				throw new ArgumentNullException("exception", Resources.NullException);
			}

			// Many asynchronous actions will result in an AggregateException, which should be
			// decomposed before checking criterion.
			Stack<Exception> exceptions = new Stack<Exception>();

			exceptions.Push(exception);

			while (exceptions.Count > 0)
			{
				Exception candidateException = exceptions.Pop();

				// Resolve any aggregate exceptions using a stack (non-recursive).
				AggregateException aggregateException = candidateException as AggregateException;
				if (aggregateException != null)
				{
					// The aggregate itself is never matched against the types; only its leaf
					// exceptions are. An aggregate with no inner exceptions adds nothing, so on
					// its own it allows a retry.
					foreach (Exception innerException in aggregateException.Exceptions)
					{
						// Stop the attempt if any inner exception is not retriable.
						exceptions.Push(innerException);
					}
				}
				else
				{
					// Loop over the acceptable exception types
					bool matchesNoType = true;

					foreach (Type exceptionType in RetryExceptionTypes)
					{
						// IsInstanceOfType also matches derived types, so listing a base exception
						// type covers all of its subclasses.
						if (exceptionType.IsInstanceOfType(candidateException))
						{
							matchesNoType = false;

							// Once the exception matches one of the retry types,
							// break out of the loop since this exception permits
							// a retry.
							break;
						}
					}

					if (matchesNoType)
					{
						// A single leaf exception that is not retriable vetoes the retry for the
						// whole exception tree.
						return false;
					}
				}
			}

			// Every leaf matched one of the retry types, so the operation may be retried.
			return true;
		}
    }
}
