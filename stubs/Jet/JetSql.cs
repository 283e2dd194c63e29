/*
 * STAND-IN for the Microsoft Jet / ACE database engine, which does not exist under Mono.
 * Each .mdb/.accdb file is a SQLite database (Mono.Data.Sqlite). This file translates the Jet SQL
 * that the program sends into SQLite SQL and maps Jet column types to OLE DB type codes; the
 * System.Data.OleDb classes beside it use it. Only what the program's SQL uses is translated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    internal static class JetSql
    {
        /// <summary>Translates one Jet statement; positional ? and @name placeholders become @p0, @p1, ...</summary>
        internal static string Translate(string sql, out int parameterCount)
        {
            var output = new StringBuilder();
            var plain = new StringBuilder();
            int index = 0;
            Action flush = () => { output.Append(TranslatePlain(plain.ToString())); plain.Clear(); };
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    flush();
                    var literal = new StringBuilder();
                    int j = i + 1;
                    for (; j < sql.Length; j++)
                    {
                        if (sql[j] == c) { if (j + 1 < sql.Length && sql[j + 1] == c) { literal.Append(c); j++; continue; } break; }
                        literal.Append(sql[j]);
                    }
                    output.Append('\'').Append(literal.ToString().Replace("'", "''")).Append('\'');
                    i = j;
                }
                else if (c == '[')
                {
                    flush();
                    int j = sql.IndexOf(']', i);
                    while (j >= 0 && j + 1 < sql.Length && sql[j + 1] == ']') j = sql.IndexOf(']', j + 2);
                    if (j < 0) j = sql.Length - 1;
                    output.Append(sql, i, j - i + 1);
                    i = j;
                }
                else if (c == '#' && i + 1 < sql.Length && char.IsDigit(sql[i + 1]) && sql.IndexOf('#', i + 1) > 0)
                {
                    flush();
                    int j = sql.IndexOf('#', i + 1);
                    DateTime date;
                    var text = sql.Substring(i + 1, j - i - 1);
                    if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) throw new OleDbException("Syntax error in date in query expression '#" + text + "#'.", -3075);
                    output.Append('\'').Append(FormatDate(date)).Append('\'');
                    i = j;
                }
                else if (c == '?') { flush(); output.Append("@p").Append(index++); }
                else if (string.Compare(sql, i, "@@IDENTITY", 0, 10, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    flush();
                    output.Append("last_insert_rowid()");
                    i += 9;
                }
                else if (c == '@' && i + 1 < sql.Length && (char.IsLetter(sql[i + 1]) || sql[i + 1] == '_'))
                {
                    flush();
                    int j = i + 1;
                    while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_')) j++;
                    output.Append("@p").Append(index++);
                    i = j - 1;
                }
                else plain.Append(c);
            }
            flush();
            parameterCount = index;
            return MoveTop(output.ToString());
        }

        /// <summary>
        /// True becomes 1 here, whereas Jet evaluates True to -1, so a comparison with -1 or
        /// arithmetic on True gives a different result than under Jet.
        /// </summary>
        private static readonly (Regex, string)[] Functions =
        {
            (new Regex(@"\bNow\s*\(\s*\)", RegexOptions.IgnoreCase), "datetime('now','localtime')"),
            (new Regex(@"\bDate\s*\(\s*\)", RegexOptions.IgnoreCase), "date('now','localtime')"),
            (new Regex(@"\bUCase\s*\(", RegexOptions.IgnoreCase), "upper("),
            (new Regex(@"\bLCase\s*\(", RegexOptions.IgnoreCase), "lower("),
            (new Regex(@"\bLen\s*\(", RegexOptions.IgnoreCase), "length("),
            (new Regex(@"\bMid\s*\(", RegexOptions.IgnoreCase), "substr("),
            (new Regex(@"\bIIf\s*\(", RegexOptions.IgnoreCase), "iif("),
            (new Regex(@"\bNz\s*\(", RegexOptions.IgnoreCase), "ifnull("),
            (new Regex(@"\bTrue\b", RegexOptions.IgnoreCase), "1"),
            (new Regex(@"\bFalse\b", RegexOptions.IgnoreCase), "0"),
            (new Regex(@"&"), "||"),
            (new Regex(@"\bCOUNTER\b|\bAUTOINCREMENT\b", RegexOptions.IgnoreCase), "INTEGER"),
            (new Regex(@"\bWITH\s+(IGNORE\s+NULL|DISALLOW\s+NULL|PRIMARY)\b", RegexOptions.IgnoreCase), ""),
        };

        private static string TranslatePlain(string text)
        {
            foreach (var (pattern, replacement) in Functions) text = pattern.Replace(text, replacement);
            return text;
        }

        /// <summary>SELECT [DISTINCT] TOP n ... becomes SELECT [DISTINCT] ... LIMIT n (only for a top-level SELECT).</summary>
        private static string MoveTop(string sql)
        {
            var match = Regex.Match(sql, @"^\s*SELECT\s+(DISTINCT\s+)?TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (!match.Success) return sql;
            // LIMIT stops at exactly n rows, whereas Jet's TOP n with an ORDER BY also returns the
            // rows tied with the last one, so the row count can differ from Jet's.
            return sql.Substring(0, match.Index) + "SELECT " + match.Groups[1].Value + sql.Substring(match.Length).TrimEnd().TrimEnd(';') + " LIMIT " + match.Groups[2].Value;
        }

        internal static string FormatDate(DateTime value) { return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>OLE DB type code and character length for a Jet type name as declared in the file.</summary>
        internal static OleDbType TypeOf(string declared, out int size)
        {
            size = 0;
            var name = (declared ?? "").Trim().ToUpperInvariant();
            var open = name.IndexOf('(');
            if (open > 0)
            {
                int.TryParse(name.Substring(open + 1).TrimEnd(')', ' ').Split(',')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                name = name.Substring(0, open).Trim();
            }
            switch (name)
            {
                case "TEXT": case "VARCHAR": case "CHAR": case "NVARCHAR": case "NCHAR": case "STRING": case "CHARACTER":
                    if (size == 0) size = 255; return OleDbType.WChar;
                case "MEMO": case "LONGTEXT": case "LONGCHAR": case "NOTE": case "NTEXT": size = 0; return OleDbType.LongVarWChar;
                case "LONG": case "INT": case "INTEGER": case "INTEGER4": case "COUNTER": case "AUTOINCREMENT": return OleDbType.Integer;
                case "SHORT": case "SMALLINT": case "INTEGER2": return OleDbType.SmallInt;
                case "BYTE": case "TINYINT": case "INTEGER1": return OleDbType.UnsignedTinyInt;
                case "BIT": case "YESNO": case "LOGICAL": case "BOOLEAN": case "LOGICAL1": return OleDbType.Boolean;
                case "SINGLE": case "REAL": case "FLOAT4": case "IEEESINGLE": return OleDbType.Single;
                case "DOUBLE": case "FLOAT": case "FLOAT8": case "NUMBER": case "IEEEDOUBLE": return OleDbType.Double;
                case "CURRENCY": case "MONEY": return OleDbType.Currency;
                case "DATETIME": case "DATE": case "TIME": case "TIMESTAMP": return OleDbType.Date;
                case "DECIMAL": case "NUMERIC": case "DEC": return OleDbType.Numeric;
                case "GUID": case "UNIQUEIDENTIFIER": return OleDbType.Guid;
                case "LONGBINARY": case "OLEOBJECT": case "GENERAL": case "IMAGE": case "BINARY": case "VARBINARY": case "BLOB": return OleDbType.LongVarBinary;
                default: return OleDbType.Empty;
            }
        }

        /// <summary>The schema-rowset code that Jet reports: memo as text (130) with no length.</summary>
        internal static int SchemaCode(OleDbType type) { return type == OleDbType.LongVarWChar ? (int)OleDbType.WChar : (int)type; }

        internal static Type ClrType(OleDbType type)
        {
            switch (type)
            {
                case OleDbType.WChar: case OleDbType.LongVarWChar: return typeof(string);
                case OleDbType.Integer: return typeof(int);
                case OleDbType.SmallInt: return typeof(short);
                case OleDbType.UnsignedTinyInt: return typeof(byte);
                case OleDbType.Boolean: return typeof(bool);
                case OleDbType.Single: return typeof(float);
                case OleDbType.Double: return typeof(double);
                case OleDbType.Currency: case OleDbType.Numeric: return typeof(decimal);
                case OleDbType.Date: return typeof(DateTime);
                case OleDbType.Guid: return typeof(Guid);
                case OleDbType.LongVarBinary: return typeof(byte[]);
                default: return typeof(object);
            }
        }

        /// <summary>Turns a stored SQLite value into the .NET value Jet gives for the column's type.</summary>
        internal static object FromStore(object value, OleDbType type)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            var inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case OleDbType.WChar: case OleDbType.LongVarWChar: return value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(value, inv);
                case OleDbType.Integer: return Convert.ToInt32(value, inv);
                case OleDbType.SmallInt: return Convert.ToInt16(value, inv);
                case OleDbType.UnsignedTinyInt: return Convert.ToByte(value, inv);
                case OleDbType.Boolean: return value is string s ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "-1") : Convert.ToDouble(value, inv) != 0;
                case OleDbType.Single: return Convert.ToSingle(value, inv);
                case OleDbType.Double: return Convert.ToDouble(value, inv);
                case OleDbType.Currency: case OleDbType.Numeric: return Convert.ToDecimal(value, inv);
                case OleDbType.Date: return value is DateTime ? value : value is string text ? DateTime.Parse(text, inv) : DateTime.FromOADate(Convert.ToDouble(value, inv));
                case OleDbType.Guid: return value is Guid ? value : new Guid(Convert.ToString(value, inv));
                case OleDbType.LongVarBinary: return value is byte[] ? value : Encoding.UTF8.GetBytes(Convert.ToString(value, inv));
                default:
                    // Computed columns: a whole number that fits is an Int32, as COUNT gives under Jet.
                    if (value is long number && number >= int.MinValue && number <= int.MaxValue) return (int)number;
                    return value;
            }
        }

        /// <summary>Turns a parameter value into what SQLite stores.</summary>
        internal static object ToStore(object value)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            if (value is DateTime date) return FormatDate(date);
            if (value is bool flag) return flag ? 1 : 0;
            if (value is Guid guid) return guid.ToString("B").ToUpperInvariant();
            // A decimal is bound as a double, so a Currency or Decimal value with more significant
            // digits than a double holds comes back rounded, whereas Jet keeps Currency as an
            // exact scaled integer.
            if (value is decimal number) return (double)number;
            if (value is Enum) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is char ch) return ch.ToString();
            return value;
        }
    }
}
