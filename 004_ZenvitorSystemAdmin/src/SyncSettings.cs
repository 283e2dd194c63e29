/*
 * Sync settings of one company, kept where the ERP reads them: the per-user settings key
 * "Software\VB and VBA Program Settings\ZenvitorERP - <catalog ID>\SYNC", one text value each.
 * SyncAgentIntegration starts the separate Sync agent program and summarises every company.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// Path may be null. Save writes it as "".
    /// </summary>
    internal sealed class SyncSettings
    {
        internal bool Enabled, Entities, Articles, Documents;
        internal string Path;
    }

    internal static class SyncSettingsService
    {
        /// <summary>
        /// Each catalog company has its own key. For example, ID 7 gives "...ZenvitorERP - 7\SYNC".
        /// </summary>
        private static string Key(int companyId) { return @"Software\VB and VBA Program Settings\ZenvitorERP - " + companyId + @"\SYNC"; }

        /// <summary>
        /// The session is checked first, then the folder rule, then the values are written. The
        /// audit entry is written only after every value has been stored.
        /// </summary>
        internal static void Save(AdminSession session, SyncSettings settings)
        {
            AdminService.Require(session);
            // Disabled settings may keep an empty folder.
            if (settings.Enabled && string.IsNullOrWhiteSpace(settings.Path)) throw new InvalidOperationException("Indique a pasta do sincronizador ou desative-o.");
            // CreateSubKey opens the key under the current user, creating it when absent.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key(session.Company.Id)))
            {
                // Flags are stored as the text "1" or "0", not as registry numbers.
                key.SetValue("Ativo", settings.Enabled ? "1" : "0");
                key.SetValue("Pasta", settings.Path ?? "");
                key.SetValue("Entidades", settings.Entities ? "1" : "0");
                key.SetValue("Artigos", settings.Articles ? "1" : "0");
                key.SetValue("Documentos", settings.Documents ? "1" : "0");
            }
            // The audit entry records only the company and the Ativo flag, not the folder or data
            // types.
            AdminService.Audit(session, "sync-configurado", "empresa=" + session.Company.Id + "; ativo=" + settings.Enabled);
        }

        /// <summary>Returns null when the company has no Sync settings.</summary>
        internal static SyncSettings Read(Company company)
        {
            // OpenSubKey gives null when the key is absent. Returning null lets callers tell
            // "never configured" apart from "disabled".
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key(company.Id)))
            {
                if (key == null) return null;
                // Only the exact text "1" reads as true. A missing value, which defaults to "0",
                // or any other text reads as false.
                Func<string, bool> flag = name => Convert.ToString(key.GetValue(name, "0")) == "1";
                return new SyncSettings { Enabled = flag("Ativo"), Path = Convert.ToString(key.GetValue("Pasta", "")), Entities = flag("Entidades"), Articles = flag("Artigos"), Documents = flag("Documentos") };
            }
        }
    }

    internal static class SyncAgentIntegration
    {
        /// <summary>
        /// The agent is expected in the Sync subfolder of the application root.
        /// </summary>
        private static string Agent(string root) { return Path.Combine(root, "Sync", "Zenvitor.SyncAgent.exe"); }

        internal static void OpenManager(int companyId, string root) { Start(root, "--manager --company " + companyId); }

        internal static void OpenSetup(int companyId, string root) { Start(root, "--setup --company " + companyId); }

        private static void Start(string root, string arguments)
        {
            string agent = Agent(root);
            // Checking first gives a FileNotFoundException that names the expected path.
            if (!File.Exists(agent)) throw new FileNotFoundException("O agente Sync não está instalado em " + agent + ".", agent);
            // The agent starts in its own folder, and the call does not wait for it to finish.
            Process.Start(new ProcessStartInfo(agent, arguments) { WorkingDirectory = Path.GetDirectoryName(agent), UseShellExecute = false });
        }

        /// <summary>
        /// This builds one row per company and reads the registry once for each.
        /// </summary>
        internal static DataTable Overview(IEnumerable<Company> companies)
        {
            var table = new DataTable();
            foreach (string column in new[] { "ID", "Empresa", "Configuração" }) table.Columns.Add(column);
            foreach (Company company in companies)
            {
                SyncSettings s = SyncSettingsService.Read(company);
                // Enabled, with folder D:\Sync and Entities plus Documents ticked, gives "Ativo ·
                // D:\Sync · Entidades, Documentos". With no data types ticked, the text ends in "·
                // ".
                string text = s == null ? "Sem configuração" : (s.Enabled ? "Ativo" : "Inativo") + " · " + s.Path + " · "
                    + string.Join(", ", new[] { s.Entities ? "Entidades" : null, s.Articles ? "Artigos" : null, s.Documents ? "Documentos" : null }.Where(x => x != null));
                table.Rows.Add(company.Id, company.Name, text);
            }
            return table;
        }
    }

    /// <summary>
    /// Edits the Sync settings of the session's company. The dialog closes with OK only after Save
    /// succeeds.
    /// </summary>
    internal sealed class SyncSettingsForm : Form
    {
        private readonly AdminSession session;
        private readonly CheckBox enabled = new CheckBox { Text = "Sincronizador ativo", AutoSize = true };
        private readonly TextBox folder = new TextBox { Dock = DockStyle.Fill };
        private readonly CheckBox entities = new CheckBox { Text = "Entidades", AutoSize = true }, articles = new CheckBox { Text = "Artigos", AutoSize = true }, documents = new CheckBox { Text = "Documentos", AutoSize = true };

        internal SyncSettingsForm(AdminSession session, bool dark)
        {
            this.session = session;
            Text = "Zenvitor | Sincronizador (compatibilidade ERP)";
            Font = new Font("Segoe UI", 10F);
            ClientSize = new Size(560, 250);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            // A company with no settings starts disabled, with an empty folder and all three data
            // types ticked.
            SyncSettings current = SyncSettingsService.Read(session.Company) ?? new SyncSettings { Path = "", Entities = true, Articles = true, Documents = true };
            enabled.Checked = current.Enabled; folder.Text = current.Path; entities.Checked = current.Entities; articles.Checked = current.Articles; documents.Checked = current.Documents;
            // Row 3 stays empty as spacing. The buttons occupy row 4 across both columns.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 2, RowCount = 5 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.Controls.Add(enabled, 1, 0);
            root.Controls.Add(new Label { Text = "Pasta", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            root.Controls.Add(folder, 1, 1);
            var data = new FlowLayoutPanel { Dock = DockStyle.Fill };
            data.Controls.AddRange(new Control[] { entities, articles, documents });
            root.Controls.Add(data, 1, 2);
            // Right-to-left flow places Cancel, added first, at the right edge and Save to its
            // left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 110, Height = 34 };
            var save = new Button { Text = "Guardar", Width = 110, Height = 34 };
            save.Click += delegate
            {
                try
                {
                    // The folder is trimmed, so a blank folder becomes "" and is rejected while
                    // the box is ticked.
                    SyncSettingsService.Save(session, new SyncSettings { Enabled = enabled.Checked, Path = folder.Text.Trim(), Entities = entities.Checked, Articles = articles.Checked, Documents = documents.Checked });
                    // Setting DialogResult closes the modal dialog.
                    DialogResult = DialogResult.OK;
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is IOException)
                {
                    MessageBox.Show(this, ex.Message, "Zenvitor | Sincronizador", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            buttons.Controls.Add(cancel); buttons.Controls.Add(save);
            root.Controls.Add(buttons, 0, 4); root.SetColumnSpan(buttons, 2);
            Controls.Add(root);
            // Enter saves and Escape cancels.
            AcceptButton = save; CancelButton = cancel;
            MainForm.ApplyPalette(this, ZenvitorThemePalette.For(dark));
        }
    }
}
