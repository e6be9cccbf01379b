/*
 * Tests the general behaviour of the operation framework. It covers DelegateOperation running its
 * action directly or on another thread. It covers SynchronousOperationBase turning a synchronous
 * Execute into an async call that has completed by the time BeginExecute returns. It also covers
 * wrapper operations nested inside one another. The wrapper tests build a chain of timeout, retry,
 * synchronization, parallel and transaction wrappers, then check the order in which searching
 * walks the chain and what cloning copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Operations;
using Xunit;

namespace GarvaNia.Tests.Library
{
    public class DelegateOperationTests
    {
        [Fact]
        public void TheActionRunsSynchronouslyOrOnAPoolThreadWithItsExceptionInEndExecute()
        {
            int callingThread = Thread.CurrentThread.ManagedThreadId;
            int runThread = 0;
            // The action records the thread it ran on, which tells the synchronous path from the
            // asynchronous one.
            var operation = new DelegateOperation(() => runThread = Thread.CurrentThread.ManagedThreadId);
            operation.Execute();
            Assert.Equal(callingThread, runThread);

            IAsyncResult asyncResult = operation.BeginExecute(null, null);
            operation.EndExecute(asyncResult);
            // The asynchronous run happens on another thread, so runThread is read only after
            // EndExecute has waited for it.
            Assert.NotEqual(callingThread, runThread);
            Assert.False(asyncResult.CompletedSynchronously);

            var failing = new DelegateOperation(() => { throw new IOException(); });
            Assert.Throws<IOException>(() => failing.EndExecute(failing.BeginExecute(null, null)));
            // Ending failing with a result that came from operation is refused.
            Assert.Throws<ArgumentException>(() => failing.EndExecute(operation.BeginExecute(null, null)));
        }

        [Fact]
        public void ExecuteRunsTheBeginAndEndActions()
        {
            var calls = new List<string>();
            // This form takes begin, end and cancel actions; Execute is expected to call begin and
            // then end, and Cancel to call cancel.
            var operation = new DelegateOperation(result => calls.Add("begin"), result => calls.Add("end"), result => calls.Add("cancel"));
            operation.Execute();
            Assert.Equal(new[] { "begin", "end" }, calls);

            operation.Cancel(operation.BeginExecute(null, null));
            Assert.Equal("cancel", calls.Last());
            // Once disposed, the operation refuses to run.
            operation.Dispose();
            Assert.Throws<ObjectDisposedException>(() => operation.Execute());
        }
    }

    public class SynchronousOperationBaseTests
    {
        [Fact]
        public void BeginExecuteRunsExecuteAtOnceAndEndExecuteThrowsWhatItThrew()
        {
            var operation = new EnlistingOperation();
            bool called = false;
            // Execute runs inside BeginExecute, so the callback has already been called, and the
            // state is in place, when BeginExecute returns.
            IAsyncResult asyncResult = operation.BeginExecute(result => called = true, "state");
            Assert.True(called && asyncResult.CompletedSynchronously);
            Assert.Equal("state", asyncResult.AsyncState);
            operation.EndExecute(asyncResult);
            operation.Cancel(asyncResult);

            var failing = new EnlistingOperation { Fails = true };
            Assert.Throws<InvalidOperationException>(() => failing.EndExecute(failing.BeginExecute(null, null)));
            // asyncResult belongs to the other operation, so Cancel refuses it.
            Assert.Throws<ArgumentException>(() => failing.Cancel(asyncResult));
            Assert.Throws<ArgumentNullException>(() => failing.EndExecute(null));
        }
    }

    public class WrapperTests
    {
        [Fact]
        public void FindOperationAndFindAllOperationsSearchFromTheOutsideIn()
        {
            var inner = new DelegateOperation(() => { });
            var transaction = new TransactionOperation(inner);
            var parallel = new ParallelOperation(transaction, new DelegateOperation(() => { }));
            // Nesting from the outside: timeout, retry, synchronization, parallel; inside parallel
            // sit the transaction, which holds inner, and a second delegate, making seven
            // operations in all.
            var timeout = new TimeoutOperation(new RetryOperation(new SynchronizationOperation(parallel), new ExceptionTypeRetryPolicy(typeof(IOException))), TimeSpan.FromSeconds(1));

            // FindOperation returns the first match from the outside in, so the transaction is
            // found ahead of inner, and null is returned when nothing matches.
            Assert.Same(transaction, timeout.FindOperation<TransactionOperation>());
            Assert.Same(inner, timeout.FindOperation<DelegateOperation>());
            Assert.Null(timeout.FindOperation<StreamCopyOperation>());
            Assert.Equal(2, timeout.FindAllOperations<DelegateOperation>().Count);
            IList<Operation> all = timeout.FindAllOperations<Operation>();
            // The list runs depth first: timeout, retry, synchronization, parallel, transaction,
            // inner, then the parallel's second delegate, so inner sits at index 5.
            Assert.Equal(7, all.Count);
            Assert.Same(timeout, all[0]);
            Assert.Same(inner, all[5]);
        }

        [Fact]
        public void CloneCopiesTheChainAndItsSettings()
        {
            int runs = 0;
            // The lambda's closure shares runs between the original and the clone, so runs counts
            // a run of either.
            var timeout = new TimeoutOperation(new TransactionOperation(new DelegateOperation(() => runs++), TransactionOption.Suppress), TimeSpan.FromSeconds(5));
            // The clone copies every wrapper in the chain along with Timeout and
            // TransactionOption, so it still runs after the original is disposed.
            var clone = (TimeoutOperation)timeout.Clone();

            Assert.NotSame(timeout, clone);
            Assert.Equal(TimeSpan.FromSeconds(5), clone.Timeout);
            Assert.NotSame(timeout.FindOperation<TransactionOperation>(), clone.FindOperation<TransactionOperation>());
            Assert.Equal(TransactionOption.Suppress, clone.FindOperation<TransactionOperation>().TransactionOption);
            timeout.Dispose();
            clone.Execute();
            Assert.Equal(1, runs);
            // An operation without cloning support throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new EnlistingOperation().Clone());
        }
    }
}
