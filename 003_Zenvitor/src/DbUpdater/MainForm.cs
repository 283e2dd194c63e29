/*
 * The updater window: the catalog's companies (or a single database) on top, the differences of
 * the selected one below, with Comparar and Aplicar aprovadas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.Interop.UI;

namespace Zenvitor.DbUpdater
{
    /// <summary>
    /// The constructor builds a button bar, two read-only grids and a status label, then loads the
    /// targets once the window is shown. LoadTargets fills the targets list from a single database
    /// path or from the catalog through DatabaseService.Companies. Bind projects that list into the
    /// upper grid and refreshes the lower one from the selected row. Comparar and Aplicar aprovadas
    /// both call DatabaseService.Apply on the selected target, the first as a dry run, and then
    /// rebind to show the new status.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// When database is not blank, that one file replaces the catalog; companies goes to
        /// Companies as either a file path or a DSN.
        /// </summary>
        private readonly string appRoot, model, companies, database;
        private readonly DataGridView targetsGrid = new DataGridView(), differencesGrid = new DataGridView();
        private readonly Label status = new Label();
        /// <summary>
        /// The upper grid's rows follow this list's order, and Selected relies on that to map a row
        /// index back to a target.
        /// </summary>
        private List<DatabaseTarget> targets = new List<DatabaseTarget>();

        internal MainForm(string appRoot, string model, string companies, string database, bool isDark)
        {
            this.appRoot = appRoot; this.model = model; this.companies = companies; this.database = database;
            var palette = ZenvitorThemePalette.For(isDark);
            Text = "Zenvitor | Atualizacao de bases de dados";
            Size = new Size(1280, 860); BackColor = palette.Background; ForeColor = palette.Text;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8), BackColor = palette.Surface };
            buttons.Controls.Add(Button("Carregar empresas", (s, e) => LoadTargets(), palette));
            buttons.Controls.Add(Button("Comparar", (s, e) => CompareSelected(), palette));
            buttons.Controls.Add(Button("Aplicar aprovadas", (s, e) => ApplySelected(), palette));
            foreach (var grid in new[] { targetsGrid, differencesGrid })
            {
                grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.BackgroundColor = palette.Surface; grid.DefaultCellStyle.BackColor = palette.Surface; grid.DefaultCellStyle.ForeColor = palette.Text;
            }
            targetsGrid.Dock = DockStyle.Top; targetsGrid.Height = 300;
            targetsGrid.SelectionChanged += (s, e) => ShowDifferences();
            differencesGrid.Dock = DockStyle.Fill;
            // The label warns when the model file fails the hash pin, but the window still works
            // with that model.
            status.Dock = DockStyle.Bottom; status.Height = 28; status.Text = "Modelo: " + model + (DatabaseService.ApprovedModel(model) ? "" : " (não corresponde ao modelo oficial validado)");
            // The Fill grid is added first, so docking gives it whatever space the bottom label,
            // the button bar and the upper grid leave.
            Controls.Add(differencesGrid); Controls.Add(targetsGrid); Controls.Add(buttons); Controls.Add(status);
            // Loading waits until the window is shown, so a slow catalog read or comparison does
            // not keep the window from appearing.
            Shown += (s, e) => LoadTargets();
        }

        private static Button Button(string text, EventHandler click, ZenvitorThemePalette palette)
        {
            var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = palette.Accent, ForeColor = Color.White };
            button.Click += click; return button;
        }

        /// <summary>Fills the window with one example company and its differences, for --render.</summary>
        internal void AddPreviewData()
        {
            var preview = new DatabaseTarget { Company = "Empresa de demonstração", Path = Path.Combine(appRoot, "empresa.mdb") };
            preview.Differences.Add(new Difference { Table = "FACTURAS", Column = "OBS", Current = "130 (50)", Model = "130 (255)", Action = "WidenText", Detail = "Alargar texto de 50 para 255." });
            preview.Differences.Add(new Difference { Table = "KDS_CONFIG", Current = "(em falta)", Model = "Tabela", Action = "Rever", Detail = "Tabela em falta; criação exige revisão." });
            preview.Pending = 1; preview.Review = 1; preview.Status = "1 aprovadas, 1 para rever";
            targets = new List<DatabaseTarget> { preview };
            Bind();
        }

        private void LoadTargets()
        {
            try
            {
                var service = new DatabaseService(model);
                // A single database is compared through a dry-run Apply, which writes nothing;
                // every database is opened with an empty password.
                if (!String.IsNullOrWhiteSpace(database)) { var target = new DatabaseTarget { Company = Path.GetFileNameWithoutExtension(database), Path = database }; service.Apply(target, "", true); targets = new List<DatabaseTarget> { target }; }
                else targets = service.Companies(companies, appRoot, "");
                Bind();
                status.Text = targets.Count + " bases; modelo " + model;
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        private void Bind()
        {
            // The grid binds to a new projection each time, so a change to a target shows only
            // after Bind runs again.
            targetsGrid.DataSource = targets.Select(t => new { t.Company, t.Path, t.Status, t.Pending, t.Review, t.Backup, t.Log }).ToList();
            ShowDifferences();
        }

        /// <summary>
        /// Null when no row is current or when the row index falls past the end of the list.
        /// </summary>
        private DatabaseTarget Selected => targetsGrid.CurrentRow == null || targetsGrid.CurrentRow.Index >= targets.Count ? null : targets[targetsGrid.CurrentRow.Index];

        /// <summary>
        /// Binding a copy of the differences keeps the grid off the target's own list.
        /// </summary>
        private void ShowDifferences() { var target = Selected; differencesGrid.DataSource = target == null ? null : target.Differences.ToList(); }

        private void CompareSelected()
        {
            var target = Selected; if (target == null) return;
            // A failed comparison puts its message in the target's status row instead of a dialog.
            try { new DatabaseService(model).Apply(target, "", true); Bind(); }
            catch (Exception ex) { target.Status = ex.Message; Bind(); }
        }

        private void ApplySelected()
        {
            var target = Selected; if (target == null) return;
            // The second button, No, is the default, so pressing Enter cancels; any answer but Yes
            // returns without touching the database.
            if (MessageBox.Show(this, "Base: " + target.Path + "\r\n\r\nFeche o ERP e os POS. Aplicar as migrações aprovadas com backup automático?", "Zenvitor | Confirmar atualização", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try { new DatabaseService(model).Apply(target, "", false); }
            catch (Exception ex) { target.Status = ex.Message; }
            // Bind runs after both success and failure, so the new status, backup and log columns
            // always show.
            Bind();
        }
    }
}
