/*
 * Integration tests for TransactionSqlExecuter, which holds its own connection and transaction
 * apart from the shared SqlExecuter. Each test begins a transaction, works in it, and checks the
 * outcome through the shared executer, which sees only committed work. They cover rollback,
 * commit, a second BeginTransaction, the Lock stamp in CURRENT_INFO and CloseConnection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Xunit;

namespace Melradex.Shared.DataConnection.Tests
{
    public class TransactionSqlExecuterTests
    {
        /// <summary>
        /// Connects without a project id and begins a transaction. The caller owns the result and
        /// must dispose or close it.
        /// </summary>
        private static TransactionSqlExecuter Begin()
        {
            var transaction = new TransactionSqlExecuter();
            transaction.SetConnectionInfoAndConnect(TestDatabase.Info());
            transaction.BeginTransaction();
            return transaction;
        }

        private static StoredProcedureParameter Parameter(string name, object value)
        {
            return new StoredProcedureParameter { Name = name, Value = value };
        }

        [Fact]
        public void Work_inside_a_transaction_is_seen_there_and_gone_after_rollback()
        {
            SqlExecuter executer = TestDatabase.Connect();
            using (TransactionSqlExecuter transaction = Begin())
            {
                transaction.InsertOrUpdate("INSERT INTO PROJECT (PROJ_ID) VALUES (900)");
                // The five parameters are passed by name in the order SP_USER_NAME takes them, so
                // the procedure runs inside the transaction.
                transaction.RunStoredProcedure(StoredProcedureNames.SP_USER_NAME,
                    Parameter("in_user_name", "carol"), Parameter("in_proj_id", 900L), Parameter("nReturn", 0),
                    Parameter("in_pause_at", 0), Parameter("in_pause_tr", 0));

                DataTable rows = transaction.Query("SELECT PROJ_ID FROM PROJECT WHERE PROJ_ID = 900");
                Assert.Single(rows.Rows);
                // As with SqlExecuter.Query, the returned table must not already belong to a
                // DataSet.
                new DataSet().Tables.Add(rows);
                using (DbDataReader reader = transaction.StreamQuery("SELECT USER_NAME FROM USER_NAME_LOG"))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("carol", reader[0]);
                }

                // After the rollback neither the project nor the user row may be visible to the
                // shared connection.
                transaction.Rollback();
            }

            Assert.Empty(executer.Query("SELECT PROJ_ID FROM PROJECT WHERE PROJ_ID = 900").Rows);
            Assert.Empty(executer.Query("SELECT USER_NAME FROM USER_NAME_LOG").Rows);
        }

        [Fact]
        public void Committed_work_stays_and_a_new_transaction_drops_the_uncommitted_one()
        {
            SqlExecuter executer = TestDatabase.Connect();
            using (TransactionSqlExecuter transaction = Begin())
            {
                transaction.InsertOrUpdate("INSERT INTO PROJECT (PROJ_ID) VALUES (900)");
                // A second BeginTransaction is expected to drop the uncommitted insert of 900, so
                // only 901 survives the commit.
                transaction.BeginTransaction();
                transaction.InsertOrUpdate("INSERT INTO PROJECT (PROJ_ID) VALUES (901)");
                transaction.Commit();
            }

            DataTable rows = executer.Query("SELECT PROJ_ID FROM PROJECT WHERE PROJ_ID >= 900");
            Assert.Single(rows.Rows);
            Assert.Equal(901L, rows.Rows[0][0]);
        }

        [Fact]
        public void Lock_stamps_the_session_in_current_info()
        {
            SqlExecuter executer = TestDatabase.Connect();
            // One second of slack on each side allows for the stamp's time being taken between the
            // two readings.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            using (TransactionSqlExecuter transaction = Begin())
            {
                transaction.InsertOrUpdate("INSERT INTO PROJECT (PROJ_ID) VALUES (900)");
                transaction.Lock("PROJECT", "900", "PROJ_ID");
                transaction.Commit();
            }

            // The stamp is expected as fields joined by '#': session id 0, the main database user,
            // the OS user name, the machine name and then a UTC time.
            string[] stamp = executer.Scalar("SELECT V_MESSAGE FROM CURRENT_INFO WHERE SESSION_ID = 0").ToString().Split('#');
            Assert.Equal(new[] { "0", TestDatabase.Setting("MAIN_USER"), Environment.UserName, Environment.MachineName }, stamp[..4]);
            DateTime time = DateTime.Parse(stamp[4], CultureInfo.InvariantCulture);
            Assert.InRange(time, before, DateTime.UtcNow.AddSeconds(1));
        }

        [Fact]
        public void CloseConnection_rolls_back_and_disconnects()
        {
            SqlExecuter executer = TestDatabase.Connect();
            TransactionSqlExecuter transaction = Begin();
            transaction.InsertOrUpdate("INSERT INTO PROJECT (PROJ_ID) VALUES (900)");

            // Closing without a commit is expected to roll back the insert and leave the executer
            // unconnected.
            transaction.CloseConnection();

            Assert.False(transaction.Connected);
            Assert.Empty(executer.Query("SELECT PROJ_ID FROM PROJECT WHERE PROJ_ID = 900").Rows);
        }
    }
}
