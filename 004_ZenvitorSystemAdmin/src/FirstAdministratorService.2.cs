using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zenvitor.DbUpdater;
using Zenvitor.Interop;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    internal sealed class FirstAdministratorOptions
    {
        internal string Name, Login, Password;
        internal int ProfileId;
    }

    internal static class FirstAdministratorService
    {
        /// <summary>
        /// Used to decide whether the open first-administrator flow is allowed; any count other
        /// than zero closes it.
        /// </summary>
        internal static int UserCount(Company company, string databasePassword)
        {
            if (company == null) throw new ArgumentNullException("company");
            using (OleDbConnection connection = AdminService.Open(company.Database, databasePassword, false))
            using (OleDbCommand command = new OleDbCommand("SELECT COUNT(*) FROM UTILIZADOR", connection))
                return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Profile 0 is excluded because Create rejects ProfileId 0.
        /// </summary>
        internal static DataTable Profiles(Company company, string databasePassword)
        {
            using (OleDbConnection connection = AdminService.Open(company.Database, databasePassword, false))
            using (OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT ID,NOME FROM UTILIZADOR_PERFIL WHERE ID<>0 ORDER BY NOME,ID", connection))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// Only succeeds on a database whose UTILIZADOR table is empty, so it can run at most once
        /// per database. Normalizes Name and Login on the passed options object itself.
        /// </summary>
        internal static AdminSession Create(Company company, string databasePassword, FirstAdministratorOptions options)
        {
            if (company == null || options == null) throw new ArgumentNullException();
            options.Name = (options.Name ?? "").Trim();
            // Login is upper-cased before validation, so "zenvitor.adm" becomes "ZENVITOR.ADM" and
            // matches the pattern.
            options.Login = (options.Login ?? "").Trim().ToUpperInvariant();
            // Password length is counted in UTF-16 chars; null counts as empty and fails.
            if (String.IsNullOrWhiteSpace(options.Name) || !Regex.IsMatch(options.Login, "^[A-Z0-9._-]{1,20}$") || (options.Password ?? "").Length < 8)
                throw new InvalidOperationException("Indique o nome, um login até 20 caracteres e uma palavra-passe com pelo menos 8 caracteres.");
            if (options.ProfileId == 0) throw new InvalidOperationException("Escolha um perfil administrativo diferente de zero.");
            // Early check before the backup so a database that already has users is not copied; it
            // is repeated inside the transaction.
            if (UserCount(company, databasePassword) != 0) throw new UnauthorizedAccessException("Esta base já contém utilizadores. Entre com uma conta existente; a inicialização aberta foi encerrada.");

            string directory = Path.Combine(Path.GetDirectoryName(company.Database), "Backup", "PrimeiroAdministrador");
            Directory.CreateDirectory(directory);
            // The backup is taken before any write, and its path is recorded in both audit entries
            // for recovery.
            string backup = AdminService.CopyVerified(company.Database, directory);
            AdminService.Audit(null, "primeiro-administrador-inicio", "empresa=" + company.Id + "; backup=" + backup);
            using (OleDbConnection connection = AdminService.Open(company.Database, databasePassword, true))
            using (OleDbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // Repeated inside the transaction because a user may have been created between
                    // the first check and here.
                    using (OleDbCommand count = new OleDbCommand("SELECT COUNT(*) FROM UTILIZADOR", connection, transaction))
                        if (Convert.ToInt32(count.ExecuteScalar()) != 0)
                            throw new UnauthorizedAccessException("Foi criado um utilizador entretanto. A operação aberta foi cancelada.");
                    // The chosen profile may have been deleted since the list was loaded; exactly
                    // one row is required.
                    using (OleDbCommand profile = new OleDbCommand("SELECT COUNT(*) FROM UTILIZADOR_PERFIL WHERE ID=?", connection, transaction))
                    {
                        profile.Parameters.Add("id", OleDbType.Integer).Value = options.ProfileId;
                        if (Convert.ToInt32(profile.ExecuteScalar()) != 1) throw new InvalidOperationException("O perfil selecionado já não existe.");
                    }
                    // The first user always gets ID 1, which the history row below also
                    // references.
                    CompanyBootstrap.Insert(connection, transaction, "UTILIZADOR", new Dictionary<string, object> {
                        { "ID", 1 }, { "NOME", options.Name }, { "LOGIN_NOME", options.Login }, { "LOGIN_PASS", AdminService.LegacyHash(options.Password) }, { "ORIGINAL_PASS", "" }, { "LOGIN_TIPO", 0 }, { "NIVEL_ID", 3 }, { "OPTACESSO", 2 }, { "PERFIL", options.ProfileId } });
                    // Runs in the same transaction so the user and the warehouse grant commit or
                    // roll back together.
                    WarehousePermissionGrant grant = WarehousePermissionService.EnsureAtLeastOne(connection, transaction, options.ProfileId, 0L, 3, true);
                    // The history table is optional; when absent, the audit log is the only
                    // record.
                    if (TableExists(connection, transaction, "UTILIZADOR_HISTORICO"))
                        CompanyBootstrap.Insert(connection, transaction, "UTILIZADOR_HISTORICO", new Dictionary<string, object> {
                            { "USER_ID", 1 }, { "DATA", DateTime.Now }, { "ACCAO", "Inicialização" }, { "DESCRICAO", "Criação do primeiro administrador pelo Zenvitor Administrador; armazém permitido: " + grant.WarehouseId }, { "PC", Environment.MachineName } });
                    transaction.Commit();
                }
                catch { try { transaction.Rollback(); } catch { } throw; }
            }
            // Login happens after commit, so a login failure leaves the created user in place.
            AdminSession session = AdminService.Login(company, options.Login, options.Password, databasePassword);
            AdminService.Audit(session, "primeiro-administrador-concluido", "backup=" + backup);
            return session;
        }

        /// <summary>
        /// Probes by querying the table; any OleDbException, not only a missing table, is reported
        /// as false.
        /// </summary>
        private static bool TableExists(OleDbConnection connection, OleDbTransaction transaction, string table)
        {
            // Closing brackets are doubled so the name cannot end the bracketed identifier.
            using (OleDbCommand command = new OleDbCommand("SELECT TOP 1 * FROM [" + table.Replace("]", "]]") + "]", connection, transaction))
            {
                try { using (command.ExecuteReader()) return true; }
                catch (OleDbException) { return false; }
            }
        }
    }

    internal sealed class FirstAdministratorForm : Form
    {
        private readonly Company company;
        private readonly string databasePassword;
        internal AdminSession CreatedSession { get; private set; }

        private readonly TextBox name = new TextBox { Text = "Zenvitor ADM" };
        private readonly TextBox login = new TextBox { Text = "ZENVITOR.ADM", MaxLength = 20 };
        private readonly TextBox password = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox confirmation = new TextBox { UseSystemPasswordChar = true };
        private readonly ComboBox profile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
        private bool busy;

        internal FirstAdministratorForm(Company selectedCompany, string dbPassword, bool dark)
        {
            company = selectedCompany ?? throw new ArgumentNullException("selectedCompany");
            databasePassword = dbPassword ?? "";
            Text = "Zenvitor | Primeiro administrador";
            Font = new Font("Segoe UI", 10F);
            ClientSize = new Size(590, 430);
            MinimumSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;

            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 8 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            Label intro = new Label { Text = "Esta base ainda não contém utilizadores.\r\nConfigure a primeira conta; depois deste passo todas as operações exigirão login.", Dock = DockStyle.Fill };
            panel.Controls.Add(intro, 0, 0); panel.SetColumnSpan(intro, 2);
            AddRow(panel, 1, "Nome", name); AddRow(panel, 2, "Login", login); AddRow(panel, 3, "Palavra-passe", password);
            AddRow(panel, 4, "Confirmar palavra-passe", confirmation); AddRow(panel, 5, "Perfil administrativo", profile);
            panel.Controls.Add(status, 0, 6); panel.SetColumnSpan(status, 2);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button create = new Button { Text = "Criar administrador", AutoSize = true, Height = 36 };
            Button cancel = new Button { Text = "Cancelar", AutoSize = true, Height = 36, DialogResult = DialogResult.Cancel };
            // Save guards itself with busy, so repeated clicks while it runs do nothing.
            create.Click += async (s, e) => await Save();
            buttons.Controls.Add(create); buttons.Controls.Add(cancel);
            panel.Controls.Add(buttons, 0, 7); panel.SetColumnSpan(buttons, 2);
            Controls.Add(panel); CancelButton = cancel;
            MainForm.ApplyPalette(this, ZenvitorThemePalette.For(dark));
            // Profiles load on Shown, off the UI thread, so the form appears before the database
            // query finishes.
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
                DataTable rows = await System.Threading.Tasks.Task.Run(() => FirstAdministratorService.Profiles(company, databasePassword));
                profile.DisplayMember = "NOME"; profile.ValueMember = "ID"; profile.DataSource = rows;
                int preferred = -1;
                // Picks the first profile whose name contains ADMIN, case-insensitive; otherwise
                // the first row, or none when the list is empty.
                for (int i = 0; i < rows.Rows.Count; i++) if (Convert.ToString(rows.Rows[i]["NOME"]).IndexOf("ADMIN", StringComparison.OrdinalIgnoreCase) >= 0) { preferred = i; break; }
                profile.SelectedIndex = preferred >= 0 ? preferred : (rows.Rows.Count > 0 ? 0 : -1);
                status.Text = rows.Rows.Count == 0 ? "Não existe um perfil disponível nesta base." : "Defina a conta que administrará esta empresa.";
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        private async System.Threading.Tasks.Task Save()
        {
            // Prevents a second Create while one is in flight.
            if (busy) return;
            try
            {
                if (!String.Equals(password.Text, confirmation.Text, StringComparison.Ordinal))
                    throw new InvalidOperationException("As palavras-passe não coincidem.");
                if (profile.SelectedIndex < 0) throw new InvalidOperationException("Escolha um perfil administrativo.");
                FirstAdministratorOptions options = new FirstAdministratorOptions { Name = name.Text, Login = login.Text, Password = password.Text, ProfileId = Convert.ToInt32(profile.SelectedValue) };
                if (MessageBox.Show(this, "Criar a primeira conta administrativa de " + company.Name + "?\r\nDepois deste passo será sempre necessário autenticar-se.",
                        "Zenvitor | Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                busy = true; Enabled = false; UseWaitCursor = true;
                // Create runs on a worker thread; the form is disabled meanwhile so its inputs
                // cannot change.
                CreatedSession = await System.Threading.Tasks.Task.Run(() => FirstAdministratorService.Create(company, databasePassword, options));
                // Password fields are cleared only on success; after a failure they stay filled
                // for a retry.
                options.Password = null; password.Clear(); confirmation.Clear();
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { status.Text = ex.Message; MessageBox.Show(this, ex.Message, "Zenvitor | Primeiro administrador", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { busy = false; Enabled = true; UseWaitCursor = false; }
        }
    }
}
