/*
 * Implements the shared Database operations with the managed Oracle provider, covering bulk copy,
 * row locking with FOR UPDATE NOWAIT, identifier reservation from the SEQ_NEXT_ID sequence and
 * session lookup. The constructor builds an OracleLateBinding and writes its OracleType back into
 * the caller's ConnectionInfo through the ref parameter. The text, blob and stored procedure
 * builders start from CreateCommand(), so those commands share the same LONG fetch setting.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using Melradex.Shared.DataConnection.DynamicDllBinding;
using Melradex.Shared.Log;
using Melradex.Shared.MelradexException;

namespace Melradex.Shared.DataConnection.Providers
{
    internal class OracleDatabase : Database
    {
        private OracleLateBinding _binding;

        public OracleDatabase(ref ConnectionInfo info)
        {
            _binding = new OracleLateBinding(info);
            info.OracleType = _binding.OracleType;
        }

        public override IDbCommand CreateCommand()
        {
            var cmd = new OracleCommand();
            // -1 makes the provider fetch the whole LONG or LONG RAW value with the row rather
            // than only an initial portion.
            cmd.InitialLONGFetchSize = -1;
            return cmd;
        }

        public override IDbCommand CreateCommand(string commandText, IDbConnection connection)
        {
            var cmd = CreateCommand();

            cmd.CommandText = commandText;
            cmd.Connection = connection;
            cmd.CommandType = CommandType.Text;

            return cmd;
        }

        public override IDbCommand CreateCommand(string commandText, IDbConnection connection, IDbTransaction transaction)
        {
            var cmd = CreateCommand();

            cmd.CommandText = commandText;
            cmd.Connection = connection;
            cmd.CommandType = CommandType.Text;
            cmd.Transaction = transaction;

            return cmd;
        }

        /// <summary>
        /// Copies the reader into tableName in batches of 50,000 rows, mapping each DataTable
        /// column to a destination column of the same name; the timeout is in seconds. The reader
        /// is disposed once copying ends, so the caller cannot use it afterwards.
        /// </summary>
        public override void BulkInsert(IDbConnection connection, DataTable table, string tableName, IDataReader reader)
        {
            using (var bulkCopy = new OracleBulkCopy((OracleConnection)connection))
            {
                bulkCopy.DestinationTableName = tableName;
                bulkCopy.BatchSize = 50000;
                bulkCopy.BulkCopyTimeout = 10000000;

                foreach (DataColumn col in table.Columns)
                {
                    bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                }

                using (reader)
                    bulkCopy.WriteToServer(reader);
            }
        }

        /// <summary>
        /// Locks one row by selecting it FOR UPDATE NOWAIT inside the caller's transaction, so the
        /// lock lasts until that transaction commits or rolls back. Entity and key column names are
        /// placed into the SQL text, while the key value is bound as :attrValue, with null sent as
        /// DBNull. The selected value is discarded; only the lock matters.
        /// </summary>
        public override void CreateLockCommand(string entityName, string attrValue, string primaryKeyColumn, IDbConnection connection, IDbTransaction transaction, ConnectionInfo info)
        {
            MELRADEXLogger.LogStartMethod();

            try
            {
                string sqlLock = "SELECT 9999999999 FROM " + entityName + " WHERE " + primaryKeyColumn + " = :attrValue" +
                " FOR UPDATE OF " + primaryKeyColumn + " NOWAIT ";

                using (IDbCommand cmdLock = CreateCommand(sqlLock, connection, transaction))
                {
                    var lockParam = cmdLock.CreateParameter();
                    lockParam.ParameterName = "attrValue";
                    lockParam.Value = (object)attrValue ?? DBNull.Value;
                    cmdLock.Parameters.Add(lockParam);

                    cmdLock.ExecuteScalar();
                }
            }
            catch (OracleException oee)
            {
                //locked table return ok - someone else is accessing the data
                if (oee != null && oee.Message.IndexOf("ORA-00054") >= 0)
                    MELRADEXLogger.Log(string.Format("entity -> {0} primaryKeyColumn -> {1} is already locked", entityName, attrValue), LogLevel.INFO, null);
                else
                {
                    // Any Oracle error other than ORA-00054 propagates. In that case, as with the
                    // catches below, LogEndMethod is not reached.
                    throw oee;
                }
            }
            catch (MelradexBaseException spe)
            {
                MELRADEXLogger.LogException("log message", spe);
                throw;
            }
            catch (Exception ex)
            {
                MELRADEXLogger.LogException(string.Format("Error in {0}, unknown exception thrown: {1}", ex.Message, MethodBase.GetCurrentMethod().Name), ex);
                throw ex;
            }

            // Reached after a successful lock and after the ORA-00054 case. That case returns
            // normally without this call holding the lock.
            MELRADEXLogger.LogEndMethod();
        }

        /// <summary>
        /// The connection is returned closed; CreateOpenConnection opens it.
        /// </summary>
        public override IDbConnection CreateConnection()
        {
            OracleConnection con = new OracleConnection
            {
                ConnectionString = this.ConnectionString
            };
            return con;
        }

        public override IDataAdapter CreateDataAdapter(IDbCommand command)
        {
            OracleDataAdapter adapter = new OracleDataAdapter
            {
                SelectCommand = (OracleCommand)command
            };
            return adapter;
        }

        public override IDbConnection CreateOpenConnection()
        {
            IDbConnection conn = CreateConnection();
            conn.Open();
            return conn;
        }

        /// <summary>
        /// ValueType is compared case-sensitively: only "number" maps to DbType.Int32 and only
        /// "string" maps to DbType.String. Any other value leaves the type to be inferred from
        /// Value. Size is not copied.
        /// </summary>
        public override IDataParameter CreateParameter(IParameter parameter)
        {
            IDataParameter param = new OracleParameter();
            param.ParameterName = parameter.Name;
            param.Direction = parameter.Direction;
            param.Value = parameter.Value;

            if (parameter.ValueType == "number")
            {
                param.DbType = DbType.Int32;
            }
            if (parameter.ValueType == "string")
            {
                param.DbType = DbType.String;
            }

            return param;
        }

        /// <summary>
        /// Parameters are added in the given order to a StoredProcedure command whose text is
        /// procName.
        /// </summary>
        public override IDbCommand CreateStoredProcCommand(string procName, IDbConnection connection, params IDataParameter[] procParams)
        {
            IDbCommand command = CreateCommand();
            command.CommandText = procName;
            command.Connection = connection;
            command.CommandType = CommandType.StoredProcedure;
            foreach (var param in procParams)
                command.Parameters.Add(param);
            return command;
        }

        public override IDbCommand CreateStoredProcCommand(string procName, IDbConnection connection, IDbTransaction transaction, params IDataParameter[] procParams)
        {
            IDbCommand command = CreateCommand();
            command.CommandText = procName;
            command.Connection = connection;
            command.CommandType = CommandType.StoredProcedure;
            command.Transaction = transaction;
            foreach (var param in procParams)
                command.Parameters.Add(param);
            return command;
        }

        public override IDbCommand CreateBlobCommand(string sql, IDbConnection connection, params IDataParameter[] procParams)
        {
            var cmd = CreateCommand();

            cmd.CommandText = sql;
            cmd.Connection = connection;
            cmd.CommandType = CommandType.Text;
            foreach (var param in procParams)
                cmd.Parameters.Add(param);

            return cmd;
        }

        public override IDbCommand CreateBlobCommand(string sql, IDbConnection connection, IDbTransaction transaction, params IDataParameter[] procParams)
        {
            var cmd = CreateCommand();

            cmd.CommandText = sql;
            cmd.Connection = connection;
            cmd.CommandType = CommandType.Text;
            cmd.Transaction = transaction;
            foreach (var param in procParams)
                cmd.Parameters.Add(param);

            return cmd;
        }

        /// <summary>
        /// Takes the next value from the SEQ_NEXT_ID sequence and returns 0 if the query yields no
        /// row.
        /// </summary>
        public override long GetNextId(IDbConnection connection, ref string sErr)
        {
            long retId = 0;

            string sql = "SELECT seq_next_id.NEXTVAL FROM dual";

            using (var command = CreateCommand(sql, connection))
            {
                var reader = command.ExecuteReader();
                if (reader != null)
                {
                    if (reader.Read())
                    {
                        retId = Convert.ToInt64(reader[0]);
                        reader.Dispose();
                    }
                }
            }
            return retId;
        }
        /// <summary>
        /// Reserves totalLock + 1 identifiers in one NEXTVAL by raising the sequence increment,
        /// then restores the increment to 1. For a last value of 100 and totalLock 4, it sets
        /// INCREMENT BY 5, NEXTVAL gives 105, and 101 is returned, leaving 101 to 105 to the
        /// caller. With totalLock 0 or less it behaves like the overload without it.
        /// </summary>
        public override long GetNextId(IDbConnection connection, ref string sErr, int totalLock)
        {
            string sql = string.Empty;
            if (totalLock > 0)
            {
                sql = "ALTER SEQUENCE SEQ_NEXT_ID INCREMENT BY " + (totalLock + 1);
                using (var command = CreateCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }

            string sqlSelect = "SELECT seq_next_id.NEXTVAL FROM dual";

            long retId = 0;
            using (var command = CreateCommand(sqlSelect, connection))
            {
                var reader = command.ExecuteReader();
                if (reader != null)
                {
                    if (reader.Read())
                    {
                        retId = Convert.ToInt64(reader[0]);
                        reader.Dispose();
                    }
                }
            }

            if (totalLock > 0)
            {
                sql = "ALTER SEQUENCE SEQ_NEXT_ID INCREMENT BY 1";
                using (var command = CreateCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                } 

                return (retId - totalLock);
            }

            return retId;
        }

        /// <summary>
        /// Reads the session's USERENV('SESSIONID') value on the given connection and returns 0
        /// when no row comes back. The reader is disposed by the using block.
        /// </summary>
        public override long GetSessionId(IDbConnection connection, IDbTransaction transaction, ref string sErr)
        {
            long spid = 0;

            string sessionQuery = "SELECT USERENV ('SESSIONID') FROM DUAL";

            using (var cmd = CreateCommand(sessionQuery, connection))
            using (var reader = cmd.ExecuteReader())
            {
                if (reader != null)
                {
                    if (reader.Read())
                    {
                        spid = Convert.ToInt64(reader[0]);
                    }
                }
            }

            return spid;
        }
    }
}
