/*
 * Runs an end-to-end check of NavigatorUpdateService and NavigatorUpdateForm against Access
 * databases it creates in a new folder, throwing on the first failed expectation. Run hosts the
 * async Test inside a hidden form's message loop and rethrows any failure once that loop ends.
 * Test builds template and company databases with Create and Add, then walks a fixed sequence of
 * Compare, Selection and Apply calls, reading results back through Read, Scalar and
 * PermissionRows. Later steps depend on rows written or restored by earlier ones, so the order
 * matters. Passed check names are written to a JSON file only if every step succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Zenvitor.DbUpdater;
#pragma warning disable CS1998

namespace Zenvitor.SystemAdmin {
    internal static class NavigatorUpdateTests {
        /// <summary>
        /// Column names for the shifted layout: Add writes the value of
        /// NavigatorUpdateService.Fields[i] into the column named Shifted[i], so a shifted table
        /// holds the same data under offset column names; Create adds CONFIG1 so the last name
        /// exists.
        /// </summary>
        static readonly string[] Shifted = new[] { "CHAVE", "NOME", "DESCRICAO", "PAI", "MODULO", "TABELA", "TABELAGRUPOS", "TABELASTIPO", "RELATORIO", "LISTA", "SQL", "CONFIG", "CONFIG1" };
        /// <summary>
        /// Written to created_at and updated_at of every row Create inserts, so the replacement
        /// check can tell whether existing timestamps were overwritten.
        /// </summary>
        static readonly DateTime OriginalDate = new DateTime(2020, 1, 2);
        /// <summary>
        /// Blocks until Test finishes: Application.Run pumps the host's message loop, the Shown
        /// handler awaits Test, and closing the host in finally ends the loop whether Test passed
        /// or threw.
        /// </summary>
        internal static void Run(string directory, string realModel) {
            Exception failure = null;
            // Placed far off-screen and kept out of the taskbar; Application.Run installs the
            // Windows Forms synchronization context, so each await in Test resumes on this UI
            // thread, which the forms created later need.
            var host = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(-32000, -32000), ShowInTaskbar = false };
            try {
                // The exception is stored rather than thrown from the async void handler, and
                // handled once Application.Run has returned.
                host.Shown += async (s, e) => { try { await Test(directory, realModel); } catch (Exception ex) { failure = ex; } finally { host.Close(); } };
                Application.Run(host);
            } finally { host.Dispose(); }
            // Rethrows with the original stack trace, so the caller sees where the failing check
            // or call threw.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
        /// <summary>
        /// Steps share one template file, one company file and its session; plans are re-created
        /// with Compare after each write because a plan taken before either file changed is
        /// expected to be refused.
        /// </summary>
        async static Task Test(string directory, string realModel) {
            // A new folder guarantees no file from an earlier run is found under the database and
            // screenshot names used here.
            if (Directory.Exists(directory)) throw new IOException("Use uma pasta nova.");
            Directory.CreateDirectory(directory); var backups = Path.Combine(directory, "backups"); Directory.CreateDirectory(backups);
            // check throws on the first false condition, so results only ever holds names of
            // passed checks, in the order they ran.
            var results = new List<string>(); Action<bool, string> check = (ok, name) => { if (!ok) throw new Exception("Falhou: " + name); results.Add(name); };
            // fail expects the action to be refused with one of the four listed exception types;
            // if it succeeds the check fails, and any other exception type is not caught and ends
            // the run.
            Action<Action, string> fail = (action, name) => {
                bool rejected = false;
                try { action(); } catch (InvalidOperationException) { rejected = true; } catch (UnauthorizedAccessException) { rejected = true; } catch (IOException) { rejected = true; } catch (OleDbException) { rejected = true; }
                check(rejected, name);
            };
            // The template gets IDs all 0, Existing with a long SQL text, and NewGroup, Deep and
            // Twin; the company gets IDs 101 to 104, existing with another name and SQL, and the
            // local-only Custom.
            var model = Create(directory, "modelo", false, false, true); var target = Create(directory, "empresa", false, false, false);
            var modelHash = DatabaseService.HashFile(model); var session = Login(target);
            var plan = NavigatorUpdateService.Compare(session, model, "");
            // Traced from Create: NewGroup, Deep and Twin exist only in the template (3
            // additions); Existing pairs with the company's existing, differing in NOME and SQL (1
            // replacement), so the checks expect CHAVE to match regardless of case.
            check(plan.Rows.Count(r => r.Action == "Adicionar") == 3 && plan.Rows.Count(r => r.Action == "Substituir") == 1, "Distingue adições e substituições por CHAVE");
            // Root and Geral differ only in ID (0 against 101 and 102), so counting them as equal
            // shows ID is left out of the comparison.
            check(plan.Rows.Count(r => r.Action == "Igual") == 2, "Ignora diferenças de ID e compara as definições");
            check(plan.Rows.Single(r => r.Key == "Custom").Action == "Só na empresa", "Identifica personalizações locais");
            // Existing and Twin both have CODIGO "001", so repeated codes in the template must not
            // be refused.
            check(plan.Template.Nodes.Values.Count(n => n.Text("CODIGO") == "001") == 2, "Aceita códigos repetidos do contrato original");
            check(plan.Template.Data.Rows.Cast<DataRow>().All(r => Convert.ToInt32(r["ID"]) == 0), "Aceita IDs repetidos no modelo");
            var selection = NavigatorUpdateService.Selection(plan, new[] { "Deep" });
            // Deep's parent NewGroup is absent from the company, so selecting only Deep must pull
            // it in; the set comparison ignores case and order.
            check(selection.Select(r => r.Key).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(new[] { "NewGroup", "Deep" }), "Selecionar filho inclui o pai em falta");
            // Deep's CODIGO "020001" has six characters, giving level 6.
            check(selection.Single(r => r.Key == "Deep").Level == 6, "Nível deriva do comprimento de CODIGO, até seis");
            // Custom exists only in the company, so there is no template row to copy and selecting
            // it must be refused.
            fail(() => NavigatorUpdateService.Selection(plan, new[] { "Custom" }), "Não transforma um nó local numa substituição do modelo");
            // Taken before the first write: the permission dump is compared after both applies,
            // and the hash must equal that of the backup file Apply reports.
            var permissionsBefore = PermissionRows(target); var targetHashBefore = DatabaseService.HashFile(target);
            var first = NavigatorUpdateService.Apply(session, plan, new[] { "Deep" }, backups, "");
            // Only Deep was requested; the second addition is its parent NewGroup, and existing is
            // not touched.
            check(first.Added == 2 && first.Replaced == 0, "Adiciona só os nós escolhidos e os pais necessários");
            check(DatabaseService.HashFile(first.Backup) == targetHashBefore, "Backup verificado corresponde à base antes da gravação");
            NavigatorSnapshot afterFirst;
            using (var c = AdminService.Open(target, "", false)) {
                afterFirst = NavigatorUpdateService.Read(c);
                check(afterFirst.Nodes.ContainsKey("Deep") && afterFirst.Nodes["Deep"].Parent == "NewGroup", "Filho mantém ligação ao pai");
                // This lookup uses the company's lowercase key; the checks after the second apply
                // reach the same row as "Existing".
                check(afterFirst.Nodes["existing"].Text("NOME") == "Nome local", "Adicionar não substitui entradas existentes");
                check(afterFirst.Nodes["Custom"].Text("NOME") == "Personalizado", "Preserva entradas exclusivas da empresa");
            }
            // The earlier plan describes the company before the first write, so a new comparison
            // is needed before applying again.
            plan = NavigatorUpdateService.Compare(session, model, "");
            var second = NavigatorUpdateService.Apply(session, plan, new[] { "Existing", "Twin" }, backups, "");
            // Twin is the one addition and Existing the one replacement.
            check(second.Added == 1 && second.Replaced == 1, "Aplica adição e substituição numa transação");
            NavigatorSnapshot afterSecond; DataRow right;
            using (var c = AdminService.Open(target, "", false)) {
                afterSecond = NavigatorUpdateService.Read(c);
                right = afterSecond.Data.Rows.Cast<DataRow>().Single(r => Convert.ToString(r["CHAVE"]) == "existing");
                // ID 103 and the lowercase CHAVE both come from the company row, so the
                // replacement updates that row in place instead of inserting the template row with
                // ID 0.
                check(Convert.ToInt32(right["ID"]) == 103 && afterSecond.Nodes["Existing"].Text("CHAVE") == "existing", "Substituição conserva ID e identidade funcional existentes");
                // The template SQL begins with DELETE FROM SENTINEL padded past 1000 characters;
                // SENTINEL still holding its single row shows the text was stored, not run.
                check(afterSecond.Nodes["Existing"].Text("SQL").Length > 1000 && Scalar(c, "SELECT COUNT(*) FROM SENTINEL") == "1", "Copia SQL longo como dados sem o executar");
                check((DateTime)right["created_at"] == OriginalDate && (DateTime)right["updated_at"] == OriginalDate, "Preserva timestamps já existentes, sem os importar do modelo");
                // Four company rows plus NewGroup, Deep and Twin make 7; any other count means a
                // row was removed or duplicated.
                check(afterSecond.Data.Rows.Count == 7, "Não elimina nós durante a substituição");
                // One history row per successful Apply; the refused attempts all come after this
                // count.
                check(Scalar(c, "SELECT COUNT(*) FROM UTILIZADOR_HISTORICO") == "2", "Regista o histórico das duas operações na base");
            }
            // The whole permission table, serialized by PermissionRows, must be identical, so
            // neither new rows for added keys nor changes to the existing row pass.
            check(PermissionRows(target) == permissionsBefore, "Mantém integralmente as permissões, sem conceder novas opções");
            check(DatabaseService.HashFile(model) == modelHash, "Base modelo permanece inalterada");
            // Passing the company file itself as the template must be refused.
            fail(() => NavigatorUpdateService.Compare(session, target, ""), "Recusa a empresa como o próprio modelo");
            fail(() => NavigatorUpdateService.Apply(session, plan, new string[0], backups, ""), "Seleção vazia não grava");
            // The template changes before comparing, so this plan is current for the template;
            // then the company changes underneath it.
            Exec(model, "UPDATE NAVEGADOR SET NOME='Versao seguinte' WHERE CHAVE='Existing'"); plan = NavigatorUpdateService.Compare(session, model, "");
            Exec(target, "UPDATE NAVEGADOR SET NOME='Alterado por outro posto' WHERE CHAVE='Root'");
            // Refused because the company changed after the comparison; the next check confirms
            // that change survived untouched.
            fail(() => NavigatorUpdateService.Apply(session, plan, new[] { "Existing" }, backups, ""), "Recusa comparação desatualizada da empresa");
            using (var c = AdminService.Open(target, "", false)) check(NavigatorUpdateService.Read(c).Nodes["Root"].Text("NOME") == "Alterado por outro posto", "Preserva a alteração concorrente");
            // The reverse case: a fresh plan, then the template changes, so it no longer matches
            // what was compared.
            plan = NavigatorUpdateService.Compare(session, model, ""); Exec(model, "UPDATE NAVEGADOR SET NOME='Modelo alterado entretanto' WHERE CHAVE='Existing'");
            fail(() => NavigatorUpdateService.Apply(session, plan, new[] { "Existing" }, backups, ""), "Recusa modelo alterado depois da comparação");
            plan = NavigatorUpdateService.Compare(session, model, "");
            // A separate session whose expiry is already past; the plan is fresh, so only the
            // session can cause the refusal.
            var expired = Login(target); expired.ExpiresUtc = DateTime.UtcNow.AddSeconds(-1);
            fail(() => NavigatorUpdateService.Apply(expired, plan, new[] { "Existing" }, backups, ""), "Revalida sessão antes de gravar");
            var other = Create(directory, "outra", false, false, false);
            // The plan was made for the target company; applying it through a session for another
            // database must be refused.
            fail(() => NavigatorUpdateService.Apply(Login(other), plan, new[] { "Existing" }, backups, ""), "Recusa comparação de outra empresa");
            // Holding the company file open with FileShare.None makes other openings fail, so
            // Apply must refuse rather than write; the stream is released when the using block
            // ends.
            using (var locked = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.None)) fail(() => NavigatorUpdateService.Apply(session, plan, new[] { "Existing" }, backups, ""), "Base ocupada impede a gravação");
            // With NewGroup's parent set to Deep, whose parent is NewGroup, the two form a cycle;
            // neither exists in the outra database, so Selection must follow the chain through
            // both.
            Exec(model, "UPDATE NAVEGADOR SET PAI='Deep' WHERE CHAVE='NewGroup'"); var cyclePlan = NavigatorUpdateService.Compare(Login(other), model, "");
            fail(() => NavigatorUpdateService.Selection(cyclePlan, new[] { "Deep" }), "Recusa ciclos no conjunto selecionado");
            // Ausente exists in neither database, so Deep's parent chain cannot be completed.
            Exec(model, "UPDATE NAVEGADOR SET PAI='Ausente' WHERE CHAVE='NewGroup'"); var orphanPlan = NavigatorUpdateService.Compare(Login(other), model, "");
            fail(() => NavigatorUpdateService.Selection(orphanPlan, new[] { "Deep" }), "Recusa pai inexistente no modelo e no destino");
            // Restores NewGroup's original parent for the steps that follow.
            Exec(model, "UPDATE NAVEGADOR SET PAI='Root' WHERE CHAVE='NewGroup'");
            // A company whose SQL column holds only 20 characters, shorter than the template's
            // long query text.
            var small = Create(directory, "campo_curto", false, false, false); Exec(small, "ALTER TABLE NAVEGADOR ALTER COLUMN [SQL] TEXT(20)");
            var blocked = NavigatorUpdateService.Compare(Login(small), model, "");
            // The row must be marked unselectable at comparison time, and Apply must still refuse
            // it when the key is passed directly.
            check(!blocked.Rows.Single(r => r.Key == "Existing").CanSelect, "Sinaliza campo de destino demasiado curto");
            fail(() => NavigatorUpdateService.Apply(Login(small), blocked, new[] { "Existing" }, backups, ""), "Não trunca o conteúdo para caber no campo");
            // A second row with CHAVE 'existing' gives the company two rows for one key.
            var duplicate = Create(directory, "duplicada", false, false, false); Exec(duplicate, "INSERT INTO NAVEGADOR (ID,CODIGO,CHAVE,NOME) VALUES (0,'001','existing','Duplicado')");
            fail(() => NavigatorUpdateService.Compare(Login(duplicate), model, ""), "Recusa CHAVE duplicada sem escolher um registo arbitrariamente");
            // The unique index on NOME lets NewGroup's insert succeed and Deep's fail once both
            // get the same name from the template.
            var rollback = Create(directory, "rollback", false, false, false); Exec(rollback, "CREATE UNIQUE INDEX UX_NAV_NAME ON NAVEGADOR (NOME)");
            Exec(model, "UPDATE NAVEGADOR SET NOME='Nome repetido' WHERE CHAVE IN ('NewGroup','Deep')");
            var rollbackPlan = NavigatorUpdateService.Compare(Login(rollback), model, "");
            // NewGroup is inserted before Deep, so the failure comes after a row was already
            // written; the next check expects neither row to remain.
            fail(() => NavigatorUpdateService.Apply(Login(rollback), rollbackPlan, new[] { "Deep" }, backups, ""), "Falha numa linha posterior reverte a transação");
            using (var c = AdminService.Open(rollback, "", false)) { var snap = NavigatorUpdateService.Read(c); check(!snap.Nodes.ContainsKey("NewGroup") && !snap.Nodes.ContainsKey("Deep"), "Rollback retira também o pai inserido antes da falha"); }
            // Restores the template names so the projection and form steps see the original tree.
            Exec(model, "UPDATE NAVEGADOR SET NOME='Novo grupo' WHERE CHAVE='NewGroup'"); Exec(model, "UPDATE NAVEGADOR SET NOME='Opcao nivel seis' WHERE CHAVE='Deep'");
            // Four combinations: template in the plain or shifted layout, company in the plain or
            // shifted layout, the company always with COUNTER IDs.
            foreach (var shiftedModel in new[] { false, true }) foreach (var targetId in new[] { false, true }) {
                var projectionModel = Create(directory, "modelo_" + shiftedModel + "_" + targetId, shiftedModel, false, true);
                var projectionTarget = Create(directory, "destino_" + shiftedModel + "_" + targetId, targetId, true, false);
                var projectionSession = Login(projectionTarget);
                var projectionPlan = NavigatorUpdateService.Compare(projectionSession, projectionModel, "");
                NavigatorUpdateService.Apply(projectionSession, projectionPlan, new[] { "Existing", "Deep" }, backups, "");
                using (var c = AdminService.Open(projectionTarget, "", false)) {
                    var snap = NavigatorUpdateService.Read(c);
                    // Reorganized must report the company's own layout, and name and parent must
                    // arrive correctly whichever layout each side uses.
                    check(snap.Reorganized == targetId && snap.Nodes["Existing"].Text("NOME") == "Nome do modelo" && snap.Nodes["Deep"].Parent == "NewGroup", "Projeção compatível com hub VB6: " + shiftedModel + " -> " + targetId);
                    check(snap.Nodes["Existing"].Text("SQL").Length > 1000, "Preserva SQL na projeção: " + shiftedModel + " -> " + targetId);
                    // All IDs distinct: with COUNTER IDs, the added rows must receive new numbers
                    // instead of the template's 0.
                    check(snap.Data.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["ID"])).Distinct().Count() == snap.Data.Rows.Count, "Respeita autonumeração do destino: " + shiftedModel + " -> " + targetId);
                }
            }
            // Optional step for a real template path: it is read, imported into a synthetic
            // company and recompared, and its hash must not change.
            if (!string.IsNullOrEmpty(realModel)) { var productionHash = DatabaseService.HashFile(realModel);
                // Requires a non-empty tree with no CODIGO longer than six characters, the same
                // six-level limit checked for Deep.
                using (var c = AdminService.Open(realModel, "", false)) { var snap = NavigatorUpdateService.Read(c); check(snap.Nodes.Count > 0 && snap.Nodes.Values.Max(n => n.Text("CODIGO").Length) <= 6, "Modelo real reconhecido com todos os níveis"); }
                // Emptying NAVEGADOR makes every template row an addition.
                var realTarget = Create(directory, "destino_modelo_real", false, false, false); Exec(realTarget, "DELETE FROM NAVEGADOR"); var realSession = Login(realTarget);
                var realPlan = NavigatorUpdateService.Compare(realSession, realModel, "");
                check(realPlan.Rows.All(r => r.CanSelect), "Todas as entradas do modelo real cabem no destino de teste");
                var realResult = NavigatorUpdateService.Apply(realSession, realPlan, realPlan.Rows.Select(r => r.Key), backups, "");
                // Every key is selected, so the added count must equal the template's node count.
                check(realResult.Added == realPlan.Template.Nodes.Count, "Importa o navegador real integralmente numa base sintética");
                // Comparing again after the import must find nothing left to change.
                check(NavigatorUpdateService.Compare(realSession, realModel, "").Rows.All(r => r.Action == "Igual"), "Recomparação confirma definições idênticas ao modelo real");
                check(DatabaseService.HashFile(realModel) == productionHash, "Inspeção não altera o modelo real"); }
            // Built for the outra database, whose navigator rows were never written by any Apply,
            // first in light then in dark mode.
            foreach (var dark in new[] { false, true }) using (var form = new NavigatorUpdateForm(Login(other), model, dark)) {
                // Shown off-screen like the host; CompareAsync is awaited so the grid is filled
                // before DoEvents processes pending layout and paint messages.
                form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-32000, -32000); form.ShowInTaskbar = false; form.Show(); await form.CompareAsync(); Application.DoEvents();
                foreach (var width in new[] { 1040, 1320 }) {
                    // Two sizes, 1040×720 and 1320×850; PerformLayout plus DoEvents applies the
                    // new size before controls are measured.
                    form.Width = width; form.Height = width == 1040 ? 720 : 850; form.PerformLayout(); Application.DoEvents();
                    // Single throws if the form holds no grid or more than one, which also ends
                    // the run.
                    var grid = Descendants(form).OfType<DataGridView>().Single();
                    check(grid.Rows.Count > 0 && grid.Columns.Contains("Selected"), "Comparação utilizável em " + width + " / " + dark);
                    var apply = Descendants(form).OfType<Button>().Single(b => b.Text == "Aplicar selecionados");
                    // The button's bottom edge must lie within its parent's client area, so it is
                    // not clipped at either size.
                    check(apply.Bottom <= apply.Parent.ClientSize.Height, "Botão de aplicar cabe no rodapé em " + width + " / " + dark);
                    // Named by theme and width, for example navegador-dark-1320.png.
                    using (var bitmap = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size)); bitmap.Save(Path.Combine(directory, "navegador-" + (dark ? "dark" : "light") + "-" + width + ".png")); }
                }
            }
            // passed equals the number of checks run, since each one succeeded, and results lists
            // their names in order.
            File.WriteAllText(Path.Combine(directory, "navigator-tests.json"), new JavaScriptSerializer().Serialize(new { passed = results.Count, results }));
        }
        /// <summary>
        /// Depth-first, each control before its children, so controls at any depth are found.
        /// </summary>
        static IEnumerable<Control> Descendants(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (var d in Descendants(c)) yield return d; } }
        /// <summary>
        /// Company 20 pointing at the given file; the password matches the LegacyHash Create stores
        /// for admin.
        /// </summary>
        static AdminSession Login(string path) { return AdminService.Login(new Company { Id = 20, Name = "Empresa de validação", Database = path }, "admin", "test-only", ""); }
        /// <summary>
        /// Returns the first column of the first row as text, so COUNT results compare as strings
        /// such as "1".
        /// </summary>
        static string Scalar(OleDbConnection c, string sql) { using (var command = new OleDbCommand(sql, c)) return Convert.ToString(command.ExecuteScalar()); }
        /// <summary>
        /// Opens and disposes its own connection for each statement, so no handle on the file stays
        /// open into the next step.
        /// </summary>
        static void Exec(string path, string sql) { using (var c = AdminService.Open(path, "", true)) using (var command = new OleDbCommand(sql, c)) command.ExecuteNonQuery(); }
        /// <summary>
        /// One string for the whole permission table: values joined by ';', rows by '|', ordered by
        /// ID, so any changed value or added or removed row gives a different string.
        /// </summary>
        static string PermissionRows(string path) { using (var c = AdminService.Open(path, "", false)) using (var command = new OleDbCommand("SELECT * FROM NAVEGADOR_PERMISSOES ORDER BY ID", c))
                using (var reader = command.ExecuteReader()) { var table = new DataTable(); table.Load(reader); return string.Join("|", table.Rows.Cast<DataRow>().Select(row => string.Join(";", row.ItemArray.Select(v => Convert.ToString(v))))); } }
        /// <summary>
        /// Builds a new Access file with the tables used by Login, Compare and Apply; shifted picks
        /// the column layout, autoId makes ID a COUNTER key, and template chooses template rows
        /// (IDs 0) or company rows (IDs 101 to 104).
        /// </summary>
        static string Create(string directory, string name, bool shifted, bool autoId, bool template) {
            var path = Path.Combine(directory, name + ".mdb"); dynamic catalog = Activator.CreateInstance(JetEngine.TypeFromProgID("ADOX.Catalog", true));
            // The catalog's connection is closed and the COM object released before the file is
            // reopened through OleDb.
            try { catalog.Create("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path); catalog.ActiveConnection.Close(); } finally { JetEngine.Release(catalog); }
            using (var c = AdminService.Open(path, "", true)) {
                Action<string> make = text => { using (var command = new OleDbCommand(text, c)) command.ExecuteNonQuery(); };
                make("CREATE TABLE UTILIZADOR_PERFIL (ID LONG,NOME TEXT(50))");
                make("INSERT INTO UTILIZADOR_PERFIL VALUES (-2,'Administrador')");
                make("CREATE TABLE UTILIZADOR (ID LONG,NOME TEXT(100),LOGIN_NOME TEXT(20),LOGIN_TIPO LONG,NIVEL_ID LONG,OPTACESSO LONG,PERFIL LONG,ORIGINAL_PASS TEXT(50),LOGIN_PASS TEXT(32))");
                // Profile -2 ties this user to the Administrador profile; its stored hash matches
                // the password Login sends.
                make("INSERT INTO UTILIZADOR VALUES (1,'Admin','admin',0,3,1,-2,Null,'" + AdminService.LegacyHash("test-only") + "')");
                make("CREATE TABLE UTILIZADOR_HISTORICO (USER_ID LONG,[DATA] DATETIME,ACCAO TEXT(30),DESCRICAO TEXT(255),PC TEXT(255))");
                make("CREATE TABLE NAVEGADOR_PERMISSOES (ID LONG,UTILIZADOR_PERFIL LONG,CHAVE TEXT(255),MODULO TEXT(50),PERMITE BIT)");
                // The single permission row, for the company key existing, which PermissionRows
                // compares before and after.
                make("INSERT INTO NAVEGADOR_PERMISSOES VALUES (1,-2,'existing','Geral',True)");
                // SENTINEL holds one row that the template SQL text would delete if it were ever
                // run.
                make("CREATE TABLE SENTINEL (ID LONG)"); make("INSERT INTO SENTINEL VALUES (1)");
                var columns = new List<string> { "ID " + (autoId ? "COUNTER PRIMARY KEY" : "LONG") };
                // In the shifted layout CONFIG1 is added and CONFIG, not SQL, is the MEMO column;
                // Distinct stops a name already in Fields from being declared twice.
                foreach (var column in (shifted ? NavigatorUpdateService.Fields.Concat(new[] { "CONFIG1" }) : NavigatorUpdateService.Fields).Distinct())
                    columns.Add("[" + column + "] " + (column == (shifted ? "CONFIG" : "SQL") ? "MEMO" : "TEXT(255)"));
                columns.Add("created_at DATETIME");
                columns.Add("updated_at DATETIME");
                make("CREATE TABLE NAVEGADOR (" + string.Join(",", columns) + ")");
                Add(c, shifted, autoId, template ? 0 : 101, "Root", "0", "Navegador", "");
                Add(c, shifted, autoId, template ? 0 : 102, "Geral", "00", "Geral", "Root");
                // Template and company versions of this entry differ in key case, name and SQL;
                // the template SQL is DELETE FROM SENTINEL plus 1500 spaces.
                Add(c, shifted, autoId, template ? 0 : 103, template ? "Existing" : "existing", "001", template ? "Nome do modelo" : "Nome local", "Geral", template ? "DELETE FROM SENTINEL;" + new string(' ', 1500) : "SELECT 1");
                // Twin reuses code 001, and Deep's code 020001 sits under NewGroup's 02.
                if (template) { Add(c, shifted, autoId, 0, "NewGroup", "02", "Novo grupo", "Root"); Add(c, shifted, autoId, 0, "Deep", "020001", "Opcao nivel seis", "NewGroup"); Add(c, shifted, autoId, 0, "Twin", "001", "Outra opcao", "Geral"); }
                else Add(c, shifted, autoId, 104, "Custom", "0999", "Personalizado", "Root");
            } return path;
        }
        /// <summary>
        /// Inserts one NAVEGADOR row; fields not set below are Null, and ID is left to the table
        /// when autoId is set.
        /// </summary>
        static void Add(OleDbConnection c, bool shifted, bool autoId, int id, string key, string code, string name, string parent, string query = "") {
            var columns = new List<string>(); var values = new List<object>();
            if (!autoId) { columns.Add("ID"); values.Add(id); }
            var model = NavigatorUpdateService.Fields.ToDictionary(f => f, f => (object)DBNull.Value);
            // An empty parent is stored as Null rather than as an empty string.
            model["CHAVE"] = key; model["CODIGO"] = code; model["NOME"] = name; model["PAI"] = parent.Length == 0 ? (object)DBNull.Value : parent; model["MODULO"] = "Geral"; model["SQL"] = query;
            // In the shifted layout each value lands in the column at the same position in
            // Shifted, not under its own field name, and CODIGO then gets a fixed "0".
            for (var index = 0; index < NavigatorUpdateService.Fields.Length; index++) { columns.Add(shifted ? Shifted[index] : NavigatorUpdateService.Fields[index]); values.Add(model[NavigatorUpdateService.Fields[index]]); }
            if (shifted) { columns.Add("CODIGO"); values.Add("0"); }
            columns.Add("created_at"); values.Add(OriginalDate);
            columns.Add("updated_at"); values.Add(OriginalDate);
            // OleDb binds ? placeholders by position, so values must stay in column order and the
            // parameter names do not matter; strings over 255 characters are bound as long text so
            // they reach a MEMO column intact.
            using (var command = new OleDbCommand("INSERT INTO NAVEGADOR (" + string.Join(",", columns.Select(f => "[" + f + "]")) + ") VALUES (" + string.Join(",", values.Select(v => "?")) + ")", c))
            { for (var index = 0; index < values.Count; index++) { var parameter = command.Parameters.AddWithValue("p" + index, values[index]); var text = values[index] as string; if (text != null && text.Length > 255) { parameter.OleDbType = OleDbType.LongVarWChar; parameter.Size = text.Length; } } command.ExecuteNonQuery(); }
        }
    }
}
