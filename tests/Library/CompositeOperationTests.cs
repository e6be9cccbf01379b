/*
 * Exercises the library's retry, timeout, parallel and synchronization operations through
 * sub-operations built from DelegateOperation that fail on a script or run for a set time. The
 * Operations helpers record when each run starts or complete through a one-shot timer. The tests
 * check run counts, gaps between runs, aggregated exceptions and whether cancellation ends a run
 * early. The synchronization tests install their own SynchronizationContext to see how completion
 * is reported to the thread that began the operation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Operations;
using Xunit;
using AggregateException = GarvaNia.EnterpriseLibrary.Threading.AggregateException;

namespace GarvaNia.Tests.Library
{
    /// <summary>
    /// Operations built on DelegateOperation, as a caller of the library builds them.
    /// </summary>
    public static class Operations
    {
        /// <summary>
        /// Fails with the given exceptions, one per run, then succeeds; records when each run started.
        /// </summary>
        public static DelegateOperation Failing(List<TimeSpan> runs, params Exception[] exceptions)
        {
            // The clock starts when the operation is built, so the recorded times are offsets from
            // that moment and only their differences matter.
            Stopwatch clock = Stopwatch.StartNew();
            return new DelegateOperation(() =>
            {
                lock (runs)
                {
                    runs.Add(clock.Elapsed);
                    // The count after adding is the run number: with two exceptions, run 1 throws
                    // the first, run 2 the second, and run 3 onward succeed. The lock guards the
                    // list, which runs may fill from other threads.
                    if (runs.Count <= exceptions.Length)
                    {
                        throw exceptions[runs.Count - 1];
                    }
                }
            });
        }

        /// <summary>
        /// Completes after the duration, or at once with OperationCanceledException when canceled.
        /// </summary>
        public static DelegateOperation Slow(TimeSpan duration)
        {
            Action<OperationAsyncResult, Exception> finish = (result, exception) =>
            {
                lock (result)
                {
                    // The lock and the IsCompleted check let only the first of the timer and a
                    // cancel complete the result; the later one does nothing.
                    if (!result.IsCompleted)
                    {
                        result.PartialComplete(false, exception);
                        result.Complete(exception == null);
                    }
                }
            };
            return new DelegateOperation(
                result => new Timer(state => finish(result, null), null, duration, TimeSpan.FromMilliseconds(-1)),
                result =>
                {
                    // Blocks until the timer or a cancel completes the result, then rethrows the
                    // recorded exception, which is an OperationCanceledException after a cancel.
                    result.AsyncWaitHandle.WaitOne();
                    if (result.IsFailed)
                    {
                        throw result.Exceptions[0];
                    }
                },
                result => finish(result, new OperationCanceledException()));
        }
    }

    public class RetryOperationTests
    {
        private static RetryOperation Retry(Operation subOperation)
        {
            // Retries IOException and its derived types up to a limit of three failures, waiting
            // 100 ms before the first retry and 600 ms before later ones.
            return new RetryOperation(subOperation, new ExceptionTypeRetryPolicy(typeof(IOException)), 3,
                TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(600));
        }

        [Fact]
        public void AListedExceptionIsRetriedAfterTheInitialThenTheSubsequentInterval()
        {
            var runs = new List<TimeSpan>();
            RetryOperation retry = Retry(Operations.Failing(runs, new IOException(), new FileNotFoundException()));
            retry.Execute();

            Assert.Equal(3, runs.Count);
            Assert.Equal(2, retry.ExceptionCount);
            // FileNotFoundException derives from IOException, so both failures are retried; the
            // first gap is near the 100 ms initial interval and the second reaches the 600 ms one,
            // with 10 ms of slack below each.
            Assert.InRange((runs[1] - runs[0]).TotalMilliseconds, 90, 590);
            Assert.True((runs[2] - runs[1]).TotalMilliseconds >= 590);
        }

        [Fact]
        public void FailuresEndAtTheLimitOrAtOnceForAnUnlistedException()
        {
            var runs = new List<TimeSpan>();
            RetryOperation retry = Retry(Operations.Failing(runs, new IOException(), new IOException(), new IOException(), new IOException()));
            // Four exceptions are scripted, but the run ends at the third failure, so the
            // aggregate holds three and the fourth is never thrown.
            AggregateException limit = Assert.Throws<AggregateException>(() => retry.Execute());
            Assert.Equal(3, limit.Exceptions.Count);
            Assert.Equal(3, retry.ExceptionCount);

            runs.Clear();
            // InvalidOperationException is not listed, so the first failure ends the run without a
            // retry.
            retry = Retry(Operations.Failing(runs, new InvalidOperationException()));
            AggregateException unlisted = Assert.Throws<AggregateException>(() => retry.Execute());
            Assert.IsType<InvalidOperationException>(Assert.Single(unlisted.Exceptions));
            Assert.Single(runs);
        }

        [Fact]
        public void TheAsynchronousPathRetriesAndAggregates()
        {
            var runs = new List<TimeSpan>();
            RetryOperation retry = Retry(Operations.Failing(runs, new IOException()));
            // One IOException followed by success gives two runs, matching the synchronous path.
            retry.EndExecute(retry.BeginExecute(null, null));
            Assert.Equal(2, runs.Count);
            Assert.Equal(1, retry.ExceptionCount);

            runs.Clear();
            retry = Retry(Operations.Failing(runs, new IOException(), new IOException(), new IOException()));
            AggregateException failure = Assert.Throws<AggregateException>(() => retry.EndExecute(retry.BeginExecute(null, null)));
            Assert.Equal(3, failure.Exceptions.Count);
        }

        [Fact]
        public void CancelDuringARetryWaitEndsTheRunAtOnce()
        {
            var runs = new List<TimeSpan>();
            var retry = new RetryOperation(Operations.Failing(runs, new IOException(), new IOException()),
                new ExceptionTypeRetryPolicy(typeof(IOException)), 3, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            // With 30 s intervals the retry sits in its wait after the first failure; the polling
            // loop and the 100 ms sleep give it time to get there before the cancel.
            Stopwatch clock = Stopwatch.StartNew();
            IAsyncResult asyncResult = retry.BeginExecute(null, null);
            while (runs.Count == 0)
            {
                Thread.Sleep(10);
            }
            Thread.Sleep(100);

            retry.Cancel(asyncResult);
            AggregateException failure = Assert.Throws<AggregateException>(() => retry.EndExecute(asyncResult));
            Assert.Contains(failure.Exceptions, exception => exception is OperationCanceledException);
            Assert.Single(runs);
            // Finishing well under the 30 s interval shows the cancel ended the wait instead of
            // letting it run out.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void ThePolicyLooksThroughAggregatesAndMatchesDerivedTypes()
        {
            var policy = new ExceptionTypeRetryPolicy(typeof(IOException));
            // An aggregate is retried only when every inner exception matches:
            // FileNotFoundException and IOException both derive from IOException, while
            // InvalidOperationException does not.
            Assert.True(policy.ShouldPerformRetry(new AggregateException(new Exception[] { new FileNotFoundException(), new IOException() })));
            Assert.False(policy.ShouldPerformRetry(new AggregateException(new Exception[] { new IOException(), new InvalidOperationException() })));
            Assert.Throws<ArgumentException>(() => new ExceptionTypeRetryPolicy(typeof(string)));
        }
    }

    public class TimeoutOperationTests
    {
        [Fact]
        public void ASubOperationPastTheTimeoutIsCanceled()
        {
            var timeout = new TimeoutOperation(Operations.Slow(TimeSpan.FromSeconds(30)), TimeSpan.FromMilliseconds(200));
            // The 200 ms timeout cancels the 30 s sub-operation, whose cancel delegate makes it
            // end with an OperationCanceledException that surfaces here unwrapped.
            Assert.Throws<OperationCanceledException>(() => timeout.Execute());
            Assert.True(timeout.IsTimedOut);

            timeout = new TimeoutOperation(Operations.Slow(TimeSpan.FromMilliseconds(10)), TimeSpan.FromSeconds(30));
            timeout.Execute();
            Assert.False(timeout.IsTimedOut);
        }

        [Fact]
        public void TheAsynchronousPathCancelsPastTheTimeout()
        {
            var timeout = new TimeoutOperation(Operations.Slow(TimeSpan.FromSeconds(30)), TimeSpan.FromMilliseconds(200));
            Stopwatch clock = Stopwatch.StartNew();
            Assert.Throws<OperationCanceledException>(() => timeout.EndExecute(timeout.BeginExecute(null, null)));
            Assert.True(timeout.IsTimedOut);
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));

            timeout = new TimeoutOperation(Operations.Slow(TimeSpan.FromMilliseconds(10)), TimeSpan.FromSeconds(30));
            timeout.EndExecute(timeout.BeginExecute(null, null));
            Assert.False(timeout.IsTimedOut);
        }
    }

    public class WrapperOperationAsyncResultTests
    {
        [Fact]
        public void ADisabledIntervalSchedulesAnActionThatNeverFires()
        {
            var result = new WrapperOperationAsyncResult(null, null, new DelegateOperation(() => { }));
            bool fired = false;
            // An interval of -1 ms schedules the action without firing it; after 100 ms it still
            // has not run.
            result.ScheduleAction(scheduled => fired = true, TimeSpan.FromMilliseconds(-1));
            Thread.Sleep(100);
            Assert.False(fired);
            // A second ScheduleAction on the same result is rejected, so the negative-interval
            // check below uses a fresh result.
            Assert.Throws<InvalidOperationException>(() => result.ScheduleAction(scheduled => { }, TimeSpan.Zero));

            result = new WrapperOperationAsyncResult(null, null, new DelegateOperation(() => { }));
            // -2 ms is a negative interval other than -1 and is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => result.ScheduleAction(scheduled => { }, TimeSpan.FromMilliseconds(-2)));
        }
    }

    public class ParallelOperationTests
    {
        [Fact]
        public void EverySubOperationRunsAndTheirExceptionsAreAggregated()
        {
            int runs = 0;
            // Interlocked keeps the shared count exact while sub-operations run on several
            // threads.
            Action run = () => Interlocked.Increment(ref runs);
            new ParallelOperation(new DelegateOperation(run), new DelegateOperation(run), new DelegateOperation(run)).Execute();
            Assert.Equal(3, runs);

            var parallel = new ParallelOperation(new DelegateOperation(run),
                new DelegateOperation(() => { throw new IOException(); }),
                new DelegateOperation(() => { throw new InvalidOperationException(); }));
            AggregateException failure = Assert.Throws<AggregateException>(() => parallel.EndExecute(parallel.BeginExecute(null, null)));
            // The succeeding sub-operation still runs though its siblings fail, taking the count
            // from 3 to 4; sorting the exception types by name makes the check independent of
            // which failure came first.
            Assert.Equal(4, runs);
            Assert.Equal(new[] { typeof(InvalidOperationException), typeof(IOException) }, failure.Exceptions.Select(exception => exception.GetType()).OrderBy(type => type.Name));
        }
    }

    public class SynchronizationOperationTests
    {
        private sealed class RecordingSynchronizationContext : SynchronizationContext
        {
            public int Sends;

            public override void Send(SendOrPostCallback callback, object state)
            {
                // Counts each Send, then runs the callback through the base class, which calls it
                // at once on the sending thread.
                Sends++;
                base.Send(callback, state);
            }
        }

        [Fact]
        public void CompletionIsReportedThroughTheBeginningThreadsContext()
        {
            var context = new RecordingSynchronizationContext();
            SynchronizationContext original = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var completed = new ManualResetEvent(false);
                var operation = new SynchronizationOperation(new DelegateOperation(() => Thread.Sleep(50)));
                IAsyncResult asyncResult = operation.BeginExecute(result => completed.Set(), null);
                Assert.True(completed.WaitOne(TimeSpan.FromSeconds(10)));
                operation.EndExecute(asyncResult);
                // Exactly one Send means completion was handed once to the context installed on
                // the beginning thread.
                Assert.Equal(1, context.Sends);

                var failing = new SynchronizationOperation(new DelegateOperation(() => { throw new IOException(); }));
                // A single failing sub-operation's IOException comes out of EndExecute as itself,
                // not wrapped in an aggregate.
                Assert.Throws<IOException>(() => failing.EndExecute(failing.BeginExecute(null, null)));
            }
            finally
            {
                // Restoring the previous context keeps this test's context away from whatever runs
                // next on the test thread.
                SynchronizationContext.SetSynchronizationContext(original);
            }
        }

        /// <summary>
        /// Runs what another thread sends only when its own thread pumps, as a UI thread does.
        /// </summary>
        private sealed class OwnThreadSynchronizationContext : SynchronizationContext
        {
            private readonly Thread _thread = Thread.CurrentThread;
            private readonly BlockingCollection<Action> _sent = new BlockingCollection<Action>();

            public override void Send(SendOrPostCallback callback, object state)
            {
                // A send from the owning thread runs inline, because queuing it would wait for a
                // pump only this same thread could perform.
                if (Thread.CurrentThread == _thread)
                {
                    callback(state);
                    return;
                }
                // From any other thread the callback is queued, and the sender blocks until the
                // owning thread pumps it.
                var done = new ManualResetEvent(false);
                _sent.Add(() => { callback(state); done.Set(); });
                done.WaitOne();
            }

            public void Pump()
            {
                // Take blocks until a callback is sent, then runs it on the calling thread.
                _sent.Take()();
            }
        }

        [Fact]
        public void EndExecuteOnTheContextsOwnThreadReturnsAndTheCallbackRunsThere()
        {
            int callbackThread = 0;
            var contextThread = new Thread(() =>
            {
                var context = new OwnThreadSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                var operation = new SynchronizationOperation(new DelegateOperation(() => Thread.Sleep(50)));
                operation.EndExecute(operation.BeginExecute(result => callbackThread = Thread.CurrentThread.ManagedThreadId, null));
                // A zero id means the callback has not run yet, so the completing thread is
                // blocked in Send, and one pump runs the callback here on the context thread.
                if (callbackThread == 0)
                {
                    context.Pump();
                }
            }) { IsBackground = true };
            contextThread.Start();

            Assert.True(contextThread.Join(TimeSpan.FromSeconds(10)));
            Assert.Equal(contextThread.ManagedThreadId, callbackThread);
        }
    }
}
