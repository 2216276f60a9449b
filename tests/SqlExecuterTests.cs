/*
 * Integration tests for the shared SqlExecuter against the PostgreSQL database that db/start.sh
 * provides through ODBC. Most tests start with TestDatabase.Connect, which connects the single
 * instance and resets the tables. Beyond connecting, failing and plain SQL, they cover
 * transactions held on the executer or passed in, and id reservation singly, in blocks and across
 * two sessions at once. Also covered are SP_USER_NAME, Dispose, and the bulk insert paths chosen
 * by the TEMP folder.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melradex.Shared.DataConnection.Providers;
using Xunit;

namespace Melradex.Shared.DataConnection.Tests
{
    public class SqlExecuterTests
    {
        [Fact]
        public void Connect_opens_the_main_and_the_projects_next_id_login_and_keeps_them_for_equal_info()
        {
            SqlExecuter executer = SqlExecuter.Instance;
            // Disposing first makes the next connect a real change, so the handler counts from a
            // known state.
            executer.Dispose();
            int changes = 0;
            SqlExecuter.ConnectionChangedDelegate count = () => changes++;
            executer.ConnectionChanged += count;
            try
            {
                executer.SetConnectionInfoAndConnect(TestDatabase.Info(TestDatabase.Setting("PROJECT_ID")));
                IDbConnection main = executer.Connection;
                IDbConnection nextId = executer.GetNextIdconnection;

                // The second connect has equal info, so the test expects no second
                // ConnectionChanged event and the same main connection object.
                executer.SetConnectionInfoAndConnect(TestDatabase.Info(TestDatabase.Setting("PROJECT_ID")));

                Assert.True(executer.Connected);
                Assert.Equal(1, changes);
                Assert.Same(main, executer.Connection);
                // The next-id connection is opened with the project's own login, NEXTID_USER, not
                // the main user.
                Assert.Equal(ConnectionState.Open, nextId.State);
                Assert.Contains("UID=" + TestDatabase.Setting("NEXTID_USER") + ";", nextId.ConnectionString);
            }
            finally
            {
                // The executer is shared by all tests, so the handler must be removed or it would
                // keep counting in later tests.
                executer.ConnectionChanged -= count;
            }
        }

        [Theory]
        [InlineData(DatabaseType.ODBC, "NoSuchDsn")]
        [InlineData(DatabaseType.MSS, "tcp:localhost,1")]
        public void A_failed_connect_sets_last_error_and_leaves_it_unconnected(DatabaseType dbms, string server)
        {
            // Starts from a working connection, so the test shows that a failed connect also drops
            // what was connected before.
            SqlExecuter executer = TestDatabase.Connect();

            executer.SetConnectionInfoAndConnect(new ConnectionInfo(ApplicationName.MELRADEX, dbms, server, "db", "usr", "pwd"));

            Assert.False(executer.Connected);
            // After the failure the executer keeps no connection info, and LastError holds the
            // reason.
            Assert.Null(executer.ConnectionInfo);
            Assert.NotEqual(string.Empty, executer.LastError);
        }

        [Fact]
        public void Runs_sql_on_the_shared_connection()
        {
            SqlExecuter executer = TestDatabase.Connect();

            // InsertOrUpdate returns the number of affected rows, 1 here.
            Assert.Equal(1, executer.InsertOrUpdate("INSERT INTO PROJECT (PROJ_ID, PROJ_LOG_NAME) VALUES (900, 'pump')"));
            DataTable rows = executer.Query("SELECT PROJ_LOG_NAME FROM PROJECT WHERE PROJ_ID = 900");
            Assert.Equal("pump", rows.Rows[0][0]);
            // A DataTable can belong to only one DataSet, so this add succeeds only if Query
            // returned a table not held by another set.
            new DataSet().Tables.Add(rows);
            Assert.Equal(2L, Convert.ToInt64(executer.Scalar("SELECT COUNT(*) FROM PROJECT WHERE PROJ_ID IN (1, 900)")));
            // A query with no rows gives null from Scalar, not DBNull.
            Assert.Null(executer.Scalar("SELECT PROJ_ID FROM PROJECT WHERE PROJ_ID = 901"));
            // StreamQuery hands back an open reader that the caller must dispose.
            using (DbDataReader reader = executer.StreamQuery("SELECT PROJ_ID FROM PROJECT WHERE PROJ_ID = 900"))
            {
                Assert.True(reader.Read());
                Assert.Equal(900L, Convert.ToInt64(reader[0]));
            }
        }

        [Fact]
        public void Commands_on_the_shared_connection_run_in_the_transaction_held_on_it()
        {
            SqlExecuter executer = TestDatabase.Connect();
            // Disposing the transaction rolls it back.
            using (executer.Transaction = executer.Connection.BeginTransaction())
            {
                executer.InsertOrUpdate("INSERT INTO PROJECT (PROJ_ID) VALUES (900)");
                executer.CallSpUserName("alice", 900, true);
                Assert.Equal(900L, Convert.ToInt64(executer.Scalar("SELECT PROJ_ID FROM USER_NAME_LOG JOIN PROJECT USING (PROJ_ID)")));
                using (DbDataReader reader = executer.StreamQuery("SELECT PROJ_ID FROM PROJECT WHERE PROJ_ID = 900"))
                {
                    Assert.True(reader.Read());
                }
            }
            // Cleared so later commands on the shared executer do not use the disposed
            // transaction.
            executer.Transaction = null;

            // The insert was rolled back, so it is gone outside the transaction.
            Assert.Empty(executer.Query("SELECT PROJ_ID FROM PROJECT WHERE PROJ_ID = 900").Rows);
        }

        [Fact]
        public void Query_on_a_given_connection_runs_inside_its_transaction()
        {
            SqlExecuter executer = TestDatabase.Connect();
            using (var transaction = new TransactionSqlExecuter())
            {
                transaction.SetConnectionInfoAndConnect(TestDatabase.Info());
                transaction.BeginTransaction();
                transaction.InsertOrUpdate("INSERT INTO PROJECT (PROJ_ID) VALUES (901)");

                // Passing the other connection and its transaction lets the query see the
                // uncommitted row 901. The shared connection, queried below, does not see it.
                DataTable rows = executer.Query("SELECT PROJ_ID FROM PROJECT WHERE PROJ_ID = 901", transaction.Connection, transaction.Transaction);

                Assert.Single(rows.Rows);
                Assert.Empty(executer.Query("SELECT PROJ_ID FROM PROJECT WHERE PROJ_ID = 901").Rows);
            }
        }

        [Fact]
        public void Next_ids_come_from_seq_next_id_singly_and_in_blocks()
        {
            SqlExecuter executer = TestDatabase.Connect();
            string error = string.Empty;

            // Connect sets NEXT_ID to 100. A single id gives 101, and a block of 4 starts at 102
            // and holds 102 to 106, so the next single id is 107.
            Assert.Equal(101, executer.GetNextID(ref error));
            Assert.Equal(102, executer.GetNextID(ref error, 4));
            Assert.Equal(107, executer.GetNextID(ref error));
        }

        [Fact]
        public void Sessions_that_reserve_ids_at_once_never_get_the_same_id()
        {
            SqlExecuter executer = TestDatabase.Connect();
            Database database = new DatabaseFactory().CreateDatabase(TestDatabase.Info());
            // Each task opens its own connection and reserves either one id or a block of
            // totalLock + 1 ids. For 4 that is first to first + 4, five ids.
            Func<int, Task<long[]>> reserve = totalLock => Task.Run(() =>
            {
                using (IDbConnection connection = database.CreateOpenConnection())
                {
                    string error = string.Empty;
                    long first = totalLock == 0 ? database.GetNextId(connection, ref error) : database.GetNextId(connection, ref error, totalLock);
                    return Enumerable.Range(0, totalLock + 1).Select(i => first + i).ToArray();
                }
            });

            Task<long[]>[] reservations;
            // The no-op update locks the SEQ_NEXT_ID row in an open transaction, so both
            // reservations block on it.
            using (IDbConnection holder = database.CreateOpenConnection())
            using (IDbTransaction hold = holder.BeginTransaction())
            {
                // Both sessions wait on the row that another session holds, then run at once.
                using (IDbCommand update = database.CreateCommand("UPDATE SEQ_NEXT_ID SET NEXT_ID = NEXT_ID", holder, hold))
                {
                    update.ExecuteNonQuery();
                }
                reservations = new[] { reserve(0), reserve(4) };
                // Polls up to 100 times at 50 ms, about five seconds, until pg_stat_activity shows
                // two sessions waiting on a lock.
                for (int i = 0; i < 100 && Convert.ToInt32(executer.Scalar("SELECT COUNT(*) FROM pg_stat_activity WHERE wait_event_type = 'Lock'")) < 2; i++)
                {
                    Thread.Sleep(50);
                }
                // Rolling back releases the row, so both waiting sessions go ahead at the same
                // moment.
                hold.Rollback();
            }

            try
            {
                Task.WaitAll(reservations);
            }
            catch (AggregateException)
            {
                // A session that could not reserve without a clash throws.
            }
            // Only reservations that succeeded are counted. At least one must succeed, and no id
            // may appear twice across them.
            long[] ids = reservations.Where(t => t.IsCompletedSuccessfully).SelectMany(t => t.Result).ToArray();
            Assert.NotEmpty(ids);
            Assert.Equal(ids.Length, ids.Distinct().Count());
        }

        [Fact]
        public void Next_ids_throw_when_the_project_has_no_next_id_login()
        {
            SqlExecuter executer = TestDatabase.Connect();
            string error = string.Empty;

            // Project 999 has no next-id login. The main connection still succeeds, but GetNextID
            // must throw exactly Exception, in both forms.
            executer.SetConnectionInfoAndConnect(TestDatabase.Info("999", "no project"));

            Assert.True(executer.Connected);
            Assert.Throws<Exception>(() => executer.GetNextID(ref error));
            Assert.Throws<Exception>(() => executer.GetNextID(ref error, 2));
        }

        [Fact]
        public void CallSpUserName_passes_the_user_project_and_pause_flags()
        {
            SqlExecuter executer = TestDatabase.Connect();

            // The third call, with an empty user name, records no row, so two rows remain.
            executer.CallSpUserName("alice", 1, true);
            executer.CallSpUserName("bob", 2, false, executer.Connection);
            executer.CallSpUserName("", 3, false);

            DataTable rows = executer.Query("SELECT USER_NAME, PROJ_ID, PAUSE_AT, PAUSE_TR FROM USER_NAME_LOG ORDER BY USER_NAME");
            Assert.Equal(2, rows.Rows.Count);
            // The test expects true to be stored as 0 in both pause columns and false as 1.
            Assert.Equal(new object[] { "alice", 1L, 0, 0 }, rows.Rows[0].ItemArray);
            Assert.Equal(new object[] { "bob", 2L, 1, 1 }, rows.Rows[1].ItemArray);
        }

        [Fact]
        public void Dispose_closes_the_main_and_next_id_connections()
        {
            SqlExecuter executer = TestDatabase.Connect();
            IDbConnection nextId = executer.GetNextIdconnection;
            string error = string.Empty;

            // Dispose closes the next-id connection too and drops it, so GetNextID afterwards
            // throws.
            executer.Dispose();

            Assert.False(executer.Connected);
            Assert.Null(executer.GetNextIdconnection);
            Assert.NotEqual(ConnectionState.Open, nextId.State);
            Assert.Throws<Exception>(() => executer.GetNextID(ref error));
        }

        /// <summary>
        /// Builds a PROJECT-shaped table. An empty one serves as the target schema and a filled one
        /// as the source reader for BulkInsert.
        /// </summary>
        private static DataTable Projects(params int[] ids)
        {
            var table = new DataTable("PROJECT");
            table.Columns.Add("PROJ_ID", typeof(long));
            table.Columns.Add("PROJ_LOG_NAME", typeof(string));
            foreach (int id in ids)
            {
                table.Rows.Add(id, "pump " + id);
            }
            return table;
        }

        [Fact]
        public void BulkInsert_inserts_row_by_row_when_the_file_cannot_be_made_and_throws_what_fails()
        {
            SqlExecuter executer = TestDatabase.Connect();
            string temp = Environment.GetEnvironmentVariable("TEMP");
            string full = Path.Combine(Path.GetTempPath(), "full");
            try
            {
                // With TEMP pointing to a folder that does not exist, BulkInsert is expected to
                // fall back to inserting row by row.
                Environment.SetEnvironmentVariable("TEMP", "/no/such/folder");
                executer.BulkInsert(Projects(), Projects(900, 901).CreateDataReader());
                Assert.Equal(2L, Convert.ToInt64(executer.Scalar("SELECT COUNT(*) FROM PROJECT WHERE PROJ_ID IN (900, 901)")));
                // Row 900 already exists from the previous call, so the row-by-row insert fails
                // with the driver's OdbcException.
                Assert.Throws<OdbcException>(() => executer.BulkInsert(Projects(), Projects(902, 900).CreateDataReader()));

                // PostgreSQL does not know LOAD TABLE.
                Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
                // With a writable TEMP the file is written and the load statement is sent, which
                // PostgreSQL rejects.
                Assert.Throws<OdbcException>(() => executer.BulkInsert(Projects(), Projects(903).CreateDataReader()));

                // A disk that fills up after rows were read.
                Environment.SetEnvironmentVariable("TEMP", full);
                // The link sits where the test expects the file: the TEMP value followed by
                // \PROJECT.bin. Since it points to /dev/full, writing the 500 rows fails with an
                // IOException.
                File.CreateSymbolicLink(full + "\\PROJECT.bin", "/dev/full");
                Assert.Throws<IOException>(() => executer.BulkInsert(Projects(), Projects(Enumerable.Range(1000, 500).ToArray()).CreateDataReader()));
            }
            finally
            {
                // TEMP is restored and the link removed even when an assertion fails, so later
                // tests see the normal temp folder.
                Environment.SetEnvironmentVariable("TEMP", temp);
                File.Delete(full + "\\PROJECT.bin");
            }
        }
    }
}
