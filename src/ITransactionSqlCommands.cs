using System.Data.Common;
using System.Data.SqlClient;

namespace Melradex.Shared.DataConnection
{
    /// <summary>
    /// Interface for executing sql commands within a transaction.
    /// </summary>
    public partial interface ITransactionSqlCommands
    {
    }
}
