/*
 * Holds the settings needed to reach one database (application, DBMS type, server, database,
 * credentials and plant/area/unit project identifiers) and turns them into a provider-specific
 * connection string. Credentials longer than 30 characters are decrypted once in the constructor,
 * so every later reader sees plain values. Equality and hashing use the same eleven fields and
 * leave out ProjectId and OracleType, so two instances that differ only there compare equal.
 * Static helpers map stored DBMS codes, given as text or integers, to DatabaseType.
 */
using Melradex.Shared.DataConnection.Encryption;
using System;

namespace Melradex.Shared.DataConnection
{
	public class ConnectionInfo : IEquatable<ConnectionInfo>
	{
		/// <summary>
		/// A user id or password longer than this is treated as encrypted text; one of 30
		/// characters or fewer is kept as given.
		/// </summary>
		private const int MAX_SIZE_OF_PASSWORD = 30;
		public ConnectionInfo(ApplicationName applicationName = ApplicationName.NONE, DatabaseType databaseType = DatabaseType.NONE, string server = "", string database = "", string userId = "", string password = "", string plant = "", string area = "", string unit = "", string username = "", string engprojid = "", string projectid = "")
		{
			Application = applicationName;
			DBMS = databaseType;
			Server = server;
			Database = database;
			Plant = plant;
			Area = area;
			Unit = unit;
			EngProjId = engprojid;

			// Neither userId nor password may be null, because their Length is read here. A
			// 31-character userId goes through Encryptor.Decrypt, while a 12-character one is
			// stored unchanged.
			if (userId.Length > MAX_SIZE_OF_PASSWORD)
			{
				userId = Encryptor.Decrypt(userId);
			}
			if (password.Length > MAX_SIZE_OF_PASSWORD)
			{
				password = Encryptor.Decrypt(password);
			}

			UserID = userId;
			Password = password;
			Username = username;
			ProjectId = projectid;
		}

		public ApplicationName Application { get; private set; }
		public string Area { get; private set; }
		public DatabaseType DBMS { get; private set; }
		public string Database { get; private set; }
		public string EngProjId { get; private set; }
		public string Password { get; private set; }
		public string Plant { get; private set; }
		public string Server { get; private set; }
		public string Unit { get; private set; }
		public string UserID { get; private set; }
		public string ProjectId { get; private set; }
		public string Username { get; private set; }
		public string OracleType { get; set; }

		public static DatabaseType ConvertDbmsStringToType(string dbmsString)
		{
			// Matching ignores case, so "o10" gives ORACLE. "ORA" maps to ORA11 while "OR" maps to
			// ORACLE, and any unknown code gives NONE. A null string throws on ToUpper.
			switch (dbmsString.ToUpper())
			{
				case "ORA":
					return DatabaseType.ORA11;
				case "OR":
				case "O10":
					return DatabaseType.ORACLE;
				case "MSS":
					return DatabaseType.MSS;
				case "ODBC":
					return DatabaseType.ODBC;
				default:
					return DatabaseType.NONE;
			}
		}
		public static DatabaseType ConvertDbmsIntegerToType(int dbmsInteger)
		{
			// Known codes are 0, 1, 2, 4 and 8; any other integer, such as 3, gives NONE.
			switch (dbmsInteger)
			{
				case 0:
					return DatabaseType.NONE;
				case 1:
					return DatabaseType.MSS;
				case 2:
					return DatabaseType.ORACLE;
				case 4:
					return DatabaseType.ODBC;
				case 8:
					return DatabaseType.ORA11;
				default:
					return DatabaseType.NONE;
			}
		}

		public static bool operator ==(ConnectionInfo left, ConnectionInfo right)
		{
			// Two null operands are equal, and a null with a non-null is not; otherwise the result
			// comes from Equals(ConnectionInfo).
			bool leftEquals = false;
			if (!ReferenceEquals(left, null))
				leftEquals = left.Equals(right);
			else if (ReferenceEquals(right, null))
				leftEquals = true;

			return leftEquals;
		}
		public static bool operator !=(ConnectionInfo left, ConnectionInfo right)
		{
			// Same test as operator ==, negated on return.
			bool leftEquals = false;
			if (!ReferenceEquals(left, null))
				leftEquals = left.Equals(right);
			else if (ReferenceEquals(right, null))
				leftEquals = true;

			return !leftEquals;
		}
		public bool Equals(ConnectionInfo other)
		{
			// Any exception raised during the comparison yields false rather than propagating.
			try
			{
				if (ReferenceEquals(other, null))
				{
					return false;
				}

				// Object.Equals treats two null strings as equal, so a field left unset on both
				// sides still matches.
				return Object.Equals(other.Application, Application)
					&& Object.Equals(other.Server, Server)
					&& Object.Equals(other.DBMS, DBMS)
					&& Object.Equals(other.UserID, UserID)
					&& Object.Equals(other.Password, Password)
					&& Object.Equals(other.Database, Database)
					&& Object.Equals(other.Area, Area)
					&& Object.Equals(other.Plant, Plant)
					&& Object.Equals(other.Username, Username)
					&& Object.Equals(other.EngProjId, EngProjId)
					&& Object.Equals(other.Unit, Unit);
			}
			catch
			{
				return false;
			}
		}
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			// Requires the exact runtime type, so an instance of a derived class never equals a
			// ConnectionInfo here.
			if (obj.GetType() != typeof(ConnectionInfo))
			{
				return false;
			}

			return Equals((ConnectionInfo)obj);
		}

		public string GetConnectionStringFromInfo()
		{
			string retVal = string.Empty;
			// Only the MSS form includes Database. ODBC uses Server as the DSN, and both Oracle
			// types produce the same Data Source string, ending with a space after the password.
			// Any other DBMS gives an empty string.
			switch (DBMS)
			{
				case DatabaseType.MSS:
					retVal = String.Format(
						@"database={0};server={1};UID={2};PWD={3};MultipleActiveResultSets=true;Packet Size=16383",
						Database,
						Server,
						UserID,
						Password);
					break;
				case DatabaseType.ODBC:
					retVal = String.Format(
						@"DSN={0};UID={1};PWD={2}",
						Server,
						UserID,
						Password);
					break;
				case DatabaseType.ORACLE:
					retVal = String.Format("Data Source={0};User Id={1};Password={2} ",
												Server,
												UserID,
												Password);
					break;
				case DatabaseType.ORA11:
					retVal = String.Format("Data Source={0};User Id={1};Password={2} ",
								Server,
								UserID,
								Password);
					break;

				// A combined MSS | ORACLE value falls through to default and also yields an empty
				// string.
				case DatabaseType.MSS | DatabaseType.ORACLE:

				default:
					// leave it an empty string
					break;
			}
			return retVal;
		}
		/// <summary>
		/// Static form of the same mapping for a given instance; info must not be null. Its Oracle
		/// strings have no trailing space after the password, unlike the instance method.
		/// </summary>
		public static string GetConnectionStringFromInfo(ConnectionInfo info)
		{
			string retVal = string.Empty;
			switch (info.DBMS)
			{
				case DatabaseType.MSS:
					retVal = String.Format(
						@"database={0};server={1};UID={2};PWD={3};MultipleActiveResultSets=true;Packet Size=16383",
						info.Database,
						info.Server,
						info.UserID,
						info.Password);
					break;
				case DatabaseType.ODBC:
					retVal = String.Format(
						@"DSN={0};UID={1};PWD={2}",
						info.Server,
						info.UserID,
						info.Password);
					break;
				case DatabaseType.ORACLE:
					retVal = String.Format("Data Source={0};User Id={1};Password={2}",
												info.Server,
												info.UserID,
												info.Password);
					break;
				case DatabaseType.ORA11:
					retVal = String.Format("Data Source={0};User Id={1};Password={2}",
								info.Server,
								info.UserID,
								info.Password);
					break;

				case DatabaseType.MSS | DatabaseType.ORACLE:

				default:
					// leave it an empty string
					break;
			}
			return retVal;
		}

		public override int GetHashCode()
		{
			// Folds the fields used by Equals with multiply-by-397-and-XOR, with null strings
			// counting as 0, so equal instances get equal hashes.
			return
				(((((((((Application.GetHashCode() * 397
				^ (Server != null ? Server.GetHashCode() : 0)) * 397
				^ DBMS.GetHashCode()) * 397
				^ (UserID != null ? UserID.GetHashCode() : 0)) * 397
				^ (Password != null ? Password.GetHashCode() : 0)) * 397
				^ (Database != null ? Database.GetHashCode() : 0)) * 397
				^ (Area != null ? Area.GetHashCode() : 0)) * 397
				^ (Plant != null ? Plant.GetHashCode() : 0)) * 397
				^ (Username != null ? Username.GetHashCode() : 0)) * 397
				^ (EngProjId != null ? EngProjId.GetHashCode() : 0)) * 397
				^ (Unit != null ? Unit.GetHashCode() : 0);
		}
	}
}
