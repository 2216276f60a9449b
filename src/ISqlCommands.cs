/*
 * Declares the command contract SqlExecuter implements: running an insert or update statement and
 * reserving a block of ids.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Melradex.Shared.DataConnection.Providers;

namespace Melradex.Shared.DataConnection
{
    /// <summary>
    /// Interface for executing sql commands.
    /// </summary>
    public partial interface ISqlCommands
    {
        int InsertOrUpdate(string sql);
        long GetNextID(ref string sErr, int totalLock);
    }
}
