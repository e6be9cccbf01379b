/*
 * Extends the operation async result with a transaction context that is fixed at construction,
 * either taken from the ambient transaction or supplied by the caller and checked for null, and is
 * read-only afterwards.
 */
using System;
using System.Diagnostics;
using GarvaNia.EnterpriseLibrary.Properties;
using GarvaNia.EnterpriseLibrary.Transactions;

namespace GarvaNia.EnterpriseLibrary.Operations
{
    public class TransactionalOperationAsyncResult : OperationAsyncResult
    {
        private readonly TransactionContext _transactionContext;

        public TransactionalOperationAsyncResult(AsyncCallback callback, object state, Operation operation)
            : base(callback, state, operation)
        {
            // Used when no context is passed in; whatever CreateForAmbientTransaction returns is
            // stored without a null check.
            _transactionContext = TransactionContext.CreateForAmbientTransaction();
        }

        public TransactionalOperationAsyncResult(AsyncCallback callback, object state, Operation operation, TransactionContext transactionContext)
            : base(callback, state, operation)
        {
            if (transactionContext == null)
            {
                throw new ArgumentNullException("transactionContext", Resources.NullTransactionContext);
            }

            _transactionContext = transactionContext;
        }

        public virtual TransactionContext TransactionContext
        {
            get
            {
                // Debug.Assert runs only in DEBUG builds, so release builds return the field
                // unchecked.
                Debug.Assert(_transactionContext != null);
                return _transactionContext;
            }
        }
    }
}
