using System;
using GarvaNia.EnterpriseLibrary.Properties;
using GarvaNia.EnterpriseLibrary.Threading;

namespace GarvaNia.EnterpriseLibrary.Operations
{
	/// <summary>
	/// Represents a class specifying criterion for automatically retrying operations after a failure.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This class is thread-safe based on it being immutable.
	/// </para>
	/// </remarks>
    public abstract class RetryPolicy
    {
		/// <summary>
		/// Indicates whether an operation should be retried when an <see cref="Exception"/> is thrown.
		/// </summary>
		/// <param name="exception"><see cref="Exception"/> that may indicate the operation should be retried.</param>
		/// <returns><see langword="true"/> if the operation should be retried; otherwise, <see langword="false"/>.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="exception"/> is <see langword="null"/> (Nothing
		/// in Visual Basic).</exception>
        public abstract bool ShouldPerformRetry(Exception exception);
    }
}
