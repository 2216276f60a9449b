using System;
using System.Data;

namespace Melradex.Shared.DataConnection
{
    /// <summary>
    /// The different applications that connect to database
    /// </summary>
    public enum ApplicationName
    {
        /// <summary>
        /// Each member has an explicit number, so adding or reordering members never changes the
        /// integer an existing member converts to.
        /// </summary>
        NONE = 0,
        MELRADEX = 1,
        SPEL = 2,
        SPPID = 3
    }

    /// <summary>
    /// Members are distinct powers of two so they combine with |, e.g. ORACLE | ORA11 is 0x0A; NONE
    /// is the empty set, and HasFlag(NONE) is always true.
    /// </summary>
    [Flags]
    public enum DatabaseType
    {
        NONE = 0,
        /// <summary>
        /// Microsoft Sql server.
        /// </summary>
        MSS = 0x01,
        /// <summary>
        /// Oracle
        /// </summary>
        ORACLE = 0x02,
        /// <summary>
        /// Odbc based connection
        /// </summary>
        ODBC = 0x04,

        /// <summary>
        /// ORA11 and ORA12 continue the power-of-two sequence; a new member needs the next free bit
        /// (0x20, 0x40, ...) to stay combinable with the others.
        /// </summary>
        ORA11 = 0x08,

        ORA12 = 0x10
    }

    /// <summary>
    /// Provider agnostic parameter interface. Used to abstract across different providers.
    /// </summary>
    public interface IParameter
    {
        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>The direction.</value>
        ParameterDirection Direction { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        object Value { get; set; }

        /// <summary>
        /// Gets or sets the type of the value.
        /// </summary>
        /// <value>The type of the value.</value>
        string ValueType { get; set; }

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>The size.</value>
        int Size { get; set; }
    }

    /// <summary>
    /// Used to work with database using non-transaction based connection.
    /// </summary>
    public partial interface ISqlCommands
    {
        #region Properties

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        bool Connected { get; }

        /// <summary>
        /// Queries the specified SQL.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <returns></returns>
        DataTable Query(string sql);

        /// <summary>
        /// Returns the scalar result of the specified SQL.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <returns></returns>
        object Scalar(string sql);

        /// <summary>
        /// Runs the stored procedure.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        int RunStoredProcedure(StoredProcedureNames name, params StoredProcedureParameter[] parameters);

        /// <summary>
        /// Gets the next ID.
        /// </summary>
        long GetNextID(ref string sErr);
        /// <summary>
        /// Gets the last error.
        /// </summary>
        string LastError { get; }
        #endregion
    }

    /// <summary>
    /// Use for database transaction.
    /// </summary>
    public partial interface ITransactionSqlCommands
    {
        #region Properties

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        bool Connected { get; }
        #endregion

        #region Methods

        /// <summary>
        /// Begins the transaction.
        /// Starting a transaction disposes any earlier one.
        /// </summary>
        void BeginTransaction();

        /// <summary>
        /// Closes the connection.
        /// </summary>
        void CloseConnection();

        /// <summary>
        /// Commits this instance.
        /// </summary>
        void Commit();

        int InsertOrUpdate(string sql);

        /// <summary>
        /// Queries the specified SQL.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <returns></returns>
        DataTable Query(string sql);

        /// <summary>
        /// Rollbacks this instance.
        /// </summary>
        void Rollback();

        /// <summary>
        /// Runs the stored procedure.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        int RunStoredProcedure(StoredProcedureNames name, params StoredProcedureParameter[] parameters);

        /// <summary>
        /// Locks the specified entity name.
        /// </summary>
        /// <param name="entityName">Name of the entity.</param>
        /// <param name="attrValue">The attr value.</param>
        /// <param name="primaryKeyColumn">The primary key column.</param>
        void Lock(string entityName, string attrValue, string primaryKeyColumn);

        #endregion
    }

    /// <summary>
    /// No explicit values, so members number by position: SPL9 is 0 and SP_USER_NAME is 1.
    /// </summary>
    public enum StoredProcedureNames
    {
        SPL9,
        /// <summary>
        /// OdbcDatabase compares procedure names against this member's ToString() text, so renaming
        /// it changes which command text is built there.
        /// </summary>
        SP_USER_NAME
    }
}
