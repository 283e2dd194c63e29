/*
 * A modal Windows Forms dialog that lets the user choose one document type, narrowing the list by
 * a SAF-T grouping picked on the left and by text typed in the header search box. The constructor
 * sorts the incoming items, builds the header, group list, grid and footer, and fills the grid
 * once with the caller's selected id so that row starts highlighted. Every change to the search
 * text or the chosen group rebuilds the grid from allItems, passing 0 as the id to highlight.
 * Confirm stores the current row's item in SelectedDocumentType and closes with DialogResult.OK,
 * while the cancel button closes with DialogResult.Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.Interop.Contracts;

namespace Zenvitor.Interop.UI {
    internal sealed class DocumentTypePickerForm : Form {
        private readonly List<DocumentTypeItem> allItems;
        private readonly ZenvitorThemePalette theme;
        private readonly TextBox searchText;
        private readonly ListBox groupList;
        private readonly DataGridView grid;
        private readonly Label statusLabel;

        public DocumentTypePickerForm(IEnumerable<DocumentTypeItem> items, long selectedId, bool darkTheme) {
            // A null sequence gives an empty list; otherwise items are ordered by SourceDocuments
            // and then Code, which is also the row order the grid shows within each filter.
            allItems = items == null ? new List<DocumentTypeItem>() : items.OrderBy(item => item.SourceDocuments).ThenBy(item => item.Code).ToList();
            theme = ZenvitorThemePalette.For(darkTheme);
            Text = "Zenvitor ERP - Escolher tipo de documento";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 620);
            MinimumSize = new Size(840, 510);
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = theme.Background;

            Panel header = new Panel { Dock = DockStyle.Top, Height = 116, BackColor = theme.Sidebar };
            Panel stripe = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = theme.Accent };
            Label mark = Label("C", 30, 16, 36, 36, 24f, true, theme.Accent);
            Label title = Label("Escolher tipo de documento", 72, 17, 400, 30, 17f, true, Color.White);
            Label subtitle = Label("Pesquisa separada por agrupamento SAF-T", 73, 50, 500, 22, 9f, false, Color.FromArgb(202, 211, 221));
            searchText = new TextBox { Location = new Point(30, 78), Width = 560, Height = 30, Font = new Font("Segoe UI", 10f), BackColor = theme.Surface, ForeColor = theme.Text, BorderStyle = BorderStyle.FixedSingle };
            searchText.TextChanged += (sender, args) => RefreshGrid(0);
            header.Controls.AddRange(new Control[] { stripe, mark, title, subtitle, searchText });

            groupList = new ListBox {
                Dock = DockStyle.Left,
                Width = 216,
                BorderStyle = BorderStyle.None,
                BackColor = theme.Surface,
                ForeColor = theme.Text,
                Font = new Font("Segoe UI", 9.5f),
                IntegralHeight = false
            };
            // This handler is attached before LoadGroups sets SelectedIndex to 0, so it fires
            // while grid is still null; the null check at the top of RefreshGrid makes that early
            // call return at once.
            groupList.SelectedIndexChanged += (sender, args) => RefreshGrid(0);
            LoadGroups();
            Panel groupPanel = new Panel { Dock = DockStyle.Left, Width = 238, Padding = new Padding(22, 18, 0, 18), BackColor = theme.Surface };
            groupPanel.Controls.Add(groupList);
            groupPanel.Controls.Add(Label("AGRUPAMENTO SAF-T", 0, 0, 210, 20, 8f, true, theme.MutedText));

            grid = new DataGridView {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoGenerateColumns = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                EnableHeadersVisualStyles = false,
                BackgroundColor = theme.Surface,
                Font = new Font("Segoe UI", 9.5f),
                RowTemplate = { Height = 34 }
            };
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "ID", Width = 78, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Série", Width = 160 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 300 });
            grid.ColumnHeadersDefaultCellStyle.BackColor = theme.SurfaceAlternative;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = theme.Text;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.5f);
            grid.DefaultCellStyle.BackColor = theme.Surface;
            grid.DefaultCellStyle.ForeColor = theme.Text;
            grid.DefaultCellStyle.SelectionBackColor = theme.AccentSoft;
            grid.DefaultCellStyle.SelectionForeColor = theme.Text;
            grid.GridColor = theme.Border;
            grid.CellDoubleClick += (sender, args) => Confirm();
            grid.KeyDown += GridKeyDown;
            Panel gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 18, 26, 18), BackColor = theme.Background };
            gridPanel.Controls.Add(grid);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 78, BackColor = theme.Surface };
            statusLabel = Label(string.Empty, 28, 28, 500, 22, 9f, false, theme.MutedText);
            Button confirm = Button("Selecionar", true);
            confirm.Size = new Size(150, 42);
            confirm.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            confirm.Click += (sender, args) => Confirm();
            Button cancel = Button("Cancelar", false);
            cancel.Size = new Size(112, 42);
            cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cancel.DialogResult = DialogResult.Cancel;
            footer.Controls.AddRange(new Control[] { statusLabel, cancel, confirm });
            // Keeps both buttons right-aligned with a 28 px margin and a 10 px gap; for a footer
            // 964 px wide, confirm.Left is 964 - 150 - 28 = 786 and cancel.Left is 786 - 112 - 10
            // = 664.
            footer.Layout += (sender, args) => {
                confirm.Left = footer.ClientSize.Width - confirm.Width - 28;
                cancel.Left = confirm.Left - cancel.Width - 10;
            };

            // Docked controls are laid out starting from the last one added, so header and footer
            // take the full width first, the group panel takes the left edge of what remains and
            // the grid panel fills the rest; changing this order changes the layout.
            Controls.Add(gridPanel);
            Controls.Add(groupPanel);
            Controls.Add(footer);
            Controls.Add(header);
            // Enter on the form presses Selecionar; when the grid has focus, GridKeyDown handles
            // Return itself.
            AcceptButton = confirm;
            CancelButton = cancel;
            RefreshGrid(selectedId);
            Shown += (sender, args) => searchText.Focus();
        }

        /// <summary>
        /// Stays null if the dialog is cancelled or no row carried a DocumentTypeItem.
        /// </summary>
        public DocumentTypeItem SelectedDocumentType { get; private set; }

        private void LoadGroups() {
            // The empty Value marks the entry that applies no group filter; RefreshGrid skips the
            // group test when Value has length 0.
            groupList.Items.Add(new GroupFilter(string.Empty, "Todos os grupos"));
            // Groups are deduplicated case-insensitively under the current culture, so "FT" and
            // "ft" give one entry, and the spelling kept is the first one met in the sorted items.
            foreach (string group in allItems.Select(item => GroupOf(item)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)) {
                groupList.Items.Add(new GroupFilter(group, group));
            }
            groupList.SelectedIndex = 0;
        }

        private static string GroupOf(DocumentTypeItem item) {
            // Blank or whitespace-only values fall into "Sem grupo", and trimming makes " FT " and
            // "FT" land in the same group.
            return string.IsNullOrWhiteSpace(item.SourceDocuments) ? "Sem grupo" : item.SourceDocuments.Trim();
        }

        private void RefreshGrid(long selectedId) {
            if (grid == null) return;
            // The search text goes through the same ArticleMultiSelectForm.Normalize call that
            // Matches applies to each item, so both sides are compared in the same form.
            string term = ArticleMultiSelectForm.Normalize(searchText == null ? string.Empty : searchText.Text);
            GroupFilter group = groupList == null ? null : groupList.SelectedItem as GroupFilter;
            string groupValue = group == null ? string.Empty : group.Value;
            // The query is lazy and runs inside the foreach below; the group test uses an ordinal
            // case-insensitive comparison against the trimmed group name.
            IEnumerable<DocumentTypeItem> filtered = allItems.Where(item => (groupValue.Length == 0 || string.Equals(GroupOf(item), groupValue, StringComparison.OrdinalIgnoreCase)) && Matches(item, term));
            grid.Rows.Clear();
            int selectedIndex = -1;
            foreach (DocumentTypeItem item in filtered) {
                // The item itself is kept in the row Tag, and Confirm reads it back from there.
                int index = grid.Rows.Add(item.Id, item.Code, item.Name);
                grid.Rows[index].Tag = item;
                // If several rows share the requested id, the last one added is the one
                // highlighted.
                if (item.Id == selectedId) selectedIndex = index;
            }
            if (selectedIndex >= 0) {
                grid.ClearSelection();
                grid.Rows[selectedIndex].Selected = true;
                grid.CurrentCell = grid.Rows[selectedIndex].Cells[0];
            } else if (grid.Rows.Count > 0) {
                grid.Rows[0].Selected = true;
                grid.CurrentCell = grid.Rows[0].Cells[0];
            }
            // The count is of rows left after both the group and the text filter.
            statusLabel.Text = grid.Rows.Count.ToString(CultureInfo.CurrentCulture) + " tipo(s) no grupo selecionado";
        }

        private static bool Matches(DocumentTypeItem item, string term) {
            if (term.Length == 0) return true;
            // Id, code and name are joined with spaces before normalizing, so typing "12" finds a
            // type whose id is 12, and a term that spans the end of one field and the start of the
            // next can also match.
            string searchable = ArticleMultiSelectForm.Normalize(item.Id.ToString(CultureInfo.InvariantCulture) + " " + item.Code + " " + item.Name);
            return searchable.IndexOf(term, StringComparison.Ordinal) >= 0;
        }

        private void GridKeyDown(object sender, KeyEventArgs e) {
            // Marking the key handled stops the grid from acting on Return after the dialog has
            // been confirmed.
            if (e.KeyCode == Keys.Return) { Confirm(); e.Handled = true; }
        }

        private void Confirm() {
            // With an empty grid there is no current row, so the dialog stays open.
            if (grid.CurrentRow == null) return;
            SelectedDocumentType = grid.CurrentRow.Tag as DocumentTypeItem;
            if (SelectedDocumentType == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The accent button uses the theme accent with white text; the other uses the alternative
        /// surface colour and the theme border.
        /// </summary>
        private Button Button(string text, bool accent) {
            return new Button {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9f),
                BackColor = accent ? theme.Accent : theme.SurfaceAlternative,
                ForeColor = accent ? Color.White : theme.Text,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = accent ? theme.Accent : theme.Border }
            };
        }

        /// <summary>
        /// Builds a label at a fixed position and size; only the font size, bold flag and colour
        /// vary between callers.
        /// </summary>
        private static Label Label(string text, int left, int top, int width, int height, float size, bool bold, Color color) {
            return new Label {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = color
            };
        }

        /// <summary>
        /// The ListBox shows ToString, so the user sees Text while RefreshGrid filters on Value.
        /// </summary>
        private sealed class GroupFilter {
            public GroupFilter(string value, string text) { Value = value; Text = text; }
            public string Value { get; private set; }
            public string Text { get; private set; }
            public override string ToString() { return Text; }
        }
    }
}
