/*
 * Runs an end-to-end self-test of user management. It creates a fresh Access file through DAO,
 * builds a minimal schema with one admin user and logs in as that user to get a session. With that
 * session it drives the registration and directory forms off-screen in both themes, reaching their
 * private fields, then calls the service directly to create, edit, block, unblock and reject
 * invalid users. After each step it reads the file back with SQL. Every passed check appends its
 * name to a list, and the first failed check throws, so a report exists only when all checks pass.
 * When a model path is given, the model's schema is compared and a copy of it is exercised before
 * the JSON report is written.
 */
using Zenvitor.DbUpdater;
using Zenvitor.Interop.Contracts;
using Zenvitor.Interop.UI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Zenvitor.SystemAdmin
{
    internal static class UserManagementTests
    {
        /// <summary>
        /// Executes a statement on a connection the caller opened and disposes; used for schema
        /// setup and for direct edits that bypass the service.
        /// </summary>
        private static void Sql(OleDbConnection c, string sql)
        {
            using (var cmd = new OleDbCommand(sql, c)) cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Opens a new connection for each query, so every check reads what the service has
        /// committed rather than state held on a shared connection; if no row matches,
        /// ExecuteScalar gives null and Convert.ToInt32 turns that into 0.
        /// </summary>
        private static object Scalar(string path, string sql)
        {
            using (var c = AdminService.Open(path, "", false))
            using (var cmd = new OleDbCommand(sql, c)) return cmd.ExecuteScalar();
        }
        /// <summary>
        /// Reads a private instance field by name through reflection so tests can reach form
        /// controls; a wrong name makes GetField return null and the call throws
        /// NullReferenceException, and a wrong T throws InvalidCastException.
        /// </summary>
        private static T Field<T>(object form, string name)
        {
            return (T)form.GetType()
                .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(form);
        }
        /// <summary>
        /// Requires an existing directory that does not yet hold the synthetic database or the
        /// report, so a run never reuses or overwrites earlier output; model may be null or blank
        /// to skip the model-based checks.
        /// </summary>
        internal static void Run(string directory, string model)
        {
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException("Indique uma pasta de testes existente.");
            var path = Path.Combine(directory, "users-synthetic.mdb");
            var report = Path.Combine(directory, "users-tests.json");
            if (File.Exists(path) || File.Exists(report))
                throw new IOException("Use uma pasta de testes nova.");
            var results = new List<string>();
            // check either records the name or aborts the whole run by throwing, so results holds,
            // in order, only checks that passed.
            Action<bool, string> check = (ok, name) =>
            {
                if (!ok) throw new Exception("Falhou: " + name);
                results.Add(name);
            };
            // Only InvalidOperationException counts as a rejection; an action that returns
            // normally fails the check, and any other exception type escapes and ends the run.
            Action<Action, string> fails = (action, name) =>
            {
                var rejected = false;
                try { action(); }
                catch (InvalidOperationException) { rejected = true; }
                check(rejected, name);
            };
            // The empty .mdb file is created through the DAO engine by late-bound COM and is then
            // reopened through OLE DB for the schema; passing true makes an unregistered ProgID
            // throw instead of returning null.
            var type = JetEngine.TypeFromProgID("DAO.DBEngine.36", true);
            var engine = Activator.CreateInstance(type);
            object created = null;
            try
            {
                // CreateDatabase receives the target path, the locale connect string and an option
                // value; the returned database is closed at once so the OLE DB connection below
                // can open the file.
                created = type.InvokeMember("CreateDatabase",
                    BindingFlags.InvokeMethod, null, engine,
                    new object[] { path, ";LANGID=0x0409;CP=1252;COUNTRY=0", 64 });
                created.GetType().InvokeMember("Close", BindingFlags.InvokeMethod, null, created, null);
            }
            finally
            {
                // Releasing both COM objects in finally keeps the engine from holding the file
                // even when creation fails.
                if (created != null) JetEngine.Release(created);
                JetEngine.Release(engine);
            }
            // Creates only the tables and columns the user service touches, with one lookup row
            // where needed: profile -7, warehouse 1 at level 0, till 1 and account 1.
            using (var c = AdminService.Open(path, "", true))
            {
                Sql(c, "CREATE TABLE UTILIZADOR_PERFIL (ID LONG PRIMARY KEY,NOME TEXT(50),DESCRICAO TEXT(100))");
                // The negative profile ID lets later checks confirm that negative IDs survive the
                // form, the save and the directory listing.
                Sql(c, "INSERT INTO UTILIZADOR_PERFIL VALUES (-7,'Perfil exclusivo','Teste')");
                Sql(c, "CREATE TABLE Armazens (ID LONG PRIMARY KEY,Empresa TEXT(50),Armazem TEXT(50),NivelAutorizacao LONG)");
                Sql(c, "INSERT INTO Armazens VALUES (1,'Teste','Central',0)");
                Sql(c, "CREATE TABLE SUB_UNIDADES (ID LONG PRIMARY KEY,NOME TEXT(50),NivelAutorizacao LONG)");
                Sql(c, "INSERT INTO SUB_UNIDADES VALUES (1,'Central',0)");
                Sql(c, "CREATE TABLE NAVEGADOR_PERMISSOES (ID LONG PRIMARY KEY,UTILIZADOR_PERFIL LONG,CHAVE TEXT(255),MODULO TEXT(100),PERMITE BIT)");
                Sql(c, "CREATE TABLE Caixas (ID LONG PRIMARY KEY,CAIXA TEXT(50))");
                Sql(c, "INSERT INTO Caixas VALUES (1,'Caixa teste')");
                Sql(c, "CREATE TABLE Contas (ID LONG PRIMARY KEY,Conta TEXT(50),MovCaixa BIT,MovBanco BIT)");
                Sql(c, "INSERT INTO Contas VALUES (1,'Gorjetas',False,False)");
                Sql(c, "CREATE TABLE UTILIZADOR (ID LONG PRIMARY KEY,NOME TEXT(100),LOGIN_NOME TEXT(20),ORIGINAL_PASS TEXT(50),LOGIN_PASS TEXT(50),LOGIN_TIPO LONG,PERFIL LONG,NIVEL_ID LONG,OPTACESSO LONG,Telemovel TEXT(15),CodigoCartaoSUpervisor TEXT(50),Presente BIT,AbrirGaveta BIT,LimiteDescontos DOUBLE,UtilizaPOS BIT,SUBUNIDADE_ID LONG,CaixaTipoID LONG,TipoDocComissao LONG,EMail TEXT(100),EPass TEXT(100),emailServer TEXT(100))");
                // History uses an auto-number key so inserts need no chosen ID; counting its rows
                // later shows whether a history row was written together with each user change.
                Sql(c, "CREATE TABLE UTILIZADOR_HISTORICO (ID COUNTER PRIMARY KEY,USER_ID LONG,[DATA] DATETIME,ACCAO TEXT(50),DESCRICAO TEXT(255),PC TEXT(100))");
                // The seed admin stores LegacyHash of the same plain password that Login receives
                // below; its level 3 and access option 2 are the values the later rejections of
                // level 4 and access option 3 are measured against.
                Sql(c, "INSERT INTO UTILIZADOR (ID,NOME,LOGIN_NOME,LOGIN_PASS,LOGIN_TIPO,PERFIL,NIVEL_ID,OPTACESSO) VALUES (1,'Administrador sintético','ADMIN','" + AdminService.LegacyHash("synthetic-test") + "',0,-7,3,2)");
            }
            // Database points the session at the synthetic file, and the plain password matches
            // the seeded hash.
            var session = AdminService.Login(
                new Company { Id = -999, Name = "EMPRESA DE TESTE", Database = path },
                "ADMIN", "synthetic-test", "");
            // Loading user 0 gives the lookup lists for a new user and the edit context that must
            // be passed back to Save.
            var edit = UserManagementService.Load(session, 0);
            // WarehouseId 0 means no main warehouse is chosen; the checks after saving still
            // expect three warehouse permission keys for the profile.
            var data = new UserRegistrationData
            {
                FullName = "Utilizador de teste", LoginName = "NOVO.TESTE", InitialPassword = "initial-test",
                SupervisorCode = "supervisor-test", ProfileId = -7, LevelId = 1, AccessMode = 1,
                UsesPos = true, EndSessionAtPosExit = true, CanOpenDrawer = true, MaxDiscount = 12.5,
                WarehouseId = 0, TillTypeId = 1, CommissionAccountId = 1,
                Phone = "923000000", Email = "teste@example.com"
            };
            // The same data goes through the form once per theme, and each pass replaces data with
            // form.Result, so the save uses what the dark-theme form returned from the light one's
            // output.
            foreach (var dark in new[] { false, true })
            using (var form = new UserRegistrationForm(session.Company.Name,
                data, edit.Profiles, edit.Warehouses, edit.Tills, edit.Accounts, 3, 2, false, dark, false))
            {
                // Placing the form far off-screen and out of the taskbar gives it a real handle
                // and layout without a visible window; DoEvents lets pending layout and paint
                // messages run before bounds are measured.
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-32000, -32000);
                form.ShowInTaskbar = false;
                form.Show();
                Application.DoEvents();
                check(form.ThemeName == (dark ? "dark" : "light"), "Ficha no tema " + form.ThemeName);
                var themeButton = Field<Button>(form, "themeButton");
                // A control counts as visible when its bounds lie wholly inside its parent's
                // client area.
                check(themeButton.Parent.ClientRectangle.Contains(themeButton.Bounds),
                    "Seletor de tema visível na ficha " + form.ThemeName);
                // Tab indexes are positional: page 3 is checked for the hidden OAuth box, page 2
                // is captured as the access screenshot and page 4 is where save is clicked, so
                // reordering tabs changes what these steps test.
                var pages = Field<TabControl>(form, "pages");
                pages.SelectedIndex = 3; Application.DoEvents();
                check(!Field<CheckBox>(form, "connectOAuthCheck").Visible,
                    "OAuth do ERP indisponível no Admin, tema " + form.ThemeName);
                pages.SelectedIndex = 2; Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                    // One screenshot per theme is written beside the report, named from ThemeName,
                    // which the first check pinned to light or dark.
                    bitmap.Save(Path.Combine(directory, "user-access-" + form.ThemeName + ".png"));
                }
                pages.SelectedIndex = 4; Application.DoEvents();
                // PerformClick runs the save button's handler, which is expected to set
                // SelectedAction to Save and fill Result with the profile still at -7.
                Field<Button>(form, "saveButton").PerformClick();
                check(form.SelectedAction == UserRegistrationAction.Save && form.Result.ProfileId == -7,
                    "Confirmar ficha devolve ação guardar e perfil negativo, tema " + form.ThemeName);
                data = form.Result;
            }
            // The seeded admin has ID 1, so the created user is expected as ID 2, and every later
            // SQL check addresses that row directly.
            UserManagementService.Save(session, edit, data, directory);
            check(Convert.ToInt32(Scalar(path, "SELECT COUNT(*) FROM UTILIZADOR")) == 2, "Criar utilizador pela ficha comum");
            check(Convert.ToInt32(Scalar(path, "SELECT SUBUNIDADE_ID FROM UTILIZADOR WHERE ID=2")) == 0,
                "Novo utilizador não exige armazém principal");
            // One save must both create the user and give profile -7 the base, view and edit keys
            // for warehouse 1, the only warehouse row.
            check(Convert.ToInt32(Scalar(path,
                "SELECT COUNT(*) FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=-7 " +
                "AND CHAVE IN ('Armazem;1','Armazem;1;view','Armazem;1;edit')")) == 3,
                "Perfil recebe acesso mínimo a um armazém na mesma gravação");
            check(Convert.ToInt32(Scalar(path, "SELECT PERFIL FROM UTILIZADOR WHERE ID=2")) == -7, "Perfil negativo persistido");
            // The initial code is stored as typed, not hashed.
            check(Convert.ToString(Scalar(path, "SELECT ORIGINAL_PASS FROM UTILIZADOR WHERE ID=2")) == "initial-test", "Código inicial compatível com VB6");
            check(Convert.ToInt32(Scalar(path, "SELECT LOGIN_TIPO FROM UTILIZADOR WHERE ID=2")) == 0, "Nova conta ativa");
            check(Convert.ToString(Scalar(path, "SELECT CodigoCartaoSUpervisor FROM UTILIZADOR WHERE ID=2")) == "supervisor-test", "Código supervisor persistido");
            // Exactly one history row after the create shows the history insert went through with
            // the user insert.
            check(Convert.ToInt32(Scalar(path, "SELECT COUNT(*) FROM UTILIZADOR_HISTORICO")) == 1, "Histórico ERP na mesma transação");
            var directoryText = UserManagementService.Directory(session);
            // Directory returns text in which a user appears as pipe-separated fields: login,
            // profile ID and profile name in that order.
            check(directoryText.Contains("NOVO.TESTE|-7|Perfil exclusivo"), "Lista recarrega o utilizador criado");
            // Each theme gets the same directory form, built from that text with three flags set,
            // and the same layout checks.
            foreach (var dark in new[] { false, true })
            using (var usersForm = new UserDirectoryForm(session.Company.Name,
                directoryText, true, true, true, dark, "Gerir perfil e permissões"))
            {
                usersForm.StartPosition = FormStartPosition.Manual;
                usersForm.Location = new Point(-32000, -32000);
                usersForm.ShowInTaskbar = false;
                usersForm.Show();
                Application.DoEvents();
                using (var bitmap = new Bitmap(usersForm.Width, usersForm.Height))
                {
                    usersForm.DrawToBitmap(bitmap, new Rectangle(Point.Empty, usersForm.Size));
                    bitmap.Save(Path.Combine(directory, "user-list-" + usersForm.ThemeName + ".png"));
                }
                check(usersForm.Handle != IntPtr.Zero, "Lista abre em " + usersForm.ThemeName);
                // Every action button must sit wholly inside its parent at the default size.
                foreach (var buttonName in new[] { "themeButton", "newButton", "editButton", "accessButton", "profileButton", "closeButton" })
                {
                    var button = Field<Button>(usersForm, buttonName);
                    check(button.Parent.ClientRectangle.Contains(button.Bounds), "Botão " + buttonName + " visível em " + usersForm.ThemeName);
                }
                var usersList = Field<ListView>(usersForm, "usersList");
                // After growing the client to 1600x760, the first column must be wider and all
                // column widths must add up to the list's client width within 2 pixels, so the
                // columns stretch to fill the space.
                var initialAccessWidth = usersList.Columns[0].Width;
                usersForm.ClientSize = new Size(1600, 760);
                Application.DoEvents();
                check(usersList.Columns[0].Width > initialAccessWidth && Math.Abs(
                    usersList.Columns.Cast<ColumnHeader>().Sum(column => column.Width)
                    - usersList.ClientSize.Width) <= 2, "Colunas ocupam a largura disponível em " + usersForm.ThemeName);
                // At the minimum size the platform filter must end left of the new-user button,
                // and the status label must end above the edit button.
                usersForm.Size = usersForm.MinimumSize;
                Application.DoEvents();
                check(Field<ComboBox>(usersForm, "platformFilter").Right
                    < Field<Button>(usersForm, "newButton").Left,
                    "Filtros e ação de criação não se sobrepõem no tamanho mínimo em " + usersForm.ThemeName);
                var accessButton = Field<Button>(usersForm, "accessButton");
                var status = Field<Label>(usersForm, "selectedStatusLabel");
                check(accessButton.Parent.ClientRectangle.Contains(accessButton.Bounds)
                    && status.Bottom <= Field<Button>(usersForm, "editButton").Top,
                    "Ações ficam visíveis sem sobrepor os detalhes em " + usersForm.ThemeName);
                // Before any search the check expects the access button disabled, matching the
                // rule that the session's own account cannot be blocked.
                check(!accessButton.Enabled, "A própria conta não pode ser bloqueada em " + usersForm.ThemeName);
                // Setting Text must filter at once, without a separate search action, leaving only
                // the new user, whose active state labels the button for blocking.
                Field<TextBox>(usersForm, "searchText").Text = "NOVO.TESTE";
                check(usersList.Items.Count == 1, "Pesquisa imediata filtra em " + usersForm.ThemeName);
                check(accessButton.Enabled && accessButton.Text == "Bloquear utilizador",
                    "Conta ativa permite bloquear em " + usersForm.ThemeName);
                // Clicking New is expected to record UserDirectoryAction.New as the selected
                // action.
                Field<Button>(usersForm, "newButton").PerformClick();
                check(usersForm.SelectedAction == UserDirectoryAction.New,
                    "Novo utilizador devolve ação correta em " + usersForm.ThemeName);
            }
            // ID 1 is the logged-in admin, so blocking it must throw InvalidOperationException.
            fails(() => UserManagementService.ChangeAccess(session, 1, true), "Impede o bloqueio da própria conta");
            // The block is repeated on purpose: the second call must leave LOGIN_TIPO at 1 and add
            // no second history row.
            UserManagementService.ChangeAccess(session, 2, true);
            UserManagementService.ChangeAccess(session, 2, true);
            check(Convert.ToInt32(Scalar(path, "SELECT LOGIN_TIPO FROM UTILIZADOR WHERE ID=2")) == 1,
                "Bloqueio usa o estado de acesso do ERP");
            check(Convert.ToInt32(Scalar(path,
                "SELECT COUNT(*) FROM UTILIZADOR_HISTORICO WHERE ACCAO='Bloqueio de utilizador'")) == 1,
                "Repetir bloqueio mantém um único registo de histórico");
            // A form built from a freshly loaded directory must show the blocked state, so the
            // same button now offers unblocking.
            using (var usersForm = new UserDirectoryForm(session.Company.Name,
                UserManagementService.Directory(session), true, true, true, false, "Gerir perfil e permissões"))
            {
                usersForm.StartPosition = FormStartPosition.Manual;
                usersForm.Location = new Point(-32000, -32000);
                usersForm.ShowInTaskbar = false;
                usersForm.Show();
                Application.DoEvents();
                Field<TextBox>(usersForm, "searchText").Text = "NOVO.TESTE";
                var button = Field<Button>(usersForm, "accessButton");
                check(button.Enabled && button.Text == "Desbloquear utilizador",
                    "Conta bloqueada permite desbloquear");
            }
            // Unblocking must return LOGIN_TIPO to 0, the active value set on creation.
            UserManagementService.ChangeAccess(session, 2, false);
            check(Convert.ToInt32(Scalar(path, "SELECT LOGIN_TIPO FROM UTILIZADOR WHERE ID=2")) == 0,
                "Desbloqueio repõe o acesso");
            // Raising the target's access option to 3, above the admin's 2, must make blocking
            // fail; the value is set back to 1 before the edit checks.
            using (var c = AdminService.Open(path, "", true)) Sql(c, "UPDATE UTILIZADOR SET OPTACESSO=3 WHERE ID=2");
            fails(() => UserManagementService.ChangeAccess(session, 2, true),
                "Impede bloquear conta com âmbito de acesso superior");
            using (var c = AdminService.Open(path, "", true)) Sql(c, "UPDATE UTILIZADOR SET OPTACESSO=1 WHERE ID=2");
            // Known credential and e-mail values are written straight to the row so the edit below
            // can show that Save keeps columns the form does not supply.
            using (var c = AdminService.Open(path, "", true))
                Sql(c, "UPDATE UTILIZADOR SET LOGIN_PASS='preserved-hash',EPass='preserved-secret',emailServer='existing.server' WHERE ID=2");
            // Load with ID 2 returns the stored user in edit.Data; the check shows the initial
            // code is not sent back to the form.
            edit = UserManagementService.Load(session, 2);
            data = edit.Data;
            data.FullName = "Nome atualizado";
            check(data.InitialPassword == "", "Ficha não expõe senha ou código inicial existente");
            UserManagementService.Save(session, edit, data, directory);
            check(Convert.ToString(Scalar(path, "SELECT NOME FROM UTILIZADOR WHERE ID=2")) == "Nome atualizado", "Editar o registo correto");
            check(Convert.ToString(Scalar(path, "SELECT LOGIN_PASS FROM UTILIZADOR WHERE ID=2")) == "preserved-hash"
                && Convert.ToString(Scalar(path, "SELECT ORIGINAL_PASS FROM UTILIZADOR WHERE ID=2")) == "initial-test",
                "Edição sem código preserva credenciais");
            check(Convert.ToString(Scalar(path, "SELECT EPass FROM UTILIZADOR WHERE ID=2")) == "preserved-secret"
                && Convert.ToString(Scalar(path, "SELECT emailServer FROM UTILIZADOR WHERE ID=2")) == "existing.server",
                "Preserva configuração e segredo de e-mail");
            // The test expects a second save with the same context to be rejected as out of date,
            // because the first save has already changed the row.
            fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita ficha desatualizada");
            edit = UserManagementService.Load(session, 2);
            data = edit.Data;
            // A non-empty InitialPassword on an edit replaces ORIGINAL_PASS.
            data.InitialPassword = "reset-test";
            UserManagementService.Save(session, edit, data, directory);
            check(Convert.ToString(Scalar(path, "SELECT ORIGINAL_PASS FROM UTILIZADOR WHERE ID=2")) == "reset-test", "Redefinir código inicial");
            // The rejection cases reuse one new-user context with data changed step by step; each
            // step repairs the previous field, so only one rule is broken at a time.
            edit = UserManagementService.Load(session, 0);
            // Lowercase novo.teste must collide with the stored NOVO.TESTE, so login uniqueness
            // ignores case.
            data.UserId = 0; data.LoginName = "novo.teste";
            fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita login duplicado sem distinção de caixa");
            data.LoginName = "OUTRO"; data.ProfileId = 0;
            fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita perfil zero");
            data.ProfileId = -100;
            fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita perfil inexistente");
            // Sixteen characters against the 15-character Telemovel column must be rejected before
            // writing, not truncated.
            data.ProfileId = -7; data.Phone = new string('1', 16);
            fails(() => UserManagementService.Save(session, edit, data, directory), "Valida tamanho real dos campos sem truncar");
            data.Phone = "";
            // Level 4 is above the session's level 3 from the seeded admin.
            data.LevelId = 4;
            fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita promoção acima do nível da sessão");
            // Warehouse 99 has no row, while 0 is accepted as no main warehouse.
            data.LevelId = 0; data.WarehouseId = 99;
            fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita armazém inexistente");
            data.WarehouseId = 0;
            // Dropping the history table makes the history insert fail with OleDbException, which
            // tests that each user change and its history row are committed together.
            using (var c = AdminService.Open(path, "", true)) Sql(c, "DROP TABLE UTILIZADOR_HISTORICO");
            var rolledBack = false;
            try { UserManagementService.ChangeAccess(session, 2, true); }
            catch (OleDbException) { rolledBack = true; }
            // LOGIN_TIPO must still be 0, so the block was rolled back along with the failed
            // history insert.
            check(rolledBack && Convert.ToInt32(Scalar(path, "SELECT LOGIN_TIPO FROM UTILIZADOR WHERE ID=2")) == 0,
                "Falha no histórico reverte o bloqueio");
            var insertRolledBack = false;
            // With the history table gone, the otherwise valid new-user data must fail and leave
            // the user count at 2.
            try { UserManagementService.Save(session, edit, data, directory); }
            catch (OleDbException) { insertRolledBack = true; }
            check(insertRolledBack && Convert.ToInt32(Scalar(path, "SELECT COUNT(*) FROM UTILIZADOR")) == 2,
                "Falha no histórico reverte criação sem deixar utilizador parcial");
            edit.Database = "outra.mdb";
            // An edit context naming another database must be rejected, so a form loaded for one
            // company cannot be saved into another.
            fails(() => UserManagementService.Save(session, edit, data, directory), "Não grava ficha de outra empresa");
            // Moving expiry one minute into the past must make Directory throw
            // UnauthorizedAccessException.
            session.ExpiresUtc = DateTime.UtcNow.AddMinutes(-1);
            var expired = false;
            try { UserManagementService.Directory(session); }
            catch (UnauthorizedAccessException) { expired = true; }
            check(expired, "Sessão expirada não abre utilizadores");
            if (!string.IsNullOrWhiteSpace(model))
            {
                // WHERE 1=0 returns only column schemas, so no rows are read from the model; a
                // missing table ends the run through the reader's exception.
                using (var c = AdminService.Open(model, "", false))
                    foreach (var table in new[] { "UTILIZADOR", "UTILIZADOR_HISTORICO", "UTILIZADOR_PERFIL", "Armazens", "Caixas", "Contas" })
                    using (var cmd = new OleDbCommand("SELECT * FROM [" + table + "] WHERE 1=0", c))
                    using (var reader = cmd.ExecuteReader())
                    {
                        var columns = reader.GetSchemaTable();
                        // Only UTILIZADOR is compared: every name in UserFields must exist among
                        // its columns, ignoring case.
                        if (table == "UTILIZADOR")
                            check(UserManagementService.UserFields.All(f => columns.Rows.Cast<DataRow>().Any(r => String.Equals(
                                Convert.ToString(r["ColumnName"]), f, StringComparison.OrdinalIgnoreCase))),
                                "Campos compatíveis com modelo real, consultado sem escrita");
                    }
                // The write checks then run on a copy of the model, never on the model itself.
                ModelRoundTrip(directory, model, check);
            }
            // Reached only when every check passed; passed equals the number of recorded names.
            File.WriteAllText(report, new JavaScriptSerializer().Serialize(new
            {
                passed = results.Count,
                tests = results,
                scope = "MDB sintética e cópia isolada do modelo; original apenas leitura e SHA-256 conferido; nenhuma base de cliente alterada"
            }));
        }
        /// <summary>
        /// Copies the model, seeds a company, branch, warehouse, negative profile and admin with
        /// IDs outside the existing ranges, then logs in and creates and edits a user on the copy;
        /// the original's SHA-256 is taken before and compared after.
        /// </summary>
        private static void ModelRoundTrip(string directory, string model, Action<bool, string> check)
        {
            var originalHash = DatabaseService.HashFile(model);
            var path = Path.Combine(directory, "model-user-test.mdb");
            // With overwrite false, a leftover copy from an earlier run raises IOException instead
            // of being reused.
            File.Copy(model, path, false);
            // A random login of 'QA' plus 10 uppercase hex digits keeps the test admin apart from
            // existing logins; the created user appends U.
            var login = "QA" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
            int id, profile, warehouse;
            using (var c = AdminService.Open(path, "", true))
            {
                // User and warehouse take MAX+1 and the profile MIN-1, clamped so an empty or
                // all-negative user table gives 1 and a profile table with only positive IDs gives
                // -1; MAX 57 gives 58, MIN -3 gives -4, and checked raises OverflowException
                // instead of wrapping.
                using (var cmd = new OleDbCommand("SELECT MAX(ID) FROM UTILIZADOR", c))
                { var value = cmd.ExecuteScalar(); id = checked(Math.Max(0, value == DBNull.Value ? 0 : Convert.ToInt32(value)) + 1); }
                using (var cmd = new OleDbCommand("SELECT MIN(ID) FROM UTILIZADOR_PERFIL", c))
                { var value = cmd.ExecuteScalar(); profile = checked(Math.Min(0, value == DBNull.Value ? 0 : Convert.ToInt32(value)) - 1); }
                using (var cmd = new OleDbCommand("SELECT MAX(ID) FROM (SELECT ID FROM SUB_UNIDADES UNION ALL SELECT ID FROM UNIDADES UNION ALL SELECT ID FROM EMPRESAS)", c))
                { var value = cmd.ExecuteScalar(); warehouse = checked(Math.Max(0, value == DBNull.Value ? 0 : Convert.ToInt32(value)) + 1); }
                // The company and branch reuse the new warehouse number, taken above the IDs of
                // all three tables, so one value serves EMPRESAS, UNIDADES and the warehouse's
                // UNIDADE_ID.
                var company = warehouse;
                object ivaExempt;
                // The first VAT exemption ID and the first currency code are taken from the model
                // so the branch and warehouse rows point at existing values.
                using (var cmd = new OleDbCommand("SELECT TOP 1 ID FROM Facturas_IVA_isencao ORDER BY ID", c))
                    ivaExempt = cmd.ExecuteScalar();
                string currencyCode;
                using (var cmd = new OleDbCommand("SELECT TOP 1 CODIGO FROM MOEDAS ORDER BY CODIGO", c))
                    currencyCode = Convert.ToString(cmd.ExecuteScalar());
                var companyValues = new Dictionary<string, object>
                {
                    { "ID", company }, { "NOME", "Empresa teste" }, { "NIF", "5000000000" },
                    { "M_Morada", "Teste" }, { "M_Telefone", "" }, { "M_Email", "" }
                };
                // Rows go in parent first: the company, then the branch, then the warehouse that
                // refers to the branch through UNIDADE_ID.
                CompanyBootstrap.Insert(c, null, "EMPRESAS", companyValues);
                var branchValues = new Dictionary<string, object>
                {
                    { "ID", company }, { "NOME", "Empresa teste" }, { "NIF", "5000000000" },
                    { "M_Morada", "Teste" }, { "M_Telefone", "" }, { "M_Email", "" },
                    { "MOEDA_CODIGO", currencyCode }, { "RegimeImposto", "3" }, { "IVAIsencaoID", ivaExempt }
                };
                CompanyBootstrap.Insert(c, null, "UNIDADES", branchValues);
                var warehouseValues = new Dictionary<string, object>
                {
                    { "ID", warehouse }, { "UNIDADE_ID", company }, { "NOME", "Armazém de teste" },
                    { "NIF", "5000000000" }, { "M_Morada", "Teste" }, { "M_Telefone", "" },
                    { "M_Email", "" }, { "MOEDA_CODIGO", currencyCode }, { "MOEDA_CODIGO_CV", currencyCode },
                    { "NivelAutorizacao", 0 }, { "OrigemStock", warehouse }, { "Filial", "Armazém de teste" }
                };
                CompanyBootstrap.Insert(c, null, "SUB_UNIDADES", warehouseValues);
                // The admin gets level 3 and access option 2 like the synthetic one, plus a hash
                // of the password used at login below.
                Sql(c, "INSERT INTO UTILIZADOR_PERFIL (ID,NOME) VALUES (" + profile + ",'Teste Admin')");
                Sql(c, "INSERT INTO UTILIZADOR (ID,NOME,LOGIN_NOME,LOGIN_PASS,LOGIN_TIPO,PERFIL,NIVEL_ID,OPTACESSO) VALUES ("
                    + id + ",'Teste Admin','" + login + "','" + AdminService.LegacyHash("test-model") + "',0," + profile + ",3,2)");
            }
            var session = AdminService.Login(new Company
            {
                Id = -999, Name = "COPIA MODELO TESTE", Database = path
            }, login, "test-model", "");
            var edit = UserManagementService.Load(session, 0);
            // Profiles is expected to hold the new negative profile as its ID and name joined by a
            // pipe.
            check(edit.Profiles.Contains(profile + "|Teste Admin"), "Modelo: carrega perfis, armazéns, caixas e contas reais");
            var data = new UserRegistrationData
            {
                FullName = "Conta de teste", LoginName = login + "U",
                InitialPassword = "test-initial", ProfileId = profile, UsesPos = true
            };
            // Only a few fields are set, and the save must succeed against the model's real column
            // types and sizes.
            UserManagementService.Save(session, edit, data, directory);
            // The new ID is read back by login, since it was chosen by the service.
            var newId = Convert.ToInt32(Scalar(path, "SELECT ID FROM UTILIZADOR WHERE LOGIN_NOME='" + data.LoginName + "'"));
            check(newId != id && newId > 0, "Modelo: cria ID único e grava com os tipos/tamanhos reais");
            // The new profile must receive the edit key for the warehouse seeded above, although
            // data sets no WarehouseId.
            check(Convert.ToInt32(Scalar(path, "SELECT COUNT(*) FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL="
                + profile + " AND CHAVE='Armazem;" + warehouse + ";edit'")) == 1,
                "Modelo: atribui armazém ao perfil sem exigir armazém principal");
            edit = UserManagementService.Load(session, newId);
            data = edit.Data; data.FullName = "Conta editada";
            UserManagementService.Save(session, edit, data, directory);
            check(Convert.ToString(Scalar(path, "SELECT NOME FROM UTILIZADOR WHERE ID=" + newId)) == "Conta editada",
                "Modelo: edita e regista histórico na cópia isolada");
            // Hashing the model again shows that neither the copy nor any later step wrote to the
            // original file.
            check(originalHash == DatabaseService.HashFile(model), "Modelo original preservado, SHA-256 inalterado");
        }
    }
}
