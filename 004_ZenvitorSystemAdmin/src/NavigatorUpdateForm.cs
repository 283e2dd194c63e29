/*
 * Compares the company's NAVEGADOR with a template database and applies the ticked entries
 * through NavigatorUpdateService. Rows that cannot be applied show their reason and stay unticked.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// The grid is rebuilt from plan.Rows in the same order, so grid row i and plan.Rows[i]
    /// describe the same key.
    /// </summary>
    internal sealed class NavigatorUpdateForm : Form
    {
        private readonly AdminSession session;
        private readonly string model;
        private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button apply = new Button { Text = "Aplicar selecionados", Width = 180, Height = 38, FlatStyle = FlatStyle.Flat, Enabled = false };
        /// <summary>
        /// This stays null until the first comparison succeeds. Shown uses that to compare only
        /// once.
        /// </summary>
        private NavigatorPlan plan;

        internal NavigatorUpdateForm(AdminSession session, string model, bool dark)
        {
            this.session = session;
            this.model = model;
            Text = "Zenvitor | Atualizar navegador";
            Font = new Font("Segoe UI", 10F);
            Size = new Size(1040, 720);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;
            var footer = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 60, ColumnCount = 2, Padding = new Padding(12, 10, 12, 10) };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            footer.Controls.Add(status, 0, 0);
            footer.Controls.Add(apply, 1, 0);
            Controls.Add(grid);
            Controls.Add(footer);
            apply.Click += async delegate { await ApplyAsync(); };
            // If a caller already awaited CompareAsync before showing the form, no second
            // comparison runs.
            Shown += async delegate { if (plan == null) await CompareAsync(); };
            MainForm.ApplyPalette(this, ZenvitorThemePalette.For(dark));
            grid.BackgroundColor = ZenvitorThemePalette.For(dark).Surface;
        }

        internal async Task CompareAsync()
        {
            status.Text = "A comparar com " + model + "…";
            try
            {
                // The comparison runs on a worker thread so the window stays responsive. The
                // result is assigned back on the UI thread after the await.
                plan = await Task.Run(() => NavigatorUpdateService.Compare(session, model, ""));
                var table = new DataTable();
                table.Columns.Add("Selected", typeof(bool));
                foreach (string column in new[] { "Key", "Code", "Action", "Fields", "Reason" }) table.Columns.Add(column);
                // Changed fields are joined for display. For example, {"NOME","PAI"} shows as
                // "NOME, PAI".
                foreach (NavigatorDifference row in plan.Rows)
                    table.Rows.Add(false, row.Key, row.Code, row.Action, string.Join(", ", row.ChangedFields), row.BlockedReason);
                grid.DataSource = table;
                // Only the tick box is editable. Every other column is read-only.
                foreach (DataGridViewColumn column in grid.Columns) column.ReadOnly = column.Name != "Selected";
                // This relies on the row order matching plan.Rows. Rows that are unchanged,
                // blocked or absent from the template keep their tick box locked.
                for (int i = 0; i < plan.Rows.Count; i++) grid.Rows[i].Cells["Selected"].ReadOnly = !plan.Rows[i].CanSelect;
                // The counts are by Action text, so blocked rows are counted too.
                status.Text = plan.Rows.Count(r => r.Action == "Adicionar") + " a adicionar, " + plan.Rows.Count(r => r.Action == "Substituir") + " a substituir.";
                // Apply stays disabled when nothing can be ticked.
                apply.Enabled = plan.Rows.Any(r => r.CanSelect);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is System.IO.IOException || ex is System.Data.OleDb.OleDbException)
            {
                // Only these four exception types become status text. Any other exception leaves
                // CompareAsync.
                status.Text = ex.Message;
            }
        }

        private async Task ApplyAsync()
        {
            // EndEdit commits a tick box that is still being edited. Without it, the last click
            // might not be in Value yet.
            grid.EndEdit();
            // true.Equals also treats null or DBNull cells as unticked.
            var keys = grid.Rows.Cast<DataGridViewRow>().Where(r => true.Equals(r.Cells["Selected"].Value)).Select(r => Convert.ToString(r.Cells["Key"].Value)).ToList();
            if (keys.Count == 0) { status.Text = "Selecione entradas para adicionar ou substituir."; return; }
            using (var folder = new FolderBrowserDialog { Description = "Pasta para a cópia de segurança" })
            {
                // Cancelling the folder dialog returns without applying and leaves the button
                // enabled.
                if (folder.ShowDialog(this) != DialogResult.OK) return;
                // The button is re-enabled only by the next CompareAsync, and only if something is
                // still selectable.
                apply.Enabled = false;
                try
                {
                    // The keys are applied against the plan from the last comparison, with the
                    // chosen folder for the backup.
                    NavigatorUpdateResult result = await Task.Run(() => NavigatorUpdateService.Apply(session, plan, keys, folder.SelectedPath, ""));
                    MessageBox.Show(this, result.Message, "Zenvitor | Navegador", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Zenvitor | Navegador", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                // The comparison runs again after success or failure, so the grid shows the
                // database as it is now.
                await CompareAsync();
            }
        }
    }
}
