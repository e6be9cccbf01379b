namespace GarvaNia.EnterpriseLibrary.Threading
{
    using System;
    using System.Runtime.Serialization;

    using GarvaNia.EnterpriseLibrary.Properties;

    /// <summary>
    /// Defines the exception that is thrown when a work item cannot be queued by the <see cref="ThreadPool"/>.
    /// </summary>
    [Serializable]
    public sealed class ThreadPoolQueueException : Exception
    {
        /// <summary>
        /// Initializes the internal state of the <see cref="ThreadPoolQueueException"/>.
        /// </summary>
        public ThreadPoolQueueException()
            : base(Resources.ThreadPoolQueueException, null)
        {
        }

        /// <summary>
        /// Initializes the internal state of the <see cref="ThreadPoolQueueException"/>.
        /// </summary>
        /// <param name="message">A description of the error that occurred.</param>
        public ThreadPoolQueueException(string message)
            : this(message, null)
        {
        }

        /// <summary>
        /// Initializes the internal state of the <see cref="ThreadPoolQueueException"/>.
        /// </summary>
        /// <param name="message">A description of the error that occurred.</param>
        /// <param name="innerException">The inner <see cref="Exception"/>.</param>
        public ThreadPoolQueueException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes the internal state of the <see cref="ThreadPoolQueueException"/>.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/>.</param>
        /// <param name="context">The <see cref="StreamingContext"/>.</param>
        private ThreadPoolQueueException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
