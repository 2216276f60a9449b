/*
 * Picks a Database implementation for the DBMS in a ConnectionInfo, gives it the connection string
 * built from that info and returns it. On failure it logs the error and returns null.
 */
using Melradex.Shared.DataConnection.Providers;
using Melradex.Shared.Log;
using Melradex.Shared.MelradexException;
using System;

namespace Melradex.Shared.DataConnection
{
	public class DatabaseFactory
	{
		public Database CreateDatabase(ConnectionInfo connectionInfo)
		{
			try
			{
				Lazy<Database> dbWorker;
				// Lazy defers construction until Value is first read below, and OracleDatabase
				// receives connectionInfo by reference. An unset or unknown DBMS throws, which the
				// catch turns into a logged null result.
				switch (connectionInfo.DBMS)
				{
					case DatabaseType.MSS:
						dbWorker = new Lazy<Database>(() => new MssDatabase());
						break;
					case DatabaseType.ODBC:
						dbWorker = new Lazy<Database>(() => new OdbcDatabase());
						break;
					case DatabaseType.ORA11:
						dbWorker = new Lazy<Database>(() => new OracleDatabase(ref connectionInfo));
						break;
					case DatabaseType.ORACLE:
						dbWorker = new Lazy<Database>(() => new OracleDatabase(ref connectionInfo));
						break;
					default:
						throw new MelradexBaseException("Database connection info is not set");
				}

				// The first read of Value creates the instance and the next read returns that same
				// instance, so the returned object carries the connection string.
				dbWorker.Value.ConnectionString = connectionInfo.GetConnectionStringFromInfo();
				return dbWorker.Value;
			}
			catch (Exception ex)
			{
				MELRADEXLogger.LogException("Error instantiating database " + connectionInfo.Database + ". ", ex);
				return null;
			}
		}
	}
}
