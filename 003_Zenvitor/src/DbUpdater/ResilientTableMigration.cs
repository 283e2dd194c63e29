/*
 * Migrates an Access database schema by working on a fresh copy of a verified backup and, only
 * after every step succeeds, swapping that copy in for the database with File.Replace. Apply first
 * drops the constraints and secondary indexes that touch widened columns, runs the migration
 * commands, recreates what it dropped, checks the resulting columns and writes a ledger row. If
 * anything in that attempt throws, it recopies the backup, empties the affected tables children
 * first, runs the commands on the empty tables, and reloads them parents first from the backup, in
 * bulk or row by row, collecting rows that fail to insert. Rejected rows go to a JSON report, and
 * any failure is rethrown with the path of the replica left behind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Zenvitor.DbUpdater
{
    internal static class ResilientTableMigration
    {
        /// <summary>
        /// Number of row inserts, successful or rejected, between commits in ImportRows; 4500 rows
        /// commit after rows 2000 and 4000, and then the last 500.
        /// </summary>
        private const int ImportBatchSize = 2000;
        internal static ResilientMigrationResult Apply(string database, string verifiedBackup, string password, IList<string> commands, IList<Operation> operations, string modelVersion, string manifestHash, string coreVersion, string rejectedReport)
        {
            // Both attempts copy from this file, and the reload path also reads rows from it, so
            // nothing starts without it.
            if (!File.Exists(verifiedBackup)) throw new FileNotFoundException("A recuperação exige o backup verificado.", verifiedBackup);
            var directory = Path.GetDirectoryName(verifiedBackup);
            // The replica sits beside the backup with a random name, so repeated runs never
            // collide; File.Copy with overwrite false throws rather than reuse an existing file.
            var workingReplica = Path.Combine(directory, "working_" + Guid.NewGuid().ToString("N") + Path.GetExtension(database));
            // Receives the replaced database during File.Replace; the UTC timestamp down to
            // milliseconds keeps earlier swap files from being overwritten.
            var swapBackup = Path.Combine(directory, Path.GetFileNameWithoutExtension(database) + "_swap_" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + Path.GetExtension(database));
            File.Copy(verifiedBackup, workingReplica, false);
            var result = new ResilientMigrationResult { Mode = "ReplicaTemporaria", WorkingCopy = workingReplica, SwapBackup = swapBackup };
            var rejected = new List<RejectedRow>();
            try
            {
                // Only operations that some command actually touches are verified later; see
                // OperationHasCommand for the substring test.
                var invokedOperations = operations.Where(op => OperationHasCommand(op, commands)).ToList();
                // Tables with a WidenText operation are the ones whose indexes are rebuilt and, on
                // the reload path, emptied and reloaded.
                var evacuated = new HashSet<string>(invokedOperations.Where(op => String.Equals(op.Kind, "WidenText", StringComparison.OrdinalIgnoreCase)).Select(op => op.Table), StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (var connection = new OleDbConnection(DatabaseService.ConnectionString(workingReplica, password, true))) { connection.Open();
                        var relations = ReadRelations(connection);
                        // Keys join table and column with the unit separator character, so a pair
                        // such as "AB"+"C" cannot collide with "A"+"BC".
                        var changedColumns = new HashSet<string>(invokedOperations.Where(operation => String.Equals(operation.Kind, "WidenText", StringComparison.OrdinalIgnoreCase)).Select(operation => operation.Table + "\u001F" + operation.Column), StringComparer.OrdinalIgnoreCase);
                        // A relation blocks the change when any of its columns is a widened column
                        // on either its foreign or its primary side.
                        var blockers = relations.Where(relation => relation.Columns.Any(column => changedColumns.Contains(relation.ForeignTable + "\u001F" + column.ForeignColumn) || changedColumns.Contains(relation.PrimaryTable + "\u001F" + column.PrimaryColumn))).ToList();
                        // Indexes that match a relation's column list are excluded, so they are
                        // neither dropped nor recreated here.
                        var indexes = ReadIndexes(connection).Where(index => evacuated.Contains(index.Table) && !IsRelationIndex(index, relations)).ToList();
                        // Constraints are dropped before the indexes and before the commands,
                        // because the commands alter columns those constraints cover; they are
                        // recreated last, after the indexes.
                        foreach (var relation in blockers) Execute(connection, "ALTER TABLE " + Q(relation.ForeignTable) + " DROP CONSTRAINT " + Q(relation.Name));
                        foreach (var index in indexes)
                        {
                            try { Execute(connection, "DROP INDEX " + Q(index.Name) + " ON " + Q(index.Table)); }
                            catch (Exception ex) { throw new InvalidOperationException("Falha ao retirar o indice " + index.Table + "." + index.Name + ": " + ex.Message, ex); }
                        }
                        // Each command may trigger a single recovery from error 3626 on FACTURAS;
                        // see ExecuteMigrationCommand.
                        foreach (var command in commands) ExecuteMigrationCommand(connection, command, relations, result);
                        foreach (var index in indexes) ExecuteMigrationCommand(connection, CreateIndexSql(index), relations, result);
                        result.IndexesRecreated = indexes.Count;
                        foreach (var relation in blockers) ExecuteMigrationCommand(connection, CreateRelationSql(relation), relations, result);
                        result.RelationsRecreated = blockers.Count;
                        // Verification and the ledger write run on the same open connection,
                        // before it is closed and the file is swapped.
                        VerifySchema(connection, invokedOperations);
                        WriteLedger(connection, modelVersion, manifestHash, coreVersion);
                    }
                    result.Mode = "ReplicaComReconstrucaoDeIndices";
                    // Pooled OLE DB objects still hold the replica after the connection is
                    // disposed; releasing them lets File.Replace move it.
                    OleDbConnection.ReleaseObjectPool();
                    // Opening with FileShare.None and closing at once throws if another process
                    // holds the database open, before File.Replace is tried.
                    using (var source = File.Open(database, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    { }
                    // Moves the replica over the database and keeps the previous database at
                    // swapBackup; afterwards the replica path no longer exists, so WorkingCopy is
                    // cleared.
                    File.Replace(workingReplica, database, swapBackup, true);
                    result.WorkingCopy = String.Empty;
                    return result;
                }
                catch (Exception indexRebuildException)
                {
                    // Any exception from the try lands here, including one from the exclusivity
                    // check or File.Replace, and switches to the row reload path.
                    result.IndexRebuildError = indexRebuildException.Message;
                    // Releases pooled OLE DB objects so the replica file is no longer held and can
                    // be deleted.
                    OleDbConnection.ReleaseObjectPool();
                    if (File.Exists(workingReplica)) File.Delete(workingReplica);
                    // The reload starts again from an unmodified copy, so nothing done by the
                    // first attempt remains.
                    File.Copy(verifiedBackup, workingReplica, false);
                    result.IndexesRecreated = 0;
                    // Resetting this lets the reload path make its own single attempt to remove
                    // the FACTURAS index.
                    result.RemovedRedundantIndex = null;
                    // The source connection reads the backup, and the target writes the replica,
                    // which at this point is an identical copy.
                    using (var source = new OleDbConnection(DatabaseService.ConnectionString(verifiedBackup, password, false)))
                    using (var target = new OleDbConnection(DatabaseService.ConnectionString(workingReplica, password, true)))
                    { source.Open(); target.Open();
                        // All relations are kept for the FACTURAS check, while only those touching
                        // reloaded tables are dropped and recreated.
                        var originalRelations = ReadRelations(target);
                        var relations = originalRelations.Where(r => evacuated.Contains(r.PrimaryTable) || evacuated.Contains(r.ForeignTable)).ToList();
                        // Relations are dropped and recreated by name, so an unnamed one stops the
                        // reload before anything is changed.
                        if (relations.Any(r => String.IsNullOrWhiteSpace(r.Name))) throw new InvalidOperationException("Existe uma relação sem nome numa tabela afetada; a réplica foi preservada e a base original não foi alterada.");
                        var indexes = ReadIndexes(target).Where(index => evacuated.Contains(index.Table) && !IsRelationIndex(index, relations)).ToList();
                        // Every relation touching a reloaded table is dropped, not only the
                        // blockers, so DELETE and the reload order are not held back by
                        // constraints.
                        foreach (var relation in relations) Execute(target, "ALTER TABLE " + Q(relation.ForeignTable) + " DROP CONSTRAINT " + Q(relation.Name));
                        foreach (var index in indexes) Execute(target, "DROP INDEX " + Q(index.Name) + " ON " + Q(index.Table));
                        // Parents come before children; deletion walks the list backwards and
                        // import walks it forwards.
                        var ordered = OrderTables(evacuated, relations);
                        foreach (var table in ordered.AsEnumerable().Reverse())
                        {
                            // Source row counts are stored per table so a caller can compare them
                            // with ImportedRows.
                            result.ExportedRows[table] = ScalarLong(source, "SELECT COUNT(*) FROM " + Q(table));
                            ExecuteInTransaction(target, "DELETE FROM " + Q(table));
                        }
                        // Commands run against the emptied tables, before the rows are loaded
                        // back.
                        foreach (var command in commands) ExecuteMigrationCommand(target, command, originalRelations, result);
                        foreach (var table in ordered)
                        {
                            // Rows that fail to insert are added to rejected and do not stop the
                            // import.
                            result.ImportedRows[table] = ImportTable(source, target, verifiedBackup, password, table, rejected);
                        }
                        foreach (var index in indexes) ExecuteMigrationCommand(target, CreateIndexSql(index), originalRelations, result);
                        result.IndexesRecreated = indexes.Count;
                        foreach (var relation in relations) ExecuteMigrationCommand(target, CreateRelationSql(relation), originalRelations, result);
                        result.RelationsRecreated = relations.Count;
                        VerifySchema(target, invokedOperations);
                        WriteLedger(target, modelVersion, manifestHash, coreVersion);
                    }
                }
                // The report is only written when at least one row was rejected; the swap goes
                // ahead even with rejected rows.
                if (rejected.Count > 0) { WriteRejected(rejectedReport, database, verifiedBackup, rejected); result.RejectedRows = rejected.Count; result.RejectedReport = rejectedReport; }
                OleDbConnection.ReleaseObjectPool();
                using (var source = File.Open(database, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                { }
                File.Replace(workingReplica, database, swapBackup, true);
                result.WorkingCopy = String.Empty;
                return result;
            }
            catch (Exception ex)
            {
                // Report writing here is best effort: its own failure is swallowed so the original
                // exception is the one rethrown.
                if (rejected.Count > 0) { try { WriteRejected(rejectedReport, database, verifiedBackup, rejected); result.RejectedReport = rejectedReport; result.RejectedRows = rejected.Count; } catch { } }
                // The replica file is left in place and named in the message, and the index
                // rebuild error, if any, is put before the final error.
                throw new InvalidOperationException("A recuperacao na replica falhou. A base original foi preservada. Replica de diagnostico: " + workingReplica + ". " + (!String.IsNullOrEmpty(result.IndexRebuildError) ? "Reconstrucao de indices: " + result.IndexRebuildError + " | " : String.Empty) + ex.Message, ex);
            }
        }
        /// <summary>
        /// Matches when a single command contains both "ALTER TABLE [table]" and "[column]"
        /// anywhere in its text, compared case-insensitively; for table Orders and column Note,
        /// "ALTER TABLE [Orders] ALTER COLUMN [Note] TEXT(255)" matches.
        /// </summary>
        private static bool OperationHasCommand(Operation op, IEnumerable<string> commands)
        { var table = Q(op.Table); var column = Q(op.Column); return commands.Any(command => command.IndexOf("ALTER TABLE " + table, StringComparison.OrdinalIgnoreCase) >= 0 && command.IndexOf(column, StringComparison.OrdinalIgnoreCase) >= 0); }
        /// <summary>
        /// Builds one RelationDefinition per foreign table and constraint name from the
        /// Foreign_Keys schema rowset, which has one row per column pair; returns an empty list
        /// when the provider gives no rowset.
        /// </summary>
        private static List<RelationDefinition> ReadRelations(OleDbConnection connection)
        {
            var table = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Foreign_Keys, null);
            var list = new List<RelationDefinition>();
            if (table == null) return list;
            foreach (var group in table.Rows.Cast<DataRow>().GroupBy(row => Convert.ToString(row["FK_TABLE_NAME"], CultureInfo.InvariantCulture) + "\u001F" + Convert.ToString(row["FK_NAME"], CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase))
            {
                var first = group.First();
                // Name, tables and rules are taken from the group's first row, since every row of
                // one constraint repeats them.
                var relation = new RelationDefinition { Name = Convert.ToString(first["FK_NAME"], CultureInfo.InvariantCulture), PrimaryTable = Convert.ToString(first["PK_TABLE_NAME"], CultureInfo.InvariantCulture), ForeignTable = Convert.ToString(first["FK_TABLE_NAME"], CultureInfo.InvariantCulture), UpdateRule = Convert.ToString(first["UPDATE_RULE"], CultureInfo.InvariantCulture), DeleteRule = Convert.ToString(first["DELETE_RULE"], CultureInfo.InvariantCulture) };
                // Column pairs are sorted by ORDINAL so multi-column keys are recreated in their
                // original order.
                foreach (var row in group.OrderBy(row => Convert.ToInt32(row["ORDINAL"], CultureInfo.InvariantCulture))) relation.Columns.Add(new RelationColumn { Ordinal = Convert.ToInt32(row["ORDINAL"], CultureInfo.InvariantCulture), PrimaryColumn = Convert.ToString(row["PK_COLUMN_NAME"], CultureInfo.InvariantCulture), ForeignColumn = Convert.ToString(row["FK_COLUMN_NAME"], CultureInfo.InvariantCulture) });
                list.Add(relation);
            }
            return list;
        }
        /// <summary>
        /// With tableName set, the restriction array filters on TABLE_NAME, the fifth Indexes
        /// restriction; primary key indexes are skipped unless includePrimary is true.
        /// </summary>
        private static List<IndexDefinition> ReadIndexes(OleDbConnection connection, bool includePrimary = false, string tableName = null)
        {
            var table = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, tableName == null ? null : new object[] { null, null, null, null, tableName });
            var list = new List<IndexDefinition>();
            if (table == null) return list;
            foreach (var group in table.Rows.Cast<DataRow>().Where(row => (includePrimary || !Convert.ToBoolean(row["PRIMARY_KEY"], CultureInfo.InvariantCulture)) && !String.IsNullOrWhiteSpace(Convert.ToString(row["INDEX_NAME"], CultureInfo.InvariantCulture)) && !String.IsNullOrWhiteSpace(Convert.ToString(row["TABLE_NAME"], CultureInfo.InvariantCulture))).GroupBy(row => Convert.ToString(row["TABLE_NAME"], CultureInfo.InvariantCulture) + "\u001F" + Convert.ToString(row["INDEX_NAME"], CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase))
            {
                var first = group.First();
                // A NULLS value of DBNull is read as 0, which CreateIndexSql turns into no WITH
                // clause.
                var index = new IndexDefinition { Name = Convert.ToString(first["INDEX_NAME"], CultureInfo.InvariantCulture), Table = Convert.ToString(first["TABLE_NAME"], CultureInfo.InvariantCulture), Primary = Convert.ToBoolean(first["PRIMARY_KEY"], CultureInfo.InvariantCulture), Unique = Convert.ToBoolean(first["UNIQUE"], CultureInfo.InvariantCulture), Nulls = first["NULLS"] == DBNull.Value ? 0 : Convert.ToInt32(first["NULLS"], CultureInfo.InvariantCulture) };
                // A missing COLLATION is read as 1; CreateIndexSql writes DESC only for 2, so
                // anything else becomes ASC.
                foreach (var row in group.OrderBy(row => Convert.ToInt32(row["ORDINAL_POSITION"], CultureInfo.InvariantCulture))) index.Columns.Add(new IndexColumn { Ordinal = Convert.ToInt32(row["ORDINAL_POSITION"], CultureInfo.InvariantCulture), Name = Convert.ToString(row["COLUMN_NAME"], CultureInfo.InvariantCulture), Collation = row["COLLATION"] == DBNull.Value ? 1 : Convert.ToInt32(row["COLLATION"], CultureInfo.InvariantCulture) });
                if (index.Columns.Count > 0) list.Add(index);
            }
            return list;
        }
        /// <summary>
        /// Retries a failing command once, after dropping a duplicate FACTURAS index, when the
        /// error carries code 3626 and names 'FACTURAS'; every other failure propagates unchanged.
        /// </summary>
        private static void ExecuteMigrationCommand(OleDbConnection target, string sql, IEnumerable<RelationDefinition> originalRelations, ResilientMigrationResult result)
        {
            try { Execute(target, sql); }
            catch (OleDbException ex) when (ex.Errors.Cast<OleDbError>().Any(error => (error.SQLState == "3626" || error.NativeError == 3626) && error.Message.IndexOf("'FACTURAS'", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // A second 3626 failure in the same run rethrows, since RemovedRedundantIndex is
                // already set.
                if (result.RemovedRedundantIndex != null || !TryRemoveRedundantInvoiceIndex(target, originalRelations)) throw;
                result.RemovedRedundantIndex = "FACTURAS.ID";
                Execute(target, sql);
            }
        }
        /// <summary>
        /// Drops a non-unique, non-primary index named ID on the single column ID of FACTURAS, but
        /// only when a unique primary index on the same column with the same collation exists and
        /// no relation uses FACTURAS.ID as its foreign column.
        /// </summary>
        private static bool TryRemoveRedundantInvoiceIndex(OleDbConnection target, IEnumerable<RelationDefinition> originalRelations)
        {
            var indexes = ReadIndexes(target, true, "FACTURAS");
            var duplicate = indexes.FirstOrDefault(index => String.Equals(index.Name, "ID", StringComparison.OrdinalIgnoreCase) && !index.Primary && !index.Unique && index.Columns.Count == 1 && String.Equals(index.Columns[0].Name, "ID", StringComparison.OrdinalIgnoreCase));
            if (duplicate == null || !indexes.Any(index => index.Primary && index.Unique && index.Columns.Count == 1 && String.Equals(index.Columns[0].Name, "ID", StringComparison.OrdinalIgnoreCase) && index.Columns[0].Collation == duplicate.Columns[0].Collation)) return false;
            if (originalRelations.Any(relation => String.Equals(relation.ForeignTable, "FACTURAS", StringComparison.OrdinalIgnoreCase) && relation.Columns.Any(column => String.Equals(column.ForeignColumn, "ID", StringComparison.OrdinalIgnoreCase)))) return false;
            Execute(target, "DROP INDEX " + Q(duplicate.Name) + " ON " + Q("FACTURAS"));
            return true;
        }
        /// <summary>
        /// An index counts as a relation index when its columns in ordinal order equal a relation's
        /// foreign columns on the foreign table or its primary columns on the primary table,
        /// ignoring case.
        /// </summary>
        private static bool IsRelationIndex(IndexDefinition index, IEnumerable<RelationDefinition> relations) { var indexColumns = index.Columns.OrderBy(column => column.Ordinal).Select(column => column.Name).ToList(); return relations.Any(relation => (String.Equals(relation.ForeignTable, index.Table, StringComparison.OrdinalIgnoreCase) && relation.Columns.OrderBy(column => column.Ordinal).Select(column => column.ForeignColumn).SequenceEqual(indexColumns, StringComparer.OrdinalIgnoreCase)) || (String.Equals(relation.PrimaryTable, index.Table, StringComparison.OrdinalIgnoreCase) && relation.Columns.OrderBy(column => column.Ordinal).Select(column => column.PrimaryColumn).SequenceEqual(indexColumns, StringComparer.OrdinalIgnoreCase))); }
        /// <summary>
        /// Repeatedly takes every pending table that no other pending table references as a parent;
        /// self-references are ignored and ties are sorted by name. With Orders referencing
        /// Customers, the first round yields Customers and the second Orders. If a cycle leaves no
        /// ready table, the alphabetically first one is taken.
        /// </summary>
        private static List<string> OrderTables(HashSet<string> tables, IEnumerable<RelationDefinition> relations)
        {
            var pending = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase); var result = new List<string>();
            while (pending.Count > 0)
            {
                var ready = pending.Where(table => !relations.Any(r => pending.Contains(r.PrimaryTable) && pending.Contains(r.ForeignTable) && String.Equals(r.ForeignTable, table, StringComparison.OrdinalIgnoreCase) && !String.Equals(r.PrimaryTable, table, StringComparison.OrdinalIgnoreCase))).OrderBy(table => table, StringComparer.OrdinalIgnoreCase).ToList();
                if (ready.Count == 0) ready.Add(pending.OrderBy(table => table, StringComparer.OrdinalIgnoreCase).First());
                foreach (var table in ready) { result.Add(table); pending.Remove(table); }
            }
            return result;
        }
        /// <summary>
        /// Without a password, tries a single INSERT…SELECT that reads the backup through the IN
        /// clause, with single quotes in the path doubled; the COUNT is the imported total because
        /// the table was emptied first.
        /// </summary>
        private static long ImportTable(OleDbConnection source, OleDbConnection target, string backup, string password, string table, List<RejectedRow> rejected)
        {
            var columns = ReadColumns(source, table);
            if (columns.Count == 0) throw new InvalidOperationException("Não foi possível inventariar os campos de " + table + ".");
            var names = String.Join(",", columns.Select(column => Q(column.Name)));
            if (String.IsNullOrEmpty(password))
            {
                var bulk = "INSERT INTO " + Q(table) + " (" + names + ") SELECT " + names + " FROM " + Q(table) + " IN '" + backup.Replace("'", "''") + "'";
                try { using (var tx = target.BeginTransaction()) { using (var cmd = new OleDbCommand(bulk, target, tx)) { cmd.CommandTimeout = 300; cmd.ExecuteNonQuery(); } tx.Commit(); } return ScalarLong(target, "SELECT COUNT(*) FROM " + Q(table)); }
                catch { ExecuteInTransaction(target, "DELETE FROM " + Q(table)); }
            }
            return ImportRows(source, target, table, columns, rejected);
        }
        /// <summary>
        /// Copies rows one at a time through a parameterized INSERT, so one bad row is recorded and
        /// skipped rather than failing the table.
        /// </summary>
        private static long ImportRows(OleDbConnection source, OleDbConnection target, string table, List<SourceColumn> columns, List<RejectedRow> rejected)
        {
            var names = String.Join(",", columns.Select(column => Q(column.Name)));
            var values = String.Join(",", columns.Select(column => "?"));
            long readRow = 0, imported = 0;
            using (var selectCommand = new OleDbCommand("SELECT " + names + " FROM " + Q(table), source))
            using (var reader = selectCommand.ExecuteReader(CommandBehavior.SequentialAccess))
            using (var insertCommand = new OleDbCommand("INSERT INTO " + Q(table) + " (" + names + ") VALUES (" + values + ")", target))
            {
                // Parameters follow ReadColumns order and types, matching the positional ?
                // placeholders; Size is set only for a positive length below Int32.MaxValue.
                foreach (var column in columns) { var parameter = new OleDbParameter("?", column.Type); if (column.Size > 0 && column.Size < Int32.MaxValue) parameter.Size = column.Size; insertCommand.Parameters.Add(parameter); }
                var transaction = target.BeginTransaction(); insertCommand.Transaction = transaction; int bufferedCommands = 0;
                try
                {
                    while (reader != null && reader.Read())
                    {
                        readRow++;
                        // A new buffer per row keeps each rejected row's values separate, since
                        // the buffer is kept inside its JSON entry.
                        var buffer = new object[columns.Count]; reader.GetValues(buffer);
                        for (int i = 0; i < buffer.Length; i++) insertCommand.Parameters[i].Value = buffer[i] ?? DBNull.Value;
                        try { insertCommand.ExecuteNonQuery(); imported++; }
                        catch (Exception ex) { rejected.Add(new RejectedRow { Table = table, SourceRow = readRow, Error = ex.Message, Values = JsonValues(columns, buffer) }); }
                        bufferedCommands++;
                        // Rejected rows also count toward the batch, so commits fall every 2000
                        // rows read.
                        if (bufferedCommands >= ImportBatchSize) { transaction.Commit(); transaction.Dispose(); transaction = target.BeginTransaction(); insertCommand.Transaction = transaction; bufferedCommands = 0; }
                    }
                    transaction.Commit();
                }
                catch { try { transaction.Rollback(); } catch { } throw; }
                finally { transaction.Dispose(); }
            }
            return imported;
        }
        /// <summary>
        /// Converts a row for the JSON report: DBNull becomes null, DateTime becomes an invariant
        /// round-trip "O" string, byte arrays become Base64, and other values are kept as they are.
        /// </summary>
        private static Dictionary<string, object> JsonValues(IList<SourceColumn> columns, object[] values)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < columns.Count; i++)
            {
                var value = values[i];
                if (value == null || value == DBNull.Value) result[columns[i].Name] = null;
                else if (value is DateTime) result[columns[i].Name] = ((DateTime)value).ToString("O", CultureInfo.InvariantCulture);
                else if (value is byte[]) result[columns[i].Name] = Convert.ToBase64String((byte[])value);
                else result[columns[i].Name] = value;
            }
            return result;
        }
        /// <summary>
        /// Returns the table's columns ordered by ORDINAL_POSITION, with DATA_TYPE cast to
        /// OleDbType and Size 0 when there is no character length.
        /// </summary>
        private static List<SourceColumn> ReadColumns(OleDbConnection connection, string table)
        { var rows = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, table, null }); if (rows == null) return new List<SourceColumn>(); return rows.Rows.Cast<DataRow>().OrderBy(row => Convert.ToInt32(row["ORDINAL_POSITION"], CultureInfo.InvariantCulture)).Select(row => new SourceColumn { Name = Convert.ToString(row["COLUMN_NAME"], CultureInfo.InvariantCulture), Type = (OleDbType)Convert.ToInt32(row["DATA_TYPE"], CultureInfo.InvariantCulture), Size = row["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value ? 0 : Convert.ToInt32(row["CHARACTER_MAXIMUM_LENGTH"], CultureInfo.InvariantCulture), Ordinal = Convert.ToInt32(row["ORDINAL_POSITION"], CultureInfo.InvariantCulture) }).ToList(); }
        /// <summary>
        /// Rebuilds the constraint with its original name and column order; the update or delete
        /// rule is written as CASCADE when it reads "CASCADE" or "0", and nothing is added
        /// otherwise.
        /// </summary>
        private static string CreateRelationSql(RelationDefinition relation)
        { var foreign = String.Join(",", relation.Columns.OrderBy(column => column.Ordinal).Select(column => Q(column.ForeignColumn))); var primary = String.Join(",", relation.Columns.OrderBy(column => column.Ordinal).Select(column => Q(column.PrimaryColumn))); var sql = "ALTER TABLE " + Q(relation.ForeignTable) + " ADD CONSTRAINT " + Q(relation.Name) + " FOREIGN KEY (" + foreign + ") REFERENCES " + Q(relation.PrimaryTable) + " (" + primary + ")"; if (IsCascadeRule(relation.UpdateRule)) sql += " ON UPDATE CASCADE"; if (IsCascadeRule(relation.DeleteRule)) sql += " ON DELETE CASCADE"; return sql; }
        /// <summary>
        /// A unique index IX on T with column A ascending, column B descending and Nulls 2 gives
        /// "CREATE UNIQUE INDEX [IX] ON [T] ([A] ASC,[B] DESC) WITH IGNORE NULL".
        /// </summary>
        private static string CreateIndexSql(IndexDefinition index)
        { var columns = String.Join(",", index.Columns.OrderBy(column => column.Ordinal).Select(column => Q(column.Name) + (column.Collation == 2 ? " DESC" : " ASC"))); var sql = "CREATE " + (index.Unique ? "UNIQUE " : "") + "INDEX " + Q(index.Name) + " ON " + Q(index.Table) + " (" + columns + ")"; if (index.Nulls == 1) sql += " WITH DISALLOW NULL"; else if (index.Nulls == 2) sql += " WITH IGNORE NULL"; return sql; }
        private static bool IsCascadeRule(string value) { return String.Equals(value, "CASCADE", StringComparison.OrdinalIgnoreCase) || String.Equals(value, "0", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Each operation's column must appear exactly once; WidenText needs a length of at least
        /// operation.Size, AddLong needs OLE DB type code 3 (four-byte integer), and any other kind
        /// needs 11 (boolean). Kind is compared case-sensitively here.
        /// </summary>
        private static void VerifySchema(OleDbConnection target, IEnumerable<Operation> operations)
        { foreach (var operation in operations) { var rows = target.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, operation.Table, operation.Column }); if (rows == null || rows.Rows.Count != 1) throw new InvalidOperationException("Verificação final falhou: " + operation.Table + "." + operation.Column); var row = rows.Rows[0]; var type = Convert.ToInt32(row["DATA_TYPE"], CultureInfo.InvariantCulture); var size = row["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value ? 0 : Convert.ToInt32(row["CHARACTER_MAXIMUM_LENGTH"], CultureInfo.InvariantCulture); bool valid = operation.Kind == "WidenText" ? size >= operation.Size : type == (operation.Kind == "AddLong" ? DatabaseService.LongType : DatabaseService.BooleanType); if (!valid) throw new InvalidOperationException("Verificação final falhou: " + operation.Table + "." + operation.Column); } }
        /// <summary>
        /// Creates the ledger table when absent, then deletes and inserts the version's row in one
        /// transaction, so running the same version again leaves a single row with the newer time.
        /// </summary>
        private static void WriteLedger(OleDbConnection target, string version, string manifest, string core)
        { var table = target.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, "ZENVITOR_SCHEMA_MIGRATIONS", "TABLE" }); if (table == null || table.Rows.Count == 0) Execute(target, "CREATE TABLE ZENVITOR_SCHEMA_MIGRATIONS (MigrationID TEXT(50) NOT NULL CONSTRAINT PK_ZENVITOR_SCHEMA PRIMARY KEY, ManifestSHA256 TEXT(64), AppliedUtc DATETIME, CoreVersion TEXT(30))"); using (var transaction = target.BeginTransaction()) { using (var clear = new OleDbCommand("DELETE FROM ZENVITOR_SCHEMA_MIGRATIONS WHERE MigrationID=?", target, transaction)) { clear.Parameters.Add("?", OleDbType.VarWChar, 50).Value = version; clear.ExecuteNonQuery(); } using (var insert = new OleDbCommand("INSERT INTO ZENVITOR_SCHEMA_MIGRATIONS (MigrationID, ManifestSHA256, AppliedUtc, CoreVersion) VALUES (?,?,?,?)", target, transaction)) { insert.Parameters.Add("?", OleDbType.VarWChar, 50).Value = version; insert.Parameters.Add("?", OleDbType.VarWChar, 64).Value = manifest; insert.Parameters.Add("?", OleDbType.Date).Value = DateTime.UtcNow; insert.Parameters.Add("?", OleDbType.VarWChar, 30).Value = core; insert.ExecuteNonQuery(); } transaction.Commit(); } }
        /// <summary>
        /// Overwrites the report file; MaxJsonLength is raised to Int32.MaxValue so large reports
        /// can still be serialized.
        /// </summary>
        private static void WriteRejected(string path, string database, string backup, List<RejectedRow> rows) { var payload = new Dictionary<string, object> { { "Database", database }, { "Backup", backup }, { "CreatedUtc", DateTime.UtcNow.ToString("O") }, { "RejectedCount", rows.Count }, { "Rows", rows } }; var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = 100 }; File.WriteAllText(path, serializer.Serialize(payload)); }
        /// <summary>
        /// Runs outside any explicit transaction with a 300-second timeout; DDL statements go
        /// through here.
        /// </summary>
        private static void Execute(OleDbConnection connection, string sql) { using (var command = new OleDbCommand(sql, connection)) { command.CommandTimeout = 300; command.ExecuteNonQuery(); } }
        /// <summary>
        /// Commits on success; on failure it attempts a rollback, ignores any rollback error and
        /// rethrows the original exception.
        /// </summary>
        private static void ExecuteInTransaction(OleDbConnection connection, string sql) { using (var transaction = connection.BeginTransaction()) using (var command = new OleDbCommand(sql, connection, transaction)) { command.CommandTimeout = 300; try { command.ExecuteNonQuery(); transaction.Commit(); } catch { try { transaction.Rollback(); } catch { } throw; } } }
        private static long ScalarLong(OleDbConnection connection, string sql) { using (var command = new OleDbCommand(sql, connection)) return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket inside it, so "a]b" becomes
        /// "[a]]b]".
        /// </summary>
        private static string Q(string name) { return "[" + name.Replace("]", "]]") + "]"; }
    }
}
