// Stand-in for the common helpers of the CydemexPS server libraries: encryption per user,
// password generation, deep copies, and DbCoreConnection, where PostgreSQL (through Npgsql)
// stands in for SQL Server and T-SQL's "exec NAME" runs as "select * from NAME()".
using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using Npgsql;

namespace Cydemex.CydemexPS.Server.Common
{
    /// <summary>
    /// Reversible encryption bound to the current user.
    /// </summary>
    public class EncryptionHelper
    {
        private static readonly EncryptionHelper instance = new EncryptionHelper();

        public static EncryptionHelper GetEncryptionHelper()
        {
            return instance;
        }

        public string EnCrypt(string text)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text ?? ""), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public string DeCrypt(string text)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }

    public static class uCommonFunctions
    {
        private const string Characters = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public static string GeneratePassword(int length)
        {
            byte[] random = new byte[length];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                generator.GetBytes(random);
            StringBuilder password = new StringBuilder(length);
            foreach (byte b in random)
                password.Append(Characters[b % Characters.Length]);
            return password.ToString();
        }
    }
}

namespace Cydemex.CydemexPS.Server.Configuration.Utilities
{
    public static class SerializeUtilities
    {
        /// <summary>
        /// A deep copy through binary serialization.
        /// </summary>
        public static T Copy<T>(T source)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}

namespace Cydemex.CydemexPS.Server.DbCore
{
    public class DbCoreConnection : IDisposable
    {
        private readonly NpgsqlConnection connection;

        public DbCoreConnection(string server, string database, string user, string password)
            : this(server, database, user, password, 15)
        {
        }

        public DbCoreConnection(string server, string database, string user, string password, int timeoutSeconds)
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.Host = server;
            builder.Database = database;
            builder.Username = user;
            builder.Password = password;
            builder.Timeout = timeoutSeconds;
            builder.Pooling = false;
            // The timeout is for connecting, as with SQL Server, not for Npgsql's loading of types.
            builder.ServerCompatibilityMode = ServerCompatibilityMode.NoTypeLoading;
            connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
        }

        public void Fill(string sql, DataTable table)
        {
            if (sql.StartsWith("exec ", StringComparison.OrdinalIgnoreCase))
                sql = "select * from " + sql.Substring(5).Trim() + "()";
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(sql, connection))
                adapter.Fill(table);
        }

        /// <summary>
        /// Runs a statement with its values as parameters @p0, @p1, ... and gives the first
        /// column of the first row.
        /// </summary>
        internal object Execute(string sql, params object[] values)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
