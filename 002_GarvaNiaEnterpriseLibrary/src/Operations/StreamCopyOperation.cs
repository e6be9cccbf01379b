namespace GarvaNia.EnterpriseLibrary.Operations
{
	using System;
	using System.IO;

	using GarvaNia.EnterpriseLibrary.Properties;

	/// <summary>
	/// Represents an operation that copies from a source <see cref="Stream"/> to its target
	/// <see cref="Stream"/>.
	/// </summary>
	public class StreamCopyOperation : Operation
	{
		/// <summary>
		/// Used when no buffer size is given; any positive value is accepted through the other
		/// constructor or the BufferSize setter.
		/// </summary>
		private const int DefaultBufferSize = 4096;
		/// <summary>
		/// Status values stored on the async result; Cancel moves it from ActiveStatus to
		/// CanceledStatus and the completion step checks for CanceledStatus.
		/// </summary>
		private const int ActiveStatus = 0;
		private const int CanceledStatus = 1;

		private Stream _sourceStream;
		private Stream _targetStream;
		private int _bufferSize;
		/// <summary>
		/// Set only after a wait has finished, so it reports the last concluded copy and stays zero
		/// until one concludes.
		/// </summary>
		private long _bytesCopied;

		/// <summary>
		/// Initializes an instance of the <see cref="StreamCopyOperation"/> class with the source
		/// <see cref="Stream"/> and the target <see cref="Stream"/>.
		/// </summary>
		/// <param name="sourceStream">
		/// The source <see cref="Stream"/>.
		/// </param>
		/// <param name="targetStream">
		/// The target <see cref="Stream"/>.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="sourceStream"/> is <b>null</b>.
		/// </exception>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="targetStream"/> is <b>null</b>.
		/// </exception>
		/// <seealso cref="SourceStream"/>
		/// <seealso cref="TargetStream"/>
		public StreamCopyOperation(Stream sourceStream, Stream targetStream)
			: this(sourceStream, targetStream, DefaultBufferSize)
		{
		}

		/// <summary>
		/// Initializes an instance of the <see cref="StreamCopyOperation"/> class with the source
		/// <see cref="Stream"/>, the target <see cref="Stream"/> and the buffer size.
		/// </summary>
		/// <param name="sourceStream">
		/// The source <see cref="Stream"/>.
		/// </param>
		/// <param name="targetStream">
		/// The target <see cref="Stream"/>.
		/// </param>
		/// <param name="bufferSize">
		/// The buffer size.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="sourceStream"/> is <b>null</b>.
		/// </exception>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="targetStream"/> is <b>null</b>.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <paramref name="bufferSize"/> is non-positive.
		/// </exception>
		/// <seealso cref="SourceStream"/>
		/// <seealso cref="TargetStream"/>
		public StreamCopyOperation(Stream sourceStream, Stream targetStream, int bufferSize)
		{
			if (sourceStream == null)
			{
				throw new ArgumentNullException("sourceStream", Resources.NullSourceStream);
			}
			if (targetStream == null)
			{
				throw new ArgumentNullException("targetStream", Resources.NullTargetStream);
			}
			if (bufferSize <= 0)
			{
				throw new ArgumentException(Resources.NonPositiveBufferSize, "bufferSize");
			}

			// Both streams stay owned by the caller; disposing this operation only drops the
			// references and never closes them.
			_sourceStream = sourceStream;
			_targetStream = targetStream;
			_bufferSize = bufferSize;
		}

		/// <summary>
		/// Gets the source <see cref="Stream"/> of the operation.
		/// </summary>
		/// <value>
		/// The source <see cref="Stream"/> of the operation.
		/// </value>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		/// <seealso cref="Dispose(Boolean)"/>
		public virtual Stream SourceStream
		{
			get
			{
				Stream sourceStream = _sourceStream;
				if (sourceStream == null)
				{
					throw new ObjectDisposedException(GetType().Name);
				}
				return sourceStream;
			}
		}

		/// <summary>
		/// Gets the target <see cref="Stream"/> of the operation.
		/// </summary>
		/// <value>
		/// The target <see cref="Stream"/> of the operation.
		/// </value>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		/// <seealso cref="Dispose(Boolean)"/>
		public virtual Stream TargetStream
		{
			get
			{
				Stream targetStream = _targetStream;
				if (targetStream == null)
				{
					throw new ObjectDisposedException(GetType().Name);
				}
				return targetStream;
			}
		}

		/// <summary>
		/// Gets or sets the buffer size of the read and write operations that are performed by
		/// this instance.
		/// </summary>
		/// <value>
		/// The buffer size of the read and write operations.
		/// </value>
		/// <exception cref="ArgumentException">
		/// The specified buffer size is non-positive.
		/// </exception>
		public virtual int BufferSize
		{
			get
			{
				return _bufferSize;
			}
			set
			{
				if (value <= 0)
				{
					throw new ArgumentException(Resources.NonPositiveBufferSize, "value");
				}

				_bufferSize = value;
			}
		}

		/// <summary>
		/// Gets the number of bytes copied from the source stream to the target stream in the
		/// last copy operation.
		/// </summary>
		/// <value>
		/// The number of bytes copied.
		/// </value>
		/// <remarks>
		/// This property returns zero if the <see cref="Operation"/> was not executed.
		/// </remarks>
		public virtual long BytesCopied
		{
			get
			{
				return _bytesCopied;
			}
		}

		/// <summary>
		/// Executes this operation synchronously.
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		/// <seealso cref="BeginExecute"/>
		public override void Execute()
		{
			ValidateNotDisposed();

			StreamCopyOperationAsyncResult operationAsyncResult =
				new StreamCopyOperationAsyncResult(this, null, null, BufferSize);
			// The synchronous path runs the same async read/write chain and then blocks, so both
			// paths share one completion and error route.
			InitiateOperationExecution(operationAsyncResult);
			ConcludeOperationExecution(operationAsyncResult);
		}

		/// <summary>
		/// Begins the asynchronous execution of this operation.
		/// </summary>
		/// <param name="callback">
		/// The optional asynchronous callback.
		/// </param>
		/// <param name="state">
		/// The user-provided state.
		/// </param>
		/// <returns>
		/// The asynchronous result instance for this operation.
		/// </returns>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		/// <seealso cref="EndExecute"/>
		public override IAsyncResult BeginExecute(AsyncCallback callback, object state)
		{
			ValidateNotDisposed();

			StreamCopyOperationAsyncResult operationAsyncResult =
				new StreamCopyOperationAsyncResult(this, callback, state, BufferSize);
			// The copy starts before the result is returned, so the callback can run before this
			// method returns.
			InitiateOperationExecution(operationAsyncResult);
			return operationAsyncResult;
		}

		/// <summary>
		/// Concludes an asynchronous operation.
		/// </summary>
		/// <param name="asyncResult">
		/// The asynchronous result instance that was returned from <see cref="BeginExecute"/>.
		/// </param>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		/// <seealso cref="BeginExecute"/>
		public override void EndExecute(IAsyncResult asyncResult)
		{
			ValidateNotDisposed();

			StreamCopyOperationAsyncResult operationAsyncResult =
				OperationUtility.GetAsyncResult<StreamCopyOperationAsyncResult>(asyncResult, this);
			ConcludeOperationExecution(operationAsyncResult);
		}

		/// <summary>
		/// Cancels the execution of this operation.
		/// </summary>
		/// <param name="asyncResult">
		/// The asynchronous result of the operation to be canceled.
		/// </param>
		/// <remarks>
		/// As per the standard convention, <b>EndExecute</b> needs to be called after the
		/// operation has been canceled due to this call.
		/// </remarks>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		/// <seealso cref="BeginExecute"/>
		/// <seealso cref="EndExecute"/>
		public override void Cancel(IAsyncResult asyncResult)
		{
			ValidateNotDisposed();

			StreamCopyOperationAsyncResult operationAsyncResult =
				OperationUtility.GetAsyncResult<StreamCopyOperationAsyncResult>(asyncResult, this);
			CancelOperationExecution(operationAsyncResult);
		}

		/// <summary>
		/// Creates and gets a clone of this operation.
		/// </summary>
		/// <returns>
		/// The clone of this operation.
		/// </returns>
		/// <exception cref="ObjectDisposedException">
		/// The instance was disposed.
		/// </exception>
		public override Operation Clone()
		{
			ValidateNotDisposed();

			// The clone shares the same stream instances, so running both at once interleaves
			// reads and writes on them.
			return new StreamCopyOperation(SourceStream, TargetStream, BufferSize);
		}

		/// <summary>
		/// Releases the resources held by this instance, potentially from within the finalizer.
		/// When overridden in a derived class, <b>base.Dispose(Boolean)</b> must be called.
		/// </summary>
		/// <param name="disposing">
		/// <b>true</b> if the resources are to be released or <b>false</b> if the method is being
		/// called from within the finalizer.
		/// </param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				// Clearing the fields makes the SourceStream and TargetStream getters throw
				// ObjectDisposedException from now on, including inside pending callbacks.
				_sourceStream = null;
				_targetStream = null;
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		#region Operation Execution Implementation

		private static void CancelOperationExecution(StreamCopyOperationAsyncResult operationAsyncResult)
		{
			// Cancellation only marks the status; an I/O call already in progress runs on, and the
			// check happens at the next point where the operation is fully completed.
			operationAsyncResult.ChangeStatus(CanceledStatus);
		}

		private void InitiateOperationExecution(StreamCopyOperationAsyncResult operationAsyncResult)
		{
			// Reset here and set again only when the copy concludes, so a failed copy leaves it at
			// zero.
			_bytesCopied = 0;

			StartAsyncStreamRead(operationAsyncResult);
		}

		private void StartAsyncStreamRead(StreamCopyOperationAsyncResult operationAsyncResult)
		{
			Exception exception;
			StartSourceStreamRead(operationAsyncResult, out exception);
			if (exception != null)
			{
				// A read that fails to start still records zero bytes, so no stale buffer data
				// counts as write work for this round.
				operationAsyncResult.CompleteRead(0);
				// Passing true marks this part as finished synchronously, because the failure
				// happened on the calling thread.
				CompleteAsyncOperationExecutionPart(operationAsyncResult, true, exception);
			}
		}

		private void StartSourceStreamRead(
			StreamCopyOperationAsyncResult operationAsyncResult,
			out Exception exception)
		{
			try
			{
				SourceStream.BeginRead(
					operationAsyncResult.ReadBuffer,
					0,
					operationAsyncResult.ReadBufferCount,
					SourceStreamReadCompletedCallback,
					operationAsyncResult);
				exception = null;
			}
			catch (OutOfMemoryException)
			{
				throw;
			}
			catch (StackOverflowException)
			{
				throw;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (AccessViolationException)
			{
				throw;
			}
			catch (ExecutionEngineException)
			{
				throw;
			}
			catch (Exception e)
			{
				exception = e;
			}
		}

		/// <summary>
		/// Results whose state is not this operation's async result are ignored, and the chain just
		/// stops for them.
		/// </summary>
		private void SourceStreamReadCompletedCallback(IAsyncResult asyncResult)
		{
			if (asyncResult != null)
			{
				StreamCopyOperationAsyncResult operationAsyncResult =
					asyncResult.AsyncState as StreamCopyOperationAsyncResult;
				if (operationAsyncResult != null)
				{
					FinishAsyncStreamRead(operationAsyncResult, asyncResult);
				}
			}
		}

		private void FinishAsyncStreamRead(
			StreamCopyOperationAsyncResult operationAsyncResult,
			IAsyncResult asyncResult)
		{
			Exception exception;
			int bytesRead = FinishSourceStreamRead(asyncResult, out exception);
			// CompleteRead is called before PartialComplete, so the completion step sees the new
			// byte count when it decides whether to write.
			operationAsyncResult.CompleteRead(bytesRead);
			CompleteAsyncOperationExecutionPart(
				operationAsyncResult, asyncResult.CompletedSynchronously, exception);
		}

		private int FinishSourceStreamRead(
			IAsyncResult asyncResult,
			out Exception exception)
		{
			int bytesRead;
			try
			{
				bytesRead = SourceStream.EndRead(asyncResult);
				exception = null;
			}
			catch (OutOfMemoryException)
			{
				throw;
			}
			catch (StackOverflowException)
			{
				throw;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (AccessViolationException)
			{
				throw;
			}
			catch (ExecutionEngineException)
			{
				throw;
			}
			catch (Exception e)
			{
				bytesRead = 0;
				exception = e;
			}

			return bytesRead;
		}

		private void CompleteAsyncOperationExecutionPart(
			StreamCopyOperationAsyncResult operationAsyncResult,
			bool completedSynchronously,
			Exception exception)
		{
			// Bit 0 of the returned value is set when every outstanding part of this step has
			// finished; only then does the chain move on.
			int resultParts = operationAsyncResult.PartialComplete(completedSynchronously, exception);
			bool isCompleted = (resultParts & 1) != 0;
			if (isCompleted)
			{
				bool hasNoExceptions = operationAsyncResult.Exceptions.Count == 0;
				if (hasNoExceptions)
				{
					bool isCanceled = operationAsyncResult.Status == CanceledStatus;
					if (isCanceled)
					{
						// Cancellation is recorded as an OperationCanceledException only when no
						// real error is already present, so real errors take priority.
						operationAsyncResult.PartialComplete(true, new OperationCanceledException());
						hasNoExceptions = false;
					}
				}

				// A zero-byte read means end of source: no write is issued, and the operation
				// moves on to flush and complete.
				bool hasDataToWrite = operationAsyncResult.WriteBufferCount > 0;
				bool shouldCopy = hasDataToWrite && hasNoExceptions;
				if (shouldCopy)
				{
					bool copyOkay = StartAsyncStreamWrite(operationAsyncResult);
					if (copyOkay)
					{
						// The next read is issued right after the write starts, so reading
						// overlaps writing; the completion bit waits for both before the buffers
						// are used again.
						StartAsyncStreamRead(operationAsyncResult);
					}
					else
					{
						// Write start failed: the failure part is already recorded, and this call
						// fills the pending read slot so the step can still finish.
						CompleteAsyncOperationExecutionPart(operationAsyncResult, true, null);
					}
				}
				else
				{
					// Flush is reached on end of data or on error; with errors the flush is
					// skipped and the result completes as failed.
					CompleteAsyncOperationExecution(operationAsyncResult, hasNoExceptions);
				}
			}
		}

		private bool StartAsyncStreamWrite(StreamCopyOperationAsyncResult operationAsyncResult)
		{
			Exception exception;
			StartTargetStreamWrite(operationAsyncResult, out exception);
			if (exception != null)
			{
				CompleteAsyncOperationExecutionPart(operationAsyncResult, true, exception);
			}

			return exception == null;
		}

		private void StartTargetStreamWrite(
			StreamCopyOperationAsyncResult operationAsyncResult,
			out Exception exception)
		{
			try
			{
				TargetStream.BeginWrite(
					operationAsyncResult.WriteBuffer,
					0,
					operationAsyncResult.WriteBufferCount,
					TargetStreamWriteCompletedCallback,
					operationAsyncResult);
				exception = null;
			}
			catch (OutOfMemoryException)
			{
				throw;
			}
			catch (StackOverflowException)
			{
				throw;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (AccessViolationException)
			{
				throw;
			}
			catch (ExecutionEngineException)
			{
				throw;
			}
			catch (Exception e)
			{
				exception = e;
			}
		}

		private void TargetStreamWriteCompletedCallback(IAsyncResult asyncResult)
		{
			if (asyncResult != null)
			{
				StreamCopyOperationAsyncResult operationAsyncResult =
					asyncResult.AsyncState as StreamCopyOperationAsyncResult;
				if (operationAsyncResult != null)
				{
					FinishAsyncStreamWrite(operationAsyncResult, asyncResult);
				}
			}
		}

		private void FinishAsyncStreamWrite(
			StreamCopyOperationAsyncResult operationAsyncResult,
			IAsyncResult asyncResult)
		{
			Exception exception;
			FinishTargetStreamWrite(asyncResult, out exception);
			CompleteAsyncOperationExecutionPart(
				operationAsyncResult, asyncResult.CompletedSynchronously, exception);
		}

		private void FinishTargetStreamWrite(
			IAsyncResult asyncResult,
			out Exception exception)
		{
			try
			{
				TargetStream.EndWrite(asyncResult);
				exception = null;
			}
			catch (OutOfMemoryException)
			{
				throw;
			}
			catch (StackOverflowException)
			{
				throw;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (AccessViolationException)
			{
				throw;
			}
			catch (ExecutionEngineException)
			{
				throw;
			}
			catch (Exception e)
			{
				exception = e;
			}
		}

		private void CompleteAsyncOperationExecution(
			StreamCopyOperationAsyncResult operationAsyncResult, bool hasNoExceptions)
		{
			if (hasNoExceptions)
			{
				Exception exception;
				FlushTargetStream(out exception);
				// A flush error is added to the collected exceptions, so EndExecute reports it
				// like any I/O error.
				operationAsyncResult.PartialComplete(true, exception);

				hasNoExceptions = exception == null;
			}

			operationAsyncResult.Complete(hasNoExceptions);
		}

		private void FlushTargetStream(out Exception exception)
		{
			try
			{
				TargetStream.Flush();
				exception = null;
			}
			catch (OutOfMemoryException)
			{
				throw;
			}
			catch (StackOverflowException)
			{
				throw;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (AccessViolationException)
			{
				throw;
			}
			catch (ExecutionEngineException)
			{
				throw;
			}
			catch (Exception e)
			{
				exception = e;
			}
		}

		private void ConcludeOperationExecution(StreamCopyOperationAsyncResult operationAsyncResult)
		{
			// Blocks until the whole chain has finished, then throws the collected error(s) before
			// the byte count is read.
			OperationUtility.WaitForAsyncOperation(operationAsyncResult);
			OperationUtility.ThrowSingleException(operationAsyncResult);
			// Reached only when no error was thrown, so BytesCopied is never updated by a failed
			// copy.
			_bytesCopied = operationAsyncResult.TotalBytesRead;
		}

		#endregion
	}
}
