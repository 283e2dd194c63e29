/*
 * STAND-IN for the Jet OLE DB provider under Mono: command, parameters, data reader and data
 * adapter over SQLite. Statements go through JetSql.Translate; the Jet DDL that SQLite lacks
 * (ALTER COLUMN on a text length, DROP INDEX ... ON table) is carried out here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbCommand : DbCommand
    {
        private readonly OleDbParameterCollection parameters = new OleDbParameterCollection();
        public OleDbCommand() { CommandText = ""; CommandTimeout = 30; }
        public OleDbCommand(string sql) : this() { CommandText = sql; }
        public OleDbCommand(string sql, OleDbConnection connection) : this(sql) { Connection = connection; }
        public OleDbCommand(string sql, OleDbConnection connection, OleDbTransaction transaction) : this(sql, connection) { Transaction = transaction; }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new OleDbConnection Connection { get; set; }
        public new OleDbTransaction Transaction { get; set; }
        public new OleDbParameterCollection Parameters { get { return parameters; } }
        protected override DbConnection DbConnection { get { return Connection; } set { Connection = (OleDbConnection)value; } }
        protected override DbTransaction DbTransaction { get { return Transaction; } set { Transaction = (OleDbTransaction)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        protected override DbParameter CreateDbParameter() { return new OleDbParameter(); }
        /// <summary>
        /// Both are empty here, so Prepare raises no error on a closed connection, unlike the
        /// library's Prepare, which throws InvalidOperationException.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }

        private static readonly Regex AlterColumn = new Regex(@"^\s*ALTER\s+TABLE\s+(\[[^\]]+\]|\S+)\s+ALTER\s+COLUMN\s+(\[[^\]]+\]|\S+)\s+(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex DropIndexOn = new Regex(@"^\s*DROP\s+INDEX\s+(\[[^\]]+\]|\S+)\s+ON\s+(\[[^\]]+\]|\S+)\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex ConstraintDdl = new Regex(@"^\s*ALTER\s+TABLE\s+\S+\s+(ADD|DROP)\s+CONSTRAINT\b", RegexOptions.IgnoreCase);

        private SqliteCommand Build()
        {
            // The message names ExecuteReader whichever method was called, whereas the library
            // names the calling method, such as ExecuteNonQuery.
            if (Connection == null || Connection.Inner == null) throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
            if (Connection.Current != null && Transaction != Connection.Current)
                throw new InvalidOperationException("ExecuteReader requires the command to have a transaction when the connection assigned to the command is in a pending local transaction.");
            var sql = CommandText;
            var alter = AlterColumn.Match(sql);
            if (alter.Success) return Command(ChangeColumnType(Name(alter.Groups[1].Value), Name(alter.Groups[2].Value), alter.Groups[3].Value));
            var drop = DropIndexOn.Match(sql);
            if (drop.Success) sql = "DROP INDEX " + drop.Groups[1].Value;
            if (ConstraintDdl.IsMatch(sql)) throw new OleDbException("The Jet stand-in keeps no relations; constraints cannot be added or dropped.", -3000);
            int count;
            var translated = JetSql.Translate(sql, out count);
            var command = Command(translated);
            if (count > parameters.Count) throw new OleDbException("No value given for one or more required parameters.", -3010);
            for (int i = 0; i < count; i++) command.Parameters.Add(new SqliteParameter("@p" + i, JetSql.ToStore(parameters[i].Value)));
            return command;
        }

        private SqliteCommand Command(string sql)
        {
            var command = Connection.Inner.CreateCommand();
            command.CommandText = sql;
            if (Connection.Current != null) command.Transaction = Connection.Current.Inner;
            return command;
        }

        private static string Name(string name) { return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name; }

        /// <summary>
        /// SQLite stores any text length in a column, so changing a column's declared Jet type only
        /// rewrites the declaration kept in the file's schema.
        /// </summary>
        private string ChangeColumnType(string table, string column, string type)
        {
            var create = Convert.ToString(Connection.Query("SELECT sql FROM sqlite_master WHERE type='table' AND name='" + table.Replace("'", "''") + "' COLLATE NOCASE").Select(r => r[0]).FirstOrDefault());
            if (string.IsNullOrEmpty(create)) throw new OleDbException("The Microsoft Jet database engine cannot find the input table or query '" + table + "'.", -1305);
            var pattern = new Regex(@"([(,]\s*(?:\[" + Regex.Escape(column) + @"\]|""" + Regex.Escape(column) + @"""|" + Regex.Escape(column) + @"))\s+([A-Za-z]+(?:\s*\(\s*\d+(?:\s*,\s*\d+)?\s*\))?)", RegexOptions.IgnoreCase);
            if (!pattern.IsMatch(create)) throw new OleDbException("Field '" + column + "' not found in table '" + table + "'.", -3265);
            var changed = pattern.Replace(create, m => m.Groups[1].Value + " " + type.Trim(), 1);
            Connection.Query("PRAGMA writable_schema=ON");
            return "UPDATE sqlite_master SET sql='" + changed.Replace("'", "''") + "' WHERE type='table' AND name='" + table.Replace("'", "''") + "' COLLATE NOCASE; PRAGMA writable_schema=OFF;";
        }

        private T Run<T>(Func<SqliteCommand, T> action)
        {
            try { using (var command = Build()) return action(command); }
            catch (SqliteException ex) { throw OleDbException.From(ex); }
        }

        public override int ExecuteNonQuery()
        {
            var affected = Run(command => command.ExecuteNonQuery());
            // Rewritten schema text is only read again by a new connection's schema load.
            if (AlterColumn.IsMatch(CommandText)) using (var reload = Connection.Inner.CreateCommand()) { reload.CommandText = "PRAGMA schema_version=" + (Convert.ToInt64(Connection.Query("PRAGMA schema_version")[0][0]) + 1); reload.ExecuteNonQuery(); }
            return affected;
        }

        public override object ExecuteScalar()
        {
            using (var reader = ExecuteReader())
                return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
        }

        public new OleDbDataReader ExecuteReader() { return ExecuteReader(CommandBehavior.Default); }
        public new OleDbDataReader ExecuteReader(CommandBehavior behavior) { return (OleDbDataReader)ExecuteDbDataReader(behavior); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var command = Build();
            try { return new OleDbDataReader(command, command.ExecuteReader(), behavior.HasFlag(CommandBehavior.CloseConnection) ? Connection : null); }
            catch (SqliteException ex) { command.Dispose(); throw OleDbException.From(ex); }
        }
    }

    public sealed class OleDbParameter : DbParameter
    {
        public OleDbParameter() { ParameterName = ""; SourceColumn = ""; }
        public OleDbParameter(string name, object value) : this() { ParameterName = name; Value = value; }
        public OleDbParameter(string name, OleDbType type) : this() { ParameterName = name; OleDbType = type; }
        public OleDbParameter(string name, OleDbType type, int size) : this(name, type) { Size = size; }
        /// <summary>
        /// OleDbType and DbType are separate stored values here, while in the library setting one
        /// sets the other; neither is used when the value is bound, since JetSql.ToStore converts
        /// only by the value's own .NET type.
        /// </summary>
        public OleDbType OleDbType { get; set; }
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }
        /// <summary>
        /// Empty here; the library's ResetDbType returns DbType to the type inferred from Value.
        /// </summary>
        public override void ResetDbType() { }
    }

    public sealed class OleDbParameterCollection : DbParameterCollection
    {
        private readonly List<OleDbParameter> items = new List<OleDbParameter>();
        /// <summary>
        /// No checks here: a null parameter or one already in another collection is added, whereas
        /// the library throws ArgumentNullException or ArgumentException.
        /// </summary>
        public OleDbParameter Add(OleDbParameter parameter) { items.Add(parameter); return parameter; }
        public OleDbParameter Add(string name, OleDbType type) { return Add(new OleDbParameter(name, type)); }
        public OleDbParameter Add(string name, OleDbType type, int size) { return Add(new OleDbParameter(name, type, size)); }
        public OleDbParameter AddWithValue(string name, object value) { return Add(new OleDbParameter(name, value)); }
        public new OleDbParameter this[int index] { get { return items[index]; } set { items[index] = value; } }
        /// <summary>
        /// A missing name gives index -1 here, so the list throws ArgumentOutOfRangeException,
        /// unlike the library, which throws IndexOutOfRangeException.
        /// </summary>
        public new OleDbParameter this[string name] { get { return items[IndexOf(name)]; } set { items[IndexOf(name)] = value; } }
        public override int Add(object value) { items.Add((OleDbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (var value in values) Add(value); }
        public override void Clear() { items.Clear(); }
        public override bool Contains(object value) { return items.Contains(value as OleDbParameter); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public override int Count { get { return items.Count; } }
        public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public override int IndexOf(object value) { return items.IndexOf(value as OleDbParameter); }
        public override int IndexOf(string name) { return items.FindIndex(p => string.Equals(p.ParameterName, name, StringComparison.OrdinalIgnoreCase)); }
        public override void Insert(int index, object value) { items.Insert(index, (OleDbParameter)value); }
        public override bool IsFixedSize { get { return false; } }
        public override bool IsReadOnly { get { return false; } }
        public override bool IsSynchronized { get { return false; } }
        public override void Remove(object value) { items.Remove(value as OleDbParameter); }
        public override void RemoveAt(int index) { items.RemoveAt(index); }
        public override void RemoveAt(string name) { items.RemoveAt(IndexOf(name)); }
        public override object SyncRoot { get { return this; } }
        protected override DbParameter GetParameter(int index) { return items[index]; }
        protected override DbParameter GetParameter(string name) { return items[IndexOf(name)]; }
        protected override void SetParameter(int index, DbParameter value) { items[index] = (OleDbParameter)value; }
        protected override void SetParameter(string name, DbParameter value) { items[IndexOf(name)] = (OleDbParameter)value; }
    }

    /// <summary>Reads SQLite rows with the .NET types that Jet gives for each column's declared type.</summary>
    public sealed class OleDbDataReader : DbDataReader
    {
        private readonly SqliteCommand command;
        private readonly SqliteDataReader inner;
        private readonly OleDbConnection closeWith;
        private readonly OleDbType[] types;
        private readonly int[] sizes;
        internal OleDbDataReader(SqliteCommand command, SqliteDataReader inner, OleDbConnection closeWith)
        {
            this.command = command; this.inner = inner; this.closeWith = closeWith;
            types = new OleDbType[inner.FieldCount]; sizes = new int[inner.FieldCount];
            for (int i = 0; i < types.Length; i++) types[i] = JetSql.TypeOf(DeclaredType(i), out sizes[i]);
        }
        private string DeclaredType(int i) { try { return inner.GetDataTypeName(i); } catch (Exception) { return ""; } }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override int Depth { get { return 0; } }
        public override int FieldCount { get { return inner.FieldCount; } }
        public override bool HasRows { get { return inner.HasRows; } }
        public override bool IsClosed { get { return inner.IsClosed; } }
        public override int RecordsAffected { get { return inner.RecordsAffected; } }
        public override bool Read() { try { return inner.Read(); } catch (SqliteException ex) { throw OleDbException.From(ex); } }
        public override bool NextResult() { return inner.NextResult(); }
        public override void Close() { inner.Close(); command.Dispose(); if (closeWith != null) closeWith.Close(); }
        protected override void Dispose(bool disposing) { if (disposing) Close(); base.Dispose(disposing); }
        public override string GetName(int ordinal) { return inner.GetName(ordinal); }
        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < FieldCount; i++) if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException(name);
        }
        public override string GetDataTypeName(int ordinal) { return ClrType(ordinal).Name; }
        private Type ClrType(int ordinal) { return JetSql.ClrType(types[ordinal]); }
        public override Type GetFieldType(int ordinal)
        {
            var type = ClrType(ordinal);
            if (type != typeof(object)) return type;
            // A computed column takes the type of its first value, as Jet types an expression.
            try { var value = GetValue(ordinal); return value is DBNull ? typeof(object) : value.GetType(); } catch (Exception) { return typeof(object); }
        }
        public override object GetValue(int ordinal)
        {
            object raw;
            try { raw = inner.IsDBNull(ordinal) ? DBNull.Value : inner.GetValue(ordinal); }
            catch (InvalidOperationException) { return DBNull.Value; }
            return JetSql.FromStore(raw, types[ordinal]);
        }
        public override int GetValues(object[] values) { int count = Math.Min(values.Length, FieldCount); for (int i = 0; i < count; i++) values[i] = GetValue(i); return count; }
        public override bool IsDBNull(int ordinal) { return GetValue(ordinal) is DBNull; }
        public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }
        public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }
        public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }
        public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal)); }
        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }
        public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal)); }
        public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }
        public override Guid GetGuid(int ordinal) { return (Guid)JetSql.FromStore(GetValue(ordinal), OleDbType.Guid); }
        public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }
        public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }
        public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }
        public override string GetString(int ordinal) { return (string)GetValue(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var data = (byte[])GetValue(ordinal);
            if (buffer == null) return data.Length;
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, count); return count;
        }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            var data = GetString(ordinal).ToCharArray();
            if (buffer == null) return data.Length;
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, count); return count;
        }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

        /// <summary>
        /// NumericPrecision and NumericScale are always null and IsReadOnly and IsUnique always
        /// false here, whereas the Jet provider fills them in from the column; this table also has
        /// fewer columns than the library's schema table.
        /// </summary>
        public override DataTable GetSchemaTable()
        {
            var source = inner.GetSchemaTable();
            var table = new DataTable("SchemaTable");
            table.Columns.Add(SchemaTableColumn.ColumnName); table.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int)); table.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
            table.Columns.Add(SchemaTableColumn.NumericPrecision, typeof(short)); table.Columns.Add(SchemaTableColumn.NumericScale, typeof(short)); table.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
            table.Columns.Add(SchemaTableColumn.ProviderType, typeof(int)); table.Columns.Add(SchemaTableColumn.IsLong, typeof(bool)); table.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
            table.Columns.Add(SchemaTableOptionalColumn.IsReadOnly, typeof(bool)); table.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool)); table.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
            table.Columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool)); table.Columns.Add(SchemaTableColumn.BaseTableName); table.Columns.Add(SchemaTableColumn.BaseColumnName);
            for (int i = 0; i < FieldCount; i++)
            {
                var row = source != null && i < source.Rows.Count ? source.Rows[i] : null;
                Func<string, object> value = name => row != null && row.Table.Columns.Contains(name) ? row[name] : DBNull.Value;
                var type = types[i];
                int size = type == OleDbType.WChar ? sizes[i] : type == OleDbType.LongVarWChar ? 536870910 : type == OleDbType.Integer ? 4 : type == OleDbType.SmallInt ? 2 : type == OleDbType.Date || type == OleDbType.Double || type == OleDbType.Currency ? 8 : type == OleDbType.Guid ? 16 : type == OleDbType.Boolean ? 2 : type == OleDbType.UnsignedTinyInt ? 1 : type == OleDbType.Single ? 4 : 0;
                var key = value(SchemaTableColumn.IsKey) is bool k && k;
                var integerKey = key && type == OleDbType.Integer && string.Equals(DeclaredType(i), "INTEGER", StringComparison.OrdinalIgnoreCase);
                table.Rows.Add(GetName(i), i, size, DBNull.Value, DBNull.Value, GetFieldType(i), type == OleDbType.Empty ? (int)OleDbType.Variant : (int)type, type == OleDbType.LongVarWChar || type == OleDbType.LongVarBinary,
                    !(value(SchemaTableColumn.AllowDBNull) is bool nullable) || nullable, false, false, key, integerKey || value(SchemaTableOptionalColumn.IsAutoIncrement) is bool auto && auto,
                    value(SchemaTableColumn.BaseTableName), value(SchemaTableColumn.BaseColumnName));
            }
            return table;
        }
    }

    /// <summary>
    /// Only SelectCommand is retyped to OleDbCommand here, and the library's RowUpdating and
    /// RowUpdated events are absent; InsertCommand, UpdateCommand and DeleteCommand keep the base
    /// DbCommand type.
    /// </summary>
    public sealed class OleDbDataAdapter : DbDataAdapter
    {
        public OleDbDataAdapter() { }
        public OleDbDataAdapter(OleDbCommand selectCommand) { SelectCommand = selectCommand; }
        public OleDbDataAdapter(string selectCommandText, OleDbConnection connection) { SelectCommand = new OleDbCommand(selectCommandText, connection); }
        public OleDbDataAdapter(string selectCommandText, string connectionString) { SelectCommand = new OleDbCommand(selectCommandText, new OleDbConnection(connectionString)); }
        public new OleDbCommand SelectCommand { get { return (OleDbCommand)base.SelectCommand; } set { base.SelectCommand = value; } }
    }
}
