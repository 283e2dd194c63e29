using Zenvitor.Interop.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Zenvitor.SystemAdmin {
    internal static class UserManagementService {
        private static string S(DataRow r, string f) => Convert.ToString(r[f], CultureInfo.InvariantCulture);
        private static int I(DataRow r, string f) => r[f] == DBNull.Value ? 0 : Convert.ToInt32(r[f]);
        private static bool B(DataRow r, string f) => r[f] != DBNull.Value && Convert.ToBoolean(r[f]);
        /// <summary>
        /// Pipe characters and line breaks become spaces, so a value cannot break the "|"-separated
        /// columns or the CRLF-separated rows.
        /// </summary>
        internal static string Cell(object value) => Convert.ToString(value, CultureInfo.InvariantCulture).Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ');

        private static DataTable Read(OleDbConnection c, OleDbTransaction tx, string sql, params object[] values) {
            using (OleDbCommand command = new OleDbCommand(sql, c, tx)) {
                foreach (object value in values) command.Parameters.AddWithValue("p", value);
                DataTable table = new DataTable();
                using (OleDbDataAdapter da = new OleDbDataAdapter(command)) da.Fill(table); return table;
            }
        }
        private static DataRow Account(OleDbConnection c, OleDbTransaction tx, long id) {
            DataTable table = Read(c, tx, "SELECT * FROM UTILIZADOR WHERE ID=?", checked((int)id));
            // Zero rows or more than one row both abort, so edits never act on a missing or
            // ambiguous ID.
            if (table.Rows.Count != 1) throw new InvalidOperationException("O utilizador já não existe ou o ID está duplicado. Volte a abrir a lista.");
            return table.Rows[0];
        }
        private static string Choices(OleDbConnection c, string sql) => string.Join("\r\n", Read(c, null, sql).Rows.Cast<DataRow>().Select(r => Cell(r[0]) + "|" + Cell(r[1])));

        internal static string Directory(AdminSession session) {
            AdminService.Require(session);
            using (OleDbConnection c = AdminService.Open(session.Company.Database, session.DatabasePassword, false)) {
                // Accounts with OPTACESSO -1 are hidden. Null is kept because the comparison with
                // -1 alone would drop it.
                DataTable table = Read(c, null, "SELECT U.*,P.NOME AS ProfileName FROM UTILIZADOR U LEFT JOIN UTILIZADOR_PERFIL P ON U.PERFIL=P.ID WHERE U.OPTACESSO IS NULL OR U.OPTACESSO<>-1 ORDER BY U.NOME,U.ID");
                return string.Join("\r\n", table.Rows.Cast<DataRow>().Select(r => string.Join("|", new[] { r["ID"], r["NOME"], r["LOGIN_NOME"], r["PERFIL"], r["ProfileName"], r["NIVEL_ID"], I(r, "LOGIN_TIPO") != 0 ? 1 : 0, B(r, "UtilizaPOS") ? 1 : 0, r["EMail"], r["Telemovel"], r["SUBUNIDADE_ID"] }.Select(Cell))));
            }
        }
        internal static UserEdit Load(AdminSession session, long id) {
            AdminService.Require(session);
            using (OleDbConnection c = AdminService.Open(session.Company.Database, session.DatabasePassword, false)) {
                DataRow own = Account(c, null, session.UserId);
                UserEdit e = new UserEdit { Database = session.Company.Database, UserId = id, MaxLevel = I(own, "NIVEL_ID"), MaxAccess = I(own, "OPTACESSO") };
                e.Profiles = Choices(c, "SELECT ID,NOME FROM UTILIZADOR_PERFIL WHERE ID<>0 ORDER BY NOME,ID");
                // Only warehouses at or below the session's level are offered. The same filter is
                // applied again in Validate.
                e.Warehouses = Choices(c, "SELECT ID,Empresa & ' ' & Armazem FROM Armazens WHERE NivelAutorizacao<=" + e.MaxLevel + " ORDER BY Armazem,ID");
                e.Tills = Choices(c, "SELECT ID,CAIXA FROM Caixas ORDER BY CAIXA,ID");
                e.Accounts = Choices(c, "SELECT ID,Conta FROM Contas WHERE NOT MovCaixa AND NOT MovBanco ORDER BY Conta,ID");
                e.Data = new UserRegistrationData { UsesPos = true };
                if (id == 0) return e;
                DataRow row = Account(c, null, id); EnsureEditable(row, e.MaxLevel, e.MaxAccess);
                e.Original = row;
                e.Data = new UserRegistrationData { UserId = id, FullName = S(row, "NOME"), LoginName = S(row, "LOGIN_NOME"), Phone = S(row, "Telemovel"), SupervisorCode = S(row, "CodigoCartaoSUpervisor"), ProfileId = I(row, "PERFIL"), LevelId = I(row, "NIVEL_ID"), AccessMode = I(row, "OPTACESSO"), UsesPos = B(row, "UtilizaPOS"), EndSessionAtPosExit = B(row, "Presente"), CanOpenDrawer = B(row, "AbrirGaveta"), MaxDiscount = row["LimiteDescontos"] == DBNull.Value ? 0 : Convert.ToDouble(row["LimiteDescontos"]), WarehouseId = I(row, "SUBUNIDADE_ID"), TillTypeId = I(row, "CaixaTipoID"), CommissionAccountId = I(row, "TipoDocComissao"), Email = S(row, "EMail") };
                e.Profiles = KeepSelection(e.Profiles, e.Data.ProfileId); e.Warehouses = KeepSelection(e.Warehouses, e.Data.WarehouseId); e.Tills = KeepSelection(e.Tills, e.Data.TillTypeId); e.Accounts = KeepSelection(e.Accounts, e.Data.CommissionAccountId);
                return e;
            }
        }
        private static string KeepSelection(string choices, long id) {
            string prefix = id.ToString(CultureInfo.InvariantCulture) + "|";
            // Choices are joined with CRLF, so a split on LF leaves a leading CR only after
            // trimming. The "ID|" prefix prevents a match such as 1 against 12.
            if (id == 0 || choices.Split('\n').Any(line => line.TrimStart('\r').StartsWith(prefix, StringComparison.Ordinal))) return choices;
            // When the stored ID is missing from the choices, a placeholder entry is added. This
            // keeps the current value selectable while showing that it is no longer valid.
            return choices + "\r\n" + prefix + "Indisponível (ID " + id + ") - selecione outro";
        }
        private static void EnsureEditable(DataRow row, int level, int access) {
            // Negative OPTACESSO marks an excluded account. Accounts with a higher scope or level
            // than the session's own account cannot be edited.
            if (I(row, "OPTACESSO") < 0 || I(row, "OPTACESSO") > access || I(row, "NIVEL_ID") > level)
                throw new InvalidOperationException("Esta conta tem um âmbito superior ao da sessão ou está excluída. Use uma conta com o âmbito adequado.");
        }
        internal static readonly string[] UserFields = { "NOME", "LOGIN_NOME", "ORIGINAL_PASS", "PERFIL", "NIVEL_ID", "OPTACESSO", "Telemovel", "CodigoCartaoSUpervisor", "Presente", "AbrirGaveta", "LimiteDescontos", "UtilizaPOS", "SUBUNIDADE_ID", "CaixaTipoID", "TipoDocComissao", "EMail" };
        private static Dictionary<string, object> Values(UserRegistrationData d) => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
            { "NOME", d.FullName }, { "LOGIN_NOME", d.LoginName }, { "PERFIL", checked((int)d.ProfileId) }, { "NIVEL_ID", d.LevelId }, { "OPTACESSO", d.AccessMode }, { "Telemovel", d.Phone }, { "CodigoCartaoSUpervisor", d.SupervisorCode }, { "Presente", d.EndSessionAtPosExit }, { "AbrirGaveta", d.CanOpenDrawer }, { "LimiteDescontos", d.MaxDiscount }, { "UtilizaPOS", d.UsesPos }, { "SUBUNIDADE_ID", checked((int)d.WarehouseId) }, { "CaixaTipoID", checked((int)d.TillTypeId) }, { "TipoDocComissao", checked((int)d.CommissionAccountId) }, { "EMail", d.Email } };
        private static void Validate(OleDbConnection c, OleDbTransaction tx, UserRegistrationData d, int maxLevel, int maxAccess) {
            if (string.IsNullOrWhiteSpace(d.FullName) || string.IsNullOrWhiteSpace(d.LoginName) || !Regex.IsMatch(d.LoginName, "^[A-Z0-9._-]+$")) throw new InvalidOperationException("Preencha o nome e um login válido (letras, números, ponto, hífen ou sublinhado).");
            if (d.UserId == 0 && String.IsNullOrEmpty(d.InitialPassword)) throw new InvalidOperationException("Indique o código de acesso inicial.");
            if (d.LevelId < 0 || d.LevelId > maxLevel || d.AccessMode < 0 || d.AccessMode > maxAccess) throw new InvalidOperationException("O nível e o âmbito não podem exceder os da sessão administrativa.");
            if (Double.IsNaN(d.MaxDiscount) || Double.IsInfinity(d.MaxDiscount) || d.MaxDiscount < 0 || d.MaxDiscount > 100) throw new InvalidOperationException("O desconto deve ficar entre 0 e 100.");
            // Zero means no profile is selected. Negative profile IDs are valid, so only zero is
            // rejected.
            if (d.ProfileId == 0) throw new InvalidOperationException("Selecione um perfil, incluindo perfis com ID negativo.");
            Reference(c, tx, "UTILIZADOR_PERFIL", d.ProfileId);
            if (d.WarehouseId != 0) Reference(c, tx, "Armazens", d.WarehouseId, " AND NivelAutorizacao<=" + maxLevel);
            if (d.TillTypeId != 0) Reference(c, tx, "Caixas", d.TillTypeId);
            if (d.CommissionAccountId != 0) Reference(c, tx, "Contas", d.CommissionAccountId, " AND NOT MovCaixa AND NOT MovBanco");
            // Logins are stored trimmed and upper-case, so the duplicate check compares
            // UCase(Trim(...)) against the upper-cased input. Excluding the record's own ID lets
            // an unchanged login pass on edit. For a new user the ID is 0, which excludes no row.
            if (Read(c, tx, "SELECT ID FROM UTILIZADOR WHERE UCase(Trim(LOGIN_NOME))=? AND ID<>?", d.LoginName.ToUpperInvariant(), checked((int)d.UserId)).Rows.Count != 0)
                throw new InvalidOperationException("Já existe um utilizador com este login. Escolha outro.");
            if (!String.IsNullOrEmpty(d.Email)) {
                // MailAddress accepts display-name forms such as "Name <x@y>". Requiring Address
                // to equal the input allows only a bare address.
                try { new MailAddress(d.Email); if (!String.Equals(new MailAddress(d.Email).Address, d.Email, StringComparison.Ordinal)) throw new FormatException(); }
                catch (FormatException) { throw new InvalidOperationException("Indique um endereço de e-mail válido."); }
            }
        }
        private static void Reference(OleDbConnection c, OleDbTransaction tx, string table, long id, string condition = "") {
            if (Read(c, tx, "SELECT ID FROM [" + table + "] WHERE ID=?" + condition, checked((int)id)).Rows.Count != 1) throw new InvalidOperationException("A seleção em " + table + " já não existe ou não está disponível. Reabra a ficha.");
        }
        private static Dictionary<string, DataRow> Schema(OleDbConnection c, OleDbTransaction tx, string table) {
            using (OleDbCommand cmd = new OleDbCommand("SELECT * FROM [" + table + "] WHERE 1=0", c, tx))
            using (OleDbDataReader reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
                return reader.GetSchemaTable().Rows.Cast<DataRow>().ToDictionary(r => (string)r["ColumnName"], StringComparer.OrdinalIgnoreCase);
        }
        private static void Parameters(OleDbCommand cmd, Dictionary<string, object> values, Dictionary<string, DataRow> schema) {
            foreach (KeyValuePair<string, object> item in values) {
                if (!schema.TryGetValue(item.Key, out DataRow column)) throw new InvalidOperationException("Campo em falta: " + item.Key + ". Compare a base com o modelo antes de gravar.");
                string text = item.Value as string;
                // ColumnSize comes from the live schema, so the limit follows the database rather
                // than the model. Embedded null characters are rejected outright.
                if (text != null && (text.IndexOf('\0') >= 0 || text.Length > Convert.ToInt32(column["ColumnSize"]))) throw new InvalidOperationException(item.Key + ": máximo " + column["ColumnSize"] + " caracteres nesta base.");
                // Parameter types come from the schema's ProviderType. Positional '?' placeholders
                // mean the values must be added in dictionary order, and the column list and
                // VALUES use that same order.
                cmd.Parameters.Add("p" + cmd.Parameters.Count, (OleDbType)Convert.ToInt32(column["ProviderType"])).Value = item.Value ?? DBNull.Value;
            }
        }
        private static Dictionary<string, object> Prepare(OleDbConnection c, OleDbTransaction tx, AdminSession session, UserEdit edit, UserRegistrationData data) {
            DataRow own = Account(c, tx, session.UserId);
            int level = I(own, "NIVEL_ID"), access = I(own, "OPTACESSO");
            Validate(c, tx, data, level, access);
            if (data.UserId != 0) { DataRow current = Account(c, tx, data.UserId); EnsureEditable(current, level, access);
                // Optimistic concurrency check: every saved field plus LOGIN_TIPO and LOGIN_PASS
                // must still equal the row captured by Load. Any change made by someone else in
                // between aborts the save instead of overwriting it.
                if (edit.Original == null || UserFields.Concat(new[] { "LOGIN_TIPO", "LOGIN_PASS" }).Any(f => !Object.Equals(current[f], edit.Original[f]))) throw new InvalidOperationException("O utilizador foi alterado desde a abertura da ficha. Feche e volte a abrir para carregar os dados atuais."); }
            Dictionary<string, object> values = Values(data);
            // A password is written only for a new user or when a new one is typed in. An empty
            // field on edit keeps the stored password.
            if (data.UserId == 0 || !String.IsNullOrEmpty(data.InitialPassword)) values.Add("ORIGINAL_PASS", data.InitialPassword);
            // A throwaway command runs the same length, null-character and column checks that the
            // real insert or update will run. This way oversized text fails during the validation
            // pass.
            using (OleDbCommand cmd = new OleDbCommand()) Parameters(cmd, values, Schema(c, tx, "UTILIZADOR"));
            return values;
        }
        internal static string Save(AdminSession session, UserEdit edit, UserRegistrationData data, string backupDirectory) {
            if (edit == null || data == null || session == null) throw new UnauthorizedAccessException("Abra a ficha numa sessão ativa.");
            // The edit must belong to the same company database and the same user ID it was loaded
            // for.
            if (!String.Equals(edit.Database, session.Company.Database, StringComparison.OrdinalIgnoreCase) || data.UserId != edit.UserId) throw new InvalidOperationException("A empresa ou o utilizador mudou. Reabra a ficha.");
            // The caller's object is cloned so that normalising the login does not change it.
            AdminService.Require(session); data = data.Clone(); data.LoginName = (data.LoginName ?? "").Trim().ToUpperInvariant();
            // The first pass validates on a separate connection, so a bad input fails before a
            // backup is taken. The check is repeated inside the transaction because the data may
            // change between the two connections.
            using (OleDbConnection c = AdminService.Open(session.Company.Database, session.DatabasePassword, false)) Prepare(c, null, session, edit, data);
            // The backup and the start audit entry are written before the write transaction. The
            // operation GUID links the start, prepared, reverted and completed log entries.
            string backup = AdminService.Backup(session, backupDirectory), operation = Guid.NewGuid().ToString("N");
            AdminService.Audit(session, "utilizador-inicio", operation + "; id=" + data.UserId + "; backup=" + backup);
            int userId;
            WarehousePermissionGrant warehousePermission = null;
            using (OleDbConnection c = AdminService.Open(session.Company.Database, session.DatabasePassword, true)) {
                AdminService.RequireOnConnection(session, c);
                using (OleDbTransaction tx = c.BeginTransaction()) {
                    try {
                        Dictionary<string, object> values = Prepare(c, tx, session, edit, data);
                        Dictionary<string, DataRow> schema = Schema(c, tx, "UTILIZADOR");
                        userId = checked((int)data.UserId);
                        if (userId == 0) {
                            values.Add("LOGIN_TIPO", 0);
                            bool auto = Convert.ToBoolean(schema["ID"]["IsAutoIncrement"]);
                            // Without an auto-increment ID, the next ID is MAX(ID)+1, floored at
                            // 1. For example, MAX 41 gives 42, and an empty table gives 1. The
                            // transaction keeps the read and the insert together.
                            if (!auto) { object max = Read(c, tx, "SELECT MAX(ID) AS LastId FROM UTILIZADOR").Rows[0][0]; userId = checked(Math.Max(0, max == DBNull.Value ? 0 : Convert.ToInt32(max)) + 1); values.Add("ID", userId); }
                            using (OleDbCommand insert = new OleDbCommand("INSERT INTO UTILIZADOR (" + String.Join(",", values.Keys.Select(f => "[" + f + "]")) + ") VALUES (" + String.Join(",", values.Select(v => "?")) + ")", c, tx)) { Parameters(insert, values, schema); if (insert.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível criar o utilizador."); }
                            // @@IDENTITY is read on the same connection right after the insert, so
                            // it returns the ID just generated.
                            if (auto) userId = Convert.ToInt32(Read(c, tx, "SELECT @@IDENTITY").Rows[0][0]);
                            // Only a new user gets a warehouse permission. Delete rights are added
                            // only when the level is at least 3 and the access mode is at least 2.
                            warehousePermission = WarehousePermissionService.EnsureAtLeastOne(c, tx, checked((int)data.ProfileId), data.WarehouseId, data.LevelId, data.LevelId >= 3 && data.AccessMode >= 2);
                        } else {
                            using (OleDbCommand update = new OleDbCommand("UPDATE UTILIZADOR SET " + String.Join(",", values.Keys.Select(f => "[" + f + "]=?")) + " WHERE ID=?", c, tx)) {
                                Parameters(update, values, schema); update.Parameters.Add("id", OleDbType.Integer).Value = userId; if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível atualizar o utilizador.");
                            }
                        }
                        var history = new Dictionary<string, object> { { "USER_ID", session.UserId }, { "DATA", DateTime.Now }, { "ACCAO", data.UserId == 0 ? "Criacao utilizador Admin" : "Alteracao utilizador Admin" }, { "DESCRICAO", "Utilizador ID: " + userId + "; Perfil: " + data.ProfileId + "; Nivel: " + data.LevelId + (warehousePermission == null ? "" : "; Armazem permitido: " + warehousePermission.WarehouseId) + "; Operacao: " + operation }, { "PC", Environment.MachineName } };
                        using (OleDbCommand audit = new OleDbCommand("INSERT INTO UTILIZADOR_HISTORICO (USER_ID,[DATA],ACCAO,DESCRICAO,PC) VALUES (?,?,?,?,?)", c, tx)) { Parameters(audit, history, Schema(c, tx, "UTILIZADOR_HISTORICO")); audit.ExecuteNonQuery(); }
                        AdminService.Audit(session, "utilizador-preparado", operation + "; id=" + userId + "; campos=" + String.Join(",", values.Keys)); tx.Commit();
                    } catch (Exception ex) { try { tx.Rollback(); } catch (Exception rollbackEx) { throw new InvalidOperationException("Não foi possível confirmar a reversão. Verifique a base antes de repetir. Backup: " + backup + ". " + rollbackEx.Message, ex); } try { AdminService.Audit(session, "utilizador-revertido", operation); } catch { } throw; }
                }
            }
            string result = "Utilizador " + userId + " guardado. Backup: " + backup;
            if (warehousePermission != null) result += "\r\nAcesso ao armazém " + warehousePermission.WarehouseName + " garantido pelo perfil" + (warehousePermission.AddedKeys.Count == 0 ? "." : " (" + warehousePermission.AddedKeys.Count + " permissões acrescentadas).");
            try { AdminService.Audit(session, "utilizador-concluido", operation + "; id=" + userId); } catch { result += "\r\nNão foi possível concluir o log local. Operação: " + operation; }
            return result;
        }
    }
}
