/*
 * Tests StreamCopyOperation, which copies a source stream into a target through a buffer on both
 * the synchronous and asynchronous paths. The tests also check the BytesCopied it reports and how
 * failures reach the caller.
 */
using System;
using System.IO;
using GarvaNia.EnterpriseLibrary.Operations;
using Xunit;

namespace GarvaNia.Tests.Library
{
    public class StreamCopyOperationTests
    {
        /// <summary>
        /// A 10000-byte stream whose first read succeeds; every later read throws, because Position
        /// is then past 0, so a copy fails partway through.
        /// </summary>
        private sealed class FailingStream : MemoryStream
        {
            public FailingStream()
                : base(new byte[10000])
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Position > 0)
                {
                    throw new IOException("read failed");
                }
                return base.Read(buffer, offset, count);
            }
        }

        /// <summary>
        /// Seeding Random with the length makes each length give the same bytes on every run.
        /// </summary>
        private static byte[] Data(int length)
        {
            var data = new byte[length];
            new Random(length).NextBytes(data);
            return data;
        }

        [Fact]
        public void CopiesTheSourceIntoTheTargetSynchronouslyAndAsynchronously()
        {
            byte[] data = Data(100000);
            var target = new MemoryStream();
            // 100000 is not a multiple of 4096 (24 full reads and a short one), and the same holds
            // for 333 below, so the final partial buffer gets copied too.
            var copy = new StreamCopyOperation(new MemoryStream(data), target, 4096);
            copy.Execute();
            Assert.Equal(data, target.ToArray());
            Assert.Equal(data.Length, copy.BytesCopied);

            target = new MemoryStream();
            copy = new StreamCopyOperation(new MemoryStream(data), target) { BufferSize = 333 };
            copy.EndExecute(copy.BeginExecute(null, null));
            Assert.Equal(data, target.ToArray());
            Assert.Equal(data.Length, copy.BytesCopied);
        }

        [Fact]
        public void AFailedCopyThrowsAndCountsNoBytes()
        {
            var copy = new StreamCopyOperation(new FailingStream(), new MemoryStream(), 1000);
            Assert.Throws<IOException>(() => copy.Execute());
            // BytesCopied is expected to stay 0 even though the first 1000 bytes were read before
            // the failure.
            Assert.Equal(0, copy.BytesCopied);

            // A non-writable MemoryStream makes the write fail; on the asynchronous path, the
            // NotSupportedException comes out of EndExecute.
            var readOnlyTarget = new MemoryStream(new byte[10], false);
            copy = new StreamCopyOperation(new MemoryStream(Data(100)), readOnlyTarget);
            Assert.Throws<NotSupportedException>(() => copy.EndExecute(copy.BeginExecute(null, null)));

            // The constructor refuses a buffer size of 0 and a null source.
            Assert.Throws<ArgumentException>(() => new StreamCopyOperation(new MemoryStream(), new MemoryStream(), 0));
            Assert.Throws<ArgumentNullException>(() => new StreamCopyOperation(null, new MemoryStream()));
        }
    }
}
