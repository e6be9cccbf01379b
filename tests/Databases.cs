/*
 * Sets up the databases the tests run against: a temporary SQLite file holding an Entry table, and
 * a SQL Server process started with dotnet on a free loopback port and pointed at such a file. An
 * xUnit collection fixture shares one server process across its tests, and NamesReader turns a
 * query's rows into a list of names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GarvaNia.EnterpriseLibrary.Operations;
using Mono.Data.Sqlite;
using Xunit;

namespace GarvaNia.Tests
{
    /// <summary>
    /// A SQLite file holding table Entry, as the sample's database has it, opened through Mono.Data.Sqlite.
    /// </summary>
    public sealed class SqliteDatabase : IDisposable
    {
        /// <summary>
        /// A random name keeps instances apart; the file sits in the temp directory, which is the
        /// directory later passed to the SQL Server process.
        /// </summary>
        public readonly string FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mdf");

        public SqliteDatabase()
        {
            Command("CREATE TABLE Entry (EntryId INTEGER PRIMARY KEY, Name nvarchar(50) NOT NULL, PhoneNumber nvarchar(50) NOT NULL)").ExecuteNonQuery();
        }

        public IDbCommand Command(string sql)
        {
            IDbCommand command = ClosedCommand(sql);
            command.Connection.Open();
            return command;
        }

        /// <summary>
        /// A command whose connection the operation opens and closes itself.
        /// </summary>
        public IDbCommand ClosedCommand(string sql)
        {
            return new SqliteCommand(sql, new SqliteConnection("Data Source=" + FileName));
        }

        public void Dispose()
        {
            File.Delete(FileName);
        }
    }

    /// <summary>
    /// The SQL Server stand-in of stubs/SqlServer, started on a free port over a fresh database.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        public static readonly string RepositoryDirectory = FindRepositoryDirectory();

        private readonly Process _process;
        private readonly SqliteDatabase _database = new SqliteDatabase();
        private readonly string _connectionString;

        public SqlServerStandIn()
        {
            int port = FreePort();
            string program = Path.Combine(RepositoryDirectory, "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServer.dll");
            // The process gets the port and the temp directory as arguments; WaitForPort blocks
            // until it accepts connections, so no command is built before it listens.
            _process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\"", program, port, Path.GetTempPath())) { UseShellExecute = false });
            WaitForPort(port);
            // AttachDbFilename carries only the file name of the SQLite file, which lives in the
            // temp directory the process was given.
            _connectionString = string.Format("Data Source=127.0.0.1,{0};AttachDbFilename={1};User ID=sample;Password=sample;Connect Timeout=15", port, Path.GetFileName(_database.FileName));
        }

        public SqlCommand Command(string sql)
        {
            return new SqlCommand(sql, new SqlConnection(_connectionString));
        }

        public void Dispose()
        {
            // Pooled connections are cleared before the kill so none stays open to the ended
            // process, and the database file is deleted only after the process has exited.
            SqlConnection.ClearAllPools();
            _process.Kill();
            _process.WaitForExit();
            _database.Dispose();
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port, which is read back and
            // released so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (attempt < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static string FindRepositoryDirectory()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "GarvaNia.slnx")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of such a path returns
                // the same directory, so the separator is trimmed to step up one level.
                directory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
            }
            return directory;
        }
    }

    /// <summary>
    /// xUnit creates one SqlServerStandIn for all test classes in the SqlServer collection and
    /// disposes it after they finish.
    /// </summary>
    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerStandIn>
    {
    }

    /// <summary>
    /// Reads the Name column, in order.
    /// </summary>
    public sealed class NamesReader : ResultReader<List<string>>
    {
        public override List<string> ReadResult(IDataReader dataReader)
        {
            var names = new List<string>();
            while (dataReader.Read())
            {
                // The ordinal is looked up on each row; with no rows the list comes back empty.
                names.Add(dataReader.GetString(dataReader.GetOrdinal("Name")));
            }
            return names;
        }
    }
}
