/*
 * Runs SQL typed by an administrator against the company database and exports query results as
 * JSON. Execute normalizes the text and uses IsQuery to choose a path. A query is filled into a
 * DataTable. Any other statement runs inside a transaction on a connection opened with a different
 * flag. Audit entries hold a SHA-256 digest of the text rather than the text itself. ToJson turns
 * each row into a dictionary of serializer-friendly values, and ExportJson writes that to a new
 * .json file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// Affected is the row count for queries and the count reported by ExecuteNonQuery for other
    /// statements.
    /// </summary>
    sealed class SqlConsoleResult { internal DataTable Table; internal int Affected; internal bool IsQuery; internal TimeSpan Elapsed; }
    static class SqlConsoleService
    {
        /// <summary>
        /// Trailing semicolons are stripped repeatedly, so "SELECT 1 ;;" becomes "SELECT 1". Empty
        /// text and embedded NUL characters are refused.
        /// </summary>
        static string Normalize(string sql)
        {
            string value=(sql ?? "").Trim();
            while(value.EndsWith(";",StringComparison.Ordinal)) value=value.Substring(0,value.Length-1).TrimEnd();
            if(value.Length==0) throw new InvalidOperationException("Escreva uma instrução SQL.");
            if(value.IndexOf('\0')>=0) throw new InvalidOperationException("A instrução contém caracteres inválidos.");
            return value;
        }
        internal static bool IsQuery(string sql)
        {
            string value=Normalize(sql).TrimStart();
            // Only SELECT and TRANSFORM statements count as queries. Everything else takes the
            // write path, which runs inside a transaction, and so does a make-table SELECT ... INTO.
            return (value.StartsWith("SELECT",StringComparison.OrdinalIgnoreCase)&&!Regex.IsMatch(value,@"\bINTO\b",RegexOptions.IgnoreCase))||value.StartsWith("TRANSFORM",StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Produces 64 uppercase hex characters.
        /// </summary>
        static string Digest(string sql){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sql))).Replace("-","");}
        internal static SqlConsoleResult Execute(AdminSession session,string sql)
        {
            AdminService.Require(session);
            string text=Normalize(sql);
            bool query=IsQuery(text);
            DateTime start=DateTime.UtcNow;
            try
            {
                if(query)
                {
                    DataTable table=new DataTable("resultado");
                    using(OleDbConnection c=AdminService.Open(session.Company.Database,session.DatabasePassword,false))
                    {AdminService.RequireOnConnection(session,c);
                    using(OleDbCommand q=new OleDbCommand(text,c))
                    using(OleDbDataAdapter adapter=new OleDbDataAdapter(q)){q.CommandTimeout=120;adapter.Fill(table);}}
                    AdminService.Audit(session,"consola-consulta","sha256="+Digest(text)+"; linhas="+table.Rows.Count+"; colunas="+table.Columns.Count);
                    return new SqlConsoleResult{Table=table,IsQuery=true,Affected=table.Rows.Count,Elapsed=DateTime.UtcNow-start};
                }
                int affected;
                using(OleDbConnection c=AdminService.Open(session.Company.Database,session.DatabasePassword,true))
                {AdminService.RequireOnConnection(session,c);
                using(OleDbTransaction tx=c.BeginTransaction())try
                {
                    using(OleDbCommand q=new OleDbCommand(text,c,tx))
                    {q.CommandTimeout=120;affected=q.ExecuteNonQuery();}
                    // Commit happens only after the statement completes; rollback errors are
                    // ignored so the original exception propagates.
                    tx.Commit();
                }
                catch
                {try{tx.Rollback();}catch{}throw;}
                }
                // This audit call is inside the outer try, so if it throws, an error entry is
                // attempted and the exception is rethrown although the change is already
                // committed.
                AdminService.Audit(session,"consola-alteracao","sha256="+Digest(text)+"; afetados="+affected);
                return new SqlConsoleResult{IsQuery=false,Affected=affected,Elapsed=DateTime.UtcNow-start};
            }
            catch(Exception ex)
            {
                // A failing error audit is swallowed so the original exception is what the caller
                // sees.
                try{AdminService.Audit(session,"consola-erro","sha256="+Digest(text)+"; tipo="+ex.GetType().Name);}catch{}
                throw;
            }
        }
        /// <summary>
        /// DBNull becomes null, dates become invariant text with milliseconds and no zone, byte
        /// arrays become Base64, and Guids get the hyphenated form; other values pass through.
        /// </summary>
        static object JsonValue(object value)
        {
            if(value==null||value==DBNull.Value)return null;
            if(value is DateTime)return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture);
            byte[] bytes=value as byte[];
            if(bytes!=null)return Convert.ToBase64String(bytes);
            if(value is Guid)return ((Guid)value).ToString("D");
            return value;
        }
        internal static string ToJson(DataTable table)
        {
            if(table==null)throw new InvalidOperationException("Execute primeiro uma consulta com resultados.");
            List<Dictionary<string,object>> rows=table.Rows.Cast<DataRow>().Select(row=>{
                // With case-insensitive keys, two columns whose names differ only in case share
                // one key, and the later column's value wins.
                Dictionary<string,object> item=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);
                foreach(DataColumn column in table.Columns)item[column.ColumnName]=JsonValue(row[column]);
                return item;}).ToList();
            // Raising MaxJsonLength to int.MaxValue stops large result sets from hitting the
            // serializer's default length limit.
            return new JavaScriptSerializer{MaxJsonLength=int.MaxValue,RecursionLimit=100}.Serialize(rows);
        }
        internal static void ExportJson(AdminSession session,DataTable table,string path)
        {
            AdminService.Require(session);
            if(string.IsNullOrWhiteSpace(path)||!Path.GetExtension(path).Equals(".json",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Escolha um ficheiro .json.");
            // Refuses to overwrite an existing file.
            if(File.Exists(path))throw new IOException("O ficheiro já existe. Escolha outro nome para não substituir uma exportação anterior.");
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(path,ToJson(table),new UTF8Encoding(true));
            AdminService.Audit(session,"consola-exportar-json","linhas="+table.Rows.Count+"; ficheiro="+Path.GetFileName(path));
        }
    }
}
