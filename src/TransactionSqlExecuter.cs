using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using Melradex.Shared.DataConnection.Providers;
using Melradex.Shared.Log;

namespace Melradex.Shared.DataConnection
{
    /// <summary>
    /// Executes sql commands within a transaction; aggregates DataWorker and ITransactionSqlCommands.
    /// </summary>
    public class TransactionSqlExecuter : DataWorker, ITransactionSqlCommands, IDisposable
    {

        /// <summary>
        /// Set only after a successful open in SetConnectionInfoAndConnect.
        /// </summary>
        private ConnectionInfo connectionInfo;

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        public bool Connected
        {
            get { return Connection != null && Connection.State == ConnectionState.Open; }
        }

        /// <summary>
        /// Gets the connection information.
        /// </summary>
        /// <value>
        /// The connection information.
        /// </value>
        public ConnectionInfo ConnectionInfo
        {
            get { return connectionInfo; }
        }

        /// <summary>
        /// Begins a new transaction, disposing any previous one.
        /// </summary>
        public void BeginTransaction()
        {
            // Any earlier transaction is disposed without a commit, so its uncommitted work is
            // rolled back.
            if (Transaction != null)
            {
                Transaction.Dispose();
                Transaction = null;
            }
            switch (connectionInfo.DBMS)
            {
                case DatabaseType.MSS:
                    // SQL Server transactions use Serializable isolation; other databases use the
                    // provider default level.
                    Transaction = ((SqlConnection)Connection).BeginTransaction(IsolationLevel.Serializable);
                    break;
                default:
                    Transaction = Connection.BeginTransaction();
                    break;
            }
            
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void CloseConnection()
        {
            if (Connection != null)
            {
                if (Transaction != null)
                {
                    // The transaction is disposed without a commit, so uncommitted work is rolled
                    // back; the reference is not cleared.
                    Transaction.Dispose();
                }

                Connection.Close();
                Connection.Dispose();

                Connection = null;
            }
        }

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        public void Commit()
        {
            // Commit and Rollback are no-ops without a transaction; the transaction stays assigned
            // after either.
            if (Transaction != null)
            {
                Transaction.Commit();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        public int InsertOrUpdate(string sql)
        {
            // Runs within the current transaction; with none it runs on its own.
            using (var updateCommand = database.CreateCommand(sql, Connection, Transaction))
            {
                return updateCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Queries the specified SQL.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        public DataTable Query(string sql)
        {
            using (var dataSet = new DataSet())
            {
                var queryTable = new DataTable();

                using (var command = database.CreateCommand(sql, Connection, Transaction))
                {
                    IDataAdapter dataAdapter = database.CreateDataAdapter(command);

                    dataAdapter.Fill(dataSet);

                    if (dataSet.Tables.Count > 0)
                    {
                        queryTable = dataSet.Tables[0];
                        dataSet.Tables.Remove(queryTable);
                    }
                }

                return queryTable;
            }
        }

        /// <summary>
        /// Rolls back the transaction.
        /// </summary>
        public void Rollback()
        {
            if (Transaction != null)
            {
                Transaction.Rollback();
            }
        }

        /// <summary>
        /// Runs the stored procedure.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="parameters">The parameters.</param>
        public int RunStoredProcedure(StoredProcedureNames name, params StoredProcedureParameter[] parameters)
        {
            // Create parameters
            using (var storedProcCommand = database.CreateStoredProcCommand(name.ToString(), Connection, Transaction, parameters.Select(x => database.CreateParameter(x)).ToArray()))
            {
                return storedProcCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Locks the record and stores the session information.
        /// </summary>
        /// <param name="entityName"></param>
        public void Lock(string entityName, string attrValue, string primaryKeyColumn)
        {
            // Runs the lock check first; on SQL Server a held lock is only logged, so the session
            // update still runs.
            database.CreateLockCommand(entityName, attrValue, primaryKeyColumn, Connection, Transaction, connectionInfo);

            /** Update session info **/
            string machineName = Environment.MachineName;
            string userName = Environment.UserName;
            string user = connectionInfo.UserID;
            // UTC in the invariant culture, so the stamp reads the same on every client.
            string time = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
            string error = string.Empty;

            // The session id keys the CURRENT_INFO row; the error out-value is not checked.
            long SPID = database.GetSessionId(Connection, Transaction, ref error);
            StringBuilder strMessage = new StringBuilder();
            // Message layout is id#user#login#machine#time, for example "57#eng1#jdoe#PC01#...". A
            // '#' inside a value breaks that split.
            strMessage.Append(SPID);
            strMessage.Append("#");
            strMessage.Append(user);
            strMessage.Append("#");
            strMessage.Append(userName);
            strMessage.Append("#");
            strMessage.Append(machineName);
            strMessage.Append("#");
            strMessage.Append(time);
            // Doubling single quotes keeps the values inside the SQL string literal.
            string message = strMessage.ToString().Replace("'", "''");

            // Updates only an existing row for this session; if none exists, nothing is written.
            string _query = string.Format("UPDATE CURRENT_INFO SET v_message = '{0}' WHERE SESSION_ID = '{1}'", message, SPID);
            InsertOrUpdate(_query);
        }

        /// <summary>
        /// Sets the connection information and connect.
        /// </summary>
        /// <param name="info">The information.</param>
        public void SetConnectionInfoAndConnect(ConnectionInfo info)
        {
            // The old connection is closed and disposed, open or not.
            if (Connection != null)
            {
                Connection.Close();
                Connection.Dispose();
            }

            // Create a new connection
            CreateDataWorker(info);
            Connection = database.CreateOpenConnection();
            // Set only after the open succeeds, so a failed connect keeps the old info.
            connectionInfo = info;
        }

        /// <summary>
        /// Queries the specified SQL.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        public DbDataReader StreamQuery(string sql)
        {
            DbDataReader sReader;
            // The caller owns the reader.
            using (var selectCommand = database.CreateCommand(sql, Connection, Transaction))
            {
                sReader = selectCommand.ExecuteReader() as DbDataReader;
            }

            return sReader;
        }
    }
}
