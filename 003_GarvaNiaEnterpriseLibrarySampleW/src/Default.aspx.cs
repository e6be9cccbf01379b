using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using GarvaNia.EnterpriseLibrary.Memory;

namespace GarvaNia.EnterpriseLibrary.SampleWebApplication
{
	/// <summary>
	/// Displays the to-do entries.
	/// </summary>
	public class Default : Page
	{
		#region Private Static Fields

		/// <summary>
		/// The resource pool for <see cref="GetAllEntriesOperation"/> instances.
		/// </summary>
		private static readonly ResourcePool<GetAllEntriesOperation> _getAllEntriesOperationResourcePool =
			new ResourcePool<GetAllEntriesOperation>(new DefaultResourceFactory<GetAllEntriesOperation>());

		/// <summary>
		/// The resource pool for <see cref="AddEntryOperation"/> instances.
		/// </summary>
		private static readonly ResourcePool<AddEntryOperation> _addEntryOperationResourcePool =
			new ResourcePool<AddEntryOperation>(new DefaultResourceFactory<AddEntryOperation>());

		/// <summary>
		/// The resource pool for <see cref="UpdateEntryOperation"/> instances.
		/// </summary>
		private static readonly ResourcePool<UpdateEntryOperation> _updateEntryOperationResourcePool =
			new ResourcePool<UpdateEntryOperation>(new DefaultResourceFactory<UpdateEntryOperation>());

		#endregion

		#region Protected Instance Fields

		/// <summary>
		/// The body form of the page.
		/// </summary>
		protected HtmlForm BodyForm;

		/// <summary>
		/// The repeater that displays the entries.
		/// </summary>
		protected Repeater EntriesRepeater;

		#endregion

		#region Private Instance Fields

		/// <summary>
		/// Counts the request itself and each registered task whose end handler has not finished.
		/// Mono runs a task's end handler on the thread that completes the operation, while the
		/// request goes on as soon as the operation's wait handle is set.
		/// </summary>
		private readonly CountdownEvent _pendingRequestParts = new CountdownEvent(1);

		/// <summary>
		/// The first exception that an end handler threw, to be thrown on the request's thread.
		/// </summary>
		private Exception _endHandlerException;

		#endregion

		#region Event Handlers

		/// <summary>
		/// Pre-renders the page.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments</param>
		protected void Page_PreRender(object sender, EventArgs e)
		{
			Trace.Write("PreRender");
			// The operation comes from a pool shared by all requests. It must go back to that pool
			// in EndGetAllEntriesOperation.
			var operation = _getAllEntriesOperationResourcePool.Acquire();

			// Add and update commands are registered during the postback events, which run before
			// PreRender. This read is therefore registered last and sees their changes.
			// Registering asynchronous tasks requires the page to be marked asynchronous.
			AddOnPreRenderCompleteAsyncTask(BeginGetAllEntriesOperation, EndGetAllEntriesOperation, operation);
		}

		/// <summary>
		/// Waits until every registered task's end handler has finished, so that the entries are
		/// bound before the page saves its view state and renders, and throws what an end handler
		/// threw.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments</param>
		protected void Page_PreRenderComplete(object sender, EventArgs e)
		{
			_pendingRequestParts.Signal();
			_pendingRequestParts.Wait(AsyncTimeout);
			if (_endHandlerException != null)
			{
				ExceptionDispatchInfo.Capture(_endHandlerException).Throw();
			}
		}

		/// <summary>
		/// Handles item commands in the repeater.
		/// </summary>
		/// <param name="source">The event source.</param>
		/// <param name="e">Event arguments-</param>
		protected void EntriesRepeater_ItemCommand(object source, RepeaterCommandEventArgs e)
		{
			Trace.Write(string.Format(CultureInfo.InvariantCulture, "Command: {0}", e.CommandName));

			switch (e.CommandName)
			{
				case "AddEntry":
				{
					// Both text boxes must exist under these IDs in the template of the item that
					// raised the command. A missing control gives null and fails at Text.
					var nameTextBox = (TextBox)e.Item.FindControl("NameTextBox");
					var phoneNumberTextBox = (TextBox)e.Item.FindControl("PhoneNumberTextBox");
					// A pooled operation keeps the parameter values from its previous use, so
					// Initialize must run before the operation is executed.
					var operation = _addEntryOperationResourcePool.Acquire();
					operation.Initialize(nameTextBox.Text, phoneNumberTextBox.Text);

					AddOnPreRenderCompleteAsyncTask(BeginAddEntryOperation, EndAddEntryOperation, operation);
					break;
				}
				case "UpdateEntry":
				{
					// The command argument must hold the numeric entry ID. Non-numeric text throws
					// a FormatException. A null argument converts to 0, which only a debug-build
					// assert rejects.
					var entryId = Convert.ToInt32(e.CommandArgument, CultureInfo.InvariantCulture);
					var phoneNumberTextBox = (TextBox)e.Item.FindControl("PhoneNumberTextBox");
					var operation = _updateEntryOperationResourcePool.Acquire();
					operation.Initialize(entryId, phoneNumberTextBox.Text);

					AddOnPreRenderCompleteAsyncTask(BeginUpdateEntryOperation, EndUpdateEntryOperation, operation);
					break;
				}
				default:
					// Any command name other than these two fails the whole request.
					throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Invalid command name \"{0}\".", e.CommandName));
			}
		}

		#endregion

		#region Private Instance Methods

		/// <summary>
		/// Registers an asynchronous task whose end handler reports to the request's thread.
		/// </summary>
		/// <param name="beginHandler">The handler that begins the task.</param>
		/// <param name="endHandler">The handler that ends the task.</param>
		/// <param name="state">The state of the task.</param>
		private void AddOnPreRenderCompleteAsyncTask(BeginEventHandler beginHandler, EndEventHandler endHandler, object state)
		{
			_pendingRequestParts.AddCount();
			AddOnPreRenderCompleteAsync(beginHandler, asyncResult =>
			{
				try
				{
					endHandler(asyncResult);
				}
				catch (Exception exception)
				{
					Interlocked.CompareExchange(ref _endHandlerException, exception, null);
				}
				finally
				{
					_pendingRequestParts.Signal();
				}
			}, state);
		}

		/// <summary>
		/// Gets the state registered with an asynchronous task. Mono hands a task's begin handler
		/// the <see cref="PageAsyncTask"/> itself as the state, and expects it back as the result's
		/// AsyncState; the registered state is then that task's State.
		/// </summary>
		/// <param name="state">The state that the page passed to the handler.</param>
		/// <returns>The state registered with the task.</returns>
		private static object GetTaskState(object state)
		{
			var task = state as PageAsyncTask;
			return task != null ? task.State : state;
		}

		/// <summary>
		/// Asynchronously retrieves all of the to-do entries.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments-</param>
		/// <param name="callback">The callback for this invocation; used when the operation completes.</param>
		/// <param name="state">The state object associated with this invocation.</param>
		/// <returns>An <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
		private IAsyncResult BeginGetAllEntriesOperation(object sender, EventArgs e, AsyncCallback callback, object state)
		{
			var operation = GetTaskState(state) as GetAllEntriesOperation;
			Debug.Assert(operation != null, "The operation is null.");

			// The operation itself is passed as the state, so the end handler can recover it from
			// AsyncState.
			return operation.BeginExecute(callback, state);
		}

		/// <summary>
		/// Finishes retrieving all of the to-do entries asynchronously.
		/// </summary>
		/// <param name="asyncResult">The asynchronous result from an earlier invocation of <see cref="BeginGetAllEntriesOperation"/>.</param>
		private void EndGetAllEntriesOperation(IAsyncResult asyncResult)
		{
			Debug.Assert(asyncResult != null, "The async result is null.");

			// AsyncState is the state object passed in BeginGetAllEntriesOperation, which is the
			// pooled operation.
			var operation = GetTaskState(asyncResult.AsyncState) as GetAllEntriesOperation;
			Debug.Assert(operation != null, "The operation is null.");

			// Finish the operation.
			operation.EndExecute(asyncResult);

			// Obtain the results of the operation.
			var entries = operation.Entries;

			// Release the operation now that the results are available locally.
			_getAllEntriesOperationResourcePool.Release(operation);

			// Data-bind the entries to the grid.
			EntriesRepeater.DataSource = entries;
			// Binding uses the local list rather than the operation. After its release above,
			// another request may already be running that operation again.
			EntriesRepeater.DataBind();
		}

		/// <summary>
		/// Asynchronously adds a todo-entry.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments-</param>
		/// <param name="callback">The callback for this invocation; used when the operation completes.</param>
		/// <param name="state">The state object associated with this invocation.</param>
		/// <returns>An <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
		private IAsyncResult BeginAddEntryOperation(object sender, EventArgs e, AsyncCallback callback, object state)
		{
			var operation = GetTaskState(state) as AddEntryOperation;
			Debug.Assert(operation != null, "The operation is null.");

			return operation.BeginExecute(callback, state);
		}

		/// <summary>
		/// Finishes adding a todo-entry asynchronously.
		/// </summary>
		/// <param name="asyncResult">The asynchronous result from an earlier invocation of <see cref="BeginAddEntryOperation"/>.</param>
		private void EndAddEntryOperation(IAsyncResult asyncResult)
		{
			Debug.Assert(asyncResult != null, "The async result is null.");

			// No list refresh is needed here. The read registered in PreRender runs after this
			// task.
			var operation = GetTaskState(asyncResult.AsyncState) as AddEntryOperation;
			Debug.Assert(operation != null, "The operation is null.");

			// Finish the operation.
			operation.EndExecute(asyncResult);

			// Release the operation.
			_addEntryOperationResourcePool.Release(operation);
		}

		/// <summary>
		/// Asynchronously updates a todo-entry.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments-</param>
		/// <param name="callback">The callback for this invocation; used when the operation completes.</param>
		/// <param name="state">The state object associated with this invocation.</param>
		/// <returns>An <see cref="IAsyncResult"/> for the asynchronous operation.</returns>
		private IAsyncResult BeginUpdateEntryOperation(object sender, EventArgs e, AsyncCallback callback, object state)
		{
			var operation = GetTaskState(state) as UpdateEntryOperation;
			Debug.Assert(operation != null, "The operation is null.");

			return operation.BeginExecute(callback, state);
		}

		/// <summary>
		/// Finishes updating a todo-entry asynchronously.
		/// </summary>
		/// <param name="asyncResult">The asynchronous result from an earlier invocation of <see cref="BeginUpdateEntryOperation"/>.</param>
		private void EndUpdateEntryOperation(IAsyncResult asyncResult)
		{
			Debug.Assert(asyncResult != null, "The async result is null.");

			// The refreshed list comes from the read registered in PreRender, which runs after
			// this update.
			var operation = GetTaskState(asyncResult.AsyncState) as UpdateEntryOperation;
			Debug.Assert(operation != null, "The operation is null.");

			// Finish the operation.
			operation.EndExecute(asyncResult);

			// Release the operation.
			_updateEntryOperationResourcePool.Release(operation);
		}

		#endregion
	}
}
