using System;
using System.Security.Permissions;
using System.Threading;
using System.Transactions;
namespace GarvaNia.EnterpriseLibrary.Transactions
{
    /// <summary>
    /// A transaction context that allows transaction scopes started on a set thread to be temporarily suppressed.
    /// </summary>
    /// <threadsafety static="true" instance="true" />
    /// <remarks>This class is used by operations when we want to suppress an ambient transaction as opposed
    /// to causing a runtime error.</remarks>
    public sealed class SuppressedTransactionContext : TransactionContext
    {
        // Member Variables
        private static SuppressedTransactionContext _suppressedTransactionContext;
        // Constructors
        /// <summary>
        /// Initializes an instance of the <see cref="SuppressedTransactionContext" /> class.
        /// </summary>
        private SuppressedTransactionContext()
        {
            /* Do nothing since a suppressed transaction context does not hold any state and shouldn't
             * allow instances to be created by any caller.
             */
        }
        // Public Methods
        /// <summary>
        /// Returns a transaction context suitable for managing ambient transactions that need to be disabled temporarily.
        /// </summary>
        /// <returns>The newly created transaction context.</returns>
        public static SuppressedTransactionContext Create()
        {
            // Two threads may both pass this check; the compare-exchange keeps only the first
            // instance, so every caller gets the same one.
            if (_suppressedTransactionContext == null)
            {
                // Dynamically create and cache the static transaction context instance, but only if the static field
                // is not set yet
                CreateSuppressedTransactionContext();
            }
            return _suppressedTransactionContext;
        }
        /// <summary>
        /// Completes the transaction.
        /// </summary>
        public override void Complete()
        {
            // Do nothing, because the context is suppressed and has no transaction to complete.
        }
        /// <summary>
        /// Forces the transaction to be escalated to a distributed transaction.
        /// </summary>
        /// <exception cref="System.Security.SecurityException">The caller does not have the
        /// <see cref="System.Transactions.DistributedTransactionPermission" /> required to force the escalation.</exception>
        [DistributedTransactionPermission(SecurityAction.Demand, Unrestricted = true)]
        public override void Escalate()
        {
            /* Do nothing since the context is suppressed and has no transaction to escalate. */
        }
        /// <summary>
        /// Aborts the changes that were made using this transaction.
        /// </summary>
        /// <param name="exception">The exception that is causing the abort, or <see langword="null" /> if no cause item
        /// is available.</param>
        public override void Abort(Exception exception)
        {
            /* Do nothing since the transaction context was never enlisted and has no transaction to abort. */
        }
        /// <summary>
        /// Enters a transaction scope on the current thread using all default values for the scope options.
        /// </summary>
        /// <returns>The transaction scope.</returns>
        public override TransactionScope EnterTransactionScope()
        {
            // Create the suppressed transaction scope that does not honor ambient transactions.
            // Suppress makes work inside the scope run without the ambient transaction, and the
            // ambient one comes back when the scope is disposed.
            return new TransactionScope(TransactionScopeOption.Suppress);
        }
        /// <summary>
        /// Enters a transaction scope on the current thread using the specified <see cref="EnterpriseServicesInteropOption" />.
        /// </summary>
        /// <param name="transactionInteropOption">The EnterpriseServicesInteropOption.</param>
        /// <returns>The transaction scope.</returns>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public override TransactionScope EnterTransactionScope(EnterpriseServicesInteropOption transactionInteropOption)
        {
            // Create the suppressed transaction scope that does not honor ambient transactions using the
            // transaction interoperability option
            var transactionOptions = new TransactionOptions
                                         {Timeout = TimeSpan.Zero, IsolationLevel = IsolationLevel.Unspecified};
            return new TransactionScope(TransactionScopeOption.Suppress, transactionOptions,
                                        transactionInteropOption);
        }
        /// <summary>
        /// Completes the provided transaction scope.
        /// </summary>
        /// <param name="scope">The TransactionScope to complete.</param>
        /// <exception cref="System.ArgumentException"><paramref name="scope" /> is <see langword="null" />.</exception>
        public override void CompleteTransactionScope(TransactionScope scope)
        {
            // Check the scope for a possibly invalid value, and throw an exception because the caller is strictly
            // required to call this method properly
            if (scope == null)
            {
                // A null scope is reported as ArgumentException rather than ArgumentNullException,
                // as documented.
                throw new ArgumentException(GarvaNia.EnterpriseLibrary.Properties.Resources.InvalidTransactionScope,
                    "scope");
            }
            // Complete the transaction scope
            scope.Complete();
        }
        /// <summary>
        /// Exits the provided transaction scope.
        /// </summary>
        /// <param name="scope">The TransactionScope to exit.</param>
        /// <exception cref="System.ArgumentException"><paramref name="scope" /> is <see langword="null" />.</exception>
        public override void ExitTransactionScope(TransactionScope scope)
        {
            // Check the scope for a possibly invalid value, and throw an exception because the caller is strictly
            // required to call this method properly
            if (scope == null)
            {
                throw new ArgumentException(GarvaNia.EnterpriseLibrary.Properties.Resources.InvalidTransactionScope,
                    "scope");
            }
            // Dispose of the transaction scope
            scope.Dispose();
        }
        // Private Static Methods
        private static void CreateSuppressedTransactionContext()
        {
            // Create a new instance, which is only stored if no other thread has stored one already
            var newInstance = new SuppressedTransactionContext();
            // Check if the call won the race, which would only be because the static field was not set
            SuppressedTransactionContext currentInstance =
                Interlocked.CompareExchange(ref _suppressedTransactionContext, newInstance, null);
            // Dispose of the extra instance if the call lost the race
            if (currentInstance != null)
            {
                // Disposed so that an instance that lost the race holds no resources.
                newInstance.Dispose();
            }
        }
    }
}
