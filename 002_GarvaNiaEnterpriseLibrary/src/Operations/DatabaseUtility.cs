namespace GarvaNia.EnterpriseLibrary.Operations
{
	using System;
	using System.Data;

	/// <summary>
	/// Provides some utilities for databases.
	/// </summary>
	internal static class DatabaseUtility
	{
		/// <summary>
		/// Opens the <see cref="IDbConnection"/> connection if it exists in the given
		/// <see cref="IDbCommand"/> command and is closed.
		/// </summary>
		/// <param name="command">
		/// The command object.
		/// </param>
		/// <param name="opened">
		/// Whether this call opened the connection, to be passed to
		/// <see cref="CloseDatabaseConnection"/>.
		/// </param>
		public static void OpenDatabaseConnection(IDbCommand command, out bool opened)
		{
			// Does nothing for a command with no connection; a null command throws
			// NullReferenceException. A connection that the caller has already opened, for
			// example inside its own transaction, is used as it is and left open.
			IDbConnection connection = command.Connection;
			opened = connection != null && connection.State == ConnectionState.Closed;
			if (opened)
			{
				Open(connection);
			}
		}

		/// <summary>
		/// Closes the <see cref="IDbConnection"/> connection if it exists in the given
		/// <see cref="IDbCommand"/> command and <see cref="OpenDatabaseConnection"/> opened it.
		/// </summary>
		/// <param name="command">
		/// The command object.
		/// </param>
		/// <param name="opened">
		/// Whether <see cref="OpenDatabaseConnection"/> opened the connection.
		/// </param>
		public static void CloseDatabaseConnection(IDbCommand command, bool opened)
		{
			IDbConnection connection = command.Connection;
			if (opened && connection != null)
			{
				Close(connection);
			}
		}

		/// <summary>
		/// Gets the clone of the specified <see cref="IDbCommand"/> command if it supports
		/// cloning, returning the original command otherwise.
		/// </summary>
		/// <param name="command">
		/// The command.
		/// </param>
		/// <returns>
		/// The clone of the command or the original one.
		/// </returns>
		/// <seealso cref="ICloneable"/>
		public static IDbCommand GetDatabaseCommandCloneOrOriginal(IDbCommand command)
		{
			ICloneable cloneable = command as ICloneable;
			if (cloneable != null)
			{
				// The clone decides whether the connection and parameters are shared; callers must
				// not assume an independent connection.
				return (IDbCommand)cloneable.Clone();
			}
			return command;
		}

		/// <summary>
		/// Opens the given <see cref="IDbConnection"/> connection.
		/// </summary>
		/// <param name="connection">
		/// A connection object.
		/// </param>
		private static void Open(IDbConnection connection)
		{
			connection.Open();
		}

		/// <summary>
		/// Closes the given <see cref="IDbConnection"/> connection.
		/// </summary>
		/// <param name="connection">
		/// A connection object.
		/// </param>
		private static void Close(IDbConnection connection)
		{
			connection.Close();
		}
	}
}
