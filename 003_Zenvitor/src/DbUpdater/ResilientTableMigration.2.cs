using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Zenvitor.DbUpdater
{
    /// <summary>
    /// Applies schema commands to a copy of the verified backup and never edits the live database
    /// directly. It swaps the copy in only after the schema is verified and the ledger is written.
    /// </summary>
    internal static class ResilientTableMigration
    {
        private const int ImportBatchSize = 2000;

        /// <summary>
        /// Runs in two phases. First it tries an in-place rebuild on the copy. If that throws, it
        /// starts again from a fresh copy, empties the widened tables, alters them and reimports
        /// their rows from the backup. Any failure leaves the original file untouched and rethrows
        /// with the path of the working copy.
        /// </summary>
        internal static ResilientMigrationResult Apply(string database, string verifiedBackup, string password, IList<string> commands, IList<Operation> operations, string modelVersion, string manifestHash, string coreVersion, string rejectedReport)
        {
            if (!File.Exists(verifiedBackup)) throw new FileNotFoundException("A recuperação exige o backup verificado.", verifiedBackup);
            var root = Path.GetDirectoryName(verifiedBackup);
            var workingCopy = Path.Combine(root, "working_" + Guid.NewGuid().ToString("N") + Path.GetExtension(database));
            // The UTC timestamp with milliseconds keeps swap backups from overwriting each other,
            // for example db_swap_20200102T030405123.accdb.
            var swapBackup = Path.Combine(Path.GetDirectoryName(verifiedBackup), Path.GetFileNameWithoutExtension(database) + "_swap_" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + Path.GetExtension(database));
            // overwrite is false, but the GUID name means the copy never collides with an existing
            // file.
            File.Copy(verifiedBackup, workingCopy, false);
            ResilientMigrationResult result = new ResilientMigrationResult { Mode = "ReplicaTemporaria", WorkingCopy = workingCopy, SwapBackup = swapBackup };
            var rejected = new List<RejectedRow>();
            try
            {
                // An operation counts only when some command mentions both its bracketed table
                // after ALTER TABLE and its bracketed column, compared as substrings.
                var affected = operations.Where(op => OperationHasCommand(op, commands)).ToList();
                var evacuated = new HashSet<string>(affected.Where(op => string.Equals(op.Kind, "WidenText", StringComparison.OrdinalIgnoreCase)).Select(op => op.Table), StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (var connection = new OleDbConnection(DatabaseService.ConnectionString(workingCopy, password, true)))
                    {
                        connection.Open();
                        var relations = ReadRelations(connection);
                        var changedColumns = new HashSet<string>(affected.Where(operation => string.Equals(operation.Kind, "WidenText", StringComparison.OrdinalIgnoreCase)).Select(operation => operation.Table + "\u001F" + operation.Column), StringComparer.OrdinalIgnoreCase);
                        // Only relations that touch a widened column on either side are dropped
                        // and rebuilt in the first phase.
                        var dependentRelations = relations.Where(relation => relation.Columns.Any(column => changedColumns.Contains(relation.ForeignTable + "\u001F" + column.ForeignColumn) || changedColumns.Contains(relation.PrimaryTable + "\u001F" + column.PrimaryColumn))).ToList();
                        // Indexes that match a relation's columns are left out because recreating
                        // the constraint brings them back. Creating them again as well would
                        // clash.
                        var indexes = ReadIndexes(connection).Where(index => evacuated.Contains(index.Table) && !IsRelationIndex(index, relations)).ToList();
                        foreach (var relation in dependentRelations) Execute(connection, "ALTER TABLE " + Q(relation.ForeignTable) + " DROP CONSTRAINT " + Q(relation.Name));
                        foreach (var index in indexes)
                        {
                            try { Execute(connection, "DROP INDEX " + Q(index.Name) + " ON " + Q(index.Table)); }
                            catch (Exception ex) { throw new InvalidOperationException("Falha ao retirar o indice " + index.Table + "." + index.Name + ": " + ex.Message, ex); }
                        }
                        foreach (var command in commands) Execute(connection, command);
                        foreach (var index in indexes) Execute(connection, CreateIndexSql(index));
                        result.IndexesRecreated = indexes.Count;
                        foreach (var relation in dependentRelations) Execute(connection, CreateRelationSql(relation));
                        result.RelationsRecreated = dependentRelations.Count;
                        VerifySchema(connection, affected);
                        WriteLedger(connection, modelVersion, manifestHash, coreVersion);
                    }
                    result.Mode = "ReplicaComReconstrucaoDeIndices";
                    // Opening with FileShare.None and closing at once makes the swap fail here if
                    // any other process still holds the database open. Without it, File.Replace
                    // could run against a file that is in use.
                    using (var exclusiveAccess = File.Open(database, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    // The previous database is kept as swapBackup, so a swap can be undone by
                    // hand.
                    File.Replace(workingCopy, database, swapBackup, true);
                    result.WorkingCopy = string.Empty;
                    return result;
                }
                catch (Exception rebuildException)
                {
                    result.IndexRebuildError = rebuildException.Message;
                    // Pooled OLE DB connections can keep the working copy locked. Releasing the
                    // pool lets the delete below succeed.
                    OleDbConnection.ReleaseObjectPool();
                    if (File.Exists(workingCopy)) File.Delete(workingCopy);
                    // The fallback must start from the unmodified backup schema, not from a copy
                    // where some commands already ran.
                    File.Copy(verifiedBackup, workingCopy, false);
                    result.IndexesRecreated = 0;
                }
                using (var source = new OleDbConnection(DatabaseService.ConnectionString(verifiedBackup, password, false)))
                using (var target = new OleDbConnection(DatabaseService.ConnectionString(workingCopy, password, true)))
                {
                    source.Open(); target.Open();
                    var relations = ReadRelations(target).Where(r => evacuated.Contains(r.PrimaryTable) || evacuated.Contains(r.ForeignTable)).ToList();
                    // A relation without a name cannot be dropped by name or recreated, so the
                    // fallback stops before it changes anything.
                    if (relations.Any(r => String.IsNullOrWhiteSpace(r.Name))) throw new InvalidOperationException("Existe uma relação sem nome numa tabela afetada; a réplica foi preservada e a base original não foi alterada.");
                    var indexes = ReadIndexes(target).Where(index => evacuated.Contains(index.Table) && !IsRelationIndex(index, relations)).ToList();
                    foreach (var relation in relations) Execute(target, "ALTER TABLE " + Q(relation.ForeignTable) + " DROP CONSTRAINT " + Q(relation.Name));
                    foreach (var index in indexes) Execute(target, "DROP INDEX " + Q(index.Name) + " ON " + Q(index.Table));
                    var tables = OrderTables(evacuated, relations);
                    // Tables are emptied in reverse dependency order, so child rows go before the
                    // parent rows they reference. ExportedRows counts come from the backup, so
                    // they can be compared with ImportedRows.
                    foreach (var table in tables.AsEnumerable().Reverse()) { result.ExportedRows[table] = ScalarLong(source, "SELECT COUNT(*) FROM " + Q(table)); ExecuteInTransaction(target, "DELETE FROM " + Q(table)); }
                    foreach (var command in commands) Execute(target, command);
                    foreach (var table in tables)
                    {
                        long imported = ImportTable(source, target, verifiedBackup, password, table, rejected);
                        result.ImportedRows[table] = imported;
                    }
                    foreach (var index in indexes) Execute(target, CreateIndexSql(index));
                    result.IndexesRecreated = indexes.Count;
                    foreach (var relation in relations) Execute(target, CreateRelationSql(relation));
                    result.RelationsRecreated = relations.Count;
                    VerifySchema(target, affected);
                    WriteLedger(target, modelVersion, manifestHash, coreVersion);
                }
                if (rejected.Count > 0) { WriteRejected(rejectedReport, database, verifiedBackup, rejected); result.RejectedRows = rejected.Count; result.RejectedReport = rejectedReport; }
                using (var exclusiveAccess = File.Open(database, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                File.Replace(workingCopy, database, swapBackup, true);
                result.WorkingCopy = string.Empty;
                return result;
            }
            catch (Exception exception)
            {
                // Writing the report here is best effort. Its own failure is swallowed so the
                // original exception is the one rethrown.
                if (rejected.Count > 0) { try { WriteRejected(rejectedReport, database, verifiedBackup, rejected); result.RejectedReport = rejectedReport; result.RejectedRows = rejected.Count; } catch { } }
                throw new InvalidOperationException("A recuperacao na replica falhou. A base original foi preservada. Replica de diagnostico: " + workingCopy + ". " + (!string.IsNullOrEmpty(result.IndexRebuildError) ? "Reconstrucao de indices: " + result.IndexRebuildError + " | " : string.Empty) + exception.Message, exception);
            }
        }

        private static bool OperationHasCommand(Operation op, IEnumerable<string> commands)
        {
            // Both names are quoted the same way the commands are, so the substring test matches
            // bracket for bracket.
            string table = Q(op.Table), column = Q(op.Column);
            return commands.Any(command => command.IndexOf("ALTER TABLE " + table, StringComparison.OrdinalIgnoreCase) >= 0 && command.IndexOf(column, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        #region Metadados

        private static List<RelationDefinition> ReadRelations(OleDbConnection connection)
        {
            DataTable schema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Foreign_Keys, null);
            var result = new List<RelationDefinition>();
            if (schema == null) return result;
            // Foreign-key rows arrive one per column. They are grouped by foreign table and
            // constraint name into multi-column relations, ordered by ORDINAL.
            foreach (var grouped in schema.Rows.Cast<DataRow>().GroupBy(row => Convert.ToString(row["FK_TABLE_NAME"], CultureInfo.InvariantCulture) + "\u001F" + Convert.ToString(row["FK_NAME"], CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase))
            {
                var first = grouped.First();
                var relation = new RelationDefinition { Name = Convert.ToString(first["FK_NAME"], CultureInfo.InvariantCulture), PrimaryTable = Convert.ToString(first["PK_TABLE_NAME"], CultureInfo.InvariantCulture), ForeignTable = Convert.ToString(first["FK_TABLE_NAME"], CultureInfo.InvariantCulture), UpdateRule = Convert.ToString(first["UPDATE_RULE"], CultureInfo.InvariantCulture), DeleteRule = Convert.ToString(first["DELETE_RULE"], CultureInfo.InvariantCulture) };
                foreach (var row in grouped.OrderBy(row => Convert.ToInt32(row["ORDINAL"], CultureInfo.InvariantCulture))) relation.Columns.Add(new RelationColumn { Ordinal = Convert.ToInt32(row["ORDINAL"], CultureInfo.InvariantCulture), PrimaryColumn = Convert.ToString(row["PK_COLUMN_NAME"], CultureInfo.InvariantCulture), ForeignColumn = Convert.ToString(row["FK_COLUMN_NAME"], CultureInfo.InvariantCulture) });
                result.Add(relation);
            }
            return result;
        }

        private static List<IndexDefinition> ReadIndexes(OleDbConnection connection)
        {
            DataTable schema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, null);
            var result = new List<IndexDefinition>();
            if (schema == null) return result;
            // Primary-key indexes are skipped because they belong to the table definition. Rows
            // without an index or table name cannot be recreated by name.
            foreach (var grouped in schema.Rows.Cast<DataRow>().Where(row => !Convert.ToBoolean(row["PRIMARY_KEY"], CultureInfo.InvariantCulture) && !String.IsNullOrWhiteSpace(Convert.ToString(row["INDEX_NAME"], CultureInfo.InvariantCulture)) && !String.IsNullOrWhiteSpace(Convert.ToString(row["TABLE_NAME"], CultureInfo.InvariantCulture))).GroupBy(row => Convert.ToString(row["TABLE_NAME"], CultureInfo.InvariantCulture) + "\u001F" + Convert.ToString(row["INDEX_NAME"], CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase))
            {
                var first = grouped.First();
                // When NULLS is missing, 0 is used, so no WITH clause is added later.
                var index = new IndexDefinition { Name = Convert.ToString(first["INDEX_NAME"], CultureInfo.InvariantCulture), Table = Convert.ToString(first["TABLE_NAME"], CultureInfo.InvariantCulture), Unique = Convert.ToBoolean(first["UNIQUE"], CultureInfo.InvariantCulture), Nulls = first["NULLS"] == System.DBNull.Value ? 0 : Convert.ToInt32(first["NULLS"], CultureInfo.InvariantCulture) };
                // When COLLATION is missing, 1 is used, which CreateIndexSql renders as ASC.
                foreach (var row in grouped.OrderBy(row => Convert.ToInt32(row["ORDINAL_POSITION"], CultureInfo.InvariantCulture))) index.Columns.Add(new IndexColumn { Ordinal = Convert.ToInt32(row["ORDINAL_POSITION"], CultureInfo.InvariantCulture), Name = Convert.ToString(row["COLUMN_NAME"], CultureInfo.InvariantCulture), Collation = row["COLLATION"] == System.DBNull.Value ? 1 : Convert.ToInt32(row["COLLATION"], CultureInfo.InvariantCulture) });
                // An index whose rows yield no columns is never emitted, because CREATE INDEX
                // needs at least one.
                if (index.Columns.Count > 0) result.Add(index);
            }
            return result;
        }

        private static bool IsRelationIndex(IndexDefinition index, IEnumerable<RelationDefinition> relations)
        {
            var indexColumns = index.Columns.OrderBy(column => column.Ordinal).Select(column => column.Name).ToList();
            // Matches when the index columns, in order, equal the relation's foreign columns on
            // the foreign table, or its primary columns on the primary table. Names are compared
            // case-insensitively.
            return relations.Any(relation => String.Equals(relation.ForeignTable, index.Table, StringComparison.OrdinalIgnoreCase) && indexColumns.SequenceEqual(relation.Columns.OrderBy(column => column.Ordinal).Select(column => column.ForeignColumn), StringComparer.OrdinalIgnoreCase) || String.Equals(relation.PrimaryTable, index.Table, StringComparison.OrdinalIgnoreCase) && indexColumns.SequenceEqual(relation.Columns.OrderBy(column => column.Ordinal).Select(column => column.PrimaryColumn), StringComparer.OrdinalIgnoreCase));
        }
        #endregion

        #region Reimportação

        private static List<string> OrderTables(HashSet<string> tables, IEnumerable<RelationDefinition> relations)
        {
            var pending = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase);
            var ordered = new List<string>();
            while (pending.Count > 0)
            {
                // A table is ready when no pending relation has it as the foreign table with a
                // different pending table as the primary. Self-references are ignored. Ready
                // tables are sorted by name, so the order is deterministic.
                var ready = pending.Where(table => !relations.Any(r => pending.Contains(r.PrimaryTable) && pending.Contains(r.ForeignTable) && String.Equals(r.ForeignTable, table, StringComparison.OrdinalIgnoreCase) && !String.Equals(r.PrimaryTable, table, StringComparison.OrdinalIgnoreCase))).OrderBy(table => table, StringComparer.OrdinalIgnoreCase).ToList();
                // A cycle of relations leaves nothing ready. In that case the alphabetically first
                // pending table is forced out so the loop always ends.
                if (ready.Count == 0) ready.Add(pending.OrderBy(table => table, StringComparer.OrdinalIgnoreCase).First());
                foreach (var table in ready) { ordered.Add(table); pending.Remove(table); }
            }
            return ordered;
        }

        private static long ImportTable(OleDbConnection source, OleDbConnection target, string backup, string password, string table, List<RejectedRow> rejected)
        {
            List<SourceColumn> columns = ReadColumns(source, table);
            if (columns.Count == 0) throw new InvalidOperationException("Não foi possível inventariar os campos de " + table + ".");
            string fieldList = string.Join(",", columns.Select(column => Q(column.Name)));
            if (string.IsNullOrEmpty(password))
            {
                // Single quotes in the path are doubled so the file name stays one SQL literal.
                string sql = "INSERT INTO " + Q(table) + " (" + fieldList + ") SELECT " + fieldList + " FROM " + Q(table) + " IN '" + backup.Replace("'", "''") + "'";
                try
                {
                    using (var transaction = target.BeginTransaction()) { using (var insert = new OleDbCommand(sql, target, transaction)) { insert.CommandTimeout = 300; insert.ExecuteNonQuery(); } transaction.Commit(); }
                    // The target table was emptied before import, so its row count equals the rows
                    // inserted.
                    return ScalarLong(target, "SELECT COUNT(*) FROM " + Q(table));
                }
                catch { ExecuteInTransaction(target, "DELETE FROM " + Q(table)); }
            }
            return ImportRows(source, target, table, columns, rejected);
        }

        private static long ImportRows(OleDbConnection source, OleDbConnection target, string table, List<SourceColumn> columns, List<RejectedRow> rejected)
        {
            string fieldList = string.Join(",", columns.Select(column => Q(column.Name)));
            string parameters = string.Join(",", columns.Select(column => "?"));
            long sourceRow = 0, imported = 0;
            using (var select = new OleDbCommand("SELECT " + fieldList + " FROM " + Q(table), source))
            using (var reader = select.ExecuteReader(CommandBehavior.SequentialAccess))
            using (var insert = new OleDbCommand("INSERT INTO " + Q(table) + " (" + fieldList + ") VALUES (" + parameters + ")", target))
            {
                // Size is set only for positive lengths below int.MaxValue. Columns that report no
                // length or a huge one keep the provider default.
                foreach (SourceColumn column in columns) { var p = new OleDbParameter("?", column.Type); if (column.Size > 0 && column.Size < int.MaxValue) p.Size = column.Size; insert.Parameters.Add(p); }
                OleDbTransaction transaction = target.BeginTransaction();
                insert.Transaction = transaction;
                int pending = 0;
                try
                {
                    // Each row is inserted on its own. A row that fails goes to the rejected list
                    // and never stops the import.
                    while (reader != null && reader.Read())
                    {
                        sourceRow++;
                        object[] values = new object[columns.Count];
                        reader.GetValues(values);
                        // The reader may hand back null. Parameters need DBNull.Value to send SQL
                        // NULL.
                        for (int i = 0; i < values.Length; i++) insert.Parameters[i].Value = values[i] ?? System.DBNull.Value;
                        try { insert.ExecuteNonQuery(); imported++; }
                        catch (Exception exception) { rejected.Add(new RejectedRow { Table = table, SourceRow = sourceRow, Error = exception.Message, Values = JsonValues(columns, values) }); }
                        pending++;
                        // Commits every ImportBatchSize (2000) processed rows, rejected ones
                        // included. This keeps each transaction bounded: 4500 rows commit at 2000,
                        // 4000 and at the end.
                        if (pending >= ImportBatchSize) { transaction.Commit(); transaction.Dispose(); transaction = target.BeginTransaction(); insert.Transaction = transaction; pending = 0; }
                    }
                    transaction.Commit();
                }
                catch { try { transaction.Rollback(); } catch { } throw; }
                finally { transaction.Dispose(); }
            }
            return imported;
        }

        /// <summary>
        /// Makes row values serializable for the rejection report. DateTime becomes round-trip ISO
        /// 8601, for example 2020-01-02T03:04:05.0000000. Byte arrays become Base64 and DBNull
        /// becomes null.
        /// </summary>
        private static Dictionary<string, object> JsonValues(IList<SourceColumn> columns, object[] values)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < columns.Count; i++)
            {
                object value = values[i];
                if (value == null || value == System.DBNull.Value) result[columns[i].Name] = null;
                else if (value is DateTime) result[columns[i].Name] = ((DateTime)value).ToString("O", CultureInfo.InvariantCulture);
                else if (value is byte[]) result[columns[i].Name] = Convert.ToBase64String((byte[])value);
                else result[columns[i].Name] = value;
            }
            return result;
        }

        private static List<SourceColumn> ReadColumns(OleDbConnection connection, string table)
        {
            DataTable schema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, table, null });
            if (schema == null) return new List<SourceColumn>();
            // Columns follow ORDINAL_POSITION, so the SELECT and INSERT lists line up with
            // parameter positions.
            return schema.Rows.Cast<DataRow>().OrderBy(row => Convert.ToInt32(row["ORDINAL_POSITION"], CultureInfo.InvariantCulture)).Select(row => new SourceColumn { Name = Convert.ToString(row["COLUMN_NAME"], CultureInfo.InvariantCulture), Type = (OleDbType)Convert.ToInt32(row["DATA_TYPE"], CultureInfo.InvariantCulture), Size = row["CHARACTER_MAXIMUM_LENGTH"] == System.DBNull.Value ? 0 : Convert.ToInt32(row["CHARACTER_MAXIMUM_LENGTH"], CultureInfo.InvariantCulture), Ordinal = Convert.ToInt32(row["ORDINAL_POSITION"], CultureInfo.InvariantCulture) }).ToList();
        }
        #endregion

        #region SQL e verificação

        private static string CreateRelationSql(RelationDefinition relation)
        {
            string columns = string.Join(",", relation.Columns.OrderBy(column => column.Ordinal).Select(column => Q(column.ForeignColumn)));
            string primary = string.Join(",", relation.Columns.OrderBy(column => column.Ordinal).Select(column => Q(column.PrimaryColumn)));
            string sql = "ALTER TABLE " + Q(relation.ForeignTable) + " ADD CONSTRAINT " + Q(relation.Name) + " FOREIGN KEY (" + columns + ") REFERENCES " + Q(relation.PrimaryTable) + " (" + primary + ")";
            if (IsCascadeRule(relation.UpdateRule)) sql += " ON UPDATE CASCADE";
            if (IsCascadeRule(relation.DeleteRule)) sql += " ON DELETE CASCADE";
            return sql;
        }

        private static string CreateIndexSql(IndexDefinition index)
        {
            // Collation 2 gives DESC. Every other value gives ASC.
            var parts = index.Columns.OrderBy(column => column.Ordinal).Select(column => Q(column.Name) + (column.Collation == 2 ? " DESC" : " ASC"));
            string sql = "CREATE " + (index.Unique ? "UNIQUE " : string.Empty) + "INDEX " + Q(index.Name) + " ON " + Q(index.Table) + " (" + string.Join(",", parts) + ")";
            // Nulls 1 adds DISALLOW NULL and 2 adds IGNORE NULL. Any other value adds no clause.
            if (index.Nulls == 1) sql += " WITH DISALLOW NULL";
            else if (index.Nulls == 2) sql += " WITH IGNORE NULL";
            return sql;
        }

        /// <summary>
        /// The rule is treated as cascade when it reads "CASCADE" or "0". Any other value creates
        /// the relation without ON UPDATE or ON DELETE clauses.
        /// </summary>
        private static bool IsCascadeRule(string value) => String.Equals(value, "CASCADE", StringComparison.OrdinalIgnoreCase) || String.Equals(value, "0", StringComparison.OrdinalIgnoreCase);

        private static void VerifySchema(OleDbConnection target, IEnumerable<Operation> operations)
        {
            foreach (var operation in operations)
            {
                var schema = target.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, operation.Table, operation.Column });
                // Exactly one schema row must exist for the table and column pair. Zero rows or
                // several rows fail verification.
                if (schema == null || schema.Rows.Count != 1) throw new InvalidOperationException("Verificação final falhou: " + operation.Table + "." + operation.Column);
                var row = schema.Rows[0];
                int type = Convert.ToInt32(row["DATA_TYPE"], CultureInfo.InvariantCulture);
                int size = row["CHARACTER_MAXIMUM_LENGTH"] == System.DBNull.Value ? 0 : Convert.ToInt32(row["CHARACTER_MAXIMUM_LENGTH"], CultureInfo.InvariantCulture);
                // WidenText needs a length at least the requested size. AddLong needs type code 3,
                // and any other kind needs type code 11.
                bool ok = operation.Kind == "WidenText"
                    ? size >= operation.Size
                    : type == (operation.Kind == "AddLong" ? 3 : 11);
                if (!ok) throw new InvalidOperationException("Verificação final falhou: " + operation.Table + "." + operation.Column);
            }
        }

        private static void WriteLedger(OleDbConnection target, string version, string manifest, string core)
        {
            DataTable tables = target.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, "ZENVITOR_SCHEMA_MIGRATIONS", "TABLE" });
            // The ledger table is created the first time it is needed, so any database can take a
            // migration.
            if (tables == null || tables.Rows.Count == 0) Execute(target, "CREATE TABLE ZENVITOR_SCHEMA_MIGRATIONS (MigrationID TEXT(50) NOT NULL CONSTRAINT PK_ZENVITOR_SCHEMA PRIMARY KEY, ManifestSHA256 TEXT(64), AppliedUtc DATETIME, CoreVersion TEXT(30))");
            using (var transaction = target.BeginTransaction())
            {
                // Deleting before inserting makes rerunning the same MigrationID replace its row
                // instead of hitting the primary key.
                using (var delete = new OleDbCommand("DELETE FROM ZENVITOR_SCHEMA_MIGRATIONS WHERE MigrationID=?", target, transaction)) { delete.Parameters.Add("?", OleDbType.VarWChar, 50).Value = version; delete.ExecuteNonQuery(); }
                using (var insert = new OleDbCommand("INSERT INTO ZENVITOR_SCHEMA_MIGRATIONS (MigrationID, ManifestSHA256, AppliedUtc, CoreVersion) VALUES (?,?,?,?)", target, transaction)) { insert.Parameters.Add("?", OleDbType.VarWChar, 50).Value = version; insert.Parameters.Add("?", OleDbType.VarWChar, 64).Value = manifest; insert.Parameters.Add("?", OleDbType.Date).Value = DateTime.UtcNow; insert.Parameters.Add("?", OleDbType.VarWChar, 30).Value = core; insert.ExecuteNonQuery(); }
                transaction.Commit();
            }
        }

        private static void WriteRejected(string path, string database, string backup, List<RejectedRow> rows)
        {
            var report = new Dictionary<string, object> { { "Database", database }, { "Backup", backup }, { "CreatedUtc", DateTime.UtcNow.ToString("O") }, { "RejectedCount", rows.Count }, { "Rows", rows } };
            // The limits are raised so large reports with many rejected rows still serialize.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            File.WriteAllText(path, serializer.Serialize(report));
        }

        /// <summary>
        /// A 300-second timeout allows for long ALTER TABLE runs on large tables.
        /// </summary>
        private static void Execute(OleDbConnection connection, string sql) { using (var command = new OleDbCommand(sql, connection)) { command.CommandTimeout = 300; command.ExecuteNonQuery(); } }

        private static void ExecuteInTransaction(OleDbConnection connection, string sql)
        {
            using (var transaction = connection.BeginTransaction()) using (var command = new OleDbCommand(sql, connection, transaction)) { command.CommandTimeout = 300; try { command.ExecuteNonQuery(); transaction.Commit(); } catch { try { transaction.Rollback(); } catch { } throw; } }
        }
        private static long ScalarLong(OleDbConnection connection, string sql) { using (var command = new OleDbCommand(sql, connection)) return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Brackets quote identifiers and an inner "]" is doubled, so "a]b" becomes "[a]]b]".
        /// </summary>
        private static string Q(string name) => "[" + name.Replace("]", "]]") + "]";
        #endregion
    }
}
