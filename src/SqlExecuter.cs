/*
 * Runs ad hoc SQL, stored procedures, bulk copies and id reservations for the whole process
 * through one lazily created shared instance. SetConnectionInfoAndConnect must run first. It opens
 * the main connection from the given ConnectionInfo and, when a project id is set, looks up that
 * project's login to open a second connection used only for id reservation and
 * GetNextIdTableQuery. Command methods take padLock so only one command at a time uses the shared
 * connections; the Query overload that receives a connection and transaction does not. Connection
 * failures are logged and reported through LastError instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Melradex.Shared.DataConnection.Providers;
using Melradex.Shared.Log;

namespace Melradex.Shared.DataConnection
{
    /// <summary>
    /// Executes sql commands; aggregates DataWorker and ISqlCommands.
    /// </summary>
    public sealed class SqlExecuter : DataWorker, ISqlCommands, IDisposable
    {
        /// <summary>
        /// Serializes commands on the one shared connection.
        /// </summary>
        private readonly object padLock = new object();
        private string _lastError = string.Empty;

        /// <summary>
        /// ExecutionAndPublication makes concurrent first calls to Instance build exactly one
        /// SqlExecuter. The private constructor leaves construction to this factory.
        /// </summary>
        private static readonly Lazy<SqlExecuter> _instance = new Lazy<SqlExecuter>(() => new SqlExecuter(),
            LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Set only after the main connection opens, and reset to null when an open fails and
        /// nothing is left connected.
        /// </summary>
        private ConnectionInfo _connectionInfo;

        private SqlExecuter()
        {
        }

        /// <summary>
        /// Gets the single instance.
        /// </summary>
        /// <value>The instance.</value>
        public static SqlExecuter Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// Gets the connection information.
        /// </summary>
        /// <value>
        /// The connection information.
        /// </value>
        public ConnectionInfo ConnectionInfo
        {
            get { return _connectionInfo; }
            private set { _connectionInfo = value; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        public bool Connected
        {
            // True only while the main connection exists and is Open, so a closed or broken
            // connection reads as not connected.
            get { return Connection != null && Connection.State == ConnectionState.Open; }
        }

        /// <summary>
        /// Holds the message of the last failure from SetConnectionInfoAndConnect, which swallows
        /// its exceptions; each call resets it to empty first.
        /// </summary>
        public string LastError
        {
            get { return _lastError; }
        }

        /// <summary>
        /// Closes the connections of the shared instance. Connection then stays null for every
        /// caller until SetConnectionInfoAndConnect runs again.
        /// </summary>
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
            // Runs in the transaction held on this worker, if any.
            lock (padLock)
            {
                using (var updateCommand = database.CreateCommand(sql, Connection, Transaction))
                {
                    // Returns the affected-row count reported by ExecuteNonQuery.
                    return updateCommand.ExecuteNonQuery();
                }

            }
        }

        /// <summary>
        /// Queries the specified SQL.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        public DataTable Query(string sql)
        {
            // Fills a DataSet and returns only its first result set. A batch with several selects
            // loses the rest, and a statement with no result set returns an empty DataTable.
            lock (padLock)
            {
                using (var dataSet = new DataSet())
                {
                    var queryTable = new DataTable();

                    using (var selectCommand = database.CreateCommand(sql, Connection))
                    {
                        // Sixty-second timeout for this select. InsertOrUpdate, Scalar and the
                        // stored procedure calls keep the provider default.
                        selectCommand.CommandTimeout = 60;

                        IDataAdapter dataAdapter = database.CreateDataAdapter(selectCommand);

                        // The transaction is attached only when one exists, because SqlClient
                        // rejects a command without it while the connection has a pending local
                        // transaction.
                        if (Transaction != null)
                        {
                            selectCommand.Transaction = Transaction;
                        }

                        dataAdapter.Fill(dataSet);

                        if (dataSet.Tables.Count > 0)
                        {
                            queryTable = dataSet.Tables[0];
                            // Removing the table detaches it from the DataSet, so it can be
                            // returned on its own.
                            dataSet.Tables.Remove(queryTable);
                        }

                    }

                    return queryTable;
                }
            }
        }

        /// <summary>
        /// Queries the specified SQL.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        public DataTable Query(string sql, IDbConnection connection, IDbTransaction transaction)
        {
            // Runs on the caller's connection and transaction without taking padLock, so the
            // caller must keep that connection from being used concurrently. A null transaction
            // leaves the command unenlisted.
            using (var dataSet = new DataSet())
            {
                var queryTable = new DataTable();

                using (var selectCommand = database.CreateCommand(sql, connection))
                {
                    selectCommand.CommandTimeout = 60;

                    IDataAdapter dataAdapter = database.CreateDataAdapter(selectCommand);

                    selectCommand.Transaction = transaction;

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
        /// Scalars the specified SQL.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        public object Scalar(string sql)
        {
            object returnValue = null;

            lock (padLock)
            {
                using (var selectCommand = database.CreateCommand(sql, Connection, Transaction))
                {
                    // ExecuteScalar returns the first column of the first row: null when there are
                    // no rows, and DBNull.Value for a SQL NULL.
                    returnValue = selectCommand.ExecuteScalar();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Runs the stored procedure.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="parameters">The parameters.</param>
        public int RunStoredProcedure(StoredProcedureNames name, params StoredProcedureParameter[] parameters)
        {
            // Each StoredProcedureParameter becomes a provider parameter through
            // database.CreateParameter, and the ToString() text of name is used as the procedure
            // name. The call joins the worker's current Transaction.
            lock (padLock)
            {
                // Create parameters
                using (var storedProcCommand = database.CreateStoredProcCommand(name.ToString(), Connection, Transaction, parameters.Select(x => database.CreateParameter(x)).ToArray()))
                {
                    return storedProcCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Gets the next id over the next id connection.
        /// </summary>
        /// <param name="sErr"></param>
        public long GetNextID(ref string sErr)
        {
            // Ids come from the separate next-id connection, so its serializable transaction stays
            // apart from work in the main Transaction. The call still takes padLock and waits
            // behind any command on the main connection.
            if (GetNextIdconnection != null)
            {
                lock (padLock)
                {
                    return database.GetNextId(GetNextIdconnection, ref sErr);
                }
            }
            else
            {
                // SetConnectionInfoAndConnect opens that connection only when a project id is set
                // and its project row is found. Otherwise this throws a plain Exception.
                throw new Exception("No NextId Connection");
            }

        }

        /// <summary>
        /// Reserves a block of ids over the next id connection.
        /// </summary>
        /// <param name="sErr"></param>
        /// <param name="totalLock"></param>
        public long GetNextID(ref string sErr, int totalLock)
        {
            // Same as above, but reserves 1 + totalLock ids and returns the first, as the provider
            // computes it.
            if (GetNextIdconnection != null)
            {
                lock (padLock)
                {
                    return database.GetNextId(GetNextIdconnection, ref sErr, totalLock);
                }
            }
            else
            {
                throw new Exception("No NextId Connection");
            }
        }

        /// <summary>
        /// Bulk insert
        /// </summary>
        /// <param name="table"></param>
        /// <param name="reader"></param>
        public void BulkInsert(DataTable table, IDataReader reader)
        {
            lock (padLock)
            {
                // The destination is the DataTable's TableName. The table supplies the column
                // names and the reader supplies the rows, and the copy runs on the main connection
                // without the current Transaction.
                database.BulkInsert(Connection, table, table.TableName, reader);
            }
        }

        /// <summary>
        /// Runs the stored procedure on the given connection.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="name"></param>
        /// <param name="parameters"></param>
        public int RunStoredProcedure(IDbConnection connection, StoredProcedureNames name, params StoredProcedureParameter[] parameters)
        {
            // Runs on the given connection without any transaction, but still under padLock, so it
            // queues behind commands on the shared connection.
            lock (padLock)
            {
                // Create parameters
                using (var storedProcCommand = database.CreateStoredProcCommand(name.ToString(), connection, parameters.Select(x => database.CreateParameter(x)).ToArray()))
                {
                    return storedProcCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sets the connection information and connect.
        /// </summary>
        /// <param name="info">The information.</param>
        public void SetConnectionInfoAndConnect(ConnectionInfo info)
        {
            // Cleared first so LastError reflects only this call. Every exception below ends in
            // the outer catch, so callers check LastError or Connected instead of catching.
            _lastError = string.Empty;
            try
            {
                if (Connection != null)
                {
                    // If the info is equal by ==, there is no reconnect and no ConnectionChanged
                    // event, and a closed connection is not reopened.
                    if (ConnectionInfo == info)
                    {
                        // No change, return
                        return;
                    }

                    // The old main connection is closed here. The next-id connection is replaced
                    // further down, and only when a project id is set.
                    Connection.Close();
                    Connection.Dispose();
                }

                // Create a new connection
                CreateDataWorker(info);
                try
                {
                    // Opened through database only after CreateDataWorker(info) has run.
                    Connection = database.CreateOpenConnection();
                }
                catch
                {
                    // When the open fails and nothing is connected, ConnectionInfo is cleared so
                    // that a retry with the same info is not skipped by the equality check above.
                    if (!Connected)
                    {
                        ConnectionInfo = null;
                    }
                    throw;
                }
                
                // ConnectionInfo changes only after the open has succeeded.
                ConnectionInfo = info;

                // An empty ProjectId skips the next-id setup and keeps any existing next-id
                // connection. A null ProjectId enters the branch and then fails TryParse.
                if (info.ProjectId != string.Empty)
                {
                    if (GetNextIdconnection != null)
                    {
                        GetNextIdconnection.Dispose();
                        GetNextIdconnection = null;
                    }

                    long projectId;
                    // Only a value that parses as long goes into the query text. For example, "42"
                    // gives where proj_id = 42, while "42a" throws ArgumentException, which ends
                    // up in LastError.
                    if (!long.TryParse(info.ProjectId, out projectId))
                    {
                        throw new ArgumentException("Invalid project id");
                    }

                    // The lookup runs on the just-opened main connection, and the reader is
                    // disposed when the using block ends.
                    using (var reader = StreamQuery(string.Format("select proj_log_name,proj_log_pass from project where proj_id = {0}", projectId)))
                    {
                        // If no project row matches, GetNextIdconnection stays null, so later
                        // GetNextID calls throw.
                        if (reader.Read())
                        {
                            string proj_log_name = reader["proj_log_name"].ToString();
                            string proj_log_pass = reader["proj_log_pass"].ToString();

                            // The next-id connection reuses the server, database and context from
                            // info but logs in with the project's stored name and password,
                            // passing an empty string as the last argument.
                            ConnectionInfo nextIDInfo = new ConnectionInfo(info.Application, info.DBMS, info.Server, info.Database, proj_log_name, proj_log_pass,
                                info.Plant, info.Area, info.Unit, info.Username, info.EngProjId, "");

                            CreateNextIdDataWorker(nextIDInfo);

                            GetNextIdconnection = nextIdDatabase.CreateOpenConnection();
                        }
                    }
                }

                // Raised only after a successful connect. An exception from a handler is logged
                // and kept in LastError, but the new connection stays in place.
                if (ConnectionChanged != null)
                {
                    try
                    {
                        ConnectionChanged();
                    }
                    catch (Exception ex)
                    {
                        _lastError = ex.Message;
                        MELRADEXLogger.LogException("Connection failed", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure above, including a rethrown open error, is logged and swallowed
                // here. Changes already made, such as disposing the old connection, stay as they
                // are.
                _lastError = ex.Message;
                MELRADEXLogger.LogException("Connection failed", ex);
            }
        }

        public delegate void ConnectionChangedDelegate();
        /// <summary>
        /// Handlers run synchronously on the thread that called SetConnectionInfoAndConnect.
        /// </summary>
        public event ConnectionChangedDelegate ConnectionChanged;

        /// <summary>
        /// Queries the specified SQL.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        public DbDataReader StreamQuery(string sql)
        {
            // The reader is created under padLock but returned after the lock is released, so it
            // is read outside the lock. The caller owns it and must dispose it.
            DbDataReader sReader;
            lock (padLock)
            {
                using (var selectCommand = database.CreateCommand(sql, Connection, Transaction))
                {
                    sReader = selectCommand.ExecuteReader() as DbDataReader;
                }
            }

            return sReader;
        }

        /// <summary>
        /// Calls the user name stored procedure.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="domainId"></param>
        public void CallSpUserName(string userName, long domainId, bool enableTriggers, IDbConnection tempconnection = null)
        {
            // Every failure, including an unknown DBMS, is logged and not thrown.
            try
            {
                // A null or empty user name returns without calling the procedure.
                if (String.IsNullOrEmpty(userName))
                {
                    return;
                }

                // Both pause parameters get this value: enableTriggers true passes 0, false passes
                // 1.
                int pauseTrigger = enableTriggers ? 0 : 1;

                StoredProcedureParameter userName_para = null, project_id_para = null, return_para= null, pause_at_para = null, pause_tr = null;
                // The DBMS, read from the shared instance, only chooses the ValueType spelling;
                // names, directions and values are the same in every branch. ORA12 and any other
                // type reach default and leave all five parameters null.
                switch (SqlExecuter.Instance.ConnectionInfo.DBMS)
                {
                    case DatabaseType.MSS:
                        userName_para = new StoredProcedureParameter() { Name = "in_user_name", Direction = ParameterDirection.Input, Value = userName, ValueType = "NVarChar" };
                        project_id_para = new StoredProcedureParameter() { Name = "in_proj_id", Direction = ParameterDirection.Input, Value = domainId, ValueType = "Int" };
                        return_para = new StoredProcedureParameter() { Name = "nReturn", Direction = ParameterDirection.Output, Value = 0, ValueType = "Int" };
                        pause_at_para = new StoredProcedureParameter() { Name = "in_pause_at", Direction = ParameterDirection.Input, Value = pauseTrigger, ValueType = "Int" };
                        pause_tr = new StoredProcedureParameter() { Name = "in_pause_tr", Direction = ParameterDirection.Input, Value = pauseTrigger, ValueType = "Int" };
                        break;
                    case DatabaseType.ODBC:
                        userName_para = new StoredProcedureParameter() { Name = "in_user_name", Direction = ParameterDirection.Input, Value = userName, ValueType = "VarChar" };
                        project_id_para = new StoredProcedureParameter() { Name = "in_proj_id", Direction = ParameterDirection.Input, Value = domainId, ValueType = "Int" };
                        return_para = new StoredProcedureParameter() { Name = "nReturn", Direction = ParameterDirection.Output, Value = 0, ValueType = "Int" };
                        pause_at_para = new StoredProcedureParameter() { Name = "in_pause_at", Direction = ParameterDirection.Input, Value = pauseTrigger, ValueType = "Int" };
                        pause_tr = new StoredProcedureParameter() { Name = "in_pause_tr", Direction = ParameterDirection.Input, Value = pauseTrigger, ValueType = "Int" };
                        break;
                    case DatabaseType.ORACLE:
                    case DatabaseType.ORA11:
                        userName_para = new StoredProcedureParameter() { Name = "in_user_name", Direction = ParameterDirection.Input, Value = userName, ValueType = "Varchar2" };
                        project_id_para = new StoredProcedureParameter() { Name = "in_proj_id", Direction = ParameterDirection.Input, Value = domainId, ValueType = "Int32" };
                        return_para = new StoredProcedureParameter() { Name = "nReturn", Direction = ParameterDirection.Output, Value = 0, ValueType = "Int32" };
                        pause_at_para = new StoredProcedureParameter() { Name = "in_pause_at", Direction = ParameterDirection.Input, Value = pauseTrigger, ValueType = "Int32" };
                        pause_tr = new StoredProcedureParameter() { Name = "in_pause_tr", Direction = ParameterDirection.Input, Value = pauseTrigger, ValueType = "Int32" };
                        break;
                    default:
                        break;
                }
                // Without tempconnection, the procedure runs on the main connection in the current
                // Transaction. With one, it runs there without a transaction.
                if (tempconnection == null)
                {
                    RunStoredProcedure(StoredProcedureNames.SP_USER_NAME, userName_para, project_id_para, return_para, pause_at_para, pause_tr);
                }
                else
                {
                    RunStoredProcedure(tempconnection, StoredProcedureNames.SP_USER_NAME, userName_para, project_id_para, return_para, pause_at_para, pause_tr);
                }
                
            }
            catch (Exception ex)
            {
                MELRADEXLogger.LogException("CallSpUserName failed", ex);
            }
        }

        #region private methods
        /// <summary>
        /// Closes and disposes the main connection, open or not, and the next-id connection.
        /// </summary>
        private void CloseConnection()
        {
            // Connection is set to null so that Connected and SetConnectionInfoAndConnect
            // afterwards see no connection.
            if (Connection != null)
            {
                if (Transaction != null)
                {
                    Transaction.Dispose();
                }

                Connection.Close();
                Connection.Dispose();

                Connection = null;

                if (GetNextIdconnection != null)
                {
                    GetNextIdconnection.Close();
                    GetNextIdconnection.Dispose();

                    GetNextIdconnection = null;
                }
            }
        }


        /// <summary>
        /// Runs sql as a plain select on the next-id connection, outside the main Transaction and
        /// with the default command timeout. It returns the first result set or an empty table and
        /// needs GetNextIdconnection to be set.
        /// </summary>
        internal DataTable GetNextIdTableQuery(string sql)
        {
            lock (padLock)
            {
                using (var dataSet = new DataSet())
                {
                    var queryTable = new DataTable();

                    using (var selectCommand = database.CreateCommand(sql, GetNextIdconnection))
                    {
                        IDataAdapter dataAdapter = database.CreateDataAdapter(selectCommand);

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
        }
        #endregion
    }
}
