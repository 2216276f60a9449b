/*
 * Unit tests for ConnectionInfo, Encryptor and Global that need no database. They pin how
 * credentials are decrypted, which fields count for equality, and how DBMS strings and flag
 * integers map to DatabaseType. They also check the connection string each DBMS gets, the length
 * and round trip of encrypted text, and the name-to-type dictionary.
 */
using Melradex.Shared.DataConnection.Encryption;
using Xunit;

namespace Melradex.Shared.DataConnection.Tests
{
    public class ConnectionInfoTests
    {
        /// <summary>
        /// Builds infos that differ only in DBMS, unit and project id, so each test can vary one of
        /// them against fixed server, database and credentials.
        /// </summary>
        private static ConnectionInfo Info(DatabaseType dbms, string unit = "", string projectId = "")
        {
            return new ConnectionInfo(ApplicationName.SPEL, dbms, "srv", "db", "usr", "pwd", unit: unit, projectid: projectId);
        }

        [Fact]
        public void Credentials_over_30_characters_are_decrypted_and_shorter_ones_kept()
        {
            // Encrypt yields 64 characters, above the 30-character threshold, so the user id is
            // decrypted. "plain-password" has 14 characters and is kept as given.
            var info = new ConnectionInfo(userId: Encryptor.Encrypt("engineer"), password: "plain-password");

            Assert.Equal("engineer", info.UserID);
            Assert.Equal("plain-password", info.Password);
        }

        [Fact]
        public void Equality_ignores_project_id_and_oracle_type_and_nothing_else()
        {
            // The two infos differ only in project id and, below, in OracleType, and the test
            // expects both ==, Equals(object) and GetHashCode to treat them as equal.
            ConnectionInfo left = Info(DatabaseType.MSS, projectId: "1");
            ConnectionInfo right = Info(DatabaseType.MSS, projectId: "2");
            right.OracleType = "O11";

            Assert.True(left == right);
            Assert.True(left.Equals((object)right));
            Assert.Equal(left.GetHashCode(), right.GetHashCode());

            // A different unit alone makes the infos unequal.
            Assert.True(left != Info(DatabaseType.MSS, unit: "U2"));
            Assert.True(left != null);
            // Comparing two null references must not throw, and a non-ConnectionInfo argument to
            // Equals must give false.
            Assert.True((ConnectionInfo)null == null);
            Assert.False(left.Equals("srv"));
        }

        /// <summary>
        /// A case-insensitive match is expected: "ora" and "Mss" still map. "OR" and "o10" both
        /// give ORACLE, "ora" gives ORA11, and an unknown code such as "db2" gives NONE.
        /// </summary>
        [Theory]
        [InlineData("ora", DatabaseType.ORA11)]
        [InlineData("OR", DatabaseType.ORACLE)]
        [InlineData("o10", DatabaseType.ORACLE)]
        [InlineData("Mss", DatabaseType.MSS)]
        [InlineData("odbc", DatabaseType.ODBC)]
        [InlineData("db2", DatabaseType.NONE)]
        public void Dbms_strings_convert_ignoring_case(string code, DatabaseType expected)
        {
            Assert.Equal(expected, ConnectionInfo.ConvertDbmsStringToType(code));
        }

        /// <summary>
        /// Only single values 1, 2, 4 and 8 map to a type. 3, the combination of MSS and ORACLE,
        /// gives NONE.
        /// </summary>
        [Theory]
        [InlineData(1, DatabaseType.MSS)]
        [InlineData(2, DatabaseType.ORACLE)]
        [InlineData(4, DatabaseType.ODBC)]
        [InlineData(8, DatabaseType.ORA11)]
        [InlineData(3, DatabaseType.NONE)]
        public void Dbms_integers_convert_single_flags_only(int code, DatabaseType expected)
        {
            Assert.Equal(expected, ConnectionInfo.ConvertDbmsIntegerToType(code));
        }

        /// <summary>
        /// The third value is what the instance method adds to the static one: a trailing space for
        /// both Oracle types, nothing otherwise. ORA12 gets an empty string from both.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MSS, "database=db;server=srv;UID=usr;PWD=pwd;MultipleActiveResultSets=true;Packet Size=16383", "")]
        [InlineData(DatabaseType.ODBC, "DSN=srv;UID=usr;PWD=pwd", "")]
        [InlineData(DatabaseType.ORACLE, "Data Source=srv;User Id=usr;Password=pwd", " ")]
        [InlineData(DatabaseType.ORA11, "Data Source=srv;User Id=usr;Password=pwd", " ")]
        [InlineData(DatabaseType.ORA12, "", "")]
        public void Connection_strings_follow_the_dbms(DatabaseType dbms, string expected, string instanceSuffix)
        {
            ConnectionInfo info = Info(dbms);

            Assert.Equal(expected + instanceSuffix, info.GetConnectionStringFromInfo());
            Assert.Equal(expected, ConnectionInfo.GetConnectionStringFromInfo(info));
        }
    }

    public class EncryptorAndGlobalTests
    {
        [Fact]
        public void Encrypt_gives_64_characters_that_decrypt_back()
        {
            // The test expects a fixed output length of 64 characters whatever the input, and a
            // Decrypt that gives back the original text.
            string encrypted = Encryptor.Encrypt("nextid secret");

            Assert.Equal(64, encrypted.Length);
            Assert.NotEqual("nextid secret", encrypted);
            Assert.Equal("nextid secret", Encryptor.Decrypt(encrypted));
        }

        [Fact]
        public void Encrypt_keeps_empty_and_too_long_strings_as_they_are()
        {
            // A 60-character input is returned unchanged by Encrypt, while a null input and an
            // empty Decrypt input both give string.Empty.
            string tooLong = new string('x', 60);

            Assert.Equal(tooLong, Encryptor.Encrypt(tooLong));
            Assert.Equal(string.Empty, Encryptor.Encrypt(null));
            Assert.Equal(string.Empty, Encryptor.Decrypt(""));
        }

        [Fact]
        public void Database_type_names_map_to_their_types()
        {
            var types = new Global().GetDatabaseTypeDictionary();

            Assert.Equal(DatabaseType.MSS, types["SQL SERVER"]);
            Assert.Equal(DatabaseType.ODBC, types["ODBCSQLSERVER"]);
            Assert.Equal(DatabaseType.ORA11, types["11GR2"]);
            Assert.Equal(DatabaseType.ORA12, types["12C"]);

            // Clearing the returned dictionary must not affect the one a new Global returns.
            types.Clear();
            Assert.Equal(DatabaseType.ORACLE, new Global().GetDatabaseTypeDictionary()["ORACLE"]);
        }
    }
}
