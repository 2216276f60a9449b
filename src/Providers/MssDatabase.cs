/*
 * Implements the provider with SQL Server's SqlClient. Each factory casts the interface arguments
 * it receives to SqlConnection and SqlTransaction, so objects from another provider throw
 * InvalidCastException. The command builders differ only in their text, their command type and
 * whether a transaction is attached. Id reservation reads and advances SEQ_NEXT_ID inside its own
 * serializable transaction on the connection it is given. Row locking probes a row with a NOWAIT
 * select inside the caller's transaction, with table and column names passed through QuoteName.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Melradex.Shared.Log;
using Melradex.Shared.MelradexException;

namespace Melradex.Shared.DataConnection.Providers
{
    /// <summary>
    /// Microsoft SQL Server database provider.
    /// </summary>
    internal class MssDatabase : Database
    {
        public override IDbCommand CreateCommand()
        {
            // Returns a bare command, which the overloads below fill in.
            return new SqlCommand();
        }

        public override IDbCommand CreateCommand(string commandText, IDbConnection connection)
        {
            SqlCommand command = (SqlCommand)CreateCommand();

            command.CommandText = commandText;
            command.Connection = (SqlConnection)connection;
            command.CommandType = CommandType.Text;

            return command;
        }

        /// <summary>
        /// Same as the two-argument overload but also attaches the transaction. SqlClient refuses
        /// to execute a command without it while the connection has a pending local transaction.
        /// </summary>
        public override IDbCommand CreateCommand(string commandText, IDbConnection connection, IDbTransaction transaction)
        {
            SqlCommand command = (SqlCommand)CreateCommand();

            command.CommandText = commandText;
            command.Connection = (SqlConnection)connection;
            command.CommandType = CommandType.Text;
            command.Transaction = (SqlTransaction)transaction;

            return command;
        }


        // https://msdn.microsoft.com/en-us/library/7ek5da1a.aspx
        public override void BulkInsert(IDbConnection connection, DataTable table, string tableName, IDataReader reader)
        {
            // Copies every row the reader yields into tableName over the given connection, which
            // must already be open. The table supplies only column names: each source column maps
            // to the destination column of the same name in upper case, so OrderId maps to
            // ORDERID.
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy((SqlConnection)connection))
            {
                bulkCopy.DestinationTableName = tableName;
                // Rows are sent to the server in batches of this size, and BulkCopyTimeout is
                // measured in seconds.
                bulkCopy.BatchSize = 250000;
                bulkCopy.BulkCopyTimeout = 10000000;
                // Streaming lets WriteToServer pull rows from the IDataReader as it goes instead
                // of buffering them all first.
                bulkCopy.EnableStreaming = true;

                foreach (DataColumn column in table.Columns)
                {
                    bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName.ToUpper());
                }

                // The reader is disposed here once the copy finishes or fails, so callers must not
                // reuse it.
                using (reader)
                {
                    bulkCopy.WriteToServer(reader);
                }
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction, so any locks the select takes belong to that
        /// transaction. A null attrValue is sent as DBNull.
        /// </summary>
        public override void CreateLockCommand(string a_sEntityName, string a_sAttrValue, string a_sPrimaryKeyColumn, IDbConnection a_connection, IDbTransaction a_transaction, ConnectionInfo a_info)
        {
            MELRADEXLogger.LogStartMethod();
            try
            {
                // For entity dbo.Tag and key TAG_ID this gives SELECT * FROM [dbo].[Tag]
                // WITH(NOWAIT) WHERE [TAG_ID] = @attrValue. ExecuteScalar below discards the value
                // it reads.
                string _query = string.Format("SELECT * FROM {0} WITH(NOWAIT) WHERE {1} = @attrValue ",
                    QuoteName(a_sEntityName), QuoteName(a_sPrimaryKeyColumn));
                IDbCommand _cmdLock = CreateCommand(_query, a_connection, a_transaction);
                _cmdLock.Parameters.Add(new SqlParameter("@attrValue", (object)a_sAttrValue ?? DBNull.Value));
                _cmdLock.ExecuteScalar();
            }
            catch (SqlException ex)
            {
                // 1222 is SQL Server's lock request time-out error, which NOWAIT raises at once
                // when another session holds a conflicting lock. It is logged and swallowed, so
                // the method returns normally.
                if (ex.Number == 1222)
                {
                    MELRADEXLogger.LogException(string.Format("record is locked entity ->> {0} , {1} = {2}",
                        a_sEntityName, a_sPrimaryKeyColumn, a_sAttrValue), ex);
                }
                else
                {
                    // Any other SqlException propagates without being wrapped. SqlException is
                    // caught first, so it never reaches the general catch below.
                    throw ex;
                }
            }
            catch (MelradexBaseException ex)
            {
                MELRADEXLogger.LogException("log message", ex);
                throw;
            }
            catch (Exception ex)
            {
                MELRADEXLogger.LogException(string.Format("Error in {0}, unknown exception thrown: {1}", MethodBase.GetCurrentMethod().Name, ex.Message), ex);
                // Failures that are neither SQL nor Melradex exceptions are logged with the method
                // name and wrapped in MelradexBaseException.
                throw new MelradexBaseException(ex.Message, ex);
            }

            // Reached only after success or a swallowed lock time-out; thrown exceptions skip it.
            MELRADEXLogger.LogEndMethod();
        }

        /// <summary>
        /// Splits on every dot, trims each part and brackets it with QuoteIdentifier, which also
        /// doubles any closing bracket. For example, " dbo . Tag" becomes [dbo].[Tag] and a]b
        /// becomes [a]]b].
        /// </summary>
        private static string QuoteName(string name)
        {
            SqlCommandBuilder builder = new SqlCommandBuilder();
            string[] parts = name.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = builder.QuoteIdentifier(parts[i].Trim());
            }

            return string.Join(".", parts);
        }

        public override IDbConnection CreateConnection()
        {
            // The connection is not opened here; the caller owns it and must dispose it.
            return new SqlConnection(ConnectionString);
        }

        public override IDataAdapter CreateDataAdapter(IDbCommand command)
        {
            var dataAdapter = new SqlDataAdapter();
            // The adapter fills through this command, so the command's connection and transaction
            // decide where the select runs.
            dataAdapter.SelectCommand = (SqlCommand)command;

            return dataAdapter;
        }

        public override IDbConnection CreateOpenConnection()
        {
            SqlConnection connection = (SqlConnection)CreateConnection();
            // Opened here, so any failure to connect surfaces from this call.
            connection.Open();

            return connection;
        }

        public override IDataParameter CreateParameter(IParameter parameter)
        {
            // Built from the name and value alone, so SqlClient infers the SqlDbType from the
            // value's runtime type.
            return new SqlParameter(parameter.Name, parameter.Value);
        }

        public override IDbCommand CreateStoredProcCommand(string procName, IDbConnection connection, params IDataParameter[] procParams)
        {
            // Create the command and connection
            SqlCommand command = (SqlCommand)CreateCommand();
            // StoredProcedure makes procName a procedure name rather than SQL text. Parameters are
            // added in the order given.
            command.CommandText = procName;
            command.Connection = (SqlConnection)connection;
            command.CommandType = CommandType.StoredProcedure;

            foreach (IDataParameter param in procParams)
            {
                command.Parameters.Add(param);
            }

            return command;
        }

        /// <summary>
        /// Same as the overload above, with the command enlisted in the transaction.
        /// </summary>
        public override IDbCommand CreateStoredProcCommand(string procName, IDbConnection connection, IDbTransaction transaction, params IDataParameter[] procParams)
        {
            // Create the command and connection
            SqlCommand command = (SqlCommand)CreateCommand();
            command.CommandText = procName;
            command.Connection = (SqlConnection)connection;
            command.CommandType = CommandType.StoredProcedure;
            command.Transaction = (SqlTransaction)transaction;

            foreach (IDataParameter param in procParams)
            {
                command.Parameters.Add(param);
            }

            return command;
        }

        /// <summary>
        /// Parameterized text command: unlike CreateStoredProcCommand, the sql is sent as a batch
        /// with the given parameters bound by name.
        /// </summary>
        public override IDbCommand CreateBlobCommand(string sql, IDbConnection connection, params IDataParameter[] procParams)
        {
            // Create the command and connection
            SqlCommand command = (SqlCommand)CreateCommand();
            command.CommandText = sql;
            command.Connection = (SqlConnection)connection;
            command.CommandType = CommandType.Text;

            foreach (IDataParameter param in procParams)
            {
                command.Parameters.Add(param);
            }

            return command;
        }

        /// <summary>
        /// Transactional form of the blob command above.
        /// </summary>
        public override IDbCommand CreateBlobCommand(string sql, IDbConnection connection, IDbTransaction transaction, params IDataParameter[] procParams)
        {
            // Create the command and connection
            SqlCommand command = (SqlCommand)CreateCommand();
            command.CommandText = sql;
            command.Connection = (SqlConnection)connection;
            command.CommandType = CommandType.Text;
            command.Transaction = (SqlTransaction)transaction;

            foreach (IDataParameter param in procParams)
            {
                command.Parameters.Add(param);
            }

            return command;
        }

        /// <summary>
        /// Increments the sequence table by one and returns the new value.
        /// </summary>
        /// <param name="connection"></param>
        public override long GetNextId(IDbConnection connection, ref string sErr)
        {
            long _NextID = 0;
            string _selectQuery = "SELECT NEXT_ID FROM SEQ_NEXT_ID";
            string _updateQuery = "update SEQ_NEXT_ID set NEXT_ID = (select NEXT_ID from SEQ_NEXT_ID)+1";

            // One serializable transaction: a session reserving at the same time fails instead of
            // reading the same value.
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                // The increment runs before the read, so the select sees the value this call just
                // stored. For example, NEXT_ID 41 becomes 42 and 42 is returned.
                using (IDbCommand _updateCommand = CreateCommand(_updateQuery, connection, transaction))
                {
                    int success = _updateCommand.ExecuteNonQuery();
                    if (success == 0)
                    {
                        // If no row was updated, 0 is returned without Commit, and disposing the
                        // uncommitted transaction rolls it back.
                        return success;
                    }
                }

                using (IDbCommand _selectCommand = CreateCommand(_selectQuery, connection, transaction))
                {
                    IDataReader _dr = _selectCommand.ExecuteReader();
                    // If the select yields no row, 0 is returned after the commit.
                    if ((_dr != null) && (_dr.Read() == true))
                    {
                        _NextID = Convert.ToInt64(_dr[0]);
                        _dr.Dispose();
                    }
                }

                transaction.Commit();
            }

            return _NextID;
        }

        public override long GetNextId(IDbConnection connection, ref string sErr, int totalLock)
        {
            long _NextID = 0;
            string _selectQuery = "SELECT NEXT_ID FROM SEQ_NEXT_ID";
            // Advances NEXT_ID by 1 + totalLock in one statement. For example, NEXT_ID 100 with
            // totalLock 5 stores 106, and totalLock 0 behaves like the overload above.
            string _updateQuery = "update SEQ_NEXT_ID set NEXT_ID = (select NEXT_ID from SEQ_NEXT_ID)+1 + " + totalLock.ToString();

            // One serializable transaction: a session reserving at the same time fails instead of
            // reading the same value.
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (IDbCommand _updateCommand = CreateCommand(_updateQuery, connection, transaction))
                {
                    int success = _updateCommand.ExecuteNonQuery();
                    if (success == 0)
                    {
                        return success;
                    }
                }

                using (IDbCommand _selectCommand = CreateCommand(_selectQuery, connection, transaction))
                {
                    IDataReader _dr = _selectCommand.ExecuteReader();
                    if ((_dr != null) && (_dr.Read() == true))
                    {
                        // Subtracting totalLock gives the first id of the block: 106 - 5 = 101.
                        // This caller holds ids 101 through 106, and the next reservation starts
                        // above 106.
                        _NextID = Convert.ToInt64(_dr[0]) - totalLock;
                        _dr.Dispose();
                    }
                }

                transaction.Commit();
            }

            return _NextID;
        }

        public override long GetSessionId(IDbConnection connection, IDbTransaction transaction, ref string sErr)
        {
            long _sessionId = 0;
            string _query = "SELECT @@SPID";

            using (IDbCommand _command = CreateCommand(_query, connection, transaction))
            {
                // @@SPID is the server session id of this connection. The scalar is converted to
                // long through its string form.
                _sessionId = Convert.ToInt64(_command.ExecuteScalar().ToString());
            }

            return _sessionId;
        }
    }
}
