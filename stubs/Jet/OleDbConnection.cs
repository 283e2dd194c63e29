/*
 * STAND-IN for the Jet OLE DB provider under Mono: System.Data.OleDb connection, transaction and
 * error types over a SQLite file (Mono.Data.Sqlite). Compiled from source into each part that
 * opens databases; the source types take the place of System.Data's (warning CS0436).
 * The Jet database password is not stored: SQLite files carry none, so any password opens them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : DbConnection
    {
        private string connectionString = "";
        private string dataSource = "";
        internal SqliteConnection Inner;
        internal OleDbTransaction Current;

        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? "";
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                object source;
                dataSource = builder.TryGetValue("Data Source", out source) ? Convert.ToString(source, CultureInfo.InvariantCulture) : "";
                ReadOnly = builder.TryGetValue("Mode", out source) && Convert.ToString(source, CultureInfo.InvariantCulture).Trim().Equals("Read", StringComparison.OrdinalIgnoreCase);
            }
        }
        private bool ReadOnly;
        public override string Database { get { return ""; } }
        public override string DataSource { get { return dataSource; } }
        /// <summary>
        /// Returns a fixed version string even while the connection is closed, whereas the real
        /// class reads the version from the provider and throws when the connection is closed.
        /// </summary>
        public override string ServerVersion { get { return "04.00.0000"; } }
        public override ConnectionState State { get { return Inner == null ? ConnectionState.Closed : ConnectionState.Open; } }
        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }

        public override void Open()
        {
            if (Inner != null) throw new InvalidOperationException("The connection is already open.");
            if (!File.Exists(dataSource)) throw new OleDbException("Could not find file '" + dataSource + "'.", -3044);
            if (!JetEngine.IsDatabase(dataSource)) throw new OleDbException("Unrecognized database format '" + dataSource + "'.", -3343);
            // Any Provider keyword is ignored here, whereas the real class rejects a connection
            // string that names no provider.
            var inner = new SqliteConnection("Data Source=" + dataSource + ";Version=3;Pooling=False;Read Only=" + (ReadOnly ? "True" : "False") + ";");
            try { inner.Open(); }
            catch (SqliteException ex) { inner.Dispose(); throw OleDbException.From(ex); }
            using (var pragma = inner.CreateCommand()) { pragma.CommandText = "PRAGMA busy_timeout=5000;"; pragma.ExecuteNonQuery(); }
            Inner = inner;
        }

        public override void Close()
        {
            if (Inner == null) return;
            Current = null;
            Inner.Dispose();
            Inner = null;
        }

        protected override void Dispose(bool disposing) { if (disposing) Close(); base.Dispose(disposing); }

        public new OleDbTransaction BeginTransaction() { return BeginTransaction(IsolationLevel.ReadCommitted); }
        public new OleDbTransaction BeginTransaction(IsolationLevel level) { return (OleDbTransaction)BeginDbTransaction(level); }
        /// <summary>
        /// The requested isolation level is ignored and every transaction reports ReadCommitted,
        /// whereas the real class passes the level on to the provider.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (Inner == null) throw new InvalidOperationException("The connection is closed.");
            if (Current != null) throw new InvalidOperationException("OleDbConnection does not support parallel transactions.");
            Current = new OleDbTransaction(this, Inner.BeginTransaction());
            return Current;
        }
        public new OleDbCommand CreateCommand() { return new OleDbCommand { Connection = this }; }
        protected override DbCommand CreateDbCommand() { return CreateCommand(); }

        /// <summary>Connections are not pooled here, so there is nothing to release.</summary>
        public static void ReleaseObjectPool() { }

        /// <summary>The Tables, Columns, Indexes and Foreign_Keys rowsets, with the restrictions the OLE DB provider takes.</summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            if (Inner == null) throw new InvalidOperationException("The connection is closed.");
            Func<int, string> restriction = i => restrictions != null && restrictions.Length > i && restrictions[i] != null && restrictions[i] != DBNull.Value ? Convert.ToString(restrictions[i], CultureInfo.InvariantCulture) : null;
            var tables = Query("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%' ORDER BY name").Select(r => (string)r[0]).ToList();
            var result = new DataTable(schema.ToString());
            if (schema == OleDbSchemaGuid.Tables)
            {
                // Only four columns are filled, with catalog and schema left null, and SQLite
                // views are not listed. The real Tables rowset also carries columns such as
                // TABLE_GUID, DESCRIPTION and the creation and modification dates, and lists saved
                // queries as VIEW.
                foreach (var name in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" }) result.Columns.Add(name);
                foreach (var table in tables)
                {
                    var type = table.StartsWith("MSys", StringComparison.OrdinalIgnoreCase) ? "SYSTEM TABLE" : "TABLE";
                    if (Matches(restriction(2), table) && Matches(restriction(3), type)) result.Rows.Add(null, null, table, type);
                }
            }
            else if (schema == OleDbSchemaGuid.Columns)
            {
                result.Columns.Add("TABLE_NAME"); result.Columns.Add("COLUMN_NAME"); result.Columns.Add("ORDINAL_POSITION", typeof(long));
                result.Columns.Add("COLUMN_HASDEFAULT", typeof(bool)); result.Columns.Add("COLUMN_DEFAULT"); result.Columns.Add("IS_NULLABLE", typeof(bool));
                result.Columns.Add("DATA_TYPE", typeof(int)); result.Columns.Add("CHARACTER_MAXIMUM_LENGTH", typeof(long));
                foreach (var table in tables.Where(t => Matches(restriction(2), t)))
                    foreach (var column in Query("PRAGMA table_info(" + Quote(table) + ")"))
                    {
                        int size; var type = JetSql.TypeOf(Convert.ToString(column[2], CultureInfo.InvariantCulture), out size);
                        if (!Matches(restriction(3), (string)column[1])) continue;
                        result.Rows.Add(table, column[1], Convert.ToInt64(column[0]) + 1, column[4] != DBNull.Value, column[4] == DBNull.Value ? null : column[4], Convert.ToInt64(column[3]) == 0 && Convert.ToInt64(column[5]) == 0, JetSql.SchemaCode(type), type == OleDbType.WChar ? (object)(long)size : type == OleDbType.LongVarWChar ? 0L : (object)DBNull.Value);
                    }
            }
            else if (schema == OleDbSchemaGuid.Indexes)
            {
                result.Columns.Add("TABLE_NAME"); result.Columns.Add("INDEX_NAME"); result.Columns.Add("PRIMARY_KEY", typeof(bool)); result.Columns.Add("UNIQUE", typeof(bool));
                result.Columns.Add("NULLS", typeof(int)); result.Columns.Add("ORDINAL_POSITION", typeof(long)); result.Columns.Add("COLUMN_NAME"); result.Columns.Add("COLLATION", typeof(short));
                foreach (var table in tables.Where(t => Matches(restriction(4), t)))
                {
                    var primary = Query("PRAGMA table_info(" + Quote(table) + ")").Where(c => Convert.ToInt64(c[5]) > 0).OrderBy(c => Convert.ToInt64(c[5])).Select(c => (string)c[1]).ToList();
                    var primaryIndexed = false;
                    foreach (var index in Query("PRAGMA index_list(" + Quote(table) + ")"))
                    {
                        var name = (string)index[1]; var origin = Convert.ToString(index[3]);
                        var columns = Query("PRAGMA index_info(" + Quote(name) + ")").Select(c => (string)c[2]).ToList();
                        var isPrimary = origin == "pk";
                        if (isPrimary) { primaryIndexed = true; name = "PrimaryKey"; }
                        if (!Matches(restriction(2), name)) continue;
                        for (int i = 0; i < columns.Count; i++) result.Rows.Add(table, name, isPrimary, Convert.ToInt64(index[2]) != 0, isPrimary ? 1 : 0, (long)(i + 1), columns[i], (short)1);
                    }
                    // An INTEGER PRIMARY KEY is the row id and has no index of its own in SQLite.
                    if (!primaryIndexed && primary.Count > 0 && Matches(restriction(2), "PrimaryKey"))
                        for (int i = 0; i < primary.Count; i++) result.Rows.Add(table, "PrimaryKey", true, true, 1, (long)(i + 1), primary[i], (short)1);
                }
            }
            else if (schema == OleDbSchemaGuid.Foreign_Keys)
            {
                foreach (var name in new[] { "PK_TABLE_NAME", "PK_COLUMN_NAME", "FK_TABLE_NAME", "FK_COLUMN_NAME", "UPDATE_RULE", "DELETE_RULE", "FK_NAME" }) result.Columns.Add(name);
                result.Columns.Add("ORDINAL", typeof(long));
                // Restrictions are ignored for this rowset and every key of every table is
                // returned, unlike the real provider. FK_NAME is built from the table name and
                // SQLite's key id, so key 0 of Orders is named Orders_FK0.
                foreach (var table in tables)
                    foreach (var key in Query("PRAGMA foreign_key_list(" + Quote(table) + ")"))
                        result.Rows.Add(key[2], key[4], table, key[3], Rule(key[5]), Rule(key[6]), table + "_FK" + key[0], Convert.ToInt64(key[1]) + 1);
            }
            else throw new NotSupportedException("Schema rowset not supported by the Jet stand-in: " + schema);
            return result;
        }

        private static string Rule(object value) { var text = Convert.ToString(value, CultureInfo.InvariantCulture); return text.Equals("CASCADE", StringComparison.OrdinalIgnoreCase) ? "CASCADE" : "NO ACTION"; }
        private static bool Matches(string restriction, string value) { return restriction == null || restriction.Equals(value, StringComparison.OrdinalIgnoreCase); }
        private static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

        internal List<object[]> Query(string sql)
        {
            var rows = new List<object[]>();
            using (var command = Inner.CreateCommand())
            {
                command.CommandText = sql;
                if (Current != null) command.Transaction = Current.Inner;
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) { var values = new object[reader.FieldCount]; reader.GetValues(values); rows.Add(values); }
            }
            return rows;
        }
    }

    /// <summary>The schema rowsets the program asks for (Mono's values are all empty).</summary>
    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Columns = new Guid("c8b52214-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Indexes = new Guid("c8b5221e-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Foreign_Keys = new Guid("c8b522c4-5cf3-11ce-ade5-00aa0044773d");
    }

    /// <summary>Mono's builder is not implemented; this one keeps the keys as given.</summary>
    public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public OleDbConnectionStringBuilder() { }
        public OleDbConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }
        public string Provider { get { return Get("Provider"); } set { this["Provider"] = value; } }
        public string DataSource { get { return Get("Data Source"); } set { this["Data Source"] = value; } }
        private string Get(string key) { object value; return TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : ""; }
    }

    public sealed class OleDbTransaction : DbTransaction
    {
        private readonly OleDbConnection connection;
        internal SqliteTransaction Inner;
        internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner) { this.connection = connection; Inner = inner; }
        public new OleDbConnection Connection { get { return connection; } }
        protected override DbConnection DbConnection { get { return connection; } }
        public override IsolationLevel IsolationLevel { get { return IsolationLevel.ReadCommitted; } }
        public override void Commit() { Finish().Commit(); }
        public override void Rollback() { Finish().Rollback(); }
        private SqliteTransaction Finish()
        {
            if (Inner == null) throw new InvalidOperationException("This OleDbTransaction has completed; it is no longer usable.");
            var inner = Inner; Inner = null;
            if (connection.Current == this) connection.Current = null;
            return inner;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && Inner != null) { try { Rollback(); } catch (SqliteException) { } }
            base.Dispose(disposing);
        }
    }

    public sealed class OleDbError
    {
        internal OleDbError(string message, int nativeError, string sqlState) { Message = message; NativeError = nativeError; SQLState = sqlState; }
        public string Message { get; private set; }
        public int NativeError { get; private set; }
        public string Source { get { return "Microsoft JET Database Engine"; } }
        public string SQLState { get; private set; }
        public override string ToString() { return Message; }
    }

    public sealed class OleDbErrorCollection : ICollection
    {
        private readonly List<OleDbError> items = new List<OleDbError>();
        /// <summary>
        /// Each exception holds exactly one error here, whereas the real collection may list
        /// several.
        /// </summary>
        internal OleDbErrorCollection(OleDbError error) { items.Add(error); }
        public int Count { get { return items.Count; } }
        public OleDbError this[int index] { get { return items[index]; } }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public sealed class OleDbException : DbException
    {
        internal OleDbException(string message, int nativeError, Exception inner = null) : base(message, inner)
        {
            HResult = unchecked((int)0x80004005);
            Errors = new OleDbErrorCollection(new OleDbError(message, nativeError, Math.Abs(nativeError).ToString(CultureInfo.InvariantCulture)));
        }
        public OleDbErrorCollection Errors { get; private set; }

        /// <summary>Gives a SQLite failure the message and native code that Jet gives for the same fault.</summary>
        internal static OleDbException From(SqliteException ex)
        {
            var text = ex.Message ?? "";
            if (text.IndexOf("UNIQUE constraint", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("PRIMARY KEY", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("constraint", StringComparison.OrdinalIgnoreCase) >= 0)
                return new OleDbException("The changes you requested to the table were not successful because they would create duplicate values in the index, primary key, or relationship. (" + text + ")", -1605, ex);
            if (text.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0)
                return new OleDbException("The Microsoft Jet database engine cannot find the input table or query. (" + text + ")", -1305, ex);
            if (text.IndexOf("no such column", StringComparison.OrdinalIgnoreCase) >= 0)
                return new OleDbException("No value given for one or more required parameters. (" + text + ")", -3010, ex);
            if (text.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0)
                return new OleDbException("The database has been placed in a state by user 'Admin' that prevents it from being opened or locked. (" + text + ")", -3734, ex);
            if (text.IndexOf("readonly", StringComparison.OrdinalIgnoreCase) >= 0)
                return new OleDbException("Cannot update. Database or object is read-only. (" + text + ")", -3027, ex);
            if (text.IndexOf("NOT NULL constraint", StringComparison.OrdinalIgnoreCase) >= 0)
                return new OleDbException("The field cannot contain a Null value because the Required property for this field is set to True. (" + text + ")", -3314, ex);
            return new OleDbException(text, -3000, ex);
        }
    }
}
