/*
 * A WinForms dialog lists the installed products found under an ERP root folder, matches each one
 * with a package from the online catalog, and lets the user download or install the ticked
 * updates. Each button and the initial check on Shown go through Run, which allows one operation
 * at a time. Run holds that operation's CancellationTokenSource in a shared field, so the buttons,
 * the close button and FormClosing all know whether work is in progress. The grid is rebuilt from
 * the products list each time, and each row's Tag points back to its product so that selection and
 * detail can read it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    internal sealed class ProductUpdatesForm : Form
    {
        private readonly string erpRoot;
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill, RowHeadersVisible = false, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        private readonly TextBox detail = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        private readonly CheckBox preview = new CheckBox { Text = "Incluir versões em homologação", Dock = DockStyle.Fill };
        private readonly Button check = new Button { Text = "Verificar", AutoSize = true };
        private readonly Button download = new Button { Text = "Descarregar seleção", AutoSize = true };
        private readonly Button install = new Button { Text = "Instalar seleção", AutoSize = true };
        private readonly Button cancel = new Button { Text = "Fechar", AutoSize = true };
        /// <summary>
        /// Non-null only while Run is awaiting an action. EnableActions, the close button and
        /// FormClosing all test it to tell busy from idle.
        /// </summary>
        private CancellationTokenSource operation;
        /// <summary>
        /// Replaced wholesale by CheckAsync. FillGrid rebuilds every row from this list, so ticks
        /// the user made are lost on each refill.
        /// </summary>
        private List<InstalledProduct> products = new List<InstalledProduct>();

        internal ProductUpdatesForm(string root, bool dark)
        {
            erpRoot = root;
            Text = "Zenvitor | Atualização de produtos"; StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10F); Size = new Size(1010, 640); MinimumSize = new Size(760, 480);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(15) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 98));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            var title = new Label { Text = "Produtos instalados", Font = new Font(Font.FontFamily, 18F, FontStyle.Bold), Dock = DockStyle.Fill };
            layout.Controls.Add(title, 0, 0);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false };
            foreach (var button in new[] { check, download, install, cancel }) { button.Height = 34; button.FlatStyle = FlatStyle.Flat; actions.Controls.Add(button); }
            layout.Controls.Add(actions, 0, 1); layout.Controls.Add(preview, 0, 2);
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Instalar", FillWeight = 35, MinimumWidth = 64 });
            AddColumn("Produto", 148); AddColumn("Instalada", 66); AddColumn("Disponível", 66); AddColumn("Estado", 148);
            layout.Controls.Add(grid, 0, 3); layout.Controls.Add(detail, 0, 4); layout.Controls.Add(status, 0, 5);
            Controls.Add(layout);
            var palette = ZenvitorThemePalette.For(dark);
            BackColor = palette.Background; ForeColor = palette.Text; grid.BackgroundColor = palette.Surface;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = palette.Surface;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = palette.Text;
            grid.DefaultCellStyle.BackColor = palette.Surface;
            grid.DefaultCellStyle.ForeColor = palette.Text;
            grid.DefaultCellStyle.SelectionBackColor = palette.Accent;
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            detail.BackColor = palette.Surface;
            detail.ForeColor = palette.Text;
            install.BackColor = palette.Accent; install.ForeColor = Color.White;
            // All three buttons share Run, so a second click while a check or download is running
            // returns at once without doing anything.
            check.Click += async (s, e) => await Run(CheckAsync);
            download.Click += async (s, e) => await Run(token => DownloadSelectionAsync(false, token));
            install.Click += async (s, e) => await Run(token => DownloadSelectionAsync(true, token));
            // While busy this button cancels the running token instead of closing the form, and
            // EnableActions relabels it to match.
            cancel.Click += (s, e) => { if (operation == null) Close(); else operation.Cancel(); };
            preview.CheckedChanged += (s, e) => FillGrid();
            // Commits a checkbox click straight away, so CellValueChanged fires now rather than
            // when the cell loses focus, and the download and install buttons enable at once.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += (s, e) => EnableActions();
            grid.SelectionChanged += (s, e) => ShowDetail();
            // Closing is refused while an operation runs and the token is cancelled instead. The
            // Retry result lets DownloadSelectionAsync close the form even though Run has not yet
            // cleared the operation.
            FormClosing += (s, e) => { if (operation != null && DialogResult != DialogResult.Retry) { operation.Cancel(); e.Cancel = true; } };
            Shown += async (s, e) => await Run(CheckAsync);
            EnableActions();
        }

        private void AddColumn(string title, float weight) => grid.Columns.Add(
            new DataGridViewTextBoxColumn { HeaderText = title, FillWeight = weight, ReadOnly = true });

        private async Task CheckAsync(CancellationToken token)
        {
            status.Text = "A identificar instalações e versões…";
            // Detection runs on the thread pool. The token only stops the task if it has not
            // started yet.
            products = await Task.Run(() => ProductUpdates.Detect(erpRoot), token);
            // Shows the installed list before the slower catalog request finishes.
            FillGrid();
            status.Text = "A consultar o catálogo Zenvitor…";
            var catalog = await ProductUpdates.FetchAsync(token);
            foreach (var product in products)
            {
                ProductPackage package;
                // Products with no slug, or whose slug is not in the catalog, keep whatever
                // Package they already had.
                if (product.Slug != null && catalog.TryGetValue(product.Slug, out package)) product.Package = package;
            }
            FillGrid();
            status.Text = products.Count + " produtos e componentes detectados.";
        }

        private void FillGrid()
        {
            grid.Rows.Clear();
            foreach (var product in products)
            {
                var availability = product.Availability(preview.Checked);
                // The tick column starts checked only for rows whose availability is exactly
                // "Disponível" under the current preview setting.
                var index = grid.Rows.Add(availability == "Disponível", product.Name,
                    product.VersionText ?? "—", product.Package?.version ?? "—", availability);
                grid.Rows[index].Tag = product;
                // Rows that are not available cannot be ticked.
                grid.Rows[index].Cells[0].ReadOnly = availability != "Disponível";
                grid.Rows[index].Cells[1].ToolTipText = product.Directory;
                grid.Rows[index].Cells[4].ToolTipText = availability;
            }
            ShowDetail();
            EnableActions();
        }

        private void ShowDetail()
        {
            // Reads the product from the row Tag that FillGrid set. With no current row the detail
            // box is cleared.
            var item = grid.CurrentRow?.Tag as InstalledProduct;
            detail.Text = item == null ? "" : (item.Directory ?? "Pasta por confirmar") + Environment.NewLine +
                item.Availability(preview.Checked) + Environment.NewLine + item.Package?.notes;
        }

        /// <summary>
        /// Equals on the boxed cell value treats unset (null) cells as unticked. Availability is
        /// checked again because toggling preview may have changed it since the tick was made.
        /// </summary>
        private List<InstalledProduct> Selection() => grid.Rows.Cast<DataGridViewRow>()
            .Where(r => Equals(r.Cells[0].Value, true))
            .Select(r => r.Tag as InstalledProduct)
            .Where(p => p?.Availability(preview.Checked) == "Disponível").ToList();

        private void EnableActions()
        {
            var idle = operation == null;
            preview.Enabled = grid.Enabled = check.Enabled = idle;
            // Both actions need an idle form and at least one valid ticked row.
            download.Enabled = install.Enabled = idle && Selection().Count > 0;
            cancel.Text = idle ? "Fechar" : "Cancelar operação";
        }

        private async Task Run(Func<CancellationToken, Task> action)
        {
            // Prevents overlapping operations.
            if (operation != null) return;
            operation = new CancellationTokenSource(); EnableActions();
            // Cancellation, including a timeout surfacing as OperationCanceledException, only
            // updates the status. Other errors are also shown in a warning box. The finally step
            // skips EnableActions when the form has already been disposed by an install that
            // closed it.
            try { await action(operation.Token); }
            catch (OperationCanceledException) { status.Text = "Operação cancelada ou tempo de espera excedido."; }
            catch (Exception ex) { status.Text = ex.Message; MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { operation.Dispose(); operation = null; if (!IsDisposed) EnableActions(); }
        }

        private async Task DownloadSelectionAsync(bool apply, CancellationToken token)
        {
            // Returns quietly on an empty selection, so nothing is confirmed or downloaded.
            var selected = Selection(); if (selected.Count == 0) return;
            if (apply)
            {
                var names = string.Join(Environment.NewLine, selected.Select(p =>
                    p.Name + " " + p.Package.version + (p.Package.channel == "homologacao" ? " (homologação)" : "")));
                // The second button (No) is the default, so pressing Enter does not start
                // installation.
                if (MessageBox.Show(this, names + Environment.NewLine + Environment.NewLine +
                    "O Administrador vai fechar e abrir os instaladores em sequência. O Windows pode pedir autorização. Continuar?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            // Progress posts back on the UI thread it was created on. The IsDisposed check stops
            // updates after the form has closed.
            var progress = new Progress<string>(text => { if (!IsDisposed) status.Text = text; });
            // Downloads one package per slug, sequentially. For example, three ticked rows sharing
            // a package slug produce one download.
            foreach (var product in selected.GroupBy(p => p.Package.slug).Select(g => g.First()))
            {
                status.Text = "A verificar o instalador de " + product.Name + "…";
                await Task.Run(() => ProductUpdates.DownloadAsync(product.Package, progress, token), token);
            }
            status.Text = "Instaladores descarregados e verificados.";
            if (apply)
            {
                token.ThrowIfCancellationRequested();
                // StartBatch receives the full, un-deduplicated selection and this executable's
                // path.
                ProductUpdates.StartBatch(selected, Application.ExecutablePath);
                // Retry lets FormClosing pass while operation is still set, and it tells the
                // caller an install batch was started.
                DialogResult = DialogResult.Retry;
                Close();
            }
        }
    }
}
