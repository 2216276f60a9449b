/*
 * Tests for DatabaseFactory and the provider objects it creates, run without opening a connection.
 * For each DatabaseType they check the connection type, the connection string and plain command
 * creation. They also check that NONE is logged and yields null, how the ODBC provider builds
 * stored procedure commands, and how the Oracle provider types its parameters.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using Melradex.Shared.DataConnection.Providers;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace Melradex.Shared.DataConnection.Tests
{
    public class DatabaseFactoryTests
    {
        /// <summary>
        /// Every test database uses the same server, database and credentials, so only the DBMS
        /// changes the result.
        /// </summary>
        private static Database Create(DatabaseType dbms)
        {
            return new DatabaseFactory().CreateDatabase(new ConnectionInfo(ApplicationName.MELRADEX, dbms, "srv", "db", "usr", "pwd"));
        }

        /// <summary>
        /// Parameters are named p0, p1, ... with their index as value. The count is what decides
        /// the SP_USER_NAME command text.
        /// </summary>
        private static StoredProcedureParameter[] Parameters(int count)
        {
            var parameters = new StoredProcedureParameter[count];
            for (int i = 0; i < count; i++)
            {
                parameters[i] = new StoredProcedureParameter { Name = "p" + i, Value = i };
            }
            return parameters;
        }

        /// <summary>
        /// The Oracle strings end in a space, matching the instance GetConnectionStringFromInfo
        /// rather than the static one.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MSS, typeof(SqlConnection), "database=db;server=srv;UID=usr;PWD=pwd;MultipleActiveResultSets=true;Packet Size=16383")]
        [InlineData(DatabaseType.ODBC, typeof(OdbcConnection), "DSN=srv;UID=usr;PWD=pwd")]
        [InlineData(DatabaseType.ORACLE, typeof(OracleConnection), "Data Source=srv;User Id=usr;Password=pwd ")]
        [InlineData(DatabaseType.ORA11, typeof(OracleConnection), "Data Source=srv;User Id=usr;Password=pwd ")]
        public void Creates_the_provider_of_the_dbms_with_its_connection_string(DatabaseType dbms, Type connectionType, string connectionString)
        {
            Database database = Create(dbms);

            Assert.Equal(connectionString, database.ConnectionString);
            using (IDbConnection connection = database.CreateConnection())
            {
                Assert.IsType(connectionType, connection);
            }
            // A command can be made with neither connection nor transaction, and it keeps the SQL
            // text as given.
            Assert.Equal("SELECT 1", database.CreateCommand("SELECT 1", null, null).CommandText);
        }

        [Fact]
        public void An_unset_dbms_is_logged_and_gives_null()
        {
            // TraceCapture collects the Trace output that MELRADEXLogger writes while the factory
            // handles the unset DBMS.
            using (var log = new TraceCapture())
            {
                Assert.Null(Create(DatabaseType.NONE));
                Assert.Contains("Error instantiating database db.", log.Text);
                Assert.Contains("Database connection info is not set", log.Text);
            }
        }

        [Fact]
        public void Odbc_calls_sp_user_name_with_five_parameters_and_other_procedures_by_name()
        {
            Database odbc = Create(DatabaseType.ODBC);
            // Each ODBC parameter is created by the provider itself from a
            // StoredProcedureParameter.
            Func<int, IDataParameter[]> parameters = count => Array.ConvertAll(Parameters(count), p => odbc.CreateParameter(p));
            // A typed null selects the overload that takes a transaction, so both overloads are
            // covered.
            IDbTransaction noTransaction = null;

            // Only SP_USER_NAME with exactly five parameters becomes the ODBC call escape with
            // five placeholders. With four parameters the name stays as given.
            Assert.Equal("{call SP_User_Name(?,?,?,?,?)}", odbc.CreateStoredProcCommand("SP_USER_NAME", null, parameters(5)).CommandText);
            Assert.Equal("{call SP_User_Name(?,?,?,?,?)}", odbc.CreateStoredProcCommand("SP_USER_NAME", null, noTransaction, parameters(5)).CommandText);
            Assert.Equal("SP_USER_NAME", odbc.CreateStoredProcCommand("SP_USER_NAME", null, parameters(4)).CommandText);
            // Any other procedure keeps its name as command text and still carries all five
            // parameters.
            IDbCommand other = odbc.CreateStoredProcCommand("SPL9", null, parameters(5));
            Assert.Equal("SPL9", other.CommandText);
            Assert.Equal(5, other.Parameters.Count);
            // A null parameter array is expected to throw ArgumentNullException rather than yield
            // a command without parameters.
            Assert.Throws<ArgumentNullException>(() => odbc.CreateStoredProcCommand("SPL9", null, noTransaction, null));
        }

        [Fact]
        public void Oracle_parameters_take_their_type_from_value_type_and_keep_the_direction()
        {
            Database oracle = Create(DatabaseType.ORACLE);

            // ValueType "number" is expected to give DbType.Int32 and "string" DbType.String,
            // while the direction and name pass through unchanged.
            IDataParameter number = oracle.CreateParameter(new StoredProcedureParameter { Name = "n", Value = 5, ValueType = "number", Direction = ParameterDirection.Output });
            IDataParameter text = oracle.CreateParameter(new StoredProcedureParameter { Name = "s", Value = "a", ValueType = "string", Direction = ParameterDirection.Input });

            Assert.Equal(DbType.Int32, number.DbType);
            Assert.Equal(ParameterDirection.Output, number.Direction);
            Assert.Equal(DbType.String, text.DbType);
            Assert.Equal("n", number.ParameterName);
        }
    }
}
