using System;
using GarvaNia.EnterpriseLibrary.Operations;
namespace GarvaNia.EnterpriseLibrary.Operations
{
    /// <summary>
    /// A convenience base class for defining operations that are entirely synchronous.
    /// </summary>
    /// <threadsafety static="true" instance="false" />
    /// <remarks>
    /// <para>This class shouldn't be used by callers, because it exposes asynchronous and other methods that are unlikely to be usable
    /// by callers. Instead, this class should be used by operation implementations, which can then override and expose the methods that
    /// callers should use.</para>
    /// </remarks>
    public abstract class SynchronousOperationBase : Operation
    {
        // Constructors
        /// <summary>
        /// Initializes an instance of the <see cref="SynchronousOperationBase" /> class.
        /// </summary>
        protected SynchronousOperationBase()
        {
        }
        // Public Methods
        /// <summary>
        /// Initiates the asynchronous execution of the operation using an instance of a class that implements the
        /// <see cref="System.IAsyncResult" /> interface to represent the asynchronous operation's status.
        /// </summary>
        /// <param name="callback">An optional asynchronous callback, to be called when the operation is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other
        /// requests.</param>
        /// <returns>An <see cref="System.IAsyncResult" /> object that represents the status of the asynchronous operation.
        /// </returns>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
        {
            ValidateNotDisposed();
            // Execute the operation
            return OperationUtility.BeginExecuteOperationSynchronous(this, callback, state);
        }
        /// <summary>
        /// Waits for the pending asynchronous operation to complete then releases all resources used by the operation.
        /// </summary>
        /// <param name="asyncResult">The asynchronous result that was returned by one of the <strong>BeginExecute</strong>
        /// method overloads.</param>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="asyncResult" /> is <see langword="null" />.</exception>
        /// <exception cref="System.ArgumentException">
        /// <para><paramref name="asyncResult" /> did not originate from calling a <strong>BeginExecute</strong> method on the
        /// current operation.</para>
        /// <para>-or-</para>
        /// <para><paramref name="asyncResult" /> corresponds to an operation execution that was canceled.</para>
        /// </exception>
        /// <exception cref="System.InvalidOperationException">The underlying asynchronous operation failed to complete.</exception>
        public override void EndExecute(IAsyncResult asyncResult)
        {
            ValidateNotDisposed();
            // Wait for the operation to complete and process the result
            OperationUtility.EndExecuteOperationSynchronous(this, asyncResult);
        }
        /// <summary>
        /// Cancels an asynchronous operation.
        /// </summary>
        /// <param name="asyncResult">The asynchronous result that was returned by one of the <strong>BeginExecute</strong>
        /// method overloads.</param>
        /// <exception cref="System.ObjectDisposedException">The current operation has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="asyncResult" /> is <see langword="null" />.</exception>
        /// <exception cref="System.ArgumentException">
        /// <para><paramref name="asyncResult" /> did not originate from calling a <strong>BeginExecute</strong> method on the
        /// current operation.</para>
        /// <para>-or-</para>
        /// <para><paramref name="asyncResult" /> corresponds to an operation that was already completed or canceled.</para>
        /// </exception>
        /// <remarks>
        /// <para>After the async result has been canceled, the operation should not be executed again, since
        /// an <see cref="System.OperationCanceledException" /> exception will be thrown when <see cref="EndExecute" /> is called.</para>
        /// <para>This method will fail with an <see cref="ArgumentException"/> because operations that derive from this class have nothing
        /// to cancel since they are entirely synchronous.</para>
        /// </remarks>
        public override void Cancel(IAsyncResult asyncResult)
        {
            ValidateNotDisposed();
            // Throw an exception since the asynchronous request object can't be found
            OperationUtility.GetAsyncResult<WrapperOperationAsyncResult>(asyncResult, this);
        }
    }
}
