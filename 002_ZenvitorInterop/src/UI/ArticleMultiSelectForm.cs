/*
 * Modal dialog that lets the user search a product list and tick several products, then turns the
 * newly ticked ones into editor lines that share one quantity. Each keystroke in the search box
 * re-ranks every product: code prefix, then name prefix, then a substring anywhere, then a fuzzy
 * match on single name words by edit distance. The dialog shows at most 300 rows. The ticked state
 * lives in a set of product ids rather than in the grid, so ticks survive changes to the search.
 * On confirm the selection is compared with the ids passed in, and SelectedLines is filled before
 * the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Zenvitor.Interop.Contracts;

namespace Zenvitor.Interop.UI
{
    internal sealed class ArticleMultiSelectForm : Form
    {
        private readonly List<ProductItem> products;
        /// <summary>
        /// Current ticks by product id. Ids that the present search hides stay in this set.
        /// </summary>
        private readonly HashSet<long> selectedIds;
        /// <summary>
        /// Snapshot of the ids passed in. Confirm uses it to leave out products that were already
        /// chosen before the dialog opened.
        /// </summary>
        private readonly HashSet<long> initialSelectedIds;
        private readonly ZenvitorThemePalette theme;
        private readonly TextBox searchBox;
        private readonly DataGridView grid;
        private readonly Label resultLabel;
        private readonly NumericUpDown quantityBox;
        private readonly Button addButton;

        public ArticleMultiSelectForm(
            IEnumerable<ProductItem> source,
            IEnumerable<long> alreadySelected,
            bool darkTheme,
            string initialSearch = "")
        {
            // The source is copied into a list once. Every refresh re-ranks this list, and Confirm
            // uses its order for the lines it returns.
            products = source == null ? new List<ProductItem>() : source.ToList();
            selectedIds = new HashSet<long>(alreadySelected ?? Enumerable.Empty<long>());
            initialSelectedIds = new HashSet<long>(selectedIds);
            // Colors come from the palette chosen by the dark-theme flag.
            theme = ZenvitorThemePalette.For(darkTheme);
            Text = "Zenvitor ERP - Adicionar artigos";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 690);
            MinimumSize = new Size(900, 560);
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = theme.Background;

            var header = new Panel { Dock = DockStyle.Top, Height = 130, Padding = new Padding(32, 20, 32, 16), BackColor = theme.Sidebar };
            var accent = new Panel { Location = new Point(0, 0), Width = 6, Height = 130, BackColor = theme.Accent };
            var icon = NewLabel("C", 32, 18, 36, 34, 24F, true, theme.Accent);
            var title = NewLabel("Adicionar artigos", 72, 20, 360, 28, 17F, true, Color.White);
            var subtitle = NewLabel("Pesquisa inteligente por código, nome ou referência", 73, 51, 520, 22, 9F, false,
                Color.FromArgb(200, 210, 220));
            var selectedHint = NewLabel("Selecione vários artigos e defina uma quantidade comum.", 735, 30, 300, 22, 8.8F,
                false, Color.FromArgb(200, 210, 220));
            selectedHint.TextAlign = ContentAlignment.MiddleRight;
            selectedHint.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            searchBox = new TextBox { Location = new Point(32, 86), Width = 670, Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.FixedSingle, BackColor = theme.Surface, ForeColor = theme.Text };
            // Each text change rebuilds the grid. The ranking is a full scan of the product list,
            // including edit distance on name words for products that match nothing more directly.
            searchBox.TextChanged += delegate { RefreshGrid(); };
            var searchIcon = NewLabel("⌕", 44, 90, 28, 25, 16F, false, theme.MutedText);
            searchBox.Padding = new Padding(26, 0, 0, 0);
            quantityBox = new NumericUpDown {
                Location = new Point(834, 86), Width = 120, DecimalPlaces = 3, Minimum = 0.001m,
                Maximum = 1000000, Value = 1, TextAlign = HorizontalAlignment.Right,
                BackColor = theme.Surface, ForeColor = theme.Text
            };
            var quantityLabel = NewLabel("Quantidade para adicionar", 834, 66, 160, 18, 8.5F, true,
                Color.FromArgb(200, 210, 220));
            header.Controls.AddRange(new Control[] { accent, icon, title, subtitle, selectedHint, searchIcon, searchBox, quantityBox, quantityLabel });
            // Keeps the hint right-aligned with a 32-pixel margin when the header is resized.
            header.Layout += delegate
            {
                selectedHint.Left = header.ClientSize.Width - selectedHint.Width - 32;
            };

            // EnableHeadersVisualStyles is off so that the header colors set in ApplyTheme are
            // used instead of the system style.
            grid = new DataGridView {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoGenerateColumns = false,
                MultiSelect = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false,
                BackgroundColor = theme.Surface, BorderStyle = BorderStyle.None, EnableHeadersVisualStyles = false,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, Font = new Font("Segoe UI", 9.5F)
            };
            var checkColumn = new DataGridViewCheckBoxColumn { Name = "Selecionar", HeaderText = "", Width = 38,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None };
            grid.Columns.Add(checkColumn);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", DataPropertyName = "Code", Width = 130 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nome", HeaderText = "Artigo", DataPropertyName = "Name", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 270 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Referencias", HeaderText = "Referências", DataPropertyName = "Detail", Width = 170 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Preco", HeaderText = "Preço", Width = 105,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N2" } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Resultado", HeaderText = "Resultado", Width = 130 });
            grid.CellContentClick += GridCellContentClick;
            grid.CellDoubleClick += delegate { ToggleCurrent(); };
            grid.KeyDown += GridKeyDown;

            var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(32, 16, 32, 0), BackColor = theme.Background };
            gridPanel.Controls.Add(grid);
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 82, Padding = new Padding(32, 18, 32, 16), BackColor = theme.Surface };
            resultLabel = NewLabel(string.Empty, 32, 28, 600, 24, 9F, false, theme.MutedText);
            addButton = Button("Adicionar ao documento", true);
            addButton.Size = new Size(220, 42);
            addButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            addButton.Location = new Point(820, 18);
            addButton.Click += delegate { Confirm(); };
            var cancel = Button("Cancelar", false);
            cancel.Size = new Size(120, 40);
            cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cancel.Location = new Point(690, 18);
            cancel.DialogResult = DialogResult.Cancel;
            footer.Controls.AddRange(new Control[] { resultLabel, cancel, addButton });
            // Keeps the confirm button 32 pixels from the right edge and places cancel 10 pixels
            // to its left whenever the footer is laid out.
            footer.Layout += delegate
            {
                addButton.Left = footer.ClientSize.Width - addButton.Width - 32;
                cancel.Left = addButton.Left - cancel.Width - 10;
            };

            // The Fill panel is added first, so in WinForms docking the header and footer take
            // their space and the grid fills what is left.
            Controls.Add(gridPanel);
            Controls.Add(footer);
            Controls.Add(header);
            AcceptButton = addButton;
            CancelButton = cancel;
            ApplyTheme();
            // Setting the text raises TextChanged only when the value changes. The explicit
            // refresh that follows fills the grid when the initial search is empty or unchanged.
            searchBox.Text = initialSearch ?? string.Empty;
            RefreshGrid();
            Shown += delegate
            {
                searchBox.Focus();
            };
        }

        /// <summary>
        /// Stays null until Confirm runs, so a cancelled dialog leaves it null.
        /// </summary>
        public List<DocumentEditorLine> SelectedLines { get; private set; }

        /// <summary>
        /// Ranks all products, drops those that do not match, sorts by rank and then by name
        /// ignoring case, and keeps the first 300. The grid is then rebuilt, and each checkbox is
        /// set from selectedIds. Each row's Tag holds its product so that Toggle can map a row back
        /// to an id.
        /// </summary>
        private void RefreshGrid()
        {
            string search = searchBox.Text.Trim();
            var ranked = products
                .Select(product => new SearchResult(product, SearchRank(product, search)))
                .Where(result => result.Rank < int.MaxValue)
                .OrderBy(result => result.Rank)
                .ThenBy(result => result.Product.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(300)
                .ToList();
            grid.Rows.Clear();
            foreach (SearchResult result in ranked)
            {
                // Values are added by position in column order: tick, code, name, detail, price
                // and match label.
                int index = grid.Rows.Add(
                    selectedIds.Contains(result.Product.Id),
                    result.Product.Code,
                    result.Product.Name,
                    result.Product.Detail,
                    result.Product.Price,
                    result.Label);
                grid.Rows[index].Tag = result.Product;
            }
            resultLabel.Text = grid.Rows.Count.ToString(CultureInfo.CurrentCulture) + " resultado(s) · " +
                selectedIds.Count.ToString(CultureInfo.CurrentCulture) +
                " selecionado(s) · F2 no editor abre esta pesquisa";
        }

        private void GridCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex -1 is the header row. Only clicks on the checkbox column toggle a product.
            if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
            Toggle(e.RowIndex);
        }

        /// <summary>
        /// Space toggles the current row and Enter confirms. Marking the key handled stops the
        /// grid's own Enter behaviour, which would move to the next row.
        /// </summary>
        private void GridKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                ToggleCurrent();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Return)
            {
                Confirm();
                e.Handled = true;
            }
        }

        private void ToggleCurrent()
        {
            if (grid.CurrentRow != null) Toggle(grid.CurrentRow.Index);
        }

        /// <summary>
        /// HashSet.Add returns false when the id is already present, and in that case the id is
        /// removed. This gives one toggle with a single lookup. The cell is then written from the
        /// set so that it matches it.
        /// </summary>
        private void Toggle(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count) return;
            if (!(grid.Rows[rowIndex].Tag is ProductItem product)) return;
            if (!selectedIds.Add(product.Id)) selectedIds.Remove(product.Id);
            grid.Rows[rowIndex].Cells[0].Value = selectedIds.Contains(product.Id);
            resultLabel.Text = grid.Rows.Count.ToString(CultureInfo.CurrentCulture) + " resultado(s) · " +
                selectedIds.Count.ToString(CultureInfo.CurrentCulture) +
                " selecionado(s) · F2 no editor abre esta pesquisa";
        }

        /// <summary>
        /// Takes products that are ticked now but were not passed in as already selected, in source
        /// order rather than grid order. Unticking a product that was passed in does not remove
        /// anything. Each line gets the same quantity from the box, which allows 0.001 up to
        /// 1,000,000 with three decimals, and the product's price as its unit price.
        /// </summary>
        private void Confirm()
        {
            decimal quantity = quantityBox.Value;
            SelectedLines = products
                .Where(product => selectedIds.Contains(product.Id) && !initialSelectedIds.Contains(product.Id))
                .Select(product => new DocumentEditorLine
                {
                    Product = product,
                    ProductCode = product.Code,
                    Description = product.Name,
                    Quantity = quantity,
                    UnitPrice = product.Price
                })
                .ToList();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns a smaller number for a better match, or int.MaxValue to exclude the product. An
        /// empty query gives 0, so every product is listed in name order, capped at 300. Ranks 1 to
        /// 3 are direct matches and 20 plus the distance marks a fuzzy one. For example, the query
        /// "parafuso" against the name "Parafusso M6" fails the prefix and substring tests, has
        /// distance 1 to the word "parafusso" and an allowance of 3 for eight characters, and so
        /// gets rank 21.
        /// </summary>
        private static int SearchRank(ProductItem item, string search)
        {
            string query = Normalize(search);
            if (query.Length == 0) return 0;
            string code = Normalize(item.Code);
            string name = Normalize(item.Name);
            string refs = Normalize(item.Detail);
            string all = code + " " + name + " " + refs;
            if (code.StartsWith(query, StringComparison.Ordinal)) return 1;
            if (name.StartsWith(query, StringComparison.Ordinal)) return 2;
            if (all.IndexOf(query, StringComparison.Ordinal) >= 0) return 3;
            // The fuzzy step compares the whole query with each single word of the name only, so a
            // query of several words rarely matches this way.
            int distance = TokenDistance(query, name);
            if (distance <= AllowedDistance(query.Length)) return 20 + distance;
            return int.MaxValue;
        }

        /// <summary>
        /// Gives the smallest distance between the query and any word of the text. Text with no
        /// words gives int.MaxValue, which then fails every allowance.
        /// </summary>
        private static int TokenDistance(string query, string text)
        {
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int best = int.MaxValue;
            foreach (string word in words) best = Math.Min(best, DamerauLevenshtein(query, word));
            return best;
        }

        /// <summary>
        /// Queries of up to 3 characters allow one edit, 4 to 6 allow two, and longer queries allow
        /// three.
        /// </summary>
        private static int AllowedDistance(int length)
        {
            if (length <= 3) return 1;
            if (length <= 6) return 2;
            return 3;
        }

        /// <summary>
        /// Decomposes characters with FormD, drops the non-spacing accent marks, lowercases with
        /// the invariant culture and recomposes. Every run of characters other than a-z and 0-9
        /// then becomes a single space, and the result is trimmed. For example, "Código-Ñ 12"
        /// becomes "codigo n 12". Null or blank input gives an empty string.
        /// </summary>
        internal static string Normalize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            string decomposed = text.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(decomposed.Length);
            foreach (char ch in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    builder.Append(char.ToLowerInvariant(ch));
            }
            string withoutAccents = builder.ToString().Normalize(NormalizationForm.FormC);
            return Regex.Replace(withoutAccents, "[^a-z0-9]+", " ").Trim();
        }

        /// <summary>
        /// Restricted edit distance: d[i, j] holds the cost of turning the first i characters of
        /// source into the first j of target. Insertion, deletion and substitution each cost one,
        /// and so does swapping two adjacent characters, so "abc" against "acb" gives 1. The table
        /// takes (m+1)×(n+1) integers.
        /// </summary>
        private static int DamerauLevenshtein(string source, string target)
        {
            int[,] d = new int[source.Length + 1, target.Length + 1];
            for (int i = 0; i <= source.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= target.Length; j++) d[0, j] = j;
            for (int i = 1; i <= source.Length; i++)
            {
                for (int j = 1; j <= target.Length; j++)
                {
                    int cost = source[i - 1] == target[j - 1] ? 0 : 1;
                    int value = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                    // Checks for an adjacent swap. The two characters must appear in the opposite
                    // order in each string, and the step then continues from the cell two back on
                    // both axes.
                    if (i > 1 && j > 1 && source[i - 1] == target[j - 2] && source[i - 2] == target[j - 1])
                        value = Math.Min(value, d[i - 2, j - 2] + cost);
                    d[i, j] = value;
                }
            }
            return d[source.Length, target.Length];
        }

        private void ApplyTheme()
        {
            grid.ColumnHeadersDefaultCellStyle.BackColor = theme.SurfaceAlternative;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = theme.Text;
            grid.DefaultCellStyle.BackColor = theme.Surface;
            grid.DefaultCellStyle.ForeColor = theme.Text;
            grid.DefaultCellStyle.SelectionBackColor = theme.AccentSoft;
            grid.DefaultCellStyle.SelectionForeColor = theme.Text;
            grid.GridColor = theme.Border;
        }

        /// <summary>
        /// An accent button is filled with the accent color and has white text. Any other button
        /// uses the surface color with the normal text color and a border-colored outline.
        /// </summary>
        private Button Button(string text, bool accent)
        {
            return new Button { Text = text, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9.5F),
                FlatAppearance = { BorderColor = accent ? theme.Accent : theme.Border },
                BackColor = accent ? theme.Accent : theme.Surface, ForeColor = accent ? Color.White : theme.Text };
        }

        private static Label NewLabel(string text, int left, int top, int width, int height, float size, bool bold, Color color)
        {
            return new Label { Text = text, Left = left, Top = top, Width = width, Height = height,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color };
        }

        /// <summary>
        /// Pairs a product with its rank for sorting. Label marks ranks below 20 as a direct match
        /// and the fuzzy ranks, 20 and above, as an approximation.
        /// </summary>
        private sealed class SearchResult
        {
            public SearchResult(ProductItem product, int rank)
            {
                Product = product;
                Rank = rank;
            }

            public ProductItem Product { get; private set; }
            public int Rank { get; private set; }
            public string Label { get { return Rank < 20 ? "Correspondência" : "Aproximação"; } }
        }
    }
}
