using System;
using System.IO;

namespace GarvaNia.EnterpriseLibrary.SampleWebApplication
{
	/// <summary>
	/// The Enterprise Library sample application.
	/// </summary>
	public class Global : System.Web.HttpApplication
	{
		#region Event Handlers

		/// <summary>
		/// Handles the <see cref="Application_Start"/> event.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments.</param>
		protected void Application_Start(object sender, EventArgs e)
		{
			// The connection string attaches SampleDatabase.mdf from the data directory, which is
			// App_Data for a web application. The template is copied only when that file is
			// missing, so data survives restarts, and deleting the file resets to the template.
			string templateFileName = Server.MapPath(@"App_Data\SampleDatabaseTemplate.mdf");
			string runtimeFileName = Server.MapPath(@"App_Data\SampleDatabase.mdf");
			if (!File.Exists(runtimeFileName))
				File.Copy(templateFileName, runtimeFileName);

			// A copied file keeps the template's attributes. A read-only template would give a
			// read-only database, and adds and updates need a writable one.
			FileAttributes fileAttributes = File.GetAttributes(runtimeFileName);
			if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
			{
				// Only the ReadOnly bit is cleared, and all other attributes are kept.
				fileAttributes &= ~FileAttributes.ReadOnly;
				File.SetAttributes(runtimeFileName, fileAttributes);
			}
		}
		
		/// <summary>
		/// Handles the <see cref="Session_Start"/> event.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments.</param>
		protected void Session_Start(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Handles the <see cref="Application_BeginRequest"/> event.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments.</param>
		protected void Application_BeginRequest(object sender, EventArgs e)
		{
		}
		
		/// <summary>
		/// Handles the <see cref="Application_AuthenticateRequest"/> event.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments.</param>
		protected void Application_AuthenticateRequest(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Handles the <see cref="Application_Error"/> event.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments.</param>
		protected void Application_Error(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Handles the <see cref="Session_End"/> event.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments.</param>
		protected void Session_End(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Handles the <see cref="Application_End"/> event.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">Event arguments.</param>
		protected void Application_End(object sender, EventArgs e)
		{
		}
		#endregion
	}
}
