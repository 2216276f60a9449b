/*
 * Implements the shared Database operations over System.Data.Odbc, casting the incoming
 * IDbConnection and IDbTransaction to their Odbc types wherever a command is built. BulkInsert
 * streams the reader into a tab-delimited temporary file and loads it with one LOAD TABLE
 * statement. If that file cannot be written before any row is consumed, it falls back to
 * parameterised INSERTs. GetNextId reserves identifiers from a one-row SEQ_NEXT_ID table by
 * incrementing and reading it inside a serializable transaction. Stored procedure calls for
 * SP_USER_NAME are rewritten into ODBC call escape syntax.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Text;
using Melradex.Shared.Log;

namespace Melradex.Shared.DataConnection.Providers
{
    internal class OdbcDatabase : Database
    {

        /// <summary>
        /// Returns a bare command; the overloads below fill in text, connection, type and
        /// transaction.
        /// </summary>
        public override IDbCommand CreateCommand()
        {
            return new OdbcCommand();
        }

        public override void BulkInsert(IDbConnection connection, DataTable table, string tableName, IDataReader reader)
        {
            // The file sits in the TEMP folder and is named after the table, for example
            // ORDERS.bin for table ORDERS.
            string path = Environment.GetEnvironmentVariable("TEMP") + "\\" + tableName + ".bin";
            // Rows read from the forward-only reader cannot be read again by the row-by-row insert.
            bool rowsRead = false;
            try
            {
                using (FileStream fsTarget = File.Create(path))
                {
                    using (StreamWriter sw = new StreamWriter(fsTarget))
                    {
                        // Each reader row becomes one line holding the value of every DataTable
                        // column, looked up in the reader by column name and followed by a tab. A
                        // DBNull value appends nothing but still gets its tab, which keeps later
                        // values in their columns.
                        while (reader.Read())
                        {
                            rowsRead = true;
                            StringBuilder sb = new StringBuilder();
                            foreach (DataColumn col in table.Columns)
                            {
                                string c = col.ColumnName;
                                object val = reader[c];

                                if (val != null)
                                {
                                    // Any column named CHG_DATE, in any letter case, is written as
                                    // an empty field.
                                    if (c.ToUpper() == "CHG_DATE") val = null;
                                    sb.Append(val);
                                    sb.Append('\t');
                                }
                            }

                            // Line breaks inside values are removed because each line of the file
                            // must hold exactly one row.
                            sb.Replace("\n", string.Empty);
                            sb.Replace("\r", string.Empty);

                            sw.WriteLine(sb.ToString());
                        }

                    }
                }

                // The column list follows DataTable column order, matching the field order written
                // to the file. For columns A and B it reads LOAD TABLE T (A,B), followed by the
                // FROM clause.
                var loadTableSql = new StringBuilder("LOAD TABLE " + tableName + " (");

                foreach (DataColumn col in table.Columns)
                {
                    loadTableSql.Append(col.ColumnName);
                    loadTableSql.Append(',');
                }
                loadTableSql = loadTableSql.Remove(loadTableSql.Length - 1, 1);
                loadTableSql.Append(')');

                // The file path is embedded in the statement text, and tab (\x09) is given as the
                // field delimiter to match the lines written above.
                var sqlQuery = string.Format(" FROM '{0}' DELIMITED BY '\\x09' QUOTES OFF CHECK CONSTRAINTS OFF COMPUTES OFF", path);
                loadTableSql.Append(sqlQuery);

                using (var command = (OdbcCommand)this.CreateCommand())
                {
                    command.CommandText = loadTableSql.ToString();
                    command.Connection = (OdbcConnection)connection;
                    command.CommandType = CommandType.Text;

                    // A load that reports zero rows affected is treated as a failure, and the
                    // exception is logged and rethrown by the general catch below.
                    if (command.ExecuteNonQuery() <= 0)
                    {
                        throw new Exception("Cannot insert");
                    }
                }
            }
            catch (IOException) when (!rowsRead)
            {
                // Only an IOException raised before the first reader.Read() returned true reaches
                // this fallback, so the reader still holds every row. An IOException after that,
                // like any other exception, is logged and rethrown.
                InsertRowByRow(connection, table, tableName, reader);
            }
            catch (Exception ex)
            {
                MELRADEXLogger.LogException("bulk", ex);
                throw;
            }
            finally
            {
                // The temporary file is removed whether the load succeeded, fell back or failed.
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// Inserts each remaining reader row with its own command. The statement text is built
        /// once, on the first row, and reused for later rows. With no rows, nothing is executed.
        /// </summary>
        private void InsertRowByRow(IDbConnection connection, DataTable table, string tableName, IDataReader reader)
        {
            try
            {
                bool isCreate = true;
                string sqlQuery = string.Empty;
                while (reader.Read())
                {
                    #region Build query

                    if (isCreate)
                    {
                        // Builds one positional ? placeholder per column. For columns A and B the
                        // text is INSERT INTO T ( A ,B  ) VALUES ( ? ,?  ).
                        StringBuilder sql = new StringBuilder();
                        sql.Append("INSERT INTO ");
                        sql.Append(tableName);
                        sql.Append(" ( ");

                        foreach (DataColumn col in table.Columns)
                        {
                            string c = col.ColumnName;
                            sql.Append(c);
                            sql.Append(" ,");
                        }

                        sql.Remove(sql.Length - 1, 1);
                        sql.Append(" ) VALUES ( ");

                        for (int i = 0; i < table.Columns.Count; i++)
                        {
                            sql.Append("?");
                            sql.Append(" ,");
                        }
                        sql.Remove(sql.Length - 1, 1);
                        sql.Append(" )");

                        isCreate = false;
                        sqlQuery = sql.ToString();
                    }
                    #endregion

                    using (var command = (OdbcCommand)this.CreateCommand())
                    {
                        #region Build parameters
                        // Parameters are added in DataTable column order because the ODBC provider
                        // binds ? markers by position, not by name.
                        foreach (DataColumn col in table.Columns)
                        {
                            string c = col.ColumnName;

                            object val = reader[c];
                            var parameter = command.CreateParameter();
                            parameter.ParameterName = c;
                            parameter.Value = val;
                            // DateTime values get OdbcType.DateTime explicitly; other values keep
                            // the type the provider infers from the value.
                            if (val is DateTime)
                            {
                                parameter.OdbcType = OdbcType.DateTime;
                            }

                            command.Parameters.Add(parameter);
                        }
                        #endregion

                        command.CommandText = sqlQuery;
                        command.Connection = (OdbcConnection)connection;
                        command.CommandType = CommandType.Text;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the same bulk tag and rethrown. Rows already inserted
                // are not undone here.
                MELRADEXLogger.LogException("bulk", ex);
                throw;
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if the connection is not an OdbcConnection.
        /// </summary>
        public override IDbCommand CreateCommand(string commandText, IDbConnection connection)
        {
            var cmd = (OdbcCommand)CreateCommand();

            cmd.CommandText = commandText;
            cmd.Connection = (OdbcConnection)connection;
            cmd.CommandType = CommandType.Text;

            return cmd;
        }

        public override IDbCommand CreateCommand(string commandText, IDbConnection connection, IDbTransaction transaction)
        {
            var cmd = (OdbcCommand)CreateCommand();

            cmd.CommandText = commandText;
            cmd.Connection = (OdbcConnection)connection;
            cmd.CommandType = CommandType.Text;
            cmd.Transaction = (OdbcTransaction)transaction;
            return cmd;
        }


        public override void CreateLockCommand(string entityName, string attrValue, string primaryKeyColumn, IDbConnection connection, IDbTransaction transaction, ConnectionInfo info)
        {
        }
        public override long GetSessionId(IDbConnection connection, IDbTransaction transaction, ref string sErr)
        {
            return 0;
        }


        public override IDbConnection CreateConnection()
        {
            return new OdbcConnection(ConnectionString);
        }

        public override IDataAdapter CreateDataAdapter(IDbCommand command)
        {
            return new OdbcDataAdapter { SelectCommand = (OdbcCommand)command };
        }

        public override IDbConnection CreateOpenConnection()
        {
            var con = (OdbcConnection)CreateConnection();
            con.Open();
            return con;
        }


        /// <summary>
        /// Copies only Name and Value. Direction, ValueType and Size are not applied, so the
        /// parameter keeps the provider's default input direction.
        /// </summary>
        public override IDataParameter CreateParameter(IParameter parameter)
        {
            return new OdbcParameter(parameter.Name, parameter.Value);
        }

        public override IDbCommand CreateStoredProcCommand(string procName, IDbConnection connection, params IDataParameter[] procParams)
        {
            var cmd = (OdbcCommand)CreateCommand();

            // Only SP_USER_NAME with exactly five parameters becomes the ODBC call escape {call
            // SP_User_Name(?,?,?,?,?)}. Any other name, or a different parameter count, is sent as
            // the bare procedure name.
            if ((procName == StoredProcedureNames.SP_USER_NAME.ToString()) && (procParams != null && procParams.Length == 5))
            {
                cmd.CommandText = "{call SP_User_Name(?,?,?,?,?)}";
            }
            else
            {
                cmd.CommandText = procName;
            }

            cmd.Connection = (OdbcConnection)connection;
            cmd.CommandType = CommandType.StoredProcedure;
            foreach (var param in procParams)
                cmd.Parameters.Add(param);

            return cmd;
        }

        public override IDbCommand CreateStoredProcCommand(string procName, IDbConnection connection, IDbTransaction transaction, params IDataParameter[] procParams)
        {
            // A null parameter array is rejected with ArgumentNullException before any command is
            // created.
            if (procParams != null)
            {
                var cmd = (OdbcCommand)CreateCommand();

                if ((procName == StoredProcedureNames.SP_USER_NAME.ToString()) && procParams.Length == 5)
                {
                    cmd.CommandText = "{call SP_User_Name(?,?,?,?,?)}";
                }
                else
                {
                    cmd.CommandText = procName;
                }

                cmd.Connection = (OdbcConnection)connection;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Transaction = (OdbcTransaction)transaction;
                foreach (var param in procParams)
                    cmd.Parameters.Add(param);

                return cmd;
            }

            throw new ArgumentNullException();
        }

        /// <summary>
        /// Builds a text command and adds the supplied parameters in the given order.
        /// </summary>
        public override IDbCommand CreateBlobCommand(string sql, IDbConnection connection, params IDataParameter[] procParams)
        {
            var cmd = (OdbcCommand)CreateCommand();

            cmd.CommandText = sql;
            cmd.Connection = (OdbcConnection)connection;
            cmd.CommandType = CommandType.Text;
            foreach (var param in procParams)
                cmd.Parameters.Add(param);

            return cmd;
        }

        public override IDbCommand CreateBlobCommand(string sql, IDbConnection connection, IDbTransaction transaction, params IDataParameter[] procParams)
        {
            var cmd = (OdbcCommand)CreateCommand();

            cmd.CommandText = sql;
            cmd.Connection = (OdbcConnection)connection;
            cmd.CommandType = CommandType.Text;
            cmd.Transaction = (OdbcTransaction)transaction;
            foreach (var param in procParams)
                cmd.Parameters.Add(param);

            return cmd;
        }


        /// <summary>
        /// Increments the counter first and reads it second inside the same transaction, so the
        /// value returned is the new one: NEXT_ID 100 becomes 101, and 101 is returned. If no row
        /// was updated, 0 is returned and the transaction is disposed without a commit, which rolls
        /// it back.
        /// </summary>
        public override long GetNextId(IDbConnection connection, ref string sErr)
        {
            long retId = 0;
            var sqlSelect = "SELECT NEXT_ID FROM SEQ_NEXT_ID";
            var sqlUpdate = "update SEQ_NEXT_ID set NEXT_ID = (select NEXT_ID from SEQ_NEXT_ID)+1";

            // One serializable transaction: a session reserving at the same time fails instead of
            // reading the same value.
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var command = CreateCommand(sqlUpdate, connection, transaction))
                {
                    int affected = command.ExecuteNonQuery();
                    if (affected == 0)
                        return affected;
                }

                using (var command = CreateCommand(sqlSelect, connection, transaction))
                {
                    var reader = command.ExecuteReader();
                    if (reader != null && reader.Read())
                    {
                        retId = Convert.ToInt64(reader[0]);
                        reader.Dispose();
                    }
                }

                transaction.Commit();
            }
            return retId;
        }
        /// <summary>
        /// Reserves a block of totalLock + 1 identifiers and returns the first. For NEXT_ID 100 and
        /// totalLock 4, the row is updated to 105 and 101 is returned, leaving 101 to 105 to the
        /// caller. totalLock is appended to the SQL text as a number.
        /// </summary>
        public override long GetNextId(IDbConnection connection, ref string sErr, int totalLock)
        {
            long retId = 0;
            var sqlSelect = "SELECT NEXT_ID FROM SEQ_NEXT_ID";
            var sqlUpdate = "update SEQ_NEXT_ID set NEXT_ID = (select NEXT_ID from SEQ_NEXT_ID)+1 + " + totalLock.ToString();

            // One serializable transaction: a session reserving at the same time fails instead of
            // reading the same value.
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var command = CreateCommand(sqlUpdate, connection, transaction))
                {
                    int affected = command.ExecuteNonQuery();
                    if (affected == 0)
                        return affected;
                }

                using (var command = CreateCommand(sqlSelect, connection, transaction))
                {
                    var reader = command.ExecuteReader();
                    if (reader != null && reader.Read())
                    {
                        retId = Convert.ToInt64(reader[0]) - totalLock;
                        reader.Dispose();
                    }
                }

                transaction.Commit();
            }
            return retId;
        }
    }
}
