/*
 * Builds a synthetic SAF-T AO data set, runs a self-check suite over the export rules, and hosts
 * the Windows Forms screen that drives the export. Tests.Fixture makes a six-document snapshot
 * covering five sections. Tests.Run passes it through Rules and Exporter, alters copies of the
 * output on disk, and writes the passed check names to a JSON summary. SaftForm loads a Snapshot
 * through AccessReader on a worker thread and shows it as a preview. The export button is enabled
 * only while that preview matches the current filters, because every filter change clears it, so
 * Analyse must run before each export.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using Zenvitor.DbUpdater;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin.Saft {
    // Native SAF-T AO engine: ERP Access -> rule-based model -> XSD-valid XML.
  internal static class Tests {
    /// <summary>
    /// Documents get ids 1 to 6 in array order: [0] sales FT, [1] NC, [2] PP, [3] GR, [4] RC
    /// receipt and [5] purchase FT. The negative tests in Run index into this order. Each number
    /// follows the shape checked at the Rules.Number test, e.g. id 1 gives "FT TEST12026/1".
    /// </summary>
    internal static Snapshot Fixture() {
      var address = new Address { Detail = "Rua de teste 1", City = "Luanda", Country = "AO" };
      var snapshot = new Snapshot {
        Options = new Options { Start = new DateTime(2026, 1, 1), End = new DateTime(2026, 1, 31), Mode = "Q", UnitId = 1, Registration = "REGISTO-TESTE" },
        Company = new Party { Id = "1", TaxId = "5000000000", Name = "Empresa sintética & testes", Address = address },
        Created = new DateTime(2026, 2, 1)
      };
      // Pre-incremented inside the initializer, so the first document gets id 1, not 0.
      var id = 0;
      foreach (var definition in new[] {
        Tuple.Create(Section.SalesInvoices, "FT"), Tuple.Create(Section.SalesInvoices, "NC"), Tuple.Create(Section.WorkingDocuments, "PP"),
        Tuple.Create(Section.MovementOfGoods, "GR"), Tuple.Create(Section.Payments, "RC"), Tuple.Create(Section.PurchaseInvoices, "FT") }) {
        // Every document except the receipt keeps Net 100 + Vat 14 = Gross 114, matching its
        // single line (2 × 50 = 100, tax 14 at rate 14).
        var document = new Document {
          Id = ++id, Section = definition.Item1, Type = definition.Item2, Number = definition.Item2 + " TEST12026/" + id,
          ExternalNumber = "FT FORN/1", Date = new DateTime(2026, 1, 15), EntryDate = new DateTime(2026, 1, 15, 12, 30, 0),
          StatusDate = new DateTime(2026, 1, 15, 12, 30, 0), MovementStart = new DateTime(2026, 1, 15, 12, 30, 0), Hash = "0", Source = "P", Operator = "TESTE",
          Party = new Party { Id = "5000000001", TaxId = "5000000001", Name = "Entidade de teste <local>", Address = address },
          ShipFrom = address, Net = 100m, Vat = 14m, Gross = 114m, DeductiblePercentage = 100m
        };
        document.Lines.Add(new Line { Code = "P1", Description = "Artigo de teste & dados", Unit = "UN", ProductType = "P", DeductibleType = "INV",
          Quantity = 2m, UnitPrice = 50m, Amount = 100m, TaxAmount = 14m, Tax = new Tax { Code = "NOR", Rate = 14m }, Origin = null });
        // This works only because the sales FT is added to snapshot.Documents before the NC is
        // built. Reordering the definition array would make Documents[0] fail or point at a
        // different document.
        if (document.Type == "NC") document.Origin = new Reference { Number = snapshot.Documents[0].Number, Date = snapshot.Documents[0].Date };
        // A receipt carries no lines. Net is raised to 114 and Vat set to 0 so Net still equals
        // Gross, and the single settlement and payment method both equal 114 for the
        // reconciliation check.
        if (document.Section == Section.Payments) {
          document.Lines.Clear(); document.Net = 114m; document.Vat = 0m;
          document.Payments.Add(new Reference { Number = snapshot.Documents[0].Number, Date = document.Date, Amount = 114m });
          document.Methods.Add(new Method { Code = "NU", Amount = 114m, Date = document.Date });
        }
        snapshot.Documents.Add(document);
      }
      return snapshot;
    }
    /// <summary>
    /// Uses a fresh directory: Save refuses existing files (as checked further down) and the
    /// summary is opened with CreateNew, so a second run into the same directory throws before
    /// finishing. Any failed check throws at once, naming the check.
    /// </summary>
    internal static void Run(string directory) {
      if (!Directory.Exists(directory)) throw new DirectoryNotFoundException(directory);
      var tests = new List<string>();
      // Records a check's name only when it passes, so the JSON total counts checks that ran and
      // passed.
      Action<bool, string> check = (passed, name) => { if (!passed) throw new Exception("Falhou: " + name); tests.Add(name); };
      // Only InvalidOperationException counts as a block. Any other exception type escapes and
      // aborts the whole run instead of failing this check.
      Action<Action, string> fails = (action, name) => { var blocked = false; try { action(); } catch (InvalidOperationException) { blocked = true; } check(blocked, name); };
      check(Rules.Classify("FE", "FT") == Section.Excluded, "FE não entra em vendas");
      check(Rules.Classify("FE", "RC") == Section.Payments, "RC em FE é pagamento");
      check(Rules.Classify("SalesInvoices", "RC") == Section.Payments, "RC em vendas é pagamento");
      check(Rules.Classify("InternalDocuments", "") == Section.Excluded, "Internos excluídos");
      fails(() => Rules.Classify("erro", "FT"), "Secção desconhecida bloqueada");
      check(Rules.Number("FT", "SERIE-LONGA", 3, new DateTime(2026, 1, 1), "12") == "FT SERIE-LONGA32026/12", "Numeração histórica sem truncar série");
      check(Rules.Down(12.999m) == 12.99m, "Round.DOWN decimal compatível");
      var xml = Path.Combine(directory, "synthetic-all-sections.xml");
      var hash = Exporter.Save(Fixture(), xml);
      // The 64-character length matches a hex SHA-256 digest, the same form the form shows after
      // export.
      check(hash.Length == 64 && Exporter.Validate(xml).Count == 0, "Cinco secções exportadas e válidas no XSD AO");
      var doc = XDocument.Load(xml); XNamespace ns = "urn:OECD:StandardAuditFile-Tax:AO_1.01_01";
      // Only the FT's net of 100 may reach TotalCredit. The NC's 100 must go to TotalDebit, not be
      // subtracted from the credit.
      check(doc.Descendants(ns + "SalesInvoices").Single().Element(ns + "TotalCredit").Value == "100.00", "TotalCredit das vendas sem inverter com notas de crédito");
      check(doc.Descendants(ns + "SalesInvoices").Single().Element(ns + "TotalDebit").Value == "100.00", "TotalDebit das notas de crédito");
      check(doc.Descendants(ns + "Customer").Count() == 1 && doc.Descendants(ns + "Supplier").Count() == 1, "MasterFiles deduplicados e clientes/fornecedores separados");
      check(doc.Descendants(ns + "Product").Count() == 1, "Artigo comum às secções não duplicado");
      check(doc.Descendants(ns + "ProductDescription").First().Value.Contains("&"), "XML escapa caracteres sem perder informação");
      // Single() also asserts that the whole file holds exactly one SourceDocumentID. Calling
      // Fixture() again is valid because it is deterministic and yields the same numbers.
      check(doc.Descendants(ns + "SourceDocumentID").Single().Element(ns + "OriginatingON").Value == Fixture().Documents[0].Number, "Recibo mantém referência real");
      check(Exporter.Compare(xml, xml).Count == 0, "Comparador sem falsos positivos no mesmo XML");
      var changed = XDocument.Load(xml); changed.Descendants(ns + "GrossTotal").First().Value = "999.00";
      var altered = Path.Combine(directory, "synthetic-altered.xml"); changed.Save(altered);
      check(Exporter.Compare(xml, altered).Any(v => v.Contains("GrossTotal")), "Comparador deteta alteração de montante");
      // Two lines of one article are told apart: a change in the first of them is reported.
      var twoLines = XDocument.Load(xml); var firstLine = twoLines.Descendants(ns + "Line").First(); firstLine.AddAfterSelf(new XElement(firstLine));
      var sameArticle = Path.Combine(directory, "synthetic-same-article.xml"); twoLines.Save(sameArticle);
      // Saving before and after the edit to the same in-memory tree leaves the two files differing
      // only in the first line's Quantity.
      firstLine.Element(ns + "Quantity").Value = "7"; var sameArticleChanged = Path.Combine(directory, "synthetic-same-article-changed.xml"); twoLines.Save(sameArticleChanged);
      check(Exporter.Compare(sameArticle, sameArticleChanged).Any(v => v.Contains("Quantity")), "Comparador distingue linhas do mesmo artigo");
      // The schema holds types and mandatory elements: a date holding text, or an invoice without
      // its Hash, is reported with the line it is on.
      var text = File.ReadAllText(xml); var badDate = Path.Combine(directory, "synthetic-bad-date.xml"); var noHash = Path.Combine(directory, "synthetic-no-hash.xml");
      // The count argument of 1 alters only the first match, leaving the rest of the file
      // schema-valid so the reported error is traceable to this change.
      File.WriteAllText(badDate, new System.Text.RegularExpressions.Regex("<InvoiceDate>[^<]*<").Replace(text, "<InvoiceDate>quinze de janeiro<", 1));
      File.WriteAllText(noHash, new System.Text.RegularExpressions.Regex("<Hash>[^<]*</Hash>").Replace(text, "", 1));
      check(Exporter.Validate(badDate).Any(e => e.StartsWith("Linha ") && e.Contains("quinze")) && Exporter.Validate(noHash).Any(e => e.StartsWith("Linha ")), "XSD rejeita data inválida e elemento obrigatório em falta, com a linha");
      // Save must throw IOException for an existing path. The file's hash must still equal the
      // first export's afterwards, proving no partial write happened.
      var overwrite = false; try { Exporter.Save(Fixture(), xml); } catch (IOException) { overwrite = true; }
      check(overwrite && DatabaseService.HashFile(xml) == hash, "Não sobrescreve XML existente");
      // Each negative case starts from a fresh Fixture() so only one rule is broken at a time.
      var bad = Fixture(); bad.Documents[0].Lines[0].ProductType = ""; fails(() => Exporter.Build(bad), "Falta de tipo SAF-T bloqueia");
      bad = Fixture(); bad.Documents[0].Lines.Clear(); fails(() => Exporter.Build(bad), "Não inventa linha de documento vazio");
      bad = Fixture(); bad.Documents[0].Gross = 0m; fails(() => Exporter.Build(bad), "Totais incoerentes bloqueados");
      bad = Fixture(); bad.Documents[1].Origin = null; fails(() => Exporter.Build(bad), "NC exige origem");
      // The same Document object is added twice, giving two documents with one number.
      bad = Fixture(); bad.Documents.Add(bad.Documents[0]); fails(() => Exporter.Build(bad), "Numeração duplicada bloqueada");
      bad = Fixture(); bad.Documents[4].Payments.Clear(); fails(() => Exporter.Build(bad), "Recibo sem liquidações bloqueado");
      // The settlement falls to 10 while the method and gross stay at 114, so the receipt no
      // longer reconciles.
      bad = Fixture(); bad.Documents[4].Payments[0].Amount = 10m; fails(() => Exporter.Build(bad), "Reconciliação dos recibos");
      bad = Fixture(); bad.Documents[0].Hash = ""; fails(() => Exporter.Build(bad), "Hash original obrigatório");
      // Start stays at 1 January 2026, so an End in 2027 makes the period cross a year boundary.
      bad = Fixture(); bad.Options.End = new DateTime(2027, 1, 1); fails(() => Exporter.Build(bad), "Período entre anos bloqueado");
      bad = Fixture(); bad.Documents[0].Cancelled = true;
      var cancelled = Path.Combine(directory, "synthetic-cancelled.xml"); Exporter.Save(bad, cancelled);
      var cancelledDoc = XDocument.Load(cancelled);
      // The cancelled FT is still written, but the section's credit total drops from 100.00 to
      // 0.00.
      check(cancelledDoc.Descendants(ns + "SalesInvoices").Single().Element(ns + "TotalCredit").Value == "0.00",
        "Anulados ficam no XML mas fora dos totais da secção");
      // Validate is expected to report at least one message for a file declaring a DTD with an
      // external entity, rather than resolving it.
      var unsafeFile = Path.Combine(directory, "unsafe.xml"); File.WriteAllText(unsafeFile, "<!DOCTYPE a [<!ENTITY x SYSTEM 'file:///not-read'>]><a>&x;</a>");
      check(Exporter.Validate(unsafeFile).Count > 0, "DTD/entidades externas bloqueadas");
      // CreateNew throws if the summary already exists instead of replacing an earlier result.
      using (var writer = new StreamWriter(new FileStream(Path.Combine(directory, "saft-tests.json"), FileMode.CreateNew)))
        writer.Write(new JavaScriptSerializer().Serialize(new { total = tests.Count, tests, boundary = "Fixtures sintéticas; não equivale a validação AGT nem comparação com exportação real aceite." }));
    }
  }

  internal sealed class SaftForm : Form {
    private readonly AdminSession session;
    private readonly ComboBox unit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox state = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DateTimePicker start = new DateTimePicker { Format = DateTimePickerFormat.Short };
    private readonly DateTimePicker end = new DateTimePicker { Format = DateTimePickerFormat.Short };
    private readonly TextBox registration = new TextBox { MaxLength = 50 };
    private readonly Label status = new Label();
    private readonly DataGridView grid = new DataGridView();
    private readonly FlowLayoutPanel actions = new FlowLayoutPanel();
    private readonly Button export = new Button { Text = "Gerar XML de conferência", Width = 205, Height = 38, Enabled = false };
    /// <summary>
    /// snapshot is the last analysed data set, or null when there is none or the filters changed
    /// since. busy blocks a second Run while one is in progress. dark selects the palette Theme
    /// applies.
    /// </summary>
    private Snapshot snapshot; private bool busy; private bool dark;
    internal SaftForm(AdminSession active, bool isDark, bool preview = false) {
      session = active; dark = isDark; Text = "Zenvitor | SAF-T AO — Exportador C#"; Size = new Size(1160, 760); MinimumSize = new Size(1000, 690);
      Font = new Font("Segoe UI", 10F); StartPosition = FormStartPosition.CenterParent;
      using (var icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenvitorAdmin.ico")) Icon = new Icon(icon);
      var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(18) };
      // Rows in order: header 95, filters 155, action buttons 50, grid taking the remaining
      // height, status 85.
      foreach (var height in new[] { 95F, 155F, 50F }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
      root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 85F)); Controls.Add(root);
      root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "SAF-T Angola • Motor integralmente C#\r\nFaturação, guias, documentos de trabalho, pagamentos e aquisições.\r\nPré-validação, geração XML, validação XSD e comparação com exportações anteriores.", Font = new Font(Font.FontFamily, 11F) }, 0, 0);
      var filters = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4 };
      filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F)); filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
      filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115F)); filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
      Add(filters, "Empresa / unidade", unit, 0, 0); Add(filters, "Modo", mode, 2, 0); Add(filters, "Data inicial", start, 0, 1); Add(filters, "Data final", end, 2, 1);
      Add(filters, "CompanyID / registo", registration, 0, 2); Add(filters, "Histórico ERP", state, 2, 2);
      // GetControlFromPosition fetches the label just placed at (0,3) so it can span all four
      // columns.
      filters.Controls.Add(new Label { Text = "Use o CompanyID do SAF-T atual. São abrangidos todos os armazéns da unidade; não mistura NIFs. FE excluído; RC tratado como pagamento.", Dock = DockStyle.Fill }, 0, 3); filters.SetColumnSpan(filters.GetControlFromPosition(0, 3), 4);
      mode.Items.AddRange(new object[] { "F — Faturação", "Q — Aquisições + faturação" }); mode.SelectedIndex = 0; state.Items.AddRange(new object[] { "Todos", "Exportados", "Não exportados" }); state.SelectedIndex = 0;
      start.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); end.Value = DateTime.Today;
      root.Controls.Add(filters, 0, 1); actions.Dock = DockStyle.Fill; actions.WrapContents = false; actions.AutoScroll = true;
      // The snapshot is cleared before loading, so a failed load cannot leave an earlier preview
      // enabled for export. Run's catch also clears it. After the await, execution returns to the
      // UI thread, so the grid and status can be set directly.
      AddAction("Analisar / pré-validar", () => Run(async () => {
        snapshot = null; export.Enabled = false; var options = SelectedOptions();
        snapshot = await Task.Run(() => AccessReader.Load(session, options));
        grid.DataSource = snapshot.Documents.Select(d => new { Id = d.Id, Secção = d.Section.ToString(), Número = d.Number, Data = d.Date, Entidade = d.Party.Name, Linhas = d.Lines.Count, Total = d.Gross, Anulado = d.Cancelled }).ToList();
        export.Enabled = true;
        status.Text = snapshot.Documents.Count + " documentos pré-validados.\r\n" + string.Join(" ", snapshot.Notices);
        // The audit runs only after a successful load, with the period written as
        // yyyy-MM-dd/yyyy-MM-dd.
        AdminService.Audit(session, "saft-prevalidacao", options.Start.ToString("yyyy-MM-dd") + "/" + options.End.ToString("yyyy-MM-dd")); }));
      export.Click += (s, e) => Save(); actions.Controls.Add(export);
      AddAction("Validar XML", ValidateXml);
      AddAction("Comparar com ERP", Compare); AddAction("Light / Dark", () => { dark = !dark; Theme(); });
      root.Controls.Add(actions, 0, 2);
      grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
      root.Controls.Add(grid, 0, 3);
      status.Dock = DockStyle.Fill; status.Text = "Leitura local, sem modificar hashes, numeração ou estado de exportação na MDB.\r\nOs XMLs nunca são enviados automaticamente para a AGT ou para outros serviços."; root.Controls.Add(status, 0, 4);
      // Any change to unit, mode, history state, registration or dates discards the preview. This
      // stops an export from using filters that were never pre-validated.
      foreach (var control in new Control[] { unit, mode, state }) ((ComboBox)control).SelectedIndexChanged += (s, e) => InvalidatePreview();
      registration.TextChanged += (s, e) => InvalidatePreview(); start.ValueChanged += (s, e) => InvalidatePreview(); end.ValueChanged += (s, e) => InvalidatePreview();
      // Closing is refused while an action runs, so a worker task is not left writing a file or
      // audit entry behind a closed form.
      FormClosing += (s, e) => { if (busy) e.Cancel = true; };
      // In preview mode no database is read: a single demo entry and test registration are filled
      // in instead of the unit list.
      if (!preview) Shown += (s, e) => Run(async () => {
        var units = await Task.Run(() => AccessReader.Units(session));
        unit.DisplayMember = "NOME"; unit.ValueMember = "ID";
        unit.DataSource = units; }); else { unit.Items.Add("Empresa de demonstração"); unit.SelectedIndex = 0; registration.Text = "REGISTO-TESTE"; }
      Theme();
    }
    /// <summary>
    /// Places the caption in column col and the control in col + 1, so pairs at columns 0 and 2
    /// fill the four-column grid.
    /// </summary>
    private static void Add(TableLayoutPanel panel, string title, Control value, int col, int row) { panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, col, row); value.Dock = DockStyle.Fill; panel.Controls.Add(value, col + 1, row); }
    /// <summary>
    /// Exceptions thrown synchronously by an action are shown through Error. The Light / Dark
    /// toggle gets a narrower width of 108.
    /// </summary>
    private void AddAction(string text, Action action) { var button = new Button { Text = text, Height = 38, Width = text == "Light / Dark" ? 108 : 155, FlatStyle = FlatStyle.Flat }; button.Click += (s, e) => { try { action(); } catch (Exception ex) { Error(ex); } }; actions.Controls.Add(button); }
    private void InvalidatePreview() { snapshot = null; export.Enabled = false; grid.DataSource = null; }
    /// <summary>
    /// Throws before building options when no unit is chosen. Only the date part of the pickers is
    /// kept. Exported receives the displayed text of the history choice, and WarehouseId stays null
    /// so all warehouses of the unit are included.
    /// </summary>
    private Options SelectedOptions() { if (unit.SelectedValue == null) throw new InvalidOperationException("Selecione a empresa/unidade."); var options = new Options { UnitId = Convert.ToInt32(unit.SelectedValue), Start = start.Value.Date, End = end.Value.Date }; options.Mode = mode.SelectedIndex == 0 ? "F" : "Q"; options.Exported = state.Text; options.Registration = registration.Text.Trim(); options.WarehouseId = null; return options; }
    /// <summary>
    /// busy makes repeated clicks a no-op while disabling the whole form. The finally block
    /// restores the form even when the action fails, and a failure also clears the snapshot and the
    /// export button.
    /// </summary>
    private async void Run(Func<Task> action) { if (busy) return; busy = true; Enabled = false; UseWaitCursor = true; try { await action(); } catch (Exception ex) { snapshot = null; export.Enabled = false; Error(ex); } finally { Enabled = true; UseWaitCursor = false; busy = false; } }
    private void Error(Exception ex) { status.Text = ex.Message; MessageBox.Show(this, ex.Message, "Zenvitor | SAF-T", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    /// <summary>
    /// The snapshot only acts as proof that Analyse ran. The file is written from a fresh
    /// AccessReader.Load using the current options, which cannot differ from the analysed ones
    /// because any filter change nulls the snapshot. An existing target is refused even after the
    /// dialog's overwrite prompt, and the confirmation defaults to No. A failing final audit only
    /// adds a warning to the message and does not undo the written file.
    /// </summary>
    private void Save() { try { if (snapshot == null) throw new InvalidOperationException("Faça primeiro a pré-validação."); AdminService.Require(session); using (var dialog = new SaveFileDialog { Filter = "XML SAF-T AO|*.xml", FileName = "SAFT-AO_" + snapshot.Company.TaxId + "_" + snapshot.Options.Start.ToString("yyyyMMdd") + "_CANDIDATO.xml", OverwritePrompt = true }) { if (dialog.ShowDialog(this) != DialogResult.OK) return; if (File.Exists(dialog.FileName)) throw new IOException("Escolha um nome novo; o ficheiro existente será preservado."); if (MessageBox.Show(this, "Confirme a empresa, a unidade e o período apresentados na pré-visualização.\r\n\r\nGerar o ficheiro SAF-T AO?", "Zenvitor | Gerar SAF-T AO", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return; var options = SelectedOptions(); var output = dialog.FileName; Run(async () => { var hash = await Task.Run(() => { AdminService.Require(session); AdminService.Audit(session, "saft-inicio", output); return Exporter.Save(AccessReader.Load(session, options), output); }); var message = "XML gerado e validado no esquema XSD SAF-T AO.\r\n" + output + "\r\nSHA-256: " + hash; try { AdminService.Audit(session, "saft-xml-validado", output + " SHA256=" + hash); } catch { message += "\r\nAviso: não foi possível concluir o log local."; } status.Text = message; MessageBox.Show(this, message, "Zenvitor | XML para conferência"); }); } } catch (Exception ex) { Error(ex); } }
    /// <summary>
    /// Returns null on cancel; callers stop at that point.
    /// </summary>
    private string Pick(string title) { using (var dialog = new OpenFileDialog { Filter = "SAF-T XML|*.xml", Title = title }) return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null; }
    /// <summary>
    /// The session check runs before validation, and validation itself runs on a worker thread so
    /// the form stays responsive on large files. Each message becomes one grid row.
    /// </summary>
    private void ValidateXml() { var path = Pick("Validar XML local sem o modificar"); if (path == null) return; Run(async () => { AdminService.Require(session); var errors = await Task.Run(() => Exporter.Validate(path)); grid.DataSource = errors.Select(e => new { Erro = e }).ToList();
      status.Text = errors.Count == 0 ? "XML válido no esquema SAF-T AO 1.01_01. Reveja os dados fiscais antes da entrega." : errors.Count + " erros XSD (primeiros 100)."; }); }
    /// <summary>
    /// Picking is done in two steps, accepted ERP file first, then the candidate, and cancelling
    /// either aborts. The differences replace the grid contents.
    /// </summary>
    private void Compare() { var original = Pick("Escolher o SAF-T do ERP aceite pela AGT"); if (original == null) return; var candidate = Pick("Escolher o SAF-T candidato C#"); if (candidate == null) return; Run(async () => { AdminService.Require(session); var differences = await Task.Run(() => Exporter.Compare(original, candidate)); grid.DataSource = differences.Select(d => new { Diferença = d }).ToList(); status.Text = differences.Count + " diferenças. Ignora apenas DateCreated e HeaderComment; valores financeiros e referências são comparados. Nenhum XML foi alterado."; }); }
    /// <summary>
    /// The shared palette is applied first, then the export button and grid colours are overridden.
    /// EnableHeadersVisualStyles must be false for the column header colours to take effect.
    /// </summary>
    private void Theme() { var palette = ZenvitorThemePalette.For(dark); MainForm.ApplyPalette(this, palette); export.FlatStyle = FlatStyle.Flat; export.BackColor = palette.Accent; export.ForeColor = Color.White; grid.BackgroundColor = palette.Surface; grid.DefaultCellStyle.BackColor = palette.Surface; grid.DefaultCellStyle.ForeColor = palette.Text; grid.DefaultCellStyle.SelectionBackColor = palette.Accent; grid.DefaultCellStyle.SelectionForeColor = Color.White; grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle.BackColor = palette.SurfaceAlternative; grid.ColumnHeadersDefaultCellStyle.ForeColor = palette.Text; grid.GridColor = palette.Border; }
  }
}
