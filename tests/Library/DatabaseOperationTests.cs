/*
 * Exercises the database operation classes against two back ends: SqliteDatabase for the
 * provider-neutral operations, and a shared SqlServerStandIn fixture for the Sql-specific
 * operations and for provider-neutral operations given a SqlCommand. Each test builds a command
 * and wraps it in a non-query, result-set or scalar operation. It runs the operation through
 * Execute or through a BeginExecute/EndExecute pair, then reads RecordsAffected or Result only
 * after the run has ended. Over SQLite, BeginExecute is expected to finish at once and hold any
 * failure back until EndExecute. A SqlCommand is expected to take a different asynchronous path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using GarvaNia.EnterpriseLibrary.Operations;
using Xunit;

namespace GarvaNia.Tests.Library
{
    public class DatabaseOperationTests
    {
        [Fact]
        public void DatabaseOperationsRunAnyProviderSynchronouslyAndThroughTheSynchronousFallback()
        {
            // ClosedCommand gives a command whose connection is not yet open, so the operation has
            // to open it; the second test uses Command to get one that is already open.
            using (var database = new SqliteDatabase())
            {
                // One statement inserts two rows, so RecordsAffected is 2; the rows go in as 'b'
                // then 'a', so only the ORDER BY below can put them in order.
                var insert = new NonQueryDatabaseOperation(database.ClosedCommand("INSERT INTO Entry (Name, PhoneNumber) VALUES ('b', '2'), ('a', '1')"));
                insert.Execute();
                Assert.Equal(2, insert.RecordsAffected);

                // NamesReader turns the data reader into the List<string> result; over SQLite the
                // query has already run when BeginExecute returns, hence CompletedSynchronously.
                var names = new ResultSetDatabaseOperation<List<string>>(database.ClosedCommand("SELECT Name FROM Entry ORDER BY Name"), new NamesReader());
                IAsyncResult asyncResult = names.BeginExecute(null, null);
                Assert.True(asyncResult.CompletedSynchronously);
                // Result is read only after EndExecute has taken the async result back.
                names.EndExecute(asyncResult);
                Assert.Equal(new[] { "a", "b" }, names.Result);

                // SQLite returns COUNT(*) as a long, which matches the long result type here; the
                // scalar test below converts the same count to int.
                var count = new ScalarDatabaseOperation<long>(database.ClosedCommand("SELECT COUNT(*) FROM Entry"));
                count.EndExecute(count.BeginExecute(null, null));
                Assert.Equal(2L, count.Result);
            }
        }

        [Fact]
        public void AConnectionThatTheCallerOpenedIsUsedAndLeftOpen()
        {
            using (var database = new SqliteDatabase())
            {
                // Command hands back a command whose connection is already open, unlike
                // ClosedCommand.
                IDbCommand command = database.Command("INSERT INTO Entry (Name, PhoneNumber) VALUES ('a', '1')");
                new NonQueryDatabaseOperation(command).Execute();
                // The operation must leave alone a connection it did not open, so the caller
                // closes it here.
                Assert.Equal(ConnectionState.Open, command.Connection.State);
                command.Connection.Close();
            }
        }

        [Fact]
        public void AScalarIsConvertedToTheResultTypeAndADatabaseNullGivesTheDefault()
        {
            using (var database = new SqliteDatabase())
            {
                // SQLite counts in a long.
                var count = new ScalarDatabaseOperation<int>(database.ClosedCommand("SELECT COUNT(*) FROM Entry"));
                count.Execute();
                Assert.Equal(0, count.Result);

                // With no rows, MAX yields a database null, which is expected to become
                // default(int?), that is null, rather than a conversion failure.
                var maximum = new ScalarDatabaseOperation<int?>(database.ClosedCommand("SELECT MAX(EntryId) FROM Entry"));
                maximum.Execute();
                Assert.Null(maximum.Result);
            }
        }

        [Fact]
        public void TheSynchronousFallbackHandsTheFailureToEndExecute()
        {
            using (var database = new SqliteDatabase())
            {
                // The table Missing does not exist, so the statement fails; BeginExecute still
                // returns a completed result, and the SqliteException surfaces only from
                // EndExecute.
                var operation = new NonQueryDatabaseOperation(database.ClosedCommand("INSERT INTO Missing VALUES (1)"));
                IAsyncResult asyncResult = operation.BeginExecute(null, null);
                Assert.True(asyncResult.IsCompleted);
                Assert.Throws<Mono.Data.Sqlite.SqliteException>(() => operation.EndExecute(asyncResult));
                // An async result that came from a different operation is refused with
                // ArgumentException, so each result must go back to the operation that produced
                // it.
                Assert.Throws<ArgumentException>(() => operation.EndExecute(new NonQueryDatabaseOperation(database.ClosedCommand("SELECT 1")).BeginExecute(null, null)));
            }
        }
    }

    /// <summary>
    /// Sharing the SqlServer collection runs these tests one after another against the same server,
    /// and rows stay in dbo.Entry across tests; the name prefixes 'sql-' and 'database-' keep each
    /// LIKE pattern to its own test's rows.
    /// </summary>
    [Collection("SqlServer")]
    public class SqlOperationTests
    {
        private readonly SqlServerStandIn _server;

        public SqlOperationTests(SqlServerStandIn server)
        {
            _server = server;
        }

        /// <summary>
        /// Builds a parameterised one-row insert with the given name and a fixed phone number.
        /// </summary>
        private SqlCommand Insert(string name)
        {
            SqlCommand command = _server.Command("INSERT dbo.Entry (Name, PhoneNumber) VALUES (@Name, @PhoneNumber);");
            command.Parameters.Add("@Name", SqlDbType.NVarChar, 50).Value = name;
            command.Parameters.Add("@PhoneNumber", SqlDbType.NVarChar, 50).Value = "555";
            return command;
        }

        /// <summary>
        /// Selects the names matching a LIKE pattern such as 'sql-%', ordered by name.
        /// </summary>
        private SqlCommand Select(string namePattern)
        {
            SqlCommand command = _server.Command("SELECT Name FROM dbo.Entry WHERE Name LIKE @Pattern ORDER BY Name;");
            command.Parameters.Add("@Pattern", SqlDbType.NVarChar, 50).Value = namePattern;
            return command;
        }

        [Fact]
        public void SqlOperationsRunSynchronouslyAndAsynchronously()
        {
            // 'sql-b' goes in before 'sql-a', so the ordered select below proves that the query
            // sorted them.
            var insert = new NonQuerySqlOperation(Insert("sql-b"));
            insert.Execute();
            Assert.Equal(1, insert.RecordsAffected);
            var asyncInsert = new NonQuerySqlOperation(Insert("sql-a"));
            asyncInsert.EndExecute(asyncInsert.BeginExecute(null, null));
            Assert.Equal(1, asyncInsert.RecordsAffected);

            var names = new ResultSetSqlOperation<List<string>>(Select("sql-%"), new NamesReader());
            names.EndExecute(names.BeginExecute(null, null));
            Assert.Equal(new[] { "sql-a", "sql-b" }, names.Result);

            // SQL Server's COUNT(*) is an int, so ScalarSqlOperation<int> needs no conversion,
            // unlike the SQLite case.
            var count = new ScalarSqlOperation<int>(_server.Command("SELECT COUNT(*) FROM dbo.Entry WHERE Name LIKE 'sql-%'"));
            count.Execute();
            Assert.Equal(2, count.Result);
        }

        [Fact]
        public void DatabaseOperationsTakeTheSqlCommandsOwnAsynchronousPath()
        {
            var insert = new NonQueryDatabaseOperation(Insert("database-sql"));
            IAsyncResult asyncResult = insert.BeginExecute(null, null);
            // With a SqlCommand, the provider-neutral operation is expected to use the command's
            // own asynchronous calls and not return a WrapperOperationAsyncResult.
            Assert.IsNotType<WrapperOperationAsyncResult>(asyncResult);
            insert.EndExecute(asyncResult);
            Assert.Equal(1, insert.RecordsAffected);

            var names = new ResultSetDatabaseOperation<List<string>>(Select("database-%"), new NamesReader());
            names.EndExecute(names.BeginExecute(null, null));
            Assert.Equal(new[] { "database-sql" }, names.Result);

            var failing = new NonQueryDatabaseOperation(_server.Command("INSERT dbo.Missing (Name) VALUES ('x');"));
            // On this path as well, the SqlException for the missing table comes out of
            // EndExecute.
            Assert.Throws<SqlException>(() => failing.EndExecute(failing.BeginExecute(null, null)));
        }
    }
}
