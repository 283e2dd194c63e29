/*
 * Creates the first user of a company database that has no users yet. FirstAdministratorForm loads
 * the profiles, collects name, login, password and profile, and runs
 * FirstAdministratorService.Create on a worker thread. Create validates the input, refuses if any
 * user exists, makes a verified backup, and inserts the user and a warehouse grant in one
 * transaction. It then logs in as the new user and audits both the start and the end.
 * DatabaseReviewRequest separately parses --review-database arguments and picks the one catalogue
 * company whose id and database path match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// Input to Create; Create normalises Name and Login in place, and the form clears Password
    /// after success.
    /// </summary>
    internal sealed class FirstAdministratorOptions
    {
        internal string Name;
        internal string Login;
        internal string Password;
        internal int ProfileId;
    }

    internal static class FirstAdministratorService
    {
        /// <summary>
        /// Create uses a non-zero count to refuse, once before the backup and again inside the
        /// transaction.
        /// </summary>
        internal static int UserCount(Company company, string databasePassword)
        {
            if (company == null) throw new ArgumentNullException("company");
            using (OleDbConnection connection = AdminService.Open(company.Database, databasePassword, false))
            using (OleDbCommand command = new OleDbCommand("SELECT COUNT(*) FROM UTILIZADOR", connection))
                return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Leaves out profile ID 0, which Create also rejects, and sorts by name then id so that
        /// equal names keep a stable order.
        /// </summary>
        internal static DataTable Profiles(Company company, string databasePassword)
        {
            using (OleDbConnection connection = AdminService.Open(company.Database, databasePassword, false))
            using (OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT ID,NOME FROM UTILIZADOR_PERFIL WHERE ID<>0 ORDER BY NOME,ID", connection))
            { DataTable table = new DataTable(); adapter.Fill(table); return table; }
        }

        internal static AdminSession Create(Company company, string databasePassword, FirstAdministratorOptions options)
        {
            if (company == null || options == null) throw new ArgumentNullException();
            // Login is trimmed and upper-cased before the pattern check, so " zenvitor.adm" becomes
            // "ZENVITOR.ADM" and passes, while "ana silva" fails on the space.
            options.Name = (options.Name ?? "").Trim();
            options.Login = (options.Login ?? "").Trim().ToUpperInvariant();
            // The password is not trimmed; a null password counts as empty and fails the length
            // rule.
            if (string.IsNullOrWhiteSpace(options.Name) || !Regex.IsMatch(options.Login, "^[A-Z0-9._-]{1,20}$") || (options.Password ?? "").Length < 8)
                throw new InvalidOperationException("Indique o nome, um login até 20 caracteres e uma palavra-passe com pelo menos 8 caracteres.");
            if (options.ProfileId == 0) throw new InvalidOperationException("Escolha um perfil administrativo diferente de zero.");
            // This first count runs before the backup, so a database that already has users gets
            // no backup copy and no audit entry.
            if (UserCount(company, databasePassword) != 0)
                throw new UnauthorizedAccessException("Esta base já contém utilizadores. Entre com uma conta existente; a inicialização aberta foi encerrada.");

            // The backup path returned by CopyVerified is written to both audit entries, so the
            // state before the change can be located.
            string backup = Path.Combine(Path.GetDirectoryName(company.Database), "Backup", "PrimeiroAdministrador");
            Directory.CreateDirectory(backup);
            string copy = AdminService.CopyVerified(company.Database, backup);
            AdminService.Audit(null, "primeiro-administrador-inicio", "empresa=" + company.Id + "; backup=" + copy);
            // Opened with true as the third argument, unlike the counting and profile queries,
            // which pass false.
            using (OleDbConnection connection = AdminService.Open(company.Database, databasePassword, true))
            using (OleDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // Checked again inside the transaction because a user may have been added
                    // between the first count and now; the earlier check does not cover that gap.
                    using (OleDbCommand check = new OleDbCommand("SELECT COUNT(*) FROM UTILIZADOR", connection, transaction))
                        if (Convert.ToInt32(check.ExecuteScalar()) != 0) throw new UnauthorizedAccessException("Foi criado um utilizador entretanto. A operação aberta foi cancelada.");
                    // The chosen profile must still exist exactly once; if it was deleted after
                    // the form loaded, the insert is stopped.
                    using (OleDbCommand check = new OleDbCommand("SELECT COUNT(*) FROM UTILIZADOR_PERFIL WHERE ID=?", connection, transaction))
                    { check.Parameters.Add("id", OleDbType.Integer).Value = options.ProfileId; if (Convert.ToInt32(check.ExecuteScalar()) != 1) throw new InvalidOperationException("O perfil selecionado já não existe."); }
                    // The user gets ID 1 because the table was just confirmed empty inside this
                    // transaction; the password is stored through AdminService.LegacyHash, and
                    // ORIGINAL_PASS is left empty.
                    CompanyBootstrap.Insert(connection, transaction, "UTILIZADOR", new Dictionary<string, object>
                    {
                        { "ID", 1 }, { "NOME", options.Name }, { "LOGIN_NOME", options.Login }, { "LOGIN_PASS", AdminService.LegacyHash(options.Password) },
                        { "ORIGINAL_PASS", "" }, { "LOGIN_TIPO", 0 }, { "NIVEL_ID", 3 }, { "OPTACESSO", 2 }, { "PERFIL", options.ProfileId }
                    });
                    // Runs in the same transaction, so a failure here also rolls back the user
                    // insert; the granted WarehouseId is recorded in the history row.
                    WarehousePermissionGrant warehouse = WarehousePermissionService.EnsureAtLeastOne(connection, transaction, options.ProfileId, 0L, 3, true);
                    // History is written only when UTILIZADOR_HISTORICO exists; databases without
                    // that table still get the user.
                    if (TableExists(connection, transaction, "UTILIZADOR_HISTORICO"))
                        CompanyBootstrap.Insert(connection, transaction, "UTILIZADOR_HISTORICO", new Dictionary<string, object> { { "USER_ID", 1 }, { "DATA", DateTime.Now }, { "ACCAO", "Inicialização" }, { "DESCRICAO", "Criação do primeiro administrador pelo Zenvitor Administrador; armazém permitido: " + warehouse.WarehouseId }, { "PC", Environment.MachineName } });
                    transaction.Commit();
                }
                catch { try { transaction.Rollback(); } catch { } throw; }
            }
            // The login after commit yields the session that is audited and returned; if it
            // throws, the user is already committed.
            AdminSession session = AdminService.Login(company, options.Login, options.Password, databasePassword);
            AdminService.Audit(session, "primeiro-administrador-concluido", "backup=" + copy);
            return session;
        }


        /// <summary>
        /// Probes for the table by selecting from it inside the transaction, with ] doubled to keep
        /// the bracketed name intact; any OleDbException is read as the table being absent.
        /// </summary>
        private static bool TableExists(OleDbConnection connection, OleDbTransaction transaction, string table)
        {
            using (OleDbCommand command = new OleDbCommand("SELECT TOP 1 * FROM [" + table.Replace("]", "]]") + "]", connection, transaction))
            {
                try { using (command.ExecuteReader()) { } return true; }
                catch (OleDbException) { return false; }
            }
        }
    }

    /// <summary>
    /// Modal dialog; on success DialogResult is OK and CreatedSession holds the new session, while
    /// on Cancel CreatedSession stays null.
    /// </summary>
    internal sealed class FirstAdministratorForm : Form
    {
        private readonly Company company;
        private readonly string databasePassword;
        /// <summary>
        /// Blocks a second Save while Create is running, together with disabling the form.
        /// </summary>
        private bool busy;
        internal AdminSession CreatedSession { get; private set; }
        private readonly TextBox name = new TextBox { Text = "Zenvitor ADM" };
        private readonly TextBox login = new TextBox { Text = "ZENVITOR.ADM", MaxLength = 20 };
        private readonly TextBox password = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox confirmation = new TextBox { UseSystemPasswordChar = true };
        private readonly ComboBox profile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };

        internal FirstAdministratorForm(Company selectedCompany, string dbPassword, bool dark)
        {
            company = selectedCompany ?? throw new ArgumentNullException("selectedCompany");
            databasePassword = dbPassword ?? "";
            Text = "Zenvitor | Primeiro administrador";
            Font = new System.Drawing.Font("Segoe UI", 10F);
            ClientSize = new System.Drawing.Size(590, 430);
            MinimumSize = new System.Drawing.Size(560, 420);
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 8 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            Label intro = new Label { Text = "Esta base ainda não contém utilizadores.\r\nConfigure a primeira conta; depois deste passo todas as operações exigirão login.", Dock = DockStyle.Fill };
            panel.Controls.Add(intro, 0, 0); panel.SetColumnSpan(intro, 2);
            AddRow(panel, 1, "Nome", name);
            AddRow(panel, 2, "Login", login);
            AddRow(panel, 3, "Palavra-passe", password);
            AddRow(panel, 4, "Confirmar palavra-passe", confirmation);
            AddRow(panel, 5, "Perfil administrativo", profile);
            panel.Controls.Add(status, 0, 6); panel.SetColumnSpan(status, 2);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button save = new Button { Text = "Criar administrador", AutoSize = true, Height = 36 };
            Button cancel = new Button { Text = "Cancelar", AutoSize = true, Height = 36, DialogResult = DialogResult.Cancel };
            // Save catches its own exceptions, so none escape this async event handler.
            save.Click += async (s, e) => await Save();
            actions.Controls.Add(save); actions.Controls.Add(cancel);
            panel.Controls.Add(actions, 0, 7); panel.SetColumnSpan(actions, 2);
            Controls.Add(panel); CancelButton = cancel;
            MainForm.ApplyPalette(this, Zenvitor.Interop.UI.ZenvitorThemePalette.For(dark));
            // Profiles load after the form is shown and the query runs on a worker thread, so the
            // dialog paints first.
            Shown += async (s, e) => await LoadProfiles();
        }

        private static void AddRow(TableLayoutPanel panel, int row, string label, Control control)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, row);
            control.Dock = DockStyle.Fill; panel.Controls.Add(control, 1, row);
        }

        private async System.Threading.Tasks.Task LoadProfiles()
        {
            try
            {
                var table = await System.Threading.Tasks.Task.Run(() => FirstAdministratorService.Profiles(company, databasePassword));
                // DisplayMember and ValueMember are set before DataSource so that binding uses
                // them at once; SelectedValue then yields the ID column.
                profile.DisplayMember = "NOME"; profile.ValueMember = "ID"; profile.DataSource = table;
                int selected = -1;
                // Preselects the first profile whose name contains ADMIN in any case, such as
                // "Administradores"; otherwise the first row, or nothing when the table is empty.
                for (int index = 0; index < table.Rows.Count; index++)
                    if (Convert.ToString(table.Rows[index]["NOME"]).IndexOf("ADMIN", StringComparison.OrdinalIgnoreCase) >= 0) { selected = index; break; }
                profile.SelectedIndex = selected >= 0 ? selected : (table.Rows.Count > 0 ? 0 : -1);
                status.Text = table.Rows.Count == 0 ? "Não existe um perfil disponível nesta base." : "Defina a conta que administrará esta empresa.";
            }
            catch (Exception exception) { status.Text = exception.Message; }
        }

        private async System.Threading.Tasks.Task Save()
        {
            if (busy) return;
            try
            {
                // Only the confirmation is checked here; the remaining field rules are enforced by
                // Create.
                if (!string.Equals(password.Text, confirmation.Text, StringComparison.Ordinal)) throw new InvalidOperationException("As palavras-passe não coincidem.");
                if (profile.SelectedIndex < 0) throw new InvalidOperationException("Escolha um perfil administrativo.");
                FirstAdministratorOptions options = new FirstAdministratorOptions { Name = name.Text, Login = login.Text, Password = password.Text, ProfileId = Convert.ToInt32(profile.SelectedValue) };
                // The default button is No, so pressing Enter declines.
                if (MessageBox.Show(this, "Criar a primeira conta administrativa de " + company.Name + "?\r\nDepois deste passo será sempre necessário autenticar-se.", "Zenvitor | Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                busy = true; Enabled = false; UseWaitCursor = true;
                // Create runs off the UI thread; the await resumes on the UI thread, so the
                // controls can be used afterwards.
                CreatedSession = await System.Threading.Tasks.Task.Run(() => FirstAdministratorService.Create(company, databasePassword, options));
                options.Password = null; password.Clear(); confirmation.Clear(); DialogResult = DialogResult.OK; Close();
            }
            catch (Exception exception) { status.Text = exception.Message; MessageBox.Show(this, exception.Message, "Zenvitor | Primeiro administrador", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { busy = false; Enabled = true; UseWaitCursor = false; }
        }
    }

    /// <summary>
    /// Database is always a full path; CompanyId is null when --company-id is absent.
    /// </summary>
    internal sealed class DatabaseReviewRequest
    {
        internal string Database { get; private set; }
        internal int? CompanyId { get; private set; }

        internal static DatabaseReviewRequest Parse(string[] args)
        {
            // Returns null rather than an error when the review switch is absent, so normal
            // startup goes on; once the switch is present, --database is required.
            if (Array.IndexOf(args, "--review-database") < 0) return null;
            string database = Value(args, "--database");
            if (!Path.IsPathRooted(database)) throw new ArgumentException("Indique o caminho completo da base a comparar.");
            string extension = Path.GetExtension(database);
            // Example: "C:\Dados\emp.MDB" passes, while a relative path already fails at the
            // rooted-path check.
            if (!extension.Equals(".mdb", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".accdb", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("A comparação requer uma base Access MDB ou ACCDB.");
            DatabaseReviewRequest request = new DatabaseReviewRequest { Database = Path.GetFullPath(database) };
            if (Array.IndexOf(args, "--company-id") >= 0)
            {
                int id;
                if (!int.TryParse(Value(args, "--company-id"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out id)) throw new ArgumentException("O ID da empresa indicado pelo ERP é inválido.");
                request.CompanyId = id;
            }
            return request;
        }

        /// <summary>
        /// Fails when the name is absent, is the last token, is followed by a blank or another
        /// --option, or appears more than once; for example, "--database --company-id 5" fails for
        /// --database.
        /// </summary>
        private static string Value(string[] args, string name)
        {
            int index = Array.IndexOf(args, name);
            if (index < 0 || index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]) || args[index + 1].StartsWith("--", StringComparison.Ordinal) || Array.LastIndexOf(args, name) != index)
                throw new ArgumentException("Parâmetro em falta ou repetido: " + name);
            return args[index + 1];
        }

        /// <summary>
        /// The id filter applies only when CompanyId was given; paths are compared after
        /// GetFullPath, ignoring case, so "c:\x\..\e.mdb" matches "C:\e.mdb".
        /// </summary>
        internal bool Matches(Company company)
        {
            return company != null && (!CompanyId.HasValue || company.Id == CompanyId.Value) && string.Equals(Path.GetFullPath(company.Database), Database, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Zero matches and several matches are both errors, so without an id, two companies that
        /// share one database cannot be told apart.
        /// </summary>
        internal Company Select(System.Collections.Generic.IEnumerable<Company> companies)
        {
            System.Collections.Generic.List<Company> matches = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(companies, Matches));
            if (matches.Count != 1) throw new InvalidOperationException("A base indicada pelo ERP não corresponde a uma única empresa neste catálogo. Verifique o ID e o caminho em Gerir catálogo.");
            return matches[0];
        }
    }
}
