using System;
using System.Data;
using System.Windows.Forms;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    internal sealed class CatalogEntry
    {
        internal int Id;
        internal string Name;
        internal string TaxId;
        internal string Folder;
        internal string DatabaseName;

        /// <summary>
        /// Full path of the company database, always with the ".mdb" extension added to the stored
        /// name.
        /// </summary>
        internal string DatabaseFile
        {
            get { return System.IO.Path.Combine(Folder, DatabaseName + ".mdb"); }
        }

        internal CatalogEntry Copy()
        {
            return new CatalogEntry
            {
                Id = Id,
                Name = Name,
                TaxId = TaxId,
                Folder = Folder,
                DatabaseName = DatabaseName
            };
        }
    }

    internal static class CatalogService
    {
        private static string Q(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Resolves the configured catalog path and accepts it only if it is an existing .mdb file,
        /// returning the absolute path so backup and connection use the same file.
        /// </summary>
        private static string Direct(string catalog)
        {
            string path = CompanyBootstrap.CatalogPath(catalog);
            if (string.IsNullOrWhiteSpace(path) ||
                !System.IO.File.Exists(path) ||
                !System.IO.Path.GetExtension(path).Equals(".mdb", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Não foi possível localizar o ficheiro Empresas.mdb configurado no Administrador.");
            }
            return System.IO.Path.GetFullPath(path);
        }

        /// <summary>
        /// Trims every text field in place, so the caller's object is normalised as a side effect
        /// and later writes and audit entries use the trimmed values. Null fields become empty
        /// strings and then fail the length checks.
        /// </summary>
        private static void Validate(CatalogEntry value)
        {
            if (value == null) throw new ArgumentNullException("value");
            value.Name = (value.Name ?? "").Trim();
            value.TaxId = (value.TaxId ?? "").Trim();
            value.Folder = (value.Folder ?? "").Trim();
            value.DatabaseName = (value.DatabaseName ?? "").Trim();
            if (value.Name.Length == 0 || value.Name.Length > 150)
                throw new InvalidOperationException("Nome da empresa obrigatório, com máximo de 150 caracteres.");
            if (value.TaxId.Length == 0 || value.TaxId.Length > 30)
                throw new InvalidOperationException("NIF obrigatório, com máximo de 30 caracteres.");
            if (!System.IO.Directory.Exists(value.Folder))
                throw new InvalidOperationException("A pasta da base não existe.");
            // The database name must be a bare file name with no dot, since DatabaseFile appends
            // ".mdb"; for example "empresa_luanda" passes, while "empresa.mdb" or "sub\empresa" is
            // rejected.
            if (value.DatabaseName.Length == 0 || value.DatabaseName.Length > 150 ||
                System.IO.Path.GetFileName(value.DatabaseName) != value.DatabaseName ||
                value.DatabaseName.IndexOf('.') >= 0)
                throw new InvalidOperationException("Indique apenas o nome da MDB, sem extensão nem pastas. Exemplo: empresa_luanda");
            // Runs last because DatabaseFile needs a valid folder and name; only an existing MDB
            // can be registered.
            if (!System.IO.File.Exists(value.DatabaseFile))
                throw new InvalidOperationException("A base indicada não existe: " + value.DatabaseFile);
        }

        internal static DataTable Read(string catalog)
        {
            string path = Direct(catalog);
            var table = new DataTable();
            using (var c = AdminService.Open(path, "", false))
            using (var a = new System.Data.OleDb.OleDbDataAdapter(
                "SELECT ID,Empresa,NIF,BaseDadosCaminho,BaseDadosNome FROM Empresas ORDER BY Empresa,ID", c))
                a.Fill(table);
            return table;
        }

        internal static CatalogEntry FromRow(DataRow row)
        {
            return new CatalogEntry
            {
                Id = Convert.ToInt32(row["ID"]),
                Name = Convert.ToString(row["Empresa"]),
                TaxId = Convert.ToString(row["NIF"]),
                Folder = Convert.ToString(row["BaseDadosCaminho"]),
                DatabaseName = Convert.ToString(row["BaseDadosNome"])
            };
        }

        /// <summary>
        /// Reads the row inside the caller's transaction so the comparison and the following write
        /// see the same state; returns null when no row has the ID.
        /// </summary>
        private static CatalogEntry Current(System.Data.OleDb.OleDbConnection c,
            System.Data.OleDb.OleDbTransaction tx, int id)
        {
            using (var a = new System.Data.OleDb.OleDbCommand(
                "SELECT ID,Empresa,NIF,BaseDadosCaminho,BaseDadosNome FROM Empresas WHERE ID=?", c, tx))
            {
                a.Parameters.Add("id", System.Data.OleDb.OleDbType.Integer).Value = id;
                using (var r = a.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return new CatalogEntry
                    {
                        Id = Convert.ToInt32(r["ID"]),
                        Name = Convert.ToString(r["Empresa"]),
                        TaxId = Convert.ToString(r["NIF"]),
                        Folder = Convert.ToString(r["BaseDadosCaminho"]),
                        DatabaseName = Convert.ToString(r["BaseDadosNome"])
                    };
                }
            }
        }

        /// <summary>
        /// Optimistic concurrency check: every column must match the copy the user started from.
        /// Folder and database name compare ignoring case because they name Windows paths; name and
        /// tax ID must match exactly.
        /// </summary>
        private static bool Same(CatalogEntry a, CatalogEntry b)
        {
            return a != null && b != null && a.Id == b.Id &&
                string.Equals(a.Name, b.Name, StringComparison.Ordinal) &&
                string.Equals(a.TaxId, b.TaxId, StringComparison.Ordinal) &&
                string.Equals(a.Folder, b.Folder, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.DatabaseName, b.DatabaseName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The backup is taken before the write connection opens, so a failed or unverified copy
        /// aborts the change before anything is touched.
        /// </summary>
        private static string Backup(string catalog, string backupDirectory)
        {
            if (!System.IO.Directory.Exists(backupDirectory))
                throw new System.IO.DirectoryNotFoundException("Pasta de backup inexistente: " + backupDirectory);
            return AdminService.CopyVerified(catalog, backupDirectory);
        }

        private static void EnsureUniqueDatabase(System.Data.OleDb.OleDbConnection c,
            System.Data.OleDb.OleDbTransaction tx, CatalogEntry value, int exceptId)
        {
            using (var q = new System.Data.OleDb.OleDbCommand(
                "SELECT COUNT(*) FROM Empresas WHERE BaseDadosCaminho=? AND BaseDadosNome=? AND ID<>?", c, tx))
            {
                q.Parameters.Add("folder", System.Data.OleDb.OleDbType.VarWChar, 255).Value = value.Folder;
                q.Parameters.Add("name", System.Data.OleDb.OleDbType.VarWChar, 150).Value = value.DatabaseName;
                q.Parameters.Add("id", System.Data.OleDb.OleDbType.Integer).Value = exceptId;
                // Any nonzero count means another row already registers this folder and name.
                if (Convert.ToInt32(q.ExecuteScalar()) != 0)
                    throw new InvalidOperationException("Esta base já está registada no catálogo. Use Editar em vez de criar outra entrada.");
            }
        }

        internal static string Add(string catalog, CatalogEntry value, string backupDirectory)
        {
            string path = Direct(catalog);
            Validate(value);
            // Validation runs before the backup so invalid input never produces a backup file.
            string backup = Backup(path, backupDirectory);
            using (var c = AdminService.Open(path, "", true))
            using (var tx = c.BeginTransaction())
            {
                try
                {
                    // int.MinValue as the excluded ID means no existing row is skipped, so any
                    // entry already pointing at the same folder and database name blocks the
                    // insert.
                    EnsureUniqueDatabase(c, tx, value, int.MinValue);
                    object max = new System.Data.OleDb.OleDbCommand(
                        "SELECT MAX(ID) FROM Empresas", c, tx).ExecuteScalar();
                    // IDs come from MAX(ID)+1 read inside the same transaction, so an empty table
                    // (MAX is DBNull) starts at 1 and a table whose largest ID is 41 gives 42;
                    // negative maxima are clamped so the next ID is at least 1, and checked makes
                    // an ID of int.MaxValue throw instead of wrapping to a negative number.
                    value.Id = max == DBNull.Value ? 1 : checked(Math.Max(0, Convert.ToInt32(max)) + 1);
                    using (var i = new System.Data.OleDb.OleDbCommand(
                        "INSERT INTO Empresas (ID,Empresa,NIF,BaseDadosCaminho,BaseDadosNome) VALUES (?,?,?,?,?)", c, tx))
                    {
                        i.Parameters.Add("id", System.Data.OleDb.OleDbType.Integer).Value = value.Id;
                        i.Parameters.Add("company", System.Data.OleDb.OleDbType.VarWChar, 150).Value = value.Name;
                        i.Parameters.Add("nif", System.Data.OleDb.OleDbType.VarWChar, 30).Value = value.TaxId;
                        i.Parameters.Add("folder", System.Data.OleDb.OleDbType.VarWChar, 255).Value = value.Folder;
                        i.Parameters.Add("database", System.Data.OleDb.OleDbType.VarWChar, 150).Value = value.DatabaseName;
                        if (i.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível adicionar a empresa.");
                    }
                    tx.Commit();
                }
                catch
                {
                    // Rollback errors are swallowed so the original exception is the one that
                    // reaches the caller.
                    try { tx.Rollback(); }
                    catch { }
                    throw;
                }
            }
            // Audit runs only after a commit; any exception above leaves the using blocks before
            // reaching it.
            AdminService.Audit(null, "catalogo-adicionar", "id=" + value.Id + ";db=" + value.DatabaseFile);
            return "Empresa adicionada ao catálogo. Backup verificado: " + backup;
        }

        internal static string Update(string catalog, CatalogEntry original, CatalogEntry value, string backupDirectory)
        {
            string path = Direct(catalog);
            if (original == null) throw new ArgumentNullException("original");
            // The ID is forced from the original before validation so the dialog cannot redirect
            // the update to another row.
            value.Id = original.Id;
            Validate(value);
            string backup = Backup(path, backupDirectory);
            using (var c = AdminService.Open(path, "", true))
            using (var tx = c.BeginTransaction())
            {
                try
                {
                    // Current returns null when the row was deleted meanwhile, and Same is false
                    // for null, so a vanished row and a changed row both stop the update with the
                    // same reload message.
                    if (!Same(Current(c, tx, original.Id), original))
                        throw new InvalidOperationException("O registo foi alterado entretanto. Recarregue o catálogo antes de gravar.");
                    // The row's own ID is excluded so saving an entry without changing its
                    // database does not count as a duplicate.
                    EnsureUniqueDatabase(c, tx, value, original.Id);
                    using (var u = new System.Data.OleDb.OleDbCommand(
                        "UPDATE Empresas SET Empresa=?,NIF=?,BaseDadosCaminho=?,BaseDadosNome=? WHERE ID=?", c, tx))
                    {
                        u.Parameters.Add("company", System.Data.OleDb.OleDbType.VarWChar, 150).Value = value.Name;
                        u.Parameters.Add("nif", System.Data.OleDb.OleDbType.VarWChar, 30).Value = value.TaxId;
                        u.Parameters.Add("folder", System.Data.OleDb.OleDbType.VarWChar, 255).Value = value.Folder;
                        u.Parameters.Add("database", System.Data.OleDb.OleDbType.VarWChar, 150).Value = value.DatabaseName;
                        u.Parameters.Add("id", System.Data.OleDb.OleDbType.Integer).Value = original.Id;
                        if (u.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível atualizar a empresa.");
                    }
                    tx.Commit();
                }
                catch
                {
                    try { tx.Rollback(); }
                    catch { }
                    throw;
                }
            }
            AdminService.Audit(null, "catalogo-editar", "id=" + original.Id + ";db=" + value.DatabaseFile);
            return "Empresa atualizada no catálogo. Backup verificado: " + backup;
        }

        internal static string Delete(string catalog, CatalogEntry original, string backupDirectory)
        {
            string path = Direct(catalog);
            if (original == null) throw new ArgumentNullException("original");
            string backup = Backup(path, backupDirectory);
            using (var c = AdminService.Open(path, "", true))
            using (var tx = c.BeginTransaction())
            {
                try
                {
                    // Delete uses the same concurrency check as update, so a row edited by someone
                    // else since loading is never removed blindly.
                    if (!Same(Current(c, tx, original.Id), original))
                        throw new InvalidOperationException("O registo foi alterado entretanto. Recarregue o catálogo antes de eliminar.");
                    using (var d = new System.Data.OleDb.OleDbCommand("DELETE FROM Empresas WHERE ID=?", c, tx))
                    {
                        d.Parameters.Add("id", System.Data.OleDb.OleDbType.Integer).Value = original.Id;
                        if (d.ExecuteNonQuery() != 1) throw new InvalidOperationException("Não foi possível eliminar o registo.");
                    }
                    tx.Commit();
                }
                catch
                {
                    try { tx.Rollback(); }
                    catch { }
                    throw;
                }
            }
            // Only the catalog row is removed; the audit records the preserved database path and
            // the MDB file is left in place.
            AdminService.Audit(null, "catalogo-eliminar", "id=" + original.Id + ";db-preservada=" + original.DatabaseFile);
            return "Registo removido do catálogo. A MDB não foi eliminada. Backup verificado: " + backup;
        }
    }

    internal sealed class CatalogForm : Form
    {
        private readonly string catalog;
        private bool dark;
        private bool busy;
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        private readonly Label status = new Label { Dock = DockStyle.Fill };

        internal CatalogForm(string value, bool isDark)
        {
            catalog = value;
            dark = isDark;
            Text = "Zenvitor | Catálogo de empresas";
            Size = new System.Drawing.Size(1100, 650);
            MinimumSize = new System.Drawing.Size(850, 520);
            StartPosition = FormStartPosition.CenterParent;
            Font = new System.Drawing.Font("Segoe UI", 10f);
            using (var s = System.Reflection.Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("ZenvitorAdmin.ico"))
                Icon = new System.Drawing.Icon(s);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 4 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            Controls.Add(root);
            root.Controls.Add(new Label
            {
                Text = "Catálogo de empresas\r\nPode adicionar, editar ou remover registos sem login. Cada alteração exige confirmação e backup verificado. Eliminar remove apenas a entrada; nunca apaga a MDB.",
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font(Font.FontFamily, 13f, System.Drawing.FontStyle.Bold)
            });
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            buttons.Controls.Add(Button("Adicionar", Add));
            buttons.Controls.Add(Button("Editar", Edit));
            buttons.Controls.Add(Button("Eliminar", Delete));
            buttons.Controls.Add(Button("Atualizar", RefreshCatalog));
            buttons.Controls.Add(Button("Light / Dark", () => { dark = !dark; Palette(); }));
            buttons.Controls.Add(Button("Fechar", Close));
            root.Controls.Add(buttons);
            root.Controls.Add(grid);
            root.Controls.Add(status);
            // Loading waits until the form is shown so the dialog can use the form as owner.
            Shown += async delegate { await LoadAsync(); };
            Palette();
        }

        private Button Button(string text, Action action)
        {
            var b = new Button { Text = text, AutoSize = true, Height = 34, FlatStyle = FlatStyle.Flat };
            b.Click += delegate { action(); };
            return b;
        }

        /// <summary>
        /// Throws when no row is selected; callers catch this and show the message.
        /// </summary>
        private CatalogEntry Selected()
        {
            var row = grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as DataRowView;
            if (row == null) throw new InvalidOperationException("Selecione uma empresa no catálogo.");
            // A fresh entry is built from the grid row, which keeps the values loaded from the
            // catalog for the concurrency check.
            return CatalogService.FromRow(row.Row);
        }

        private string BackupFolder()
        {
            using (var d = new FolderBrowserDialog
            {
                Description = "Escolha a pasta para o backup verificado obrigatório do catálogo"
            }) return d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
        }

        /// <summary>
        /// Guarded by busy so a refresh cannot overlap a load or a change; the form stays disabled
        /// until the read on the worker thread finishes.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAsync()
        {
            if (busy) return;
            busy = true;
            Enabled = false;
            try
            {
                // The read runs off the UI thread, but the DataTable is assigned back on it after
                // the await.
                grid.DataSource = await System.Threading.Tasks.Task.Run(() => CatalogService.Read(catalog));
                status.Text = "Catálogo carregado. Alterações nesta janela não exigem login.";
            }
            catch (Exception x)
            {
                status.Text = x.Message;
                MessageBox.Show(this, x.Message, "Zenvitor | Catálogo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { busy = false; Enabled = true; Palette(); }
        }

        private async void RefreshCatalog() { await LoadAsync(); }

        /// <summary>
        /// Order is dialog, backup folder, then confirmation; cancelling any step returns without
        /// touching the catalog.
        /// </summary>
        private async void Add()
        {
            using (var d = new CatalogEntryDialog(null, dark))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string backup = BackupFolder();
                if (backup == null) return;
                if (MessageBox.Show(this, "Adicionar a empresa ao catálogo?", "Zenvitor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                    != DialogResult.Yes) return;
                await Mutate(() => CatalogService.Add(catalog, d.Value, backup));
            }
        }

        private async void Edit()
        {
            try
            {
                var original = Selected();
                using (var d = new CatalogEntryDialog(original, dark))
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    string backup = BackupFolder();
                    if (backup == null) return;
                    if (MessageBox.Show(this, "Atualizar esta empresa no catálogo?", "Zenvitor",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                        != DialogResult.Yes) return;
                    await Mutate(() => CatalogService.Update(catalog, original, d.Value, backup));
                }
            }
            catch (Exception x) { MessageBox.Show(this, x.Message, "Zenvitor | Catálogo"); }
        }

        /// <summary>
        /// Confirmation comes before choosing the backup folder here, and shows the MDB path that
        /// will be kept.
        /// </summary>
        private async void Delete()
        {
            try
            {
                var original = Selected();
                if (MessageBox.Show(this, "Remover do catálogo:\r\n" + original.Name +
                    "\r\n\r\nA MDB será preservada em:\r\n" + original.DatabaseFile + "\r\n\r\nContinuar?",
                    "Zenvitor | Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                string backup = BackupFolder();
                if (backup == null) return;
                await Mutate(() => CatalogService.Delete(catalog, original, backup));
            }
            catch (Exception x) { MessageBox.Show(this, x.Message, "Zenvitor | Catálogo"); }
        }

        /// <summary>
        /// Runs one catalog change on a worker thread with the form disabled; a second call while
        /// busy is ignored. Errors are shown, not rethrown, since callers are async void.
        /// </summary>
        private async System.Threading.Tasks.Task Mutate(Func<string> action)
        {
            if (busy) return;
            busy = true;
            Enabled = false;
            UseWaitCursor = true;
            try
            {
                string result = await System.Threading.Tasks.Task.Run(action);
                // LoadAsync returns at once while busy is set, so the flag must be cleared here or
                // the grid would not reload after a successful change.
                busy = false;
                await LoadAsync();
                MessageBox.Show(this, result, "Zenvitor | Catálogo");
            }
            catch (Exception x)
            {
                MessageBox.Show(this, x.Message, "Zenvitor | Catálogo", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally { busy = false; Enabled = true; UseWaitCursor = false; }
        }

        private void Palette()
        {
            ZenvitorThemePalette p = ZenvitorThemePalette.For(dark);
            MainForm.ApplyPalette(this, p);
            grid.BackgroundColor = p.Surface;
            grid.EnableHeadersVisualStyles = false;
            grid.GridColor = p.Border;
            grid.DefaultCellStyle.BackColor = p.Surface;
            grid.DefaultCellStyle.ForeColor = p.Text;
            grid.DefaultCellStyle.SelectionBackColor = p.Accent;
            grid.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.White;
            grid.ColumnHeadersDefaultCellStyle.BackColor = p.SurfaceAlternative;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = p.Text;
        }
    }

    // Shorter repeat of CatalogEntryDialog.cs, kept out of the build (see README).
#if CATALOG_ENTRY_DIALOG_REPEAT
    internal sealed class CatalogEntryDialog : Form
    {
        private readonly CatalogEntry original;
        /// <summary>
        /// Splits the chosen path into folder and name without extension; Validate later trims them
        /// and checks that the file exists.
        /// </summary>
        internal CatalogEntry Value
        {
            get
            {
                return new CatalogEntry
                {
                    Id = original == null ? 0 : original.Id,
                    Name = name.Text,
                    TaxId = nif.Text,
                    Folder = System.IO.Path.GetDirectoryName(database.Text),
                    DatabaseName = System.IO.Path.GetFileNameWithoutExtension(database.Text)
                };
            }
        }
        private readonly TextBox name = new TextBox();
        private readonly TextBox nif = new TextBox();
        private readonly TextBox database = new TextBox();

        internal CatalogEntryDialog(CatalogEntry value, bool dark)
        {
            // A copy is kept so the Id stays tied to the entry that opened the dialog.
            original = value == null ? null : value.Copy();
            Text = value == null ? "Zenvitor | Adicionar empresa" : "Zenvitor | Editar empresa";
            ClientSize = new System.Drawing.Size(620, 310);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new System.Drawing.Font("Segoe UI", 10f);
            if (value != null)
            {
                name.Text = value.Name;
                nif.Text = value.TaxId;
                database.Text = value.DatabaseFile;
            }
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 5 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);
            root.Controls.Add(new Label { Text = "Nome da empresa", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
            root.Controls.Add(name, 1, 0);
            root.Controls.Add(new Label { Text = "NIF", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 1);
            root.Controls.Add(nif, 1, 1);
            root.Controls.Add(new Label { Text = "Base MDB existente", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 2);
            var chooser = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            chooser.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            chooser.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
            chooser.Controls.Add(database, 0, 0);
            var browse = new Button { Text = "Escolher…", Dock = DockStyle.Fill };
            browse.Click += delegate
            {
                using (var d = new OpenFileDialog { Filter = "Base Access|*.mdb", Title = "Selecionar a base da empresa" })
                    if (d.ShowDialog(this) == DialogResult.OK) database.Text = d.FileName;
            };
            chooser.Controls.Add(browse, 1, 0);
            root.Controls.Add(chooser, 1, 2);
            var note = new Label
            {
                Text = "A empresa é apenas registada no catálogo. O ficheiro deve existir e nunca é copiado, alterado ou apagado por esta janela.",
                Dock = DockStyle.Fill,
                AutoSize = false
            };
            root.Controls.Add(note, 0, 3);
            root.SetColumnSpan(note, 2);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var ok = new Button { Text = "Guardar", DialogResult = DialogResult.OK, Width = 130, Height = 34 };
            actions.Controls.Add(ok);
            actions.Controls.Add(new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 120, Height = 34 });
            root.Controls.Add(actions, 0, 4);
            root.SetColumnSpan(actions, 2);
            AcceptButton = ok;
            CancelButton = actions.Controls[1] as Button;
            MainForm.ApplyPalette(this, ZenvitorThemePalette.For(dark));
        }
    }
#endif
}
