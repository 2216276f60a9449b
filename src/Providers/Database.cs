/*
 * Defines the abstract provider that puts one ADO.NET driver behind the System.Data interfaces.
 * Callers get connections, commands, adapters and parameters from it, along with id reservation,
 * session id lookup, row locking and bulk copy. SqlExecuter and TransactionSqlExecuter make all
 * their database calls through database, so every member here must be implemented by a concrete
 * provider.
 */
using System.Data;

namespace Melradex.Shared.DataConnection.Providers
{
    /// <summary>
    /// Abstract base class of a database provider.
    /// </summary>
    public abstract class Database
    {
        /// <summary>
        /// Connections are built from this string, so set it before CreateConnection or
        /// CreateOpenConnection.
        /// </summary>
        public string ConnectionString { get; set; }

        public abstract IDbCommand CreateCommand();
        public abstract IDbCommand CreateCommand(string commandText, IDbConnection connection);
        public abstract IDbCommand CreateCommand(string commandText, IDbConnection connection, IDbTransaction transaction);
        /// <summary>
        /// Probes one row inside the given transaction. The SQL Server provider logs a lock
        /// conflict instead of throwing it.
        /// </summary>
        public abstract void CreateLockCommand(string entityName, string attrValue, string primaryKeyColumn, IDbConnection connection, IDbTransaction transaction, ConnectionInfo info);
        public abstract IDbConnection CreateConnection();
        public abstract IDataAdapter CreateDataAdapter(IDbCommand command);
        public abstract IDbConnection CreateOpenConnection();
        public abstract IDataParameter CreateParameter(IParameter parameter);
        public abstract IDbCommand CreateStoredProcCommand(string procName, IDbConnection connection, params IDataParameter[] procParams);
        public abstract IDbCommand CreateStoredProcCommand(string procName, IDbConnection connection, IDbTransaction transaction, params IDataParameter[] procParams);
        public abstract IDbCommand CreateBlobCommand(string sql, IDbConnection connection, params IDataParameter[] procParams);
        public abstract IDbCommand CreateBlobCommand(string sql, IDbConnection connection, IDbTransaction transaction, params IDataParameter[] procParams);
        public abstract long GetNextId(IDbConnection connection, ref string sErr);
        public abstract long GetSessionId(IDbConnection connection, IDbTransaction transaction, ref string sErr);
        public abstract void BulkInsert(IDbConnection connection, DataTable table, string tableName, IDataReader reader);
        /// <summary>
        /// In the SQL Server provider, this moves the counter by 1 + totalLock in one step and
        /// returns the first id of that block.
        /// </summary>
        public abstract long GetNextId(IDbConnection connection, ref string sErr, int totalLock);
    }
}
