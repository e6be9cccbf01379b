namespace GarvaNia.EnterpriseLibrary.Threading
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Security.Permissions;
	using System.Text;
	using System.Runtime.Serialization;

	using GarvaNia.EnterpriseLibrary.Memory;
	using GarvaNia.EnterpriseLibrary.Properties;

	/// <summary>
	/// Represents an exception composed of one or more exceptions.
	/// </summary>
    [Serializable]
	public sealed class AggregateException : Exception
	{
		private const string ExceptionsSerializationKey = "Exceptions";
		private readonly ReadOnlyExceptionCollection _exceptions;
		private static ReadOnlyExceptionCollection _emptyExceptionCollection;

		/// <summary>
		/// Initializes an instance of this class with no specified message and without an inner
		/// exception.
		/// </summary>
		public AggregateException()
			: this(Resources.AggregateException, null)
		{
		}

		/// <summary>
		/// Initializes an instance of this class with the specified message and without an inner
		/// exception.
		/// </summary>
		/// <param name="message">
		/// The message that describes the error.
		/// </param>
		public AggregateException(string message)
			: this(message, null)
		{
		}

		/// <summary>
		/// Initializes an instance of this class with the specified message and the inner
		/// exception.
		/// </summary>
		/// <param name="message">
		/// The message that describes the error.
		/// </param>
		/// <param name="innerException">
		/// The exception that is the cause of the current exception, or null if no inner
		/// exception is specified.
		/// </param>
		public AggregateException(string message, Exception innerException)
			: base(message, innerException)
		{
			// Every instance made this way shares one empty collection; that is possible because
			// the collection is read-only.
			_exceptions = Lazy.GetInstance(ref _emptyExceptionCollection);
		}

		/// <summary>
		/// Initializes an instance of the <see cref="AggregateException"/> class with an
		/// aggregation of exceptions.
		/// </summary>
		/// <param name="exceptions">
		/// A list of exceptions which constitute this exception.
		/// </param>
		public AggregateException(IList<Exception> exceptions)
			: base(Resources.AggregateException, GetAppropriateInnerException(exceptions))
		{
			// Checked after the base constructor has run, which tolerates null through
			// GetAppropriateInnerException, so null still ends in ArgumentNullException.
			if (exceptions == null)
			{
				throw new ArgumentNullException("exceptions", Resources.NullExceptionsCollection);
			}
			_exceptions = new ReadOnlyExceptionCollection(exceptions);
		}

		/// <summary>
		/// Initializes an instance of this class with serialized data.
		/// </summary>
		/// <param name="info">
		/// The object that holds the serialized object data.
		/// </param>
		/// <param name="context">
		/// The contextual information about the source or destination.
		/// </param>
		private AggregateException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			_exceptions = info.GetValue(
				ExceptionsSerializationKey, typeof(ReadOnlyExceptionCollection))
				as ReadOnlyExceptionCollection;
			// A missing or wrong-typed entry fails deserialization instead of leaving Exceptions
			// null.
			if (_exceptions == null)
			{
				throw new SerializationException(Resources.InsufficientSerializationInfo);
			}
		}

		/// <summary>
		/// Gets the read-only collection of exceptions that this instance represents.
		/// </summary>
		/// <value>
		/// The read-only collection of exceptions.
		/// </value>
		public ReadOnlyExceptionCollection Exceptions
		{
			get
			{
				return _exceptions;
			}
		}

		/// <summary>
		/// Sets the <see cref="SerializationInfo"/> with information about the exception.
		/// </summary>
		/// <param name="info">
		/// The <see cref="SerializationInfo"/> that holds the serialized new instance information
		/// about the exception being thrown.
		/// </param>
		/// <param name="context">
		/// The <see cref="StreamingContext"/> that contains contextual information about the
		/// source or destination.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="info"/> parameter is null.
		/// </exception>
		[SecurityPermission(
			SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info", Resources.NullSerializationInfo);
			}

			base.GetObjectData(info, context);
			// Stored with its declared type so the serialization constructor can read it back
			// under the same key.
			info.AddValue(ExceptionsSerializationKey, _exceptions,
				typeof(ReadOnlyExceptionCollection));
		}

		/// <summary>
		/// Creates and returns a string representation of the current
		/// <see cref="AggregateException"/>.
		/// </summary>
		/// <returns>
		/// A string representation of the aggregate exception and the inner exceptions.
		/// </returns>
		public override string ToString()
		{
			StringBuilder strBuilder = new StringBuilder();
			strBuilder.Append(base.ToString());
			int exceptionCount = 0;
			foreach (Exception exception in Exceptions)
			{
				// Null entries are skipped without using a number, so a list of [e1, null, e2] is
				// printed as Exception 1 and Exception 2.
				if (exception != null)
				{
					exceptionCount++;
					strBuilder.AppendLine();
					strBuilder.AppendLine();
					strBuilder.AppendFormat(
						CultureInfo.CurrentCulture,
						"   --- Exception {0} ---", exceptionCount);
					strBuilder.AppendLine();
					strBuilder.Append(exception.ToString());
				}
			}
			return strBuilder.ToString();
		}

		/// <summary>
		/// Gets the appropriate inner exception to pass to the parent exception class, based on
		/// the list that was passed in.
		/// </summary>
		/// <param name="exceptions">
		/// The list of inner exceptions.
		/// </param>
		/// <returns>
		/// The exception to pass as an inner exception to the parent class.
		/// </returns>
		private static Exception GetAppropriateInnerException(IList<Exception> exceptions)
		{
			if (exceptions != null && exceptions.Count > 0)
			{
				return exceptions[0];
			}
			return null;
		}
	}
}
