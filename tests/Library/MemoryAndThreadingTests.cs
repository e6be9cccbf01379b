/*
 * Checks the memory helpers (a resource pool, a lazy initialiser and a weak-reference wrapper) and
 * the threading pieces that asynchronous operations use: an operation async result, an aggregate
 * exception, a wait handle that is expected never to block, and a result that is complete from the
 * start. Resource counts every construction in a static field and records its own disposal. That
 * lets the pool and lazy tests tell a reused instance from a new one, and a kept instance from a
 * discarded one. The AggregateException alias selects the library's type over the framework's type
 * of the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Memory;
using GarvaNia.EnterpriseLibrary.Operations;
using GarvaNia.EnterpriseLibrary.Threading;
using Xunit;
using AggregateException = GarvaNia.EnterpriseLibrary.Threading.AggregateException;

namespace GarvaNia.Tests.Library
{
    public class MemoryTests
    {
        public sealed class Resource : IDisposable
        {
            /// <summary>
            /// Shared by every test, so the tests read it as a before-and-after difference, never
            /// as an absolute count.
            /// </summary>
            public static int Created;

            public bool IsDisposed;

            public Resource()
            {
                Interlocked.Increment(ref Created);
            }

            public void Dispose()
            {
                IsDisposed = true;
            }
        }

        [Fact]
        public void ThePoolReusesWhatWasReleasedAndDisposesWhatItNoLongerKeeps()
        {
            var pool = new ResourcePool<Resource>(new DefaultResourceFactory<Resource>());
            Resource first = pool.Acquire();
            pool.Release(first);
            // Acquire after a Release hands back the very instance that was released.
            Assert.Same(first, pool.Acquire());

            // second is new because first has been taken out again; with the default limits the
            // pool keeps first on release and disposes second.
            Resource second = pool.Acquire();
            pool.Release(first);
            pool.Release(second);
            Assert.False(first.IsDisposed);
            Assert.True(second.IsDisposed);
            Assert.Throws<ArgumentNullException>(() => pool.Release(null));
        }

        [Fact]
        public void TheKeptCountIsClampedBetweenMinimumAndMaximum()
        {
            // Minimum 2, maximum 5: both released resources are kept, because the pool holds fewer
            // than the minimum.
            var atLeastTwo = new ResourcePool<Resource>(new DefaultResourceFactory<Resource>(), 2, 5);
            Resource first = atLeastTwo.Acquire(), second = atLeastTwo.Acquire();
            atLeastTwo.Release(first);
            atLeastTwo.Release(second);
            Assert.False(second.IsDisposed);

            // Maximum 1: the first release is kept and the next two are disposed, which gives
            // false, true, true.
            var atMostOne = new ResourcePool<Resource>(new DefaultResourceFactory<Resource>(), 0, 1);
            Resource[] resources = { atMostOne.Acquire(), atMostOne.Acquire(), atMostOne.Acquire() };
            foreach (Resource resource in resources)
            {
                atMostOne.Release(resource);
            }
            Assert.Equal(new[] { false, true, true }, Array.ConvertAll(resources, resource => resource.IsDisposed));
            // A negative minimum is refused.
            Assert.Throws<ArgumentException>(() => new ResourcePool<Resource>(new DefaultResourceFactory<Resource>(), -1, 1));
        }

        [Fact]
        public void LazyCreatesOnceAndWeakReferenceConvertsBothWays()
        {
            Resource location = null;
            int created = Resource.Created;
            // With no factory given, GetInstance fills the null location with a new Resource; the
            // second call finds the location set and does not use its factory, so Created grows by
            // exactly one.
            Resource instance = Lazy.GetInstance(ref location);
            Assert.Same(instance, Lazy.GetInstance(ref location, new DefaultResourceFactory<Resource>()));
            Assert.Equal(created + 1, Resource.Created);
            // A null factory is refused even though the location is already filled.
            Assert.Throws<ArgumentNullException>(() => Lazy.GetInstance(ref location, null));

            // The implicit conversion wraps the instance, the explicit cast gets the target back,
            // and a null wrapper converts to null instead of throwing.
            GarvaNia.EnterpriseLibrary.Memory.WeakReference<Resource> reference = instance;
            Assert.Same(instance, reference.Target);
            Assert.Same(instance, (Resource)reference);
            Assert.Null((Resource)(GarvaNia.EnterpriseLibrary.Memory.WeakReference<Resource>)null);
        }
    }

    public class ThreadingTests
    {
        [Fact]
        public void AnAsyncResultCountsItsPartsAndCompletesOnce()
        {
            IAsyncResult calledWith = null;
            // The callback records the result it was invoked with; the EnlistingOperation only
            // serves as the owning operation.
            var asyncResult = new OperationAsyncResult(result => calledWith = result, null, new EnlistingOperation());
            // PartialComplete returns a running count of finished parts, 1 then 2, and keeps the
            // exception given with a failed part.
            Assert.Equal(1, asyncResult.PartialComplete(true, null));
            Assert.Equal(2, asyncResult.PartialComplete(false, new IOException()));
            Assert.IsType<IOException>(Assert.Single(asyncResult.Exceptions));
            // Finished parts alone do not signal the wait handle.
            Assert.False(asyncResult.AsyncWaitHandle.WaitOne(0));

            // Complete(false) marks the result as finished asynchronously and invokes the
            // callback; IsFailed holds because a part failed, and a second Complete is refused.
            asyncResult.Complete(false);
            Assert.Same(asyncResult, calledWith);
            Assert.True(asyncResult.IsCompleted && asyncResult.IsFailed && !asyncResult.CompletedSynchronously);
            Assert.True(asyncResult.AsyncWaitHandle.WaitOne(0));
            Assert.Throws<InvalidOperationException>(() => asyncResult.Complete(true));
        }

        [Fact]
        public void AnAggregateExceptionSurvivesSerializationAndListsItsExceptions()
        {
            // A list of three entries, one of them null; after a BinaryFormatter round trip,
            // Exceptions still holds all three and InnerException is the first.
            var exception = new AggregateException(new Exception[] { new IOException("first"), null, new InvalidOperationException("second") });
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, exception);
            stream.Position = 0;
            var copy = (AggregateException)new BinaryFormatter().Deserialize(stream);

            Assert.Equal(3, copy.Exceptions.Count);
            Assert.Equal("first", copy.InnerException.Message);
            string text = copy.ToString();
            Assert.Contains("--- Exception 1 ---", text);
            Assert.Contains("--- Exception 2 ---", text);
            Assert.Contains("second", text);
            Assert.DoesNotContain("--- Exception 3 ---", text);
            Assert.Throws<ArgumentNullException>(() => new AggregateException((IList<Exception>)null));
        }

        [Fact]
        public void SignaledHandlesAndSynchronousResultsNeverBlock()
        {
            var handle = new SignaledWaitHandle();
            // An infinite timeout and a zero timeout both return true at once; -2 is neither a
            // valid timeout nor Timeout.Infinite (-1), so it is refused.
            Assert.True(handle.WaitOne(Timeout.Infinite, false));
            Assert.True(handle.WaitOne(TimeSpan.Zero, false));
            Assert.Throws<ArgumentException>(() => handle.WaitOne(-2, false));
            // After Close the handle is disposed, so WaitOne throws.
            handle.Close();
            Assert.Throws<ObjectDisposedException>(() => handle.WaitOne());

            // Created already completed, carrying the given state.
            var asyncResult = new SynchronousAsyncResult("state");
            Assert.True(asyncResult.IsCompleted && asyncResult.CompletedSynchronously);
            Assert.True(asyncResult.AsyncWaitHandle.WaitOne());
        }
    }
}
