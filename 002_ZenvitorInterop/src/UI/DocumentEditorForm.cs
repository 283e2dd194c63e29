/*
 * Modal WinForms editor that collects a document's header fields, its related lookups and a list
 * of lines, then hands them to the repository as a draft. The constructor builds three docked
 * sections and leaves every database read to the Load event, where LoadData fills the lookups and
 * the product list. The lines list is the model: each grid row carries its line in Tag, cell edits
 * are copied back into the line, and add or remove actions change the list, renumber it and
 * rebuild the grid. After each change UpdateTotals recomputes the footer and decides whether
 * saving is allowed, and SaveDraft reports its outcome through SelectedAction, SavedDocumentId and
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using Zenvitor.Interop.Contracts;
using Zenvitor.Interop.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Zenvitor.Interop.UI
{
    internal sealed class DocumentEditorForm : Form
    {
        /// <summary>
        /// Values for SelectedAction. A caller that reads it after the form closes sees ActionClose
        /// unless SaveDraft succeeded, because an int property starts at zero.
        /// </summary>
        internal const int ActionClose = 0;
        internal const int ActionSavedDraft = 1;

        private readonly DocumentEditorRepository repository;
        private readonly long userId;
        private readonly long userLevel;
        private readonly bool darkTheme;
        private readonly ZenvitorThemePalette theme;
        /// <summary>
        /// The lines of the document as they will be saved. The grid only mirrors this list, so any
        /// change to the lines must go through it and then reach the grid through RefreshLinesGrid
        /// or ShowLine.
        /// </summary>
        private readonly List<DocumentEditorLine> lines = new List<DocumentEditorLine>();
        /// <summary>
        /// Null until LoadData runs, and it stays null if the repository returns no document types.
        /// UpdateDocumentTypeDisplay and UpdateDocumentState both handle that case.
        /// </summary>
        private DocumentTypeItem selectedDocumentType;
        private TextBox documentTypeText;
        private LookupCombo warehouseCombo, billingEntityCombo, commercialEntityCombo, sellerCombo, vehicleCombo, projectCombo, paymentCombo;
        private DateTimePicker documentDate, dueDate;
        private TextBox referenceText, notesText;
        private DataGridView linesGrid;
        private Label totalLabel, stateLabel;
        private Button saveButton;
        /// <summary>
        /// Articles for the current warehouse. It is replaced as a whole when the warehouse
        /// changes, while lines already added keep the product, code and price they took earlier.
        /// </summary>
        private List<ProductItem> products = new List<ProductItem>();
        private List<DocumentTypeItem> documentTypes = new List<DocumentTypeItem>();

        public DocumentEditorForm(string companyName, string connectionString, long currentUserId, long currentUserLevel,
                                  long defaultWarehouseId, DateTime workDate, bool initialDarkTheme)
        {
            repository = new DocumentEditorRepository(connectionString);
            userId = currentUserId;
            userLevel = currentUserLevel;
            darkTheme = initialDarkTheme;
            theme = ZenvitorThemePalette.For(darkTheme);
            Text = "Zenvitor ERP - Novo documento";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1360, 790);
            MinimumSize = new Size(1140, 700);
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = theme.Background;

            // Docking is resolved from the last added control to the first. Adding the header last
            // lets it take the top strip first, the footer then takes the bottom, and the body,
            // added first with Dock.Fill, gets whatever space is left.
            var header = BuildHeader(companyName);
            var body = BuildBody(workDate);
            var footer = BuildFooter();
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
            // Data is read only once the form loads, so a failure in LoadData can show its message
            // over a visible window and close the form.
            Load += delegate { LoadData(defaultWarehouseId); };
        }

        public int SelectedAction { get; private set; }
        /// <summary>
        /// Zero until a save succeeds; after that it holds the value returned by
        /// repository.SaveDraft.
        /// </summary>
        public long SavedDocumentId { get; private set; }

        private Panel BuildHeader(string companyName)
        {
            var panel = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = theme.Sidebar, Padding = new Padding(30, 14, 30, 12) };
            var accent = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = theme.Accent };
            var glyphLabel = Label("C", 30, 18, 38, 38, 26, true, theme.Accent);
            Label titleLabel = Label("Novo documento", 73, 17, 390, 29, 18, true, Color.White);
            Label subtitleLabel = Label("Documentos  /  Editor avançado", 75, 49, 420, 22, 9, false, Color.FromArgb(202, 211, 221));
            Label draftLabel = Label("RASCUNHO SEGURO", 504, 28, 150, 28, 8.5f, true, Color.FromArgb(240, 203, 216));
            draftLabel.BackColor = Color.FromArgb(65, 33, 48);
            draftLabel.TextAlign = ContentAlignment.MiddleCenter;
            Label companyLabel = Label(string.IsNullOrWhiteSpace(companyName) ? "ZENVITOR ERP" : companyName.Trim(), 940, 25, 350, 24, 9.5f, true, Color.White);
            companyLabel.TextAlign = ContentAlignment.MiddleRight;
            companyLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            panel.Controls.AddRange(new Control[] { accent, glyphLabel, titleLabel, subtitleLabel, draftLabel, companyLabel });
            // Keeps the company name pinned 28 pixels from the right edge each time the header is
            // laid out, because its fixed starting Left assumes the default width.
            panel.Layout += delegate
            {
                companyLabel.Left = panel.ClientSize.Width - companyLabel.Width - 28;
            };
            return panel;
        }

        private Panel BuildBody(DateTime workDate)
        {
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 12), BackColor = theme.Background, AutoScroll = true };
            var content = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 3, BackColor = theme.Background };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var headerCard = SurfacePanel();
            headerCard.Height = 142;
            headerCard.Controls.Add(SectionTitle("Dados do documento", "Os campos aceitam pesquisa imediata"));
            documentTypeText = TextField(18, 64, 208);
            documentTypeText.ReadOnly = true;
            documentTypeText.TabStop = false;
            Button chooseTypeButton = Button("Escolher", false);
            chooseTypeButton.SetBounds(232, 64, 76, 31);
            chooseTypeButton.Click += delegate { ChooseDocumentType(); };
            warehouseCombo = CreateLookup(325, 64, 230);
            // Articles and their prices follow the warehouse the user picks.
            warehouseCombo.SelectionChanged += delegate { if (warehouseCombo.SelectedItem != null) products = repository.LoadProducts(warehouseCombo.SelectedItem.Id); };
            documentDate = DatePicker(572, 64, 145, workDate);
            dueDate = DatePicker(734, 64, 145, workDate);
            paymentCombo = CreateLookup(896, 64, 240);
            headerCard.Controls.AddRange(new Control[] {
                Label("TIPO DE DOCUMENTO", 18, 43, 230, 18, 8, true, theme.MutedText), documentTypeText, chooseTypeButton,
                Label("ARMAZÉM", 325, 43, 160, 18, 8, true, theme.MutedText), warehouseCombo,
                Label("DATA", 572, 43, 150, 18, 8, true, theme.MutedText), documentDate,
                Label("VENCIMENTO", 734, 43, 150, 18, 8, true, theme.MutedText), dueDate,
                Label("CONDIÇÃO DE PAGAMENTO", 896, 43, 240, 18, 8, true, theme.MutedText), paymentCombo
            });
            // Placeholder text only. UpdateDocumentState replaces it during LoadData and each time
            // the document type changes.
            stateLabel = Label("A data retroativa é permitida nos documentos de compra não fiscais.", 18, 106, 980, 22, 8.7f, false, theme.MutedText);
            headerCard.Controls.Add(stateLabel);

            var entityCard = SurfacePanel();
            entityCard.Height = 176;
            entityCard.Controls.Add(SectionTitle("Entidades e contexto", "Faturação, comercial, vendedor, veículo e projeto pesquisáveis"));
            billingEntityCombo = CreateLookup(18, 64, 345);
            commercialEntityCombo = CreateLookup(380, 64, 345);
            sellerCombo = CreateLookup(742, 64, 245);
            vehicleCombo = CreateLookup(1004, 64, 245);
            projectCombo = CreateLookup(18, 136, 470);
            referenceText = TextField(505, 136, 300);
            notesText = TextField(822, 136, 427);
            entityCard.Controls.AddRange(new Control[] {
                Label("ENTIDADE DE FATURAÇÃO", 18, 43, 250, 18, 8, true, theme.MutedText), billingEntityCombo,
                Label("ENTIDADE COMERCIAL", 380, 43, 250, 18, 8, true, theme.MutedText), commercialEntityCombo,
                Label("VENDEDOR", 742, 43, 180, 18, 8, true, theme.MutedText), sellerCombo,
                Label("VEÍCULO", 1004, 43, 180, 18, 8, true, theme.MutedText), vehicleCombo,
                Label("PROJETO", 18, 115, 200, 18, 8, true, theme.MutedText), projectCombo,
                Label("REFERÊNCIA EXTERNA", 505, 115, 220, 18, 8, true, theme.MutedText), referenceText,
                Label("OBSERVAÇÕES", 822, 115, 220, 18, 8, true, theme.MutedText), notesText
            });

            var linesCard = SurfacePanel();
            linesCard.Height = 338;
            linesCard.Controls.Add(SectionTitle("Linhas do documento", "Escreva na coluna Artigo para procurar; F2 abre a seleção múltipla"));
            Button addArticlesButton = Button("＋ Adicionar artigos", true);
            addArticlesButton.SetBounds(18, 54, 185, 36);
            addArticlesButton.Click += delegate { AddArticles(); };
            Button addLineButton = Button("+ Linha manual", false);
            addLineButton.SetBounds(214, 54, 145, 36);
            addLineButton.Click += delegate { AddEmptyLine(); };
            Button removeLineButton = Button("Remover linha", false);
            removeLineButton.SetBounds(370, 54, 135, 36);
            removeLineButton.Click += delegate { RemoveSelectedLines(); };
            linesCard.Controls.AddRange(new Control[] { addArticlesButton, addLineButton, removeLineButton });
            linesGrid = BuildLinesGrid();
            linesGrid.SetBounds(18, 102, 1180, 220);
            linesGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            linesCard.Controls.Add(linesGrid);
            // Resizes the grid to leave 18 pixels on each side and the 120 pixels above it for the
            // title and buttons, in addition to the anchoring set above.
            linesCard.Resize += delegate
            {
                linesGrid.Width = linesCard.ClientSize.Width - 36;
                linesGrid.Height = linesCard.ClientSize.Height - 120;
            };

            content.Controls.Add(headerCard, 0, 0);
            content.Controls.Add(entityCard, 0, 1);
            content.Controls.Add(linesCard, 0, 2);
            // A row span of one keeps each card in its own row, so the three cards stack in the
            // order header, entities, lines.
            content.SetRowSpan(headerCard, 1);
            content.SetRowSpan(entityCard, 1);
            content.SetRowSpan(linesCard, 1);
            headerCard.Margin = new Padding(0, 0, 0, 12);
            entityCard.Margin = new Padding(0, 0, 0, 12);
            body.Controls.Add(content);
            return body;
        }

        private Panel BuildFooter()
        {
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 84, Padding = new Padding(28, 18, 28, 14), BackColor = theme.Surface };
            // Placeholder text only. UpdateTotals rewrites it in its own format as soon as the
            // data has loaded.
            totalLabel = Label("0 linhas · 0,00 AKZ", 28, 30, 500, 26, 12, true, theme.Text);
            saveButton = Button("Gravar rascunho", true);
            saveButton.Size = new Size(180, 44);
            saveButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            saveButton.Click += delegate { SaveDraft(); };
            Button close = Button("Fechar", false);
            close.Size = new Size(116, 44);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Together with CancelButton below, both this button and the Escape key close the
            // dialog with DialogResult.Cancel, leaving SelectedAction at ActionClose.
            close.DialogResult = DialogResult.Cancel;
            footer.Controls.AddRange(new Control[] { totalLabel, close, saveButton });
            // Right-aligns the save button 28 pixels from the edge and puts the close button 10
            // pixels to its left, recomputed on every layout.
            footer.Layout += delegate
            {
                saveButton.Left = footer.ClientSize.Width - saveButton.Width - 28;
                close.Left = saveButton.Left - close.Width - 10;
            };
            CancelButton = close;
            return footer;
        }

        private void LoadData(long defaultWarehouseId)
        {
            try
            {
                UseWaitCursor = true;
                // Document types depend on the user's level. The first one returned is
                // preselected, or none when the list is empty.
                documentTypes = repository.LoadDocumentTypes(userLevel);
                selectedDocumentType = documentTypes.FirstOrDefault();
                UpdateDocumentTypeDisplay();
                warehouseCombo.SetItems(repository.LoadWarehouses(), defaultWarehouseId);
                products = repository.LoadProducts(warehouseCombo.SelectedItem == null ? defaultWarehouseId : warehouseCombo.SelectedItem.Id);
                paymentCombo.SetItems(repository.LoadPaymentTypes(), 0);
                // A single list feeds both entity combos. Each combo copies the items into its own
                // allItems, so filtering one of them does not affect the other.
                var entities = repository.LoadEntities(false);
                // An id of zero leaves the combo with nothing selected, because RefreshItems only
                // looks for a match when the id is non-zero.
                billingEntityCombo.SetItems(entities, 0);
                commercialEntityCombo.SetItems(entities, 0);
                sellerCombo.SetItems(repository.LoadEntities(true), 0);
                vehicleCombo.SetItems(repository.LoadVehicles(), 0);
                projectCombo.SetItems(repository.LoadProjects(), 0);
                UpdateDocumentState();
                UpdateTotals();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir os dados necessários ao novo editor.\r\n\r\n" + ex.Message,
                                "Zenvitor ERP", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        private DataGridView BuildLinesGrid()
        {
            // Users cannot add or delete rows directly, so each row comes from RefreshLinesGrid
            // and always has a DocumentEditorLine in its Tag. EditOnEnter starts editing as soon
            // as a cell is entered.
            DataGridView grid = new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoGenerateColumns = false,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BackgroundColor = theme.Surface,
                BorderStyle = BorderStyle.FixedSingle,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                EnableHeadersVisualStyles = false,
                Font = new Font("Segoe UI", 9.2f),
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            // The column order matters. LinesGridCellEndEdit tells columns apart by index (0
            // article, 1 description, 2 quantity, 3 price, 4 discount, 5 total, 6 notes), and
            // RefreshLinesGrid and ShowLine write values in the same order.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Artigo", HeaderText = "Artigo / pesquisa rápida", Width = 170 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Descrição", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 240 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Quantidade", HeaderText = "Quant.", Width = 84, DefaultCellStyle = RightNumeric("N3") });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Preco", HeaderText = "Preço", Width = 92, DefaultCellStyle = RightNumeric("N2") });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Desconto", HeaderText = "Desc. %", Width = 76, DefaultCellStyle = RightNumeric("N2") });
            // Total is read-only in the grid because it comes from the line. It is shown again
            // from line.Total each time the row is rewritten.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Total", Width = 100, ReadOnly = true, DefaultCellStyle = RightNumeric("N2") });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Notas", HeaderText = "Observações", Width = 190 });
            grid.CellEndEdit += LinesGridCellEndEdit;
            grid.KeyDown += LinesGridKeyDown;
            grid.DefaultCellStyle.BackColor = theme.Surface;
            grid.DefaultCellStyle.ForeColor = theme.Text;
            grid.DefaultCellStyle.SelectionBackColor = theme.AccentSoft;
            grid.DefaultCellStyle.SelectionForeColor = theme.Text;
            grid.ColumnHeadersDefaultCellStyle.BackColor = theme.SurfaceAlternative;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = theme.Text;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.5f);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 2, 6, 2);
            grid.RowTemplate.Height = 32;
            grid.GridColor = theme.Border;
            return grid;
        }

        /// <summary>
        /// Opens the multi-select picker and merges what it returns into the list. The ids of
        /// products already on the document are passed to the picker. A returned product that
        /// already has a line adds its quantity to that line instead of adding a second line: an
        /// existing line for product 7 with quantity 2 plus a returned quantity of 3 becomes one
        /// line with quantity 5. Manual lines with no product are never merged.
        /// </summary>
        private void AddArticles()
        {
            List<long> existingProductIds = lines.Where(line => line.Product != null).Select(line => line.Product.Id).ToList();
            using (ArticleMultiSelectForm picker = new ArticleMultiSelectForm(
                products, existingProductIds, darkTheme, string.Empty))
            {
                // Cancelling the picker, or getting no selection back, leaves the list and grid
                // untouched.
                if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedLines == null)
                {
                    return;
                }
                foreach (DocumentEditorLine candidate in picker.SelectedLines)
                {
                    DocumentEditorLine existing = lines.FirstOrDefault(line => line.Product != null && line.Product.Id == candidate.Product.Id);
                    if (existing == null)
                    {
                        lines.Add(candidate);
                    }
                    else
                    {
                        existing.Quantity += candidate.Quantity;
                    }
                }
                // Renumbering runs once after the merge because new lines come from the picker
                // with their own Sequence values, and then the whole grid is rebuilt from the
                // list.
                NormalizeSequences();
                RefreshLinesGrid();
            }
        }

        private void AddEmptyLine()
        {
            // The new line is numbered before it is added, so with three lines it gets Sequence 4,
            // the same number NormalizeSequences would give it.
            lines.Add(new DocumentEditorLine { Sequence = lines.Count + 1 });
            RefreshLinesGrid();
            if (linesGrid.Rows.Count > 0)
            {
                // Focuses the article cell of the new last row and opens it for editing, so the
                // user can type a code or name at once.
                linesGrid.CurrentCell = linesGrid.Rows[linesGrid.Rows.Count - 1].Cells[0];
                linesGrid.BeginEdit(true);
            }
        }

        private void RemoveSelectedLines()
        {
            // Rows are mapped back to their lines through Tag and removed from the list, not from
            // the grid. Renumbering then closes the gaps, so after removing the second of three
            // lines the rest are numbered 1 and 2, and the grid is rebuilt.
            foreach (DataGridViewRow row in linesGrid.SelectedRows.Cast<DataGridViewRow>().OrderByDescending(row => row.Index))
            {
                if (row.Tag is DocumentEditorLine line)
                {
                    lines.Remove(line);
                }
            }
            NormalizeSequences();
            RefreshLinesGrid();
        }

        /// <summary>
        /// Keyboard shortcuts for the grid: Insert adds a manual line, Delete removes the selected
        /// rows when any are selected, and F2 opens the multi-select picker. Marking each key as
        /// handled stops the grid's own handling of it.
        /// </summary>
        private void LinesGridKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Insert)
            {
                AddEmptyLine();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Delete && linesGrid.SelectedRows.Count > 0)
            {
                RemoveSelectedLines();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F2)
            {
                AddArticles();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs after every cell edit. It copies the edited value into the line object behind the
        /// row, then rewrites that row and the totals from the line, so the list stays the single
        /// source of what is shown and totalled. The grid is not rebuilt here: the edit may end
        /// while the grid is moving to another cell, and rows cannot be cleared during that move.
        /// </summary>
        private void LinesGridCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= linesGrid.Rows.Count) return;
            if (!(linesGrid.Rows[e.RowIndex].Tag is DocumentEditorLine line)) return;
            var row = linesGrid.Rows[e.RowIndex];
            try
            {
                if (e.ColumnIndex == 0)
                {
                    // Text typed in the article column is used as a search. On a match the line
                    // takes the product's code and name, and its price only when the line has none
                    // yet, so a price already typed is kept.
                    string search = Convert.ToString(row.Cells[0].Value, CultureInfo.CurrentCulture);
                    var matched = ResolveProduct(search);
                    if (matched != null)
                    {
                        line.Product = matched;
                        line.ProductCode = matched.Code;
                        line.Description = matched.Name;
                        if (line.UnitPrice == 0) line.UnitPrice = matched.Price;
                    }
                    else if (!string.IsNullOrWhiteSpace(search))
                    {
                        MessageBox.Show(this, "Não foi encontrado um artigo para \"" + search + "\". Prima F2 para usar a pesquisa aproximada.",
                                        "Zenvitor ERP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else if (e.ColumnIndex == 1) line.Description = Convert.ToString(row.Cells[1].Value, CultureInfo.CurrentCulture) ?? string.Empty;
                else if (e.ColumnIndex == 2) line.Quantity = DecimalValue(row.Cells[2].Value, line.Quantity);
                else if (e.ColumnIndex == 3) line.UnitPrice = DecimalValue(row.Cells[3].Value, line.UnitPrice);
                else if (e.ColumnIndex == 4) line.Discount = DecimalValue(row.Cells[4].Value, line.Discount);
                else if (e.ColumnIndex == 6) line.Notes = Convert.ToString(row.Cells[6].Value, CultureInfo.CurrentCulture) ?? string.Empty;
                // Column 5 (Total) is read-only and never written back. It is taken again from
                // line.Total when the row is rewritten.
                ShowLine(row, line);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Linha do documento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Rewriting the row after a failure shows the values still held by the line,
                // which drops whatever was typed.
                ShowLine(row, line);
            }
        }

        /// <summary>
        /// Finds the product for text typed in the article cell. It first compares the normalized
        /// text for an exact, ordinal match against each product's normalized code, then its name,
        /// and returns the first hit. Otherwise it opens the picker with the text filled in as the
        /// search and accepts the result only when exactly one line is chosen. Text that normalizes
        /// to empty returns null without opening the picker.
        /// </summary>
        private ProductItem ResolveProduct(string text)
        {
            string normalized = ArticleMultiSelectForm.Normalize(text);
            if (normalized.Length == 0) return null;
            ProductItem exact = products.FirstOrDefault(item => string.Equals(ArticleMultiSelectForm.Normalize(item.Code), normalized, StringComparison.Ordinal)
                                                           || string.Equals(ArticleMultiSelectForm.Normalize(item.Name), normalized, StringComparison.Ordinal));
            if (exact != null) return exact;
            using (ArticleMultiSelectForm picker = new ArticleMultiSelectForm(products, Enumerable.Empty<long>(), darkTheme, text))
            {
                return picker.ShowDialog(this) == DialogResult.OK && picker.SelectedLines != null && picker.SelectedLines.Count == 1
                    ? picker.SelectedLines[0].Product : null;
            }
        }

        /// <summary>
        /// Rebuilds every row from the list and tags each row with its line, so the row index and
        /// list order stay the same. This is the only place rows are created.
        /// </summary>
        private void RefreshLinesGrid()
        {
            linesGrid.Rows.Clear();
            foreach (DocumentEditorLine line in lines)
            {
                int index = linesGrid.Rows.Add(new object[] { line.ProductCode, line.Description, line.Quantity, line.UnitPrice, line.Discount, line.Total, line.Notes });
                linesGrid.Rows[index].Tag = line;
            }
            UpdateTotals();
        }

        /// <summary>
        /// Rewrites a single row in place, unlike RefreshLinesGrid, so it can run while the grid is
        /// changing cells. The values follow the column order set in BuildLinesGrid.
        /// </summary>
        private void ShowLine(DataGridViewRow row, DocumentEditorLine line)
        {
            row.SetValues(line.ProductCode, line.Description, line.Quantity, line.UnitPrice, line.Discount, line.Total, line.Notes);
            UpdateTotals();
        }

        private void NormalizeSequences()
        {
            for (int i = 0; i < lines.Count; i++) lines[i].Sequence = i + 1;
        }

        private void UpdateTotals()
        {
            // Sums the Total of each line, so two lines of 1500 and 250.50 show "2 linha(s) ·
            // 1,750.50" or the equivalent with the current culture's separators. Saving is enabled
            // only when at least one line exists.
            decimal total = lines.Sum(line => line.Total);
            totalLabel.Text = lines.Count.ToString(CultureInfo.CurrentCulture) + " linha(s) · " + total.ToString("N2", CultureInfo.CurrentCulture) + " AKZ";
            saveButton.Enabled = lines.Count > 0;
        }

        /// <summary>
        /// Picks the hint under the header fields from the selected type. A purchase type gets the
        /// green text, and any other type, or no type at all, gets the muted draft text.
        /// </summary>
        private void UpdateDocumentState()
        {
            if (selectedDocumentType != null && selectedDocumentType.IsPurchase)
            {
                stateLabel.Text = "Compra não fiscal: pode usar data anterior. A emissão fiscal não será gerada neste editor.";
                stateLabel.ForeColor = Color.FromArgb(36, 116, 78);
            }
            else
            {
                stateLabel.Text = "O documento é guardado como rascunho. A numeração, assinatura e emissão continuam no motor fiscal do ERP.";
                stateLabel.ForeColor = theme.MutedText;
            }
        }

        private void ChooseDocumentType()
        {
            // The picker gets the current type's id so it can mark it, or zero when no type is
            // selected. Cancelling keeps the current type.
            using (DocumentTypePickerForm picker = new DocumentTypePickerForm(
                documentTypes, selectedDocumentType == null ? 0 : selectedDocumentType.Id, darkTheme))
            {
                if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedDocumentType == null)
                {
                    return;
                }
                selectedDocumentType = picker.SelectedDocumentType;
                UpdateDocumentTypeDisplay();
                UpdateDocumentState();
            }
        }

        private void UpdateDocumentTypeDisplay()
        {
            // Returns without doing anything if the read-only field has not been created yet.
            if (documentTypeText == null)
            {
                return;
            }
            if (selectedDocumentType == null)
            {
                documentTypeText.Text = "Escolha o tipo";
                return;
            }
            // Shows the type as id, code and name separated by middle dots, for example "12 · FT ·
            // Fatura" for a type with those values.
            documentTypeText.Text = selectedDocumentType.Id.ToString(CultureInfo.CurrentCulture) + " · " + selectedDocumentType.Code + " · " + selectedDocumentType.Name;
        }

        private void SaveDraft()
        {
            try
            {
                // Lookups that were never chosen are passed as null, and both dates are cut to
                // their date part. The draft receives the same line objects as the editor, not
                // copies.
                DocumentEditorDraft draft = new DocumentEditorDraft
                {
                    DocumentType = selectedDocumentType,
                    Warehouse = warehouseCombo.SelectedItem,
                    BillingEntity = billingEntityCombo.SelectedItem,
                    CommercialEntity = commercialEntityCombo.SelectedItem,
                    Seller = sellerCombo.SelectedItem,
                    Vehicle = vehicleCombo.SelectedItem,
                    Project = projectCombo.SelectedItem,
                    PaymentType = paymentCombo.SelectedItem,
                    DocumentDate = documentDate.Value.Date,
                    DueDate = dueDate.Value.Date,
                    Reference = referenceText.Text,
                    Notes = notesText.Text
                };
                draft.Lines.AddRange(lines);
                // The save button is disabled for the duration of the repository call so it cannot
                // be pressed again until the call returns.
                saveButton.Enabled = false;
                UseWaitCursor = true;
                SavedDocumentId = repository.SaveDraft(draft, userId);
                // These are set only after the repository call returns, so if the save fails the
                // caller still sees ActionClose and a zero id.
                SelectedAction = ActionSavedDraft;
                MessageBox.Show(this, "O documento foi gravado como rascunho, com todas as linhas na mesma transação.\r\n\r\nNúmero interno: " + SavedDocumentId.ToString(CultureInfo.CurrentCulture),
                                "Zenvitor ERP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Nenhuma alteração foi gravada.\r\n\r\n" + ex.Message, "Zenvitor ERP", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
                // Runs after a successful Close as well. It re-enables saving by the same rule
                // UpdateTotals uses.
                saveButton.Enabled = lines.Count > 0;
            }
        }

        /// <summary>
        /// Parses a cell value with the current culture and NumberStyles.Number, which accepts
        /// group separators and a sign but no currency symbol. With a comma as the decimal
        /// separator, "2,5" gives 2.5. A null cell converts to an empty string, fails to parse, and
        /// so returns the fallback.
        /// </summary>
        private static decimal DecimalValue(object value, decimal fallback)
        {
            decimal parsed;
            string text = Convert.ToString(value, CultureInfo.CurrentCulture);
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed) ? parsed : fallback;
        }

        private Panel SurfacePanel()
        {
            return new Panel { Dock = DockStyle.Top, BackColor = theme.Surface, Padding = new Padding(18), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0) };
        }

        /// <summary>
        /// Editable combo box that filters its own items as the user types. The built-in
        /// autocomplete is turned off so that only FilterTypedText changes the list. allItems keeps
        /// the full set given to SetItems, and the visible Items hold either that set or the
        /// current matches.
        /// </summary>
        private sealed class LookupCombo : ComboBox
        {
            /// <summary>
            /// True while RefreshItems rebuilds Items. It stops SelectionChanged from firing and
            /// stops filtering from starting again during the rebuild.
            /// </summary>
            private bool refreshing;
            private readonly List<DocumentLookupItem> allItems = new List<DocumentLookupItem>();

            public LookupCombo()
            {
                DropDownStyle = ComboBoxStyle.DropDown;
                AutoCompleteMode = AutoCompleteMode.None;
                AutoCompleteSource = AutoCompleteSource.None;
                KeyUp += LookupComboKeyUp;
            }

            /// <summary>
            /// Raised only when the user changes the selection, never while the items are being
            /// reloaded or filtered.
            /// </summary>
            public event EventHandler SelectionChanged;

            /// <summary>
            /// Hides the base property so callers get the typed item, or null when nothing is
            /// selected or only free text has been typed.
            /// </summary>
            public new DocumentLookupItem SelectedItem
            {
                get { return base.SelectedItem as DocumentLookupItem; }
            }

            /// <summary>
            /// Replaces the full item set, with a null sequence treated as empty, and shows all
            /// items, selecting the one whose Id equals selectedId if any.
            /// </summary>
            public void SetItems(IEnumerable<DocumentLookupItem> items, long selectedId)
            {
                allItems.Clear();
                if (items != null) allItems.AddRange(items);
                RefreshItems(allItems, selectedId);
            }

            protected override void OnSelectedIndexChanged(EventArgs e)
            {
                base.OnSelectedIndexChanged(e);
                if (!refreshing && SelectionChanged != null) SelectionChanged(this, e);
            }

            /// <summary>
            /// Keys used to move, confirm, cancel or open the list are ignored, so browsing the
            /// dropdown with the arrows does not filter it again.
            /// </summary>
            private void LookupComboKeyUp(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Left
                    || e.KeyCode == Keys.Right || e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape
                    || e.KeyCode == Keys.Tab || e.KeyCode == Keys.F4)
                {
                    return;
                }
                FilterTypedText();
            }

            /// <summary>
            /// Filters on the normalized text typed so far, matching anywhere in each item's
            /// normalized DisplayText and keeping at most 80 matches. Rebuilding Items can wipe the
            /// text box, so the typed text is put back and the caret moved to its end. Cleared text
            /// restores the full list with nothing selected. Text that matches nothing leaves the
            /// current list as it is.
            /// </summary>
            private void FilterTypedText()
            {
                if (refreshing) return;
                string text = Text;
                string search = ArticleMultiSelectForm.Normalize(text);
                if (search.Length == 0)
                {
                    RefreshItems(allItems, 0);
                    Text = text;
                    SelectionStart = Text.Length;
                    return;
                }
                List<DocumentLookupItem> matches = allItems
                    .Where(item => ArticleMultiSelectForm.Normalize(item.DisplayText).IndexOf(search, StringComparison.Ordinal) >= 0)
                    .Take(80).ToList();
                if (matches.Count == 0) return;
                RefreshItems(matches, 0);
                Text = text;
                SelectionStart = Text.Length;
                // Opens the list so the matches are visible. Picking one changes SelectedIndex
                // outside a refresh, and that raises SelectionChanged.
                DroppedDown = true;
            }

            private void RefreshItems(IEnumerable<DocumentLookupItem> items, long selectedId)
            {
                refreshing = true;
                try
                {
                    // BeginUpdate and EndUpdate in the finally block stop the list from redrawing
                    // for each added item, and guarantee that refreshing is cleared even if an add
                    // throws.
                    BeginUpdate();
                    Items.Clear();
                    foreach (DocumentLookupItem item in items) Items.Add(item);
                    DisplayMember = "DisplayText";
                    // A selectedId of zero means no preselection. Otherwise the first item with
                    // that Id is selected, and an id that is not found leaves nothing selected.
                    if (selectedId != 0)
                    {
                        for (int i = 0; i < Items.Count; i++)
                        {
                            if (Items[i] is DocumentLookupItem item && item.Id == selectedId)
                            {
                                SelectedIndex = i;
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    EndUpdate();
                    refreshing = false;
                }
            }
        }

        /// <summary>
        /// Builds the title row of a card: the title on the left and a hint that stays
        /// right-aligned, as its Left is recomputed whenever the panel resizes.
        /// </summary>
        private Control SectionTitle(string title, string hint)
        {
            Panel panel = new Panel { Left = 18, Top = 13, Width = 1190, Height = 25, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.Transparent };
            Label titleLabel = Label(title, 0, 0, 330, 23, 11, true, theme.Text);
            Label hintLabel = Label(hint, 345, 2, 790, 20, 8.5f, false, theme.MutedText);
            hintLabel.TextAlign = ContentAlignment.MiddleRight;
            hintLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            panel.Controls.AddRange(new Control[] { titleLabel, hintLabel });
            panel.Resize += delegate { hintLabel.Left = panel.ClientSize.Width - hintLabel.Width; };
            return panel;
        }

        /// <summary>
        /// The lookup, date, text and button builders give fields their shared 31-pixel height,
        /// font and theme colours, with the position and width passed in.
        /// </summary>
        private LookupCombo CreateLookup(int left, int top, int width)
        {
            return new LookupCombo
            {
                Left = left, Top = top, Width = width, Height = 31, Font = new Font("Segoe UI", 9.5f), BackColor = theme.SurfaceAlternative,
                ForeColor = theme.Text, FlatStyle = FlatStyle.Flat
            };
        }

        private DateTimePicker DatePicker(int left, int top, int width, DateTime value)
        {
            return new DateTimePicker { Left = left, Top = top, Width = width, Height = 31, Format = DateTimePickerFormat.Short, Value = value, Font = new Font("Segoe UI", 9.5f) };
        }

        private TextBox TextField(int left, int top, int width)
        {
            return new TextBox { Left = left, Top = top, Width = width, Height = 31, Font = new Font("Segoe UI", 9.5f), BackColor = theme.SurfaceAlternative, ForeColor = theme.Text, BorderStyle = BorderStyle.FixedSingle };
        }

        private Button Button(string text, bool accent)
        {
            return new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9), BackColor = accent ? theme.Accent : theme.SurfaceAlternative,
                ForeColor = accent ? Color.White : theme.Text, Cursor = Cursors.Hand, FlatAppearance = { BorderColor = accent ? theme.Accent : theme.Border }
            };
        }

        /// <summary>
        /// Right-aligned numeric style for the grid. The format string sets the decimals shown, and
        /// an empty cell displays "0".
        /// </summary>
        private static DataGridViewCellStyle RightNumeric(string format)
        {
            return new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = format, NullValue = "0" };
        }

        /// <summary>
        /// Static label builder used across the form. It is bold when requested, and the caller
        /// sets alignment, anchors and background afterwards.
        /// </summary>
        private static Label Label(string text, int left, int top, int width, int height, float size, bool bold, Color color)
        {
            return new Label { Text = text, Left = left, Top = top, Width = width, Height = height, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color };
        }
    }
}
