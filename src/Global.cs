using System.Collections.Generic;
using System.Data.SqlClient;
using Melradex.Shared.DataConnection.Providers;

namespace Melradex.Shared.DataConnection
{
    /// <summary>
    /// Provides constants, methods and properties to the data connection library.
    /// </summary>
    public class Global
    {
        /// <summary>
        /// Maps database type names to their database type.
        /// </summary>
        public Dictionary<string, DatabaseType> GetDatabaseTypeDictionary()
        {
            // Keys are upper case and the lookup is case-sensitive, so callers must upper-case the
            // name first. Several spellings map to one type.
            Dictionary<string, DatabaseType> sDatabaseType = new Dictionary<string, DatabaseType>
            {
                { "SQLSERVER", DatabaseType.MSS},
                { "SQL SERVER", DatabaseType.MSS},
                { "MSSQLSERVER", DatabaseType.MSS},
                { "MICROSOFT SQL SERVER", DatabaseType.MSS},
                { "ODBCSQLSERVER", DatabaseType.ODBC},
                { "ORACLE", DatabaseType.ORACLE},
                { "11G", DatabaseType.ORA11},
                { "11GR2", DatabaseType.ORA11},
                { "12C", DatabaseType.ORA12},
                { "12CR1", DatabaseType.ORA12},
                { "12CR2", DatabaseType.ORA12}
            };

            // A new dictionary is built on each call, so a caller may change it without affecting
            // other callers.
            return sDatabaseType;
        }
    }
}
