namespace GarvaNia.EnterpriseLibrary.Threading
{
	using System;
	using System.Threading;

	using GarvaNia.EnterpriseLibrary.Properties;

	/// <summary>
	/// Represents a wait handle that is always in the signaled state.
	/// </summary>
	public sealed class SignaledWaitHandle : WaitHandle
	{
		/// <summary>
		/// Plain flag with no synchronization; it is only checked before answering.
		/// </summary>
		private bool _isDisposed;

		/// <summary>
		/// Initializes a new instance of this class.
		/// </summary>
		public SignaledWaitHandle()
		{
		}

		/// <summary>
		/// Blocks the current thread until the `current' <see cref="WaitHandle"/> receives a
		/// signal.
		/// </summary>
		/// <returns>
		/// <b>true</b> if the current instance receives a signal.
		/// </returns>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override bool WaitOne()
		{
			ValidateNotDisposed();
			// Never blocks: the handle counts as permanently signaled until it is disposed.
			return true;
		}

		/// <summary>
		/// Blocks the current thread until the `current' <see cref="WaitHandle"/> receives a
		/// signal, using a 32-bit signed integer to specify the time interval in milliseconds and
		/// a value indicating whether we are to leave the synchronization context for the
		/// duration of the wait operation.
		/// </summary>
		/// <param name="millisecondsTimeout">
		/// The number of milliseconds to wait or -1 to wait indefinitely.
		/// </param>
		/// <param name="exitContext">
		/// <b>true</b> to exit the synchronization domain for the context before the wait (if in
		/// a synchronized context) or <b>false</b> otherwise.
		/// </param>
		/// <returns>
		/// <b>true</b> if the current instance receives a signal. <b>false</b> if the current
		/// instance does not receive a signal.
		/// </returns>
		/// <exception cref="ArgumentException">
		/// <paramref name="millisecondsTimeout"/> is a negative number other than -1, which
		/// represents an infinite time-out.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override bool WaitOne(int millisecondsTimeout, bool exitContext)
		{
			ValidateNotDisposed();
			// Timeout.Infinite is -1, so only -1 and non-negative values pass, as with real wait
			// handles.
			if (millisecondsTimeout < Timeout.Infinite)
			{
				throw new ArgumentException(Resources.NonNegativeOneNegativeTimeout,
					"millisecondsTimeout");
			}
			return true;
		}

		/// <summary>
		/// Blocks the current thread until the `current' <see cref="WaitHandle"/> receives a
		/// signal, using a <see cref="TimeSpan"/> to measure the time interval and specifying
		/// whether to exit the synchronization domain before the wait.
		/// </summary>
		/// <param name="timeout">
		/// A <see cref="TimeSpan"/> that represents the number of milliseconds to wait, or a
		/// <see cref="TimeSpan"/> that represents -1 milliseconds to wait indefinitely.
		/// </param>
		/// <param name="exitContext">
		/// <b>true</b> to exit the synchronization domain for the context before the wait (if in
		/// a synchronized context) or <b>false</b> otherwise.
		/// </param>
		/// <returns>
		/// <b>true</b> if the current instance receives a signal. <b>false</b> if the current
		/// instance does not receive a signal.
		/// </returns>
		/// <exception cref="ArgumentException">
		/// <paramref name="timeout"/> is a negative number other than -1 milliseconds, which
		/// represents an infinite time-out.-or- timeout is greater than
		/// <see cref="Int32.MaxValue"/>.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override bool WaitOne(TimeSpan timeout, bool exitContext)
		{
			ValidateNotDisposed();
			// Rounds to whole milliseconds; for example -1.4 ms becomes -1 and passes, while -1.6
			// ms becomes -2 and is rejected.
			long millisecondTimeout = System.Convert.ToInt64(timeout.TotalMilliseconds);
			if (millisecondTimeout < Timeout.Infinite || millisecondTimeout > Int32.MaxValue)
			{
				throw new ArgumentException(Resources.NonNegativeOneNegativeTimeout, "timeout");
			}
			return true;
		}

		/// <summary>
		/// Releases all resources held by the current <see cref="WaitHandle"/>.
		/// </summary>
		public override void Close()
		{
			base.Close();
		}

		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="WaitHandle"/> and optionally
		/// releases the managed resources.
		/// </summary>
		/// <param name="explicitDisposing">
		/// <b>true</b> if called by the <see cref="WaitHandle.Dispose()"/> method; otherwise,
		/// <b>false</b>.
		/// </param>
		protected override void Dispose(bool explicitDisposing)
		{
			try
			{
				// Set before base disposal, so the instance reports disposed even if the base call
				// throws.
				_isDisposed = true;
			}
			finally
			{
				base.Dispose(explicitDisposing);
			}
		}

		/// <summary>
		/// Validates that the instance is not disposed and throws an exception if it is.
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		/// The instance is disposed.
		/// </exception>
		private void ValidateNotDisposed()
		{
			if (_isDisposed)
			{
				throw new ObjectDisposedException(this.GetType().Name);
			}
		}
	}
}
