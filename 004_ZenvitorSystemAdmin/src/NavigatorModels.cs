/*
 * Data holders of NavigatorUpdateService: a snapshot of one NAVEGADOR table, its rows as nodes
 * keyed by CHAVE, the per-key differences of a comparison plan and the result of an apply.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;

namespace Zenvitor.SystemAdmin
{
    internal sealed class NavigatorColumn
    {
        internal string Name { get; set; }
        internal OleDbType Type { get; set; }
        internal int Size { get; set; }
        internal bool Auto { get; set; }
    }

    /// <summary>
    /// One NAVEGADOR row by logical field name. Key and Parent are the trimmed CHAVE and PAI, so
    /// a value with surrounding spaces differs from its Text.
    /// </summary>
    internal sealed class NavigatorNode
    {
        internal Dictionary<string, object> Values { get; set; }
        internal string Key { get { return Text("CHAVE").Trim(); } }
        internal string Parent { get { return Text("PAI").Trim(); } }
        /// <summary>Null and DBNull read as "".</summary>
        internal string Text(string field)
        {
            object value = Values[field];
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    internal sealed class NavigatorSnapshot
    {
        internal DataTable Data { get; set; }
        internal Dictionary<string, NavigatorColumn> Columns { get; set; }
        internal Dictionary<string, string> Map { get; set; }
        internal Dictionary<string, NavigatorNode> Nodes { get; set; }
        internal bool Reorganized { get; set; }
        internal int EmptyKeys { get; set; }
        internal string Fingerprint { get; set; }
    }

    internal sealed class NavigatorDifference
    {
        internal string Key { get; set; }
        internal NavigatorNode Source { get; set; }
        internal NavigatorNode Before { get; set; }
        internal string[] ChangedFields { get; set; } = new string[0];
        internal string Action { get; set; }
        internal string BlockedReason { get; set; }
        /// <summary>Only template rows that add or replace something and passed validation.</summary>
        internal bool CanSelect { get { return Source != null && Action != "Igual" && string.IsNullOrEmpty(BlockedReason); } }
        internal string Code { get { return (Source ?? Before).Text("CODIGO"); } }
        /// <summary>The tree level is the length of CODIGO, 1 to 6.</summary>
        internal int Level { get { return Code.Length; } }
    }

    internal sealed class NavigatorPlan
    {
        internal string Database { get; set; }
        internal string Model { get; set; }
        internal NavigatorSnapshot Template { get; set; }
        internal NavigatorSnapshot Target { get; set; }
        internal List<NavigatorDifference> Rows { get; set; }
    }

    internal sealed class NavigatorUpdateResult
    {
        internal int Added { get; set; }
        internal int Replaced { get; set; }
        internal string Backup { get; set; }
        internal string Operation { get; set; }
        internal string Message { get; set; }
    }
}
