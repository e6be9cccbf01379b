using System;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Properties;

namespace GarvaNia.EnterpriseLibrary.Operations
{
	/// <summary>
	/// Represents an <see cref="IAsyncResult"/> implementation that is used for <see cref="Operation"/> classes.
	/// </summary>
	/// <seealso cref="IAsyncResult" />
    public class OperationAsyncResult : Threading.AsyncResultBase
	{
		readonly Operation _operation;

		/// <summary>
		/// The base class gives no meaning to these values. The derived operation defines them, and
		/// it is 0 until changed.
		/// </summary>
		int _status;

		/// <summary>
		/// Initializes an instance of the <see cref="OperationAsyncResult"/> class.
		/// </summary>
		/// <param name="callback">Method invoked when the asynchronous operation completes; otherwise, <see langword="null"/> (<see langword="Nothing"/> in Visual Basic).</param>
		/// <param name="state">Object used for the callback and queried through the <see cref="IAsyncResult.AsyncState" /> property of <see cref="IAsyncResult"/>.</param>
		/// <param name="operation">The <see cref="Operation"/> object being executed in the current result.</param>
		/// <exception cref="ArgumentNullException"><paramref name="operation"/> is <see langword="null"/> (<see langword="Nothing"/> in Visual Basic).</exception>
		public OperationAsyncResult(AsyncCallback callback, object state, Operation operation)
			:base(callback, state)
		{
			if (operation == null)
			{
				throw new ArgumentNullException("operation", Resources.NullOperation);
			}

			_operation = operation;
		}

		/// <summary>
		/// Gets the <see cref="Operation"/> associated with the current asynchronous result.
		/// </summary>
		/// <value>
		/// The <see cref="Operation"/> object being executed in the context of the current result.
		/// </value>
		public virtual Operation Operation
		{
			get
			{
				return
					_operation;
			}
		}

        /// <summary>
        /// Gets the current operation status associated with the current asynchronous result.
        /// </summary>
        /// <value>
        /// The operation status for the <see cref="Operation"/> object being executed in the context of the current result.
        /// </value>
        public virtual int Status
        {
            get
            {
                return
                    Thread.VolatileRead(ref _status);
            }
        }

        /// <summary>
        /// Sets the operation status associated with the current asynchronous result.
        /// </summary>
        /// <param name="newStatus">The new operation status being set for the operation.</param>
        /// <returns>
        /// The operation status held before the change.
        /// </returns>
        public virtual int ChangeStatus(int newStatus)
        {
            // Atomic Status: exchange the value and get back the prior value which is returned.
            return Interlocked.Exchange(ref _status, newStatus);
        }

        /// <summary>
        /// Sets the operation status associated with the current asynchronous result given a provided conditional status.
        /// </summary>
        /// <param name="newStatus">The new operation status being set for the operation.</param>
        /// <param name="oldStatus">The status that should be compared against and be the current status to permit operation of setting the status.</param>
        /// <returns>
        /// The operation status held before the call.
        /// A mismatch is indicated if the returned status differs from <paramref name="oldStatus"/>.
        /// </returns>
        public virtual int ChangeStatus(int newStatus, int oldStatus)
        {
            // Atomic Status: exchange the value only if it matches the expected status, and return the prior value.
            return Interlocked.CompareExchange(ref _status, newStatus, oldStatus);
        }
    }
}
