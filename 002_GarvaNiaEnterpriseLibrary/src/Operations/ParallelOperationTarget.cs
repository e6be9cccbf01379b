/*
 * Pairs a sub-operation with the wrapper async result it belongs to. Both values are set once in
 * the constructor and only read afterwards; neither is checked for null.
 */
using GarvaNia.EnterpriseLibrary.Memory;
using GarvaNia.EnterpriseLibrary.Properties;
using GarvaNia.EnterpriseLibrary.Threading;
using GarvaNia.EnterpriseLibrary.Transactions;

namespace GarvaNia.EnterpriseLibrary.Operations
{
    internal sealed class ParallelOperationTarget
    {
        private readonly WrapperOperationAsyncResult _asyncResult;
        private readonly Operation _subOperation;

        public ParallelOperationTarget(WrapperOperationAsyncResult asyncResult, Operation subOperation)
        {
            _asyncResult = asyncResult;
            _subOperation = subOperation;
        }

        public WrapperOperationAsyncResult AsyncResult
        {
            get { return _asyncResult; }
        }

        public Operation SubOperation
        {
            get { return _subOperation; }
        }
    }
}
