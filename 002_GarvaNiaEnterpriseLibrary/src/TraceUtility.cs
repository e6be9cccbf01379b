using System.Diagnostics;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Threading;
namespace GarvaNia.EnterpriseLibrary
{
    /// <summary>
    /// A static class that contains trace helper methods for the library.
    /// </summary>
    /// <threadsafety static="true" instance="false" />
    internal static class TraceUtility
    {
        // Constants
        /// <summary>
        /// The trace source.
        /// </summary>
        private const string TraceSourceName = "GarvaNia.EnterpriseLibrary";
        // Static Variables
        private static TraceSource _trace;
        /// <summary>
        /// Gets the trace source.
        /// </summary>
        /// <value>The trace source.</value>
        public static TraceSource Trace
        {
            get
            {
                // Dynamically initialize the static variable in-case there is a race condition
                if (_trace == null)
                {
                    // Two threads may each make a TraceSource; the compare-exchange keeps the
                    // first and the extra one is dropped.
                    var trace = new TraceSource(TraceSourceName);
                    Interlocked.CompareExchange(ref _trace, trace, null);
                }
                // Read from the field, not the local, so every caller gets the one stored
                // instance.
                return _trace;
            }
        }
    }
}
