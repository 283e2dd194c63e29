/*
 * Collects a company's name, tax number and Access database path for the catalogue, either blank
 * for a new company or pre-filled from an existing entry. The constructor builds the whole form in
 * code: a coloured header, a scrollable bordered card holding the fields, and a footer with the
 * catalogue ID and the action buttons. Nothing is returned until Save validates all three fields.
 * Save then splits the database path into folder and file name, exposes the result through Value,
 * and closes the form with OK. Cancel closes it without setting Value.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    internal sealed class CatalogEntryDialog : Form
    {
        /// <summary>
        /// Copy of the entry being edited, or null when adding. Save reads its Id so an edited
        /// entry keeps its catalogue ID, and the footer shows that ID.
        /// </summary>
        private readonly CatalogEntry original;
        /// <summary>
        /// Stays null unless Save succeeds, so callers should read it only after a DialogResult of
        /// OK.
        /// </summary>
        internal CatalogEntry Value { get; private set; }
        private readonly TextBox name = new TextBox(), nif = new TextBox(), database = new TextBox();
        private readonly ErrorProvider errors = new ErrorProvider();
        private readonly ToolTip tips = new ToolTip();
        internal CatalogEntryDialog(CatalogEntry value, bool dark)
        {
            // The edit/add decision is taken from the argument, and the fields are filled from it,
            // but only this copy is kept afterwards.
            original = value == null ? null : value.Copy();
            var p = ZenvitorThemePalette.For(dark);
            var isEdit = value != null;
            var title = isEdit ? "Editar empresa" : "Adicionar empresa";
            Text = "Zenvitor | " + title; AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10);
            ClientSize = new Size(940, 560); MinimumSize = new Size(780, 560); StartPosition = FormStartPosition.CenterParent; MinimizeBox = false;
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenvitorAdmin.ico")) Icon = new Icon(s);
            // The ErrorProvider and ToolTip are components rather than child controls, so they are
            // disposed explicitly when the form itself is disposed.
            errors.ContainerControl = this; errors.BlinkStyle = ErrorBlinkStyle.NeverBlink; Disposed += (s, e) => { errors.Dispose(); tips.Dispose(); };
            if (value != null) { name.Text = value.Name; nif.Text = value.TaxId; database.Text = value.DatabaseFile; }
            // Three rows: a fixed 98 px header, a content area that takes the remaining height,
            // and a fixed 70 px footer.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty }; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 98)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); Controls.Add(root);
            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(26, 12, 26, 8), Margin = Padding.Empty }; header.RowStyles.Add(new RowStyle(SizeType.Absolute, 20)); header.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            header.Controls.Add(new Label { Text = "ZENVITOR  /  CATÁLOGO DE EMPRESAS", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 9, FontStyle.Bold) }, 0, 0);
            header.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 20, FontStyle.Bold), AutoEllipsis = true }, 0, 1);
            header.Controls.Add(new Label { Text = "Identifique a empresa e ligue o respetivo ficheiro de base de dados.", Dock = DockStyle.Fill }, 0, 2);
            root.Controls.Add(header, 0, 0);
            // Content scrolls when the window is too short for the 340 px card. The card draws its
            // own one-pixel border in the palette's border colour, inset by one pixel so the right
            // and bottom edges stay visible.
            var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(22, 18, 22, 12), Margin = Padding.Empty }; var card = new Panel { Dock = DockStyle.Top, Height = 340, Padding = new Padding(22, 18, 22, 18) }; card.Paint += (s, e) => { using (var pen = new Pen(p.Border)) e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); }; content.Controls.Add(card); root.Controls.Add(content, 0, 1);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Margin = Padding.Empty }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row heights by index: 0 identity fields (72), 1 empty spacer (14), 2 file label
            // (24), 3 path box and browse button (68), 4 helper text (40), 5 notice (64). The last
            // row, added next, absorbs any leftover height.
            foreach (var height in new[] { 72, 14, 24, 68, 40, 64 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.Controls.Add(layout);
            var identity = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty }; identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70)); identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30)); identity.RowStyles.Add(new RowStyle(SizeType.Absolute, 26)); identity.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            identity.Controls.Add(new Label { Text = "Nome da empresa", Dock = DockStyle.Fill }, 0, 0); identity.Controls.Add(new Label { Text = "NIF", Dock = DockStyle.Fill }, 1, 0);
            // Length limits apply to typing and pasting in these boxes; Save only checks that each
            // value is not blank.
            name.Name = "CompanyName"; name.AccessibleName = "Nome da empresa"; name.MaxLength = 150; nif.Name = "TaxId"; nif.AccessibleName = "NIF da empresa"; nif.MaxLength = 30;
            foreach (var box in new[] { name, nif }) { box.Dock = DockStyle.Fill; box.AutoSize = false; box.BorderStyle = BorderStyle.FixedSingle; box.Margin = new Padding(0, 0, 20, 8); }
            identity.Controls.Add(name, 0, 1); identity.Controls.Add(nif, 1, 1);
            layout.Controls.Add(identity, 0, 0);
            layout.Controls.Add(new Label { Text = "Ficheiro da base de dados", Dock = DockStyle.Fill }, 0, 2);
            var file = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 0, 20, 0) }; file.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); file.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136)); file.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Multiline with word wrap lets long network paths show in full over several lines
            // instead of scrolling sideways.
            database.Name = "DatabasePath"; database.AccessibleName = "Caminho completo da base MDB"; database.Dock = DockStyle.Fill; database.Multiline = true; database.WordWrap = true; database.ScrollBars = ScrollBars.Vertical; database.BorderStyle = BorderStyle.FixedSingle; database.Margin = Padding.Empty;
            // Keeps the tooltip showing the current full path. The call after this sets it for the
            // pre-filled path, since TextChanged is not raised for text assigned before the
            // handler is attached.
            database.TextChanged += (s, e) => tips.SetToolTip(database, database.Text);
            tips.SetToolTip(database, database.Text);
            file.Controls.Add(database, 0, 0);
            var btnDatabase = new Button { Name = "BrowseDatabase", Text = "Procurar…", Dock = DockStyle.Top, Height = 38, FlatStyle = FlatStyle.Flat, Margin = new Padding(12, 0, 0, 0) };
            // CheckFileExists stops the picker from returning a missing file. If the picker is
            // cancelled, the typed path is left as it was.
            btnDatabase.Click += delegate { using (var dialog = new OpenFileDialog { Filter = "Base Access (*.mdb)|*.mdb", Title = "Selecionar a base da empresa", CheckFileExists = true }) if (dialog.ShowDialog(this) == DialogResult.OK) database.Text = dialog.FileName; };
            file.Controls.Add(btnDatabase, 1, 0);
            layout.Controls.Add(file, 0, 3);
            var helper = new Label { Text = "Indique o caminho completo ou procure o ficheiro MDB existente. Pode colar caminhos de rede.", Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0), Font = new Font(Font.FontFamily, 9) };
            layout.Controls.Add(helper, 0, 4);
            var notice = new Label { Text = "Ligação ao catálogo\r\nA empresa é registada com o nome, o NIF e a ligação à base. Os dados do ficheiro são preservados.", Dock = DockStyle.Fill, Padding = new Padding(12, 9, 12, 6), Font = new Font(Font.FontFamily, 9) }; layout.Controls.Add(notice, 0, 5);
            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(24, 12, 24, 12), Margin = Padding.Empty }; footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 282));
            footer.Controls.Add(new Label { Text = original == null ? "Nova entrada no catálogo" : "ID do catálogo: " + original.Id, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            // Save has no DialogResult of its own, so a failed validation leaves the dialog open.
            // Cancel's DialogResult closes the modal form directly.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty }; var save = new Button { Name = "SaveCompany", Text = "Guardar empresa", Width = 148, Height = 40, FlatStyle = FlatStyle.Flat, Margin = Padding.Empty }; save.Click += (s, e) => Save(); var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 120, Height = 40, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 12, 0) }; actions.Controls.Add(save); actions.Controls.Add(cancel); footer.Controls.Add(actions, 1, 0); root.Controls.Add(footer, 0, 2);
            // Order matters here. ApplyPalette sets the general colours first, PaintSurface then
            // repaints the whole card subtree, and only after that are the header labels, notice
            // and save button given their own colours. Setting notice earlier would be overwritten
            // by PaintSurface.
            AcceptButton = save; CancelButton = cancel; MainForm.ApplyPalette(this, p); PaintSurface(card, p.Surface); header.BackColor = p.Sidebar; foreach (Control l in header.Controls) { l.BackColor = p.Sidebar; l.ForeColor = Color.White; } helper.ForeColor = dark ? p.MutedText : Color.FromArgb(94, 104, 119); notice.BackColor = p.AccentSoft; notice.ForeColor = p.Text; save.BackColor = p.Accent; save.ForeColor = Color.White; save.FlatAppearance.BorderColor = p.Accent;
            // Tab order is relative to each parent container, so name/nif index within the
            // identity panel, and the path box/browse button index within the file panel.
            name.TabIndex = 0; nif.TabIndex = 1; database.TabIndex = 0; btnDatabase.TabIndex = 1;
        }
        /// <summary>
        /// Recurses through every descendant, so nested layout panels and labels inside the card
        /// all take the surface colour.
        /// </summary>
        private static void PaintSurface(Control control, Color color) { control.BackColor = color; foreach (Control child in control.Controls) PaintSurface(child, color); }
        private void Save()
        {
            // Clearing first removes error icons from fields the user has since corrected.
            errors.Clear();
            if (string.IsNullOrWhiteSpace(name.Text)) errors.SetError(name, "Indique o nome da empresa.");
            if (string.IsNullOrWhiteSpace(nif.Text)) errors.SetError(nif, "Indique o NIF da empresa.");
            var path = database.Text.Trim();
            // The extension test ignores case, so "C:\Dados\Emp01.MDB" passes. An existing
            // ".accdb" file or a path to a folder fails, because File.Exists returns false for
            // directories.
            if (!File.Exists(path) || !string.Equals(Path.GetExtension(path), ".mdb", StringComparison.OrdinalIgnoreCase)) errors.SetError(database, "Selecione uma base MDB existente.");
            // Focuses the first invalid field in on-screen order (name, then tax number, then
            // path) and keeps the dialog open.
            foreach (var box in new[] { name, nif, database }) if (errors.GetError(box).Length > 0) { box.Focus(); return; }
            // Relative paths are resolved against the process's current directory only after
            // validation has passed.
            path = Path.GetFullPath(path);
            // For "C:\Dados\Emp01.mdb" this stores Folder "C:\Dados" and DatabaseName "Emp01",
            // with the extension dropped. A new entry carries Id 0.
            Value = new CatalogEntry { Id = original == null ? 0 : original.Id, Name = name.Text.Trim(), TaxId = nif.Text.Trim(), Folder = Path.GetDirectoryName(path), DatabaseName = Path.GetFileNameWithoutExtension(path) };
            DialogResult = DialogResult.OK; Close();
        }
    }
}
