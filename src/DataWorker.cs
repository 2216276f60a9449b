/*
 * Base for data-access classes. It keeps two Database objects built by DatabaseFactory, one for
 * general work and one for next-id lookups, and exposes them to subclasses along with settable
 * connection and transaction slots.
 */
using Melradex.Shared.DataConnection.Providers;
using Melradex.Shared.Log;
using System;
using System.Data;

namespace Melradex.Shared.DataConnection
{
	public class DataWorker
	{
		private Database _database;

		private Database _nextIdDatabase;

		protected Database database { get { return _database; } }
		protected Database nextIdDatabase { get { return _nextIdDatabase; } }

		public IDbConnection Connection { get; set; }
		public IDbConnection GetNextIdconnection { get; set; }
		public IDbTransaction Transaction { get; set; }

		/// <summary>
		/// Failures are logged, not thrown, and the factory itself returns null on its own errors,
		/// so database may be null after a failed creation.
		/// </summary>
		protected void CreateDataWorker(ConnectionInfo info)
		{
			try
			{
				var dbFactory = new DatabaseFactory();
				_database = dbFactory.CreateDatabase(info);
			}
			catch (Exception ex)
			{
				MELRADEXLogger.LogException("", ex);
			}
		}
		/// <summary>
		/// Same pattern as CreateDataWorker, filling nextIdDatabase instead.
		/// </summary>
		protected void CreateNextIdDataWorker(ConnectionInfo info)
		{
			try
			{
				var dbFactory = new DatabaseFactory();
				_nextIdDatabase = dbFactory.CreateDatabase(info);
			}
			catch (Exception ex)
			{
				MELRADEXLogger.LogException("", ex);
			}
		}
	}
}
