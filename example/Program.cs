/*
 * Connects the shared SqlExecuter to the ODBC data source named in the environment and prints the
 * PROJECT table. It then draws one id and a block of ids, and records the current user through
 * SP_USER_NAME. Next it inserts a project inside a separate TransactionSqlExecuter and prints
 * CURRENT_INFO. Both executers take the same ConnectionInfo, and the shared one is disposed last,
 * after the transaction executer's using block has ended.
 */
using System;
using System.Data;
using Melradex.Shared.DataConnection;

namespace Example
{
    /// <summary>
    /// Runs the library's executers against the project's database; db/start.sh starts it and
    /// exports the settings this reads.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            string projectId = Environment.GetEnvironmentVariable("PROJECT_ID");
            // The project id goes into the connection info and is parsed again later as a long for
            // SP_USER_NAME, so PROJECT_ID must be set and numeric or long.Parse throws at that
            // call.
            var info = new ConnectionInfo(ApplicationName.MELRADEX, DatabaseType.ODBC,
                server: Environment.GetEnvironmentVariable("DSN"),
                userId: Environment.GetEnvironmentVariable("MAIN_USER"),
                password: Environment.GetEnvironmentVariable("MAIN_PASSWORD"),
                projectid: projectId);

            SqlExecuter executer = SqlExecuter.Instance;
            executer.SetConnectionInfoAndConnect(info);
            // A failed connect leaves Connected false and puts the reason in LastError, which is
            // reported with exit code 1.
            if (!executer.Connected)
            {
                Console.WriteLine("Connect failed: " + executer.LastError);
                return 1;
            }

            Console.WriteLine("Projects:");
            Print(executer.Query("SELECT PROJ_ID, PROJ_LOG_NAME FROM PROJECT ORDER BY PROJ_ID"));

            string error = string.Empty;
            Console.WriteLine("Next id: " + executer.GetNextID(ref error));
            // With 4 the call returns the first id of a block and reserves four more after it. The
            // tests show this: after 101 comes a block starting at 102, and the next single id is
            // 107.
            long first = executer.GetNextID(ref error, 4);
            Console.WriteLine("Block of ids: " + first + " to " + (first + 4));

            executer.CallSpUserName(Environment.UserName, long.Parse(projectId), true);
            Console.WriteLine("SP_USER_NAME recorded:");
            Print(executer.Query("SELECT USER_NAME, PROJ_ID, PAUSE_AT, PAUSE_TR FROM USER_NAME_LOG"));

            using (var transaction = new TransactionSqlExecuter())
            {
                transaction.SetConnectionInfoAndConnect(info);
                transaction.BeginTransaction();
                transaction.InsertOrUpdate("INSERT INTO PROJECT (PROJ_ID, PROJ_LOG_NAME) SELECT MAX(PROJ_ID) + 1, 'example' FROM PROJECT");
                // This query runs in the open transaction, so it already sees the uncommitted row
                // inserted just above.
                string newId = transaction.Query("SELECT MAX(PROJ_ID) FROM PROJECT").Rows[0][0].ToString();
                // Lock writes a stamp for this session into CURRENT_INFO, which is what the final
                // query prints.
                transaction.Lock("PROJECT", newId, "PROJ_ID");
                transaction.Commit();
                Console.WriteLine("Committed project " + newId + "; CURRENT_INFO:");
            }
            Print(executer.Query("SELECT SESSION_ID, V_MESSAGE FROM CURRENT_INFO"));

            executer.Dispose();
            return 0;
        }

        private static void Print(DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
            }
        }
    }
}
