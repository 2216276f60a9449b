using System.Data.Common;
using System.Data.SqlClient;

namespace Melradex.Shared.DataConnection
{
    /// <summary>
    /// Interface for executing sql commands within a transaction.
    /// </summary>
    public interface ITransactionSqlCommands
    {
        /// <summary>
        /// Starting a transaction disposes any earlier one.
        /// </summary>
        void BeginTransaction();
        void Commit();
        void Rollback();
    }
}
