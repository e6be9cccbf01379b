/*
 * Tests TransactionOperation and the TransactionContext types on top of System.Transactions.
 * EnlistmentRecorder joins whatever transaction is ambient when Enlist runs and records whether it
 * was committed or rolled back. EnlistingOperation calls Enlist inside Execute, so each test reads
 * the outcome of the transaction that the operation ran in. The tests cover the transaction
 * options, the isolation-level check and rollback of a SQL Server write. They also cover entering,
 * completing and committing scopes through the context types.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using GarvaNia.EnterpriseLibrary.Operations;
using GarvaNia.EnterpriseLibrary.Transactions;
using Xunit;
using IsolationLevel = System.Transactions.IsolationLevel;

namespace GarvaNia.Tests.Library
{
    /// <summary>
    /// A volatile resource that records how the transaction it joined ended.
    /// </summary>
    public sealed class EnlistmentRecorder : IEnlistmentNotification
    {
        /// <summary>
        /// Set by Commit or Rollback; stays null when no transaction was joined or when the outcome
        /// was in doubt.
        /// </summary>
        public string Outcome;

        /// <summary>
        /// The transaction that was ambient when Enlist ran, or null when there was none.
        /// </summary>
        public Transaction Transaction;

        public void Enlist()
        {
            Transaction = Transaction.Current;
            if (Transaction != null)
            {
                // A volatile enlistment takes part in two-phase commit without durable recovery,
                // which is enough to observe the outcome.
                Transaction.EnlistVolatile(this, EnlistmentOptions.None);
            }
        }

        public void Prepare(PreparingEnlistment preparingEnlistment)
        {
            // Votes yes at once, so the transaction can go on to commit.
            preparingEnlistment.Prepared();
        }

        public void Commit(Enlistment enlistment)
        {
            Outcome = "committed";
            // Done tells the transaction that this resource needs no further notifications.
            enlistment.Done();
        }

        public void Rollback(Enlistment enlistment)
        {
            Outcome = "rolled back";
            enlistment.Done();
        }

        public void InDoubt(Enlistment enlistment)
        {
            // An in-doubt outcome is acknowledged but leaves Outcome unset.
            enlistment.Done();
        }
    }

    /// <summary>
    /// A synchronous-only operation that joins the ambient transaction and may then fail.
    /// </summary>
    public sealed class EnlistingOperation : SynchronousOperationBase
    {
        /// <summary>
        /// Created together with the operation, so a test can read the outcome after the run.
        /// </summary>
        public readonly EnlistmentRecorder Recorder = new EnlistmentRecorder();

        public bool Fails;

        public override void Execute()
        {
            // Enlisting before throwing keeps the recorder in the transaction even on a failing
            // run, so the rollback gets recorded.
            Recorder.Enlist();
            if (Fails)
            {
                throw new InvalidOperationException("failed");
            }
        }
    }

    public class TransactionOperationTests
    {
        [Fact]
        public void CreateCommitsOnSuccessAndRollsBackOnFailure()
        {
            var succeeding = new EnlistingOperation();
            // With no ambient transaction, Create starts one, which commits because the child
            // succeeds.
            new TransactionOperation(succeeding, TransactionOption.Create).Execute();
            Assert.Equal("committed", succeeding.Recorder.Outcome);

            var failing = new EnlistingOperation { Fails = true };
            Assert.Throws<InvalidOperationException>(() => new TransactionOperation(failing, TransactionOption.Create).Execute());
            // The child's exception passes out of Execute, and the transaction is rolled back.
            Assert.Equal("rolled back", failing.Recorder.Outcome);
        }

        [Fact]
        public void TheAsynchronousPathCommitsThroughBeginComplete()
        {
            var succeeding = new EnlistingOperation();
            // The isolation level passed in is the one the created transaction has, as read back
            // through the recorder.
            var operation = new TransactionOperation(succeeding, TransactionOption.CreateNew, TimeSpan.FromSeconds(30), IsolationLevel.ReadCommitted);
            // The BeginExecute/EndExecute path must commit or roll back just as Execute does.
            operation.EndExecute(operation.BeginExecute(null, null));
            Assert.Equal("committed", succeeding.Recorder.Outcome);
            Assert.Equal(IsolationLevel.ReadCommitted, succeeding.Recorder.Transaction.IsolationLevel);

            var failing = new EnlistingOperation { Fails = true };
            var failingOperation = new TransactionOperation(failing, TransactionOption.Create);
            Assert.Throws<InvalidOperationException>(() => failingOperation.EndExecute(failingOperation.BeginExecute(null, null)));
            Assert.Equal("rolled back", failing.Recorder.Outcome);
        }

        [Fact]
        public void CreateNewStartsItsOwnTransactionWhileAllowAndSuppressRunWithoutOne()
        {
            using (var scope = new TransactionScope())
            {
                var own = new EnlistingOperation();
                new TransactionOperation(own, TransactionOption.CreateNew).Execute();
                // CreateNew starts a separate transaction even when one is ambient, and that
                // transaction commits on its own before the outer scope ends.
                Assert.NotEqual(Transaction.Current, own.Recorder.Transaction);
                Assert.Equal("committed", own.Recorder.Outcome);

                var suppressed = new EnlistingOperation();
                new TransactionOperation(suppressed, TransactionOption.Suppress).Execute();
                // Suppress runs the child with no ambient transaction, even inside the scope.
                Assert.Null(suppressed.Recorder.Transaction);
            }

            var allowed = new EnlistingOperation();
            // Allow, with nothing ambient, runs the child without a transaction rather than
            // creating one.
            new TransactionOperation(allowed, TransactionOption.Allow).Execute();
            Assert.Null(allowed.Recorder.Transaction);
        }

        [Fact]
        public void JoiningAnAmbientTransactionOfAnotherIsolationLevelIsRefused()
        {
            using (new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = IsolationLevel.Serializable }))
            {
                // Create would join the Serializable ambient transaction, but ReadCommitted is
                // asked for, so Execute refuses.
                var operation = new TransactionOperation(new EnlistingOperation(), TransactionOption.Create, TimeSpan.Zero, IsolationLevel.ReadCommitted);
                Assert.Throws<InvalidOperationException>(() => operation.Execute());
            }
            // The constructor checks the option value and throws ArgumentOutOfRangeException for
            // 4.
            Assert.Throws<ArgumentOutOfRangeException>(() => new TransactionOperation(new EnlistingOperation(), (TransactionOption)4));
        }
    }

    [Collection("SqlServer")]
    public class SqlTransactionOperationTests
    {
        private readonly SqlServerStandIn _server;

        public SqlTransactionOperationTests(SqlServerStandIn server)
        {
            _server = server;
        }

        [Fact]
        public void ARowWrittenThroughTheStandInIsGoneAfterAFailedRun()
        {
            // The insert runs inside the transaction the wrapper creates, so the row is written
            // and then undone when the exception rolls that transaction back.
            var writeThenFail = new DelegateOperation(() =>
            {
                var insert = new NonQuerySqlOperation(_server.Command("INSERT dbo.Entry (Name, PhoneNumber) VALUES ('rolled back', '0');"));
                insert.Execute();
                throw new InvalidOperationException("failed");
            });

            // Mono 6.8 ends a rollback of SqlClient's delegated transaction with its own
            // ObjectDisposedException (README), so only the failure itself is checked.
            Assert.ThrowsAny<Exception>(() => new TransactionOperation(writeThenFail, TransactionOption.CreateNew).Execute());

            // Counted outside any transaction after the wrapper has ended; zero rows shows that
            // the insert was rolled back.
            var count = new ScalarSqlOperation<int>(_server.Command("SELECT COUNT(*) FROM dbo.Entry WHERE Name = 'rolled back'"));
            count.Execute();
            Assert.Equal(0, count.Result);
        }
    }

    public class TransactionContextTests
    {
        [Fact]
        public void TheContextForTheAmbientTransactionIsEmptyWithoutOneAndDependentWithOne()
        {
            // With no ambient transaction, the factory gives an empty context.
            using (TransactionContext context = TransactionContext.CreateForAmbientTransaction())
            {
                Assert.IsType<EmptyTransactionContext>(context);
            }

            using (new TransactionScope())
            {
                // Completing the dependent clone can't be shown here: Mono 6.8 does not implement it.
                using (TransactionContext context = TransactionContext.CreateForAmbientTransaction())
                {
                    // Inside a scope the context holds a dependent clone of the ambient
                    // transaction, and EnterTransactionScope makes that clone current.
                    Assert.IsType<DependentTransactionContext>(context);
                    using (TransactionScope inner = context.EnterTransactionScope())
                    {
                        Assert.IsType<DependentTransaction>(Transaction.Current);
                        // The scope is completed through the context before the using block
                        // disposes it.
                        context.CompleteTransactionScope(inner);
                    }
                }
            }
        }

        [Fact]
        public void ACommittableContextCommitsAbortsAndCommitsAsynchronously()
        {
            var committed = new EnlistmentRecorder();
            // The context owns the committable transaction; the recorder enlists inside a scope
            // entered through it, and the outcome is fixed only once BeginComplete/EndComplete or
            // Abort runs.
            using (var context = CommittableTransactionContext.Create(new CommittableTransaction()))
            {
                using (TransactionScope scope = context.EnterTransactionScope())
                {
                    committed.Enlist();
                    // Completing a scope over a transaction it did not create does not commit
                    // anything; the commit is still to come from the context.
                    context.CompleteTransactionScope(scope);
                }
                context.EndComplete(context.BeginComplete(null, null));
            }
            Assert.Equal("committed", committed.Outcome);

            var aborted = new EnlistmentRecorder();
            using (var context = CommittableTransactionContext.Create(new CommittableTransaction()))
            {
                using (TransactionScope scope = context.EnterTransactionScope())
                {
                    aborted.Enlist();
                    context.CompleteTransactionScope(scope);
                }
                // Abort rolls the transaction back, so completing it afterwards throws
                // TransactionAbortedException.
                context.Abort();
                Assert.Throws<TransactionAbortedException>(() => context.Complete());
            }
            Assert.Equal("rolled back", aborted.Outcome);
        }

        [Fact]
        public void ASuppressedContextHidesTheAmbientTransactionAndCompletesSynchronously()
        {
            // A suppressed context needs no transaction and is created outside any scope.
            TransactionContext context = SuppressedTransactionContext.Create();
            using (new TransactionScope())
            {
                using (TransactionScope scope = context.EnterTransactionScope())
                {
                    // Inside its scope the ambient transaction is hidden, and leaving the scope
                    // brings it back.
                    Assert.Null(Transaction.Current);
                    context.CompleteTransactionScope(scope);
                }
                Assert.NotNull(Transaction.Current);
            }

            bool called = false;
            // There is nothing to commit, so BeginComplete finishes synchronously and calls the
            // callback before returning.
            IAsyncResult asyncResult = context.BeginComplete(result => called = true, null);
            Assert.True(called && asyncResult.CompletedSynchronously);
            context.EndComplete(asyncResult);
            // An async result not made by this context is refused, and so is a null scope.
            Assert.Throws<ArgumentException>(() => context.EndComplete(new CommittableTransaction().BeginCommit(null, null)));
            Assert.Throws<ArgumentException>(() => context.ExitTransactionScope(null));
        }
    }
}
