/*
 * Holds fixed event identifiers that operations pass to TraceEvent: 101xx for database operation
 * outcomes, 102xx for retries and timeouts.
 */
namespace GarvaNia.EnterpriseLibrary
{
    internal static class EventIds
    {
        public const int DatabaseOperationSucceeded = 10101;
        public const int DatabaseOperationFailed = 10102;
        public const int DatabaseOperationCanceled = 10103;

        public const int OperationRetried = 10201;
        public const int OperationTimedOut = 10202;
    }
}
