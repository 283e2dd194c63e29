/*
 * Plain data holders with no behaviour. SourceColumn, IndexDefinition with IndexColumn, and
 * RelationDefinition with RelationColumn describe a table's structure; RejectedRow records one row
 * that could not be written; ResilientMigrationResult gathers the counts and file paths of one
 * run. The list and dictionary members are get-only and start empty, so they are filled in place
 * rather than replaced.
 */
using System.Collections.Generic;
using System.Data.OleDb;

namespace Zenvitor.DbUpdater
{
    /// <summary>A column of a source table, read from the Columns schema rowset.</summary>
    internal sealed class SourceColumn
    {
        public string Name { get; set; }
        /// <summary>
        /// An OleDbType enum value, unlike the raw integer DATA_TYPE that DatabaseService compares.
        /// </summary>
        public OleDbType Type { get; set; }
        public int Size { get; set; }
        /// <summary>
        /// Keeps the column's position, so a list of these can be put back into table order.
        /// </summary>
        public int Ordinal { get; set; }
    }

    /// <summary>A row the reimport could not write; it goes to the rejected-rows report as JSON.</summary>
    internal sealed class RejectedRow
    {
        public string Table { get; set; }
        public long SourceRow { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Maps column names to values, so the rejected row can be serialized together with its
        /// data.
        /// </summary>
        public Dictionary<string, object> Values { get; set; }
    }

    internal sealed class IndexColumn
    {
        public int Ordinal { get; set; }
        public string Name { get; set; }
        /// <summary>1 ascending, 2 descending, as the Indexes rowset reports it.</summary>
        public int Collation { get; set; }
    }

    internal sealed class IndexDefinition
    {
        public string Name { get; set; }
        public string Table { get; set; }
        public bool Primary { get; set; }
        public bool Unique { get; set; }
        public int Nulls { get; set; }
        public List<IndexColumn> Columns { get; } = new List<IndexColumn>();
    }

    internal sealed class RelationColumn
    {
        /// <summary>
        /// Orders the column pairs of a relation that spans several columns.
        /// </summary>
        public int Ordinal { get; set; }
        public string PrimaryColumn { get; set; }
        public string ForeignColumn { get; set; }
    }

    internal sealed class RelationDefinition
    {
        public string Name { get; set; }
        public string PrimaryTable { get; set; }
        public string ForeignTable { get; set; }
        public string UpdateRule { get; set; }
        public string DeleteRule { get; set; }
        public List<RelationColumn> Columns { get; } = new List<RelationColumn>();
    }

    /// <summary>What a migration on the temporary replica did, for the Apply report.</summary>
    internal sealed class ResilientMigrationResult
    {
        public string Mode { get; set; }
        public string WorkingCopy { get; set; }
        public string SwapBackup { get; set; }
        public int IndexesRecreated { get; set; }
        public int RelationsRecreated { get; set; }
        public string IndexRebuildError { get; set; }
        public string RemovedRedundantIndex { get; set; }
        public Dictionary<string, long> ExportedRows { get; } = new Dictionary<string, long>();
        public Dictionary<string, long> ImportedRows { get; } = new Dictionary<string, long>();
        public int RejectedRows { get; set; }
        public string RejectedReport { get; set; }
    }
}
