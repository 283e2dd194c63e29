/*
 * Compares the NAVEGADOR menu table of a template database with a company's, then writes the
 * selected template entries into the company inside one transaction. Compare reads a snapshot of
 * each side with Read and builds a plan with one row per key. Apply turns the chosen keys into a
 * validated list with Selection. It then rereads both sides and checks that their fingerprints
 * still match the plan before it takes a backup and writes anything. Write issues the inserts and
 * updates in parent-first order. Audit and history records mark the start, the prepared changes
 * and the end or rollback of each operation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Zenvitor.SystemAdmin
{
    internal static class NavigatorUpdateService
    {
        /// <summary>
        /// Logical field names that the rest of the class uses. Map translates them to the physical
        /// columns of a given database.
        /// </summary>
        internal static readonly string[] Fields = new string[] { "CODIGO", "CHAVE", "NOME", "DESCRICAO", "PAI", "MODULO", "TABELA", "TABELAGRUPOS", "TABELASTIPO", "RELATORIO", "LISTA", "SQL", "CONFIG" };
        /// <summary>
        /// Physical columns for the reorganized layout, matched to Fields by position. Logical
        /// CODIGO reads the CHAVE column, CHAVE reads NOME, and so on, up to CONFIG, which reads
        /// CONFIG1.
        /// </summary>
        private static readonly string[] ReorganizedFields = new string[] { "CHAVE", "NOME", "DESCRICAO", "PAI", "MODULO", "TABELA", "TABELAGRUPOS", "TABELASTIPO", "RELATORIO", "LISTA", "SQL", "CONFIG", "CONFIG1" };
        /// <summary>
        /// Wraps a column name in brackets for SQL and doubles any closing bracket inside it.
        /// </summary>
        private static string Q(string field) { return "[" + field.Replace("]", "]]") + "]"; }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as uppercase hex with BitConverter's dashes
        /// removed (64 characters).
        /// </summary>
        private static string Digest(string text) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", ""); }
        /// <summary>
        /// Gives every cell a stable culture-independent string. Null and DBNull both become the
        /// "&lt;NULL&gt;" marker, and dates use the round-trip "o" format, so fingerprints do not
        /// depend on regional settings.
        /// </summary>
        private static string Scalar(object value) { return value == null || value == DBNull.Value ? "<NULL>" : value is DateTime ? ((DateTime)value).ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture); }

        internal static NavigatorPlan Compare(AdminSession session, string model, string modelPassword = "")
        {
            AdminService.Require(session);
            model = Path.GetFullPath(model);
            // Compares full paths without regard to case, so the same file reached through a
            // relative path is still refused as a template.
            if (string.Equals(model, Path.GetFullPath(session.Company.Database), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Escolha uma base modelo diferente da empresa de destino.");
            NavigatorSnapshot template;
            using (var modelConnection = AdminService.Open(model, modelPassword, false)) template = Read(modelConnection);
            NavigatorSnapshot target;
            using (var companyConnection = AdminService.Open(session.Company.Database, session.DatabasePassword, false)) target = Read(companyConnection);
            var plan = new NavigatorPlan { Database = Path.GetFullPath(session.Company.Database), Model = model, Template = template, Target = target, Rows = new List<NavigatorDifference>() };
            foreach (var source in template.Nodes.Values)
            {
                NavigatorNode before;
                target.Nodes.TryGetValue(source.Key, out before);
                // CHAVE is left out because it is the matching key. A key missing from the company
                // counts every other field, all twelve, as changed.
                var changed = Fields.Where(f => f != "CHAVE" && (before == null || source.Text(f) != before.Text(f))).ToArray();
                var row = new NavigatorDifference { Key = source.Key, Source = source, Before = before, ChangedFields = changed, Action = before == null ? "Adicionar" : changed.Length == 0 ? "Igual" : "Substituir" };
                // Validation failures do not abort the comparison. They are recorded as
                // BlockedReason so the row is still listed.
                if (row.Action != "Igual") { try { ValidateNode(source, target); } catch (InvalidOperationException ex) { row.BlockedReason = ex.Message; } }
                plan.Rows.Add(row);
            }
            // Entries found only in the company get no Source. Nothing in this class writes or
            // deletes them.
            foreach (var extra in target.Nodes.Values.Where(n => !template.Nodes.ContainsKey(n.Key))) plan.Rows.Add(new NavigatorDifference { Key = extra.Key, Before = extra, Action = "Só na empresa" });
            plan.Rows = plan.Rows.OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Key, StringComparer.OrdinalIgnoreCase).ToList();
            AdminService.Audit(session, "navegador-comparado", "modelo=" + model + "; adicionar=" + plan.Rows.Count(r => r.Action == "Adicionar") + "; substituir=" + plan.Rows.Count(r => r.Action == "Substituir"));
            return plan;
        }

        /// <summary>
        /// Loads the whole table and its provider schema, detects the column layout, builds the
        /// logical-to-physical Map, and indexes rows by key. The reads take an optional transaction
        /// so that Apply can take a snapshot inside its own transaction.
        /// </summary>
        internal static NavigatorSnapshot Read(OleDbConnection connection, OleDbTransaction transaction = null)
        {
            var table = new DataTable();
            DataTable schema;
            using (var query = new OleDbCommand("SELECT * FROM NAVEGADOR", connection, transaction))
                using (var reader = query.ExecuteReader()) { schema = reader.GetSchemaTable(); table.Load(reader); }
            var snapshot = new NavigatorSnapshot { Data = table, Columns = new Dictionary<string, NavigatorColumn>(StringComparer.OrdinalIgnoreCase), Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), Nodes = new Dictionary<string, NavigatorNode>(StringComparer.OrdinalIgnoreCase) };
            foreach (DataRow r in schema.Rows) snapshot.Columns.Add(Convert.ToString(r["ColumnName"]), new NavigatorColumn { Name = Convert.ToString(r["ColumnName"]), Type = (OleDbType)Convert.ToInt32(r["ProviderType"]), Size = Convert.ToInt32(r["ColumnSize"]), Auto = Convert.ToBoolean(r["IsAutoIncrement"]) });
            // CODIGO and CHAVE must exist as columns before either layout can be detected.
            if (!table.Columns.Contains("CODIGO") || !table.Columns.Contains("CHAVE")) throw new InvalidOperationException("A tabela NAVEGADOR não contém CODIGO e CHAVE.");
            // A table counts as reorganized only when no CODIGO value is longer than one character
            // and at least one CHAVE value is longer. An empty table therefore stays in the normal
            // layout.
            snapshot.Reorganized = !table.Rows.Cast<DataRow>().Any(r => Convert.ToString(r["CODIGO"]).Length > 1) && table.Rows.Cast<DataRow>().Any(r => Convert.ToString(r["CHAVE"]).Length > 1);
            for (int i = 0; i < Fields.Length; i++)
            {
                var field = snapshot.Reorganized ? ReorganizedFields[i] : Fields[i];
                if (!snapshot.Columns.ContainsKey(field)) throw new InvalidOperationException("NAVEGADOR: falta o campo " + field + ". Verifique o formato e a estrutura da base antes de importar.");
                snapshot.Map.Add(Fields[i], field);
            }
            foreach (DataRow row in table.Rows)
            {
                var node = new NavigatorNode { Values = Fields.ToDictionary(f => f, f => row[snapshot.Map[f]], StringComparer.OrdinalIgnoreCase) };
                // Rows with an empty key are counted in EmptyKeys and not indexed. They still take
                // part in the fingerprint below.
                if (node.Key.Length == 0) { snapshot.EmptyKeys++; continue; }
                // Keys are compared without regard to case, so "Menu" and "MENU" count as
                // duplicates and abort the read.
                if (snapshot.Nodes.ContainsKey(node.Key)) throw new InvalidOperationException("NAVEGADOR: CHAVE duplicada (" + node.Key + "). Resolva a duplicação antes de comparar.");
                snapshot.Nodes.Add(node.Key, node);
            }
            // Columns are sorted by name, and each row is serialized in that column order. Column
            // order from the provider therefore does not change the fingerprint.
            var columns = snapshot.Columns.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var jss = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string structureJson = jss.Serialize(columns.Select(c => new { c.Name, type = (int)c.Type, c.Size, c.Auto }));
            // Sorting the serialized rows ordinally makes the digest independent of the order in
            // which rows are returned, while any change to structure or data still changes it.
            var rows = table.Rows.Cast<DataRow>().Select(r => jss.Serialize(columns.Select(c => Scalar(r[c.Name])).ToArray())).OrderBy(s => s, StringComparer.Ordinal).ToArray();
            snapshot.Fingerprint = Digest(structureJson + jss.Serialize(rows));
            return snapshot;
        }

        /// <summary>
        /// Throws on the first problem found. The checks are: key or parent differing from the
        /// CHAVE/PAI text (reported as surrounding spaces), a CODIGO outside 1 to 6 characters, a
        /// target column that is not a character type, and text containing NUL or longer than the
        /// column. For example, a 60-character NOME bound for a column of size 50 is refused.
        /// </summary>
        private static void ValidateNode(NavigatorNode node, NavigatorSnapshot target)
        {
            if (node.Key != node.Text("CHAVE") || node.Parent != node.Text("PAI")) throw new InvalidOperationException(node.Key + ": CHAVE/PAI contêm espaços periféricos.");
            if (node.Text("CODIGO").Length < 1 || node.Text("CODIGO").Length > 6) throw new InvalidOperationException(node.Key + ": CODIGO deve definir um nível entre 1 e 6.");
            foreach (var field in Fields)
            {
                var column = target.Columns[target.Map[field]]; var text = node.Text(field);
                if (column.Type != OleDbType.WChar && column.Type != OleDbType.VarWChar && column.Type != OleDbType.LongVarWChar && column.Type != OleDbType.Char && column.Type != OleDbType.VarChar && column.Type != OleDbType.LongVarChar) throw new InvalidOperationException(field + ": tipo incompatível na empresa. Atualize primeiro a estrutura.");
                if (text.IndexOf('\0') >= 0 || text.Length > column.Size) throw new InvalidOperationException(node.Key + " / " + field + ": o destino suporta " + column.Size + " caracteres; o modelo contém " + text.Length + ".");
            }
        }

        /// <summary>
        /// Expands the chosen keys and validates the result against the hierarchy, then returns the
        /// rows in the order Apply uses.
        /// </summary>
        internal static List<NavigatorDifference> Selection(NavigatorPlan plan, IEnumerable<string> keys)
        {
            var rows = plan.Rows.ToDictionary(r => r.Key, StringComparer.OrdinalIgnoreCase);
            var selected = new Dictionary<string, NavigatorDifference>(StringComparer.OrdinalIgnoreCase);
            Action<string> include = null;
            // Recursive so that a chosen entry whose parent is absent from the company also pulls
            // in that parent, and the parent's own missing parent, and so on. Each pulled-in
            // parent must itself be a selectable row in the plan, or the whole selection fails.
            include = key =>
            {
                if (selected.ContainsKey(key)) return;
                NavigatorDifference row;
                if (!rows.TryGetValue(key, out row) || !row.CanSelect) throw new InvalidOperationException("A entrada não pode ser aplicada: " + key + ". " + (row == null ? "" : row.BlockedReason));
                selected.Add(key, row);
                var parent = row.Source.Parent;
                if (parent.Length > 0 && !plan.Target.Nodes.ContainsKey(parent)) include(parent);
            };
            foreach (var key in keys) include(key);
            // Overlays the selected template nodes on a copy of the company nodes. This simulates
            // the result without touching the plan's snapshot.
            var nodes = new Dictionary<string, NavigatorNode>(plan.Target.Nodes, StringComparer.OrdinalIgnoreCase);
            foreach (var row in selected.Values) { ValidateNode(row.Source, plan.Target); nodes[row.Key] = row.Source; }
            var before = GraphProblems(plan.Target.Nodes);
            var after = GraphProblems(nodes);
            // Only problems the selection introduces are reported. Broken parents or cycles
            // already present in the company do not block an update. At most eight are listed.
            var added = after.Except(before, StringComparer.OrdinalIgnoreCase).ToList();
            if (added.Count > 0) throw new InvalidOperationException("A seleção deixa uma hierarquia inválida: " + string.Join("; ", added.Take(8)));
            return selected.Values.OrderBy(r => r.Level).ThenBy(r => r.Key, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Follows the parent chain from every node. A node seen twice means a cycle, for example
        /// A→B→A gives "A: ciclo de pais". A parent key not in the dictionary is reported as
        /// missing. An empty PAI ends the chain normally.
        /// </summary>
        private static HashSet<string> GraphProblems(Dictionary<string, NavigatorNode> nodes)
        {
            var problems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in nodes.Values)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var current = n;
                while (current != null)
                {
                    if (!seen.Add(current.Key)) { problems.Add(n.Key + ": ciclo de pais"); break; }
                    if (current.Parent.Length == 0) break;
                    NavigatorNode parent;
                    if (!nodes.TryGetValue(current.Parent, out parent)) { problems.Add(n.Key + ": pai em falta " + current.Parent); break; }
                    current = parent;
                }
            }
            return problems;
        }

        internal static NavigatorUpdateResult Apply(AdminSession session, NavigatorPlan plan, IEnumerable<string> keys, string backupDirectory, string modelPassword = "")
        {
            AdminService.Require(session);
            // A plan built for another company database is refused even if its keys look
            // compatible.
            if (!string.Equals(plan.Database, Path.GetFullPath(session.Company.Database), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A comparação pertence a outra empresa.");
            var selected = Selection(plan, keys);
            if (selected.Count == 0) throw new InvalidOperationException("Selecione entradas para adicionar ou substituir.");
            NavigatorSnapshot current;
            // The template is read again so that writes use the current values. The fingerprint
            // check then ensures those values are the ones the user reviewed.
            using (var modelConnection = AdminService.Open(plan.Model, modelPassword, false)) current = Read(modelConnection);
            if (current.Fingerprint != plan.Template.Fingerprint) throw new InvalidOperationException("O navegador do modelo mudou. Compare novamente antes de aplicar.");
            // The backup is taken after both preconditions pass and before the transaction opens.
            // Its path is carried into every later failure message.
            var backup = AdminService.Backup(session, backupDirectory);
            var operation = Guid.NewGuid().ToString("N");
            AdminService.Audit(session, "navegador-inicio", operation + "; backup=" + backup);
            using (var connection = AdminService.Open(session.Company.Database, session.DatabasePassword, true))
            {
                AdminService.RequireOnConnection(session, connection);
                using (var tx = connection.BeginTransaction())
                {
                    try
                    {
                        // Reading inside the transaction lets the fingerprint comparison detect
                        // any company change made since Compare.
                        var target = Read(connection, tx);
                        if (target.Fingerprint != plan.Target.Fingerprint) throw new InvalidOperationException("O navegador da empresa mudou. Compare novamente antes de aplicar.");
                        // Replaces each row's Source with the freshly read node. Content matches
                        // the plan because the template fingerprint was just confirmed.
                        foreach (var row in selected) row.Source = current.Nodes[row.Key];
                        // When an ID column exists and is not auto-increment, numbering continues
                        // from the highest existing ID, or 0 if there is none. Write increments
                        // before use, so IDs 3 and 7 give 8 to the first insert.
                        long next = target.Columns.ContainsKey("ID") && !target.Columns["ID"].Auto ? Math.Max(0, target.Data.Rows.Cast<DataRow>().Where(r => r["ID"] != DBNull.Value).Select(r => Convert.ToInt64(r["ID"])).DefaultIfEmpty(0).Max()) : 0;
                        var pending = new List<NavigatorDifference>(selected);
                        var available = new HashSet<string>(target.Nodes.Keys, StringComparer.OrdinalIgnoreCase);
                        // Writes each entry only after its parent is either already in the company
                        // or written earlier in this loop. If no pending entry qualifies, the
                        // remaining parents cannot be ordered and the transaction is rolled back.
                        while (pending.Count > 0)
                        {
                            var item = pending.FirstOrDefault(r => r.Source.Parent.Length == 0 || available.Contains(r.Source.Parent));
                            if (item == null) throw new InvalidOperationException("Não foi possível ordenar os pais da seleção.");
                            Write(connection, tx, target, item, ref next);
                            available.Add(item.Key);
                            pending.Remove(item);
                        }
                        var detail = new {
                            operation,
                            model = plan.Model,
                            added = selected.Count(r => r.Before == null),
                            replaced = selected.Count(r => r.Before != null),
                            changes = selected.Select(r => new { key = r.Key, action = r.Action, fields = r.ChangedFields.Select(f => new { field = f, before = Digest(r.Before?.Text(f) ?? ""), after = Digest(r.Source.Text(f)) }).ToArray() }).ToArray()
                        };
                        AdminService.Audit(session, "navegador-preparado", new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(detail));
                        // The history row uses the same connection and transaction, so it is
                        // committed or rolled back together with the menu changes.
                        using (var cmd = new OleDbCommand("INSERT INTO UTILIZADOR_HISTORICO (USER_ID,[DATA],ACCAO,DESCRICAO,PC) VALUES (?,?,?,?,?)", connection, tx))
                        {
                            cmd.Parameters.AddWithValue("user", session.UserId);
                            cmd.Parameters.Add("date", OleDbType.Date).Value = DateTime.Now;
                            cmd.Parameters.AddWithValue("action", "Navegador");
                            cmd.Parameters.AddWithValue("description", "Admin: navegador; adicionar=" + detail.added + "; substituir=" + detail.replaced + "; operação=" + operation);
                            cmd.Parameters.AddWithValue("pc", Environment.MachineName);
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // If the rollback itself fails, both exceptions are kept, and the message
                        // gives the backup and operation id for manual recovery.
                        try { tx.Rollback(); }
                        catch (Exception rollbackException) { throw new InvalidOperationException("Não foi possível confirmar a reversão. Backup: " + backup + "; operação=" + operation, new AggregateException(ex, rollbackException)); }
                        // The rollback audit is best effort. A failure here must not hide the
                        // original error that is thrown next.
                        try { AdminService.Audit(session, "navegador-revertido", operation); }
                        catch (Exception) { }
                        throw new InvalidOperationException(ex.Message + " Backup preservado: " + backup, ex);
                    }
                }
            }
            var result = new NavigatorUpdateResult { Added = selected.Count(r => r.Before == null), Replaced = selected.Count(r => r.Before != null), Backup = backup, Operation = operation };
            result.Message = result.Added + " entrada(s) adicionada(s), " + result.Replaced + " substituída(s). Backup: " + backup;
            // The data is already committed at this point, so a failed final audit only adds a
            // note with the operation id instead of throwing.
            try { AdminService.Audit(session, "navegador-concluido", operation); }
            catch (Exception) { result.Message += " O log final não foi escrito; conserve a operação " + operation + "."; }
            return result;
        }

        /// <summary>
        /// Inserts a new entry or updates an existing one. Column names come from the target's Map,
        /// so both layouts are handled.
        /// </summary>
        private static void Write(OleDbConnection c, OleDbTransaction tx, NavigatorSnapshot target, NavigatorDifference item, ref long next)
        {
            var add = item.Before == null;
            // An update leaves CHAVE out of the SET list, so the row keeps its key. An insert
            // includes every mapped field.
            var values = Fields.Where(f => add || f != "CHAVE").Select(f => new KeyValuePair<string, object>(target.Map[f], item.Source.Values[f])).ToList();
            // The generated ID is placed first. checked makes the increment throw on overflow
            // instead of wrapping.
            if (add && target.Columns.ContainsKey("ID") && !target.Columns["ID"].Auto) values.Insert(0, new KeyValuePair<string, object>("ID", checked(++next)));
            string sql = add ?
                "INSERT INTO NAVEGADOR (" + string.Join(",", values.Select(v => Q(v.Key))) + ") VALUES (" + string.Join(",", values.Select(v => "?")) + ")" :
                "UPDATE NAVEGADOR SET " + string.Join(",", values.Select(v => Q(v.Key) + "=?")) + " WHERE " + Q(target.Map["CHAVE"]) + "=?";
            using (var cmd = new OleDbCommand(sql, c, tx))
            {
                foreach (var v in values) AddParameter(cmd, target.Columns[v.Key], v.Value);
                // OleDb parameters are positional. This key must be added after the SET values to
                // line up with the final placeholder.
                if (!add) AddParameter(cmd, target.Columns[target.Map["CHAVE"]], item.Before.Values["CHAVE"]);
                // Any affected-row count other than one throws, and Apply rolls the transaction
                // back. A missing row or a duplicate key is not partly applied.
                if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("A entrada não foi gravada uma única vez: " + item.Key);
            }
        }
        private static void AddParameter(OleDbCommand cmd, NavigatorColumn column, object value)
        {
            // Names are unique only for readability. OleDb binds by order.
            var p = cmd.Parameters.Add("p" + cmd.Parameters.Count, column.Type);
            // Narrows values for integer columns, such as the long ID, to the column's size.
            // Convert throws OverflowException when the value does not fit.
            if (value != DBNull.Value && (column.Type == OleDbType.Integer || column.Type == OleDbType.SmallInt || column.Type == OleDbType.TinyInt)) value = column.Type == OleDbType.Integer ? (object)Convert.ToInt32(value) : column.Type == OleDbType.SmallInt ? (object)Convert.ToInt16(value) : (object)Convert.ToByte(value);
            // An empty string still gets a size of 1, since a zero size is not accepted for
            // variable-length parameters.
            var text = value as string; if (text != null) p.Size = Math.Max(1, text.Length);
            p.Value = value ?? DBNull.Value;
        }
    }
}
