/*
 * STAND-IN for the Jet COM objects that Mono cannot activate: ADOX.Catalog (Create a new database)
 * and DAO.DBEngine (CreateDatabase, CompactDatabase). New databases are SQLite files, as the
 * OleDb stand-in beside this file reads them. Call sites reach these through
 * JetEngine.TypeFromProgID and JetEngine.Release in place of Type.GetTypeFromProgID and
 * Marshal.FinalReleaseComObject.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public static class JetEngine
    {
        public static Type TypeFromProgID(string progId, bool throwOnError)
        {
            if (string.Equals(progId, "ADOX.Catalog", StringComparison.OrdinalIgnoreCase)) return typeof(ADOX.Catalog);
            if (progId != null && progId.StartsWith("DAO.DBEngine", StringComparison.OrdinalIgnoreCase)) return typeof(DAO.DBEngine);
            return Type.GetTypeFromProgID(progId, throwOnError);
        }

        public static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
            else (value as IDisposable)?.Dispose();
        }

        internal static bool IsDatabase(string path)
        {
            var header = new byte[16];
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return stream.Read(header, 0, 16) == 16 && Encoding.ASCII.GetString(header) == "SQLite format 3\0";
        }

        internal static void Create(string path)
        {
            if (File.Exists(path)) throw new COMException("Database already exists.", unchecked((int)0x80040E14));
            using (var connection = new SqliteConnection("Data Source=" + path + ";Version=3;Pooling=False;"))
            {
                connection.Open();
                // Setting the application id writes the file header, so the new file is a database at once.
                using (var command = connection.CreateCommand()) { command.CommandText = "PRAGMA application_id=1245073456;"; command.ExecuteNonQuery(); }
            }
        }

        internal static void Compact(string source, string destination)
        {
            if (File.Exists(destination)) throw new COMException("Database already exists.", unchecked((int)0x800A0C4C));
            if (!File.Exists(source) || !IsDatabase(source)) throw new COMException("Could not find file '" + source + "'.", unchecked((int)0x800A0BDC));
            using (var connection = new SqliteConnection("Data Source=" + source + ";Version=3;Pooling=False;"))
            {
                connection.Open();
                using (var command = connection.CreateCommand()) { command.CommandText = "VACUUM INTO '" + destination.Replace("'", "''") + "';"; command.ExecuteNonQuery(); }
            }
        }

        internal static string DataSource(string connectionString)
        {
            var builder = new Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
            object value;
            return builder.TryGetValue("Data Source", out value) ? Convert.ToString(value) : connectionString;
        }
    }
}

namespace ADOX
{
    public sealed class Catalog : IDisposable
    {
        public OleDbConnection ActiveConnection { get; private set; }
        public void Create(string connectionString)
        {
            JetEngine.Create(JetEngine.DataSource(connectionString));
            ActiveConnection = new OleDbConnection(connectionString);
            ActiveConnection.Open();
        }
        public void Dispose() { ActiveConnection?.Dispose(); }
    }
}

namespace DAO
{
    public sealed class DBEngine
    {
        /// <summary>
        /// This stub ignores locale and options, which real DAO applies as the collating order and
        /// the database format or encryption. The returned Database holds no connection.
        /// </summary>
        public Database CreateDatabase(string path, string locale, object options) { JetEngine.Create(path); return new Database(); }
        public void CompactDatabase(string source, string destination) { JetEngine.Compact(source, destination); }
    }

    /// <summary>
    /// Close does nothing in this stub, whereas DAO's Database.Close closes the open database.
    /// </summary>
    public sealed class Database { public void Close() { } }
}
