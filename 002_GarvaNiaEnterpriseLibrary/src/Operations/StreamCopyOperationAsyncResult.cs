using System;

namespace GarvaNia.EnterpriseLibrary.Operations
{
	/// <summary>
	/// Represents the asynchronous result of a <see cref="StreamCopyOperation"/>, holding the alternating
	/// read and write buffers of the copy.
	/// </summary>
	sealed class StreamCopyOperationAsyncResult : OperationAsyncResult
	{
		/// <summary>
		/// These flags are not used by the members of this class.
		/// </summary>
		const int ActiveStatusFlag = 0;
		const int CanceledStatusFlag = 1;

		byte[] _readBuffer;
		byte[] _writeBuffer;
		int _currentByteCount;
		long _totalBytesRead;

		/// <summary>
		/// Initializes an instance of the <see cref="StreamCopyOperationAsyncResult"/> class.
		/// </summary>
		/// <param name="operation">The <see cref="StreamCopyOperation"/> being executed in the current result.</param>
		/// <param name="callback">Method invoked when the asynchronous operation completes; otherwise, <see langword="null"/> (<see langword="Nothing"/> in Visual Basic).</param>
		/// <param name="state">Object used for the callback.</param>
		/// <param name="bufferSize">Size of each of the read and write buffers.</param>
		public StreamCopyOperationAsyncResult(StreamCopyOperation operation, AsyncCallback callback, object state, int bufferSize)
			:base(callback, state, operation)
		{
			// Two buffers of equal size let the data from one read be written while the next read
			// fills the other buffer.
			_readBuffer = new byte[bufferSize];
			_writeBuffer = new byte[bufferSize];
		}

		/// <summary>
		/// Gets the buffer being filled by the next read.
		/// </summary>
		public byte[] ReadBuffer
		{
			get
			{
				return
					_readBuffer;
			}
		}

		/// <summary>
		/// Gets the buffer holding the data of the last completed read.
		/// </summary>
		public byte[] WriteBuffer
		{
			get
			{
				return
					_writeBuffer;
			}
		}

		/// <summary>
		/// Gets the number of bytes the read buffer can hold.
		/// </summary>
		public int ReadBufferCount
		{
			get
			{
				return
					_readBuffer.Length;
			}
		}

		/// <summary>
		/// Gets the number of bytes held in the write buffer.
		/// </summary>
		public int WriteBufferCount
		{
			get
			{
				return
					_currentByteCount;
			}
		}

		/// <summary>
		/// Gets the total number of bytes read so far.
		/// </summary>
		public long TotalBytesRead
		{
			get
			{
				return
					_totalBytesRead;
			}
		}

		/// <summary>
		/// Registers a completed read and swaps the read and write buffers.
		/// </summary>
		/// <param name="bytesRead">Number of bytes read into the read buffer.</param>
		public void CompleteRead(int bytesRead)
		{
			// The read byte count becomes the number of bytes to write, because the buffer just
			// filled is about to become the write buffer.
			_currentByteCount = bytesRead;
			// The running total is a long, so copies larger than Int32.MaxValue bytes do not
			// overflow it.
			_totalBytesRead += bytesRead;

			// The buffer just read becomes the buffer to write from.
			byte[] tempBuffer = _readBuffer;

			// Swapping the references copies no data. The old write buffer is reused for the next
			// read, so its previous contents must already have been written.
			_readBuffer = _writeBuffer;
			_writeBuffer = tempBuffer;
		}
	}
}
