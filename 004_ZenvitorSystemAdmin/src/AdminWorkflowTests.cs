/*
 * Runs an end-to-end self-test of the admin workflow inside a hidden Windows Forms message loop.
 * Run shows an offscreen host form, runs RunAsync once that form is shown, closes the host
 * afterwards and rethrows any failure. RunAsync creates fresh Jet databases, fills a company
 * catalog and hashes every file. It then checks startup request parsing and selection, the main
 * form's startup state, and the catalog editor's layout and validation in light and dark themes.
 * Each passed check is recorded for a JSON summary; the first failed check throws and ends the
 * run, and a final rehash confirms no database changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Zenvitor.DbUpdater;

namespace Zenvitor.SystemAdmin
{
    internal static class AdminWorkflowTests
    {
        /// <summary>
        /// Blocks until the host closes; Application.Run supplies the message loop and UI
        /// synchronization context that the awaited form startup and the DoEvents calls rely on.
        /// </summary>
        internal static void Run(string directory)
        {
            Exception failure = null;
            // The far negative location keeps the host off every screen while it still takes part
            // in the message loop.
            var host = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(-32000, -32000), ShowInTaskbar = false };
            try
            {
                // The handler is async void, so exceptions are stored here instead of escaping
                // into the loop; closing the host in finally is what lets Application.Run return.
                host.Shown += async (s, e) => { try { await RunAsync(directory); } catch (Exception ex) { failure = ex; } finally { host.Close(); } };
                Application.Run(host);
            }
            finally { host.Dispose(); }
            // ExceptionDispatchInfo rethrows on the caller's thread with the original stack trace
            // kept.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private static async Task RunAsync(string directory)
        {
            // Refuses an existing folder, so every database, screenshot and result file comes from
            // this run.
            if (Directory.Exists(directory)) throw new IOException("Use uma pasta de testes nova.");
            Directory.CreateDirectory(directory);
            var results = new List<string>();
            // Only passed checks are recorded, so on success the list length equals the number of
            // checks made.
            Action<bool, string> check = (ok, text) => { if (!ok) throw new Exception("Falhou: " + text); results.Add(text); };
            // Passes only when the action throws ArgumentException or InvalidOperationException;
            // if nothing is thrown the check fails, and other exception types propagate and end
            // the run.
            Action<Action, string> rejected = (action, text) =>
            {
                var ok = false;
                try { action(); }
                catch (ArgumentException) { ok = true; }
                catch (InvalidOperationException) { ok = true; }
                check(ok, text);
            };
            var catalog = Path.Combine(directory, "Empresas.mdb");
            var first = Path.Combine(directory, "primeira.mdb");
            var target = Path.Combine(directory, "empresa com espacos.mdb");
            // Three empty Jet files: the catalog and one database for each test company.
            foreach (var path in new[] { catalog, first, target }) CreateDatabase(path);
            using (var connection = AdminService.Open(catalog, "", true))
            {
                using (var command = new OleDbCommand("CREATE TABLE Empresas (ID LONG, EMPRESA TEXT(150), NIF TEXT(30), BaseDadosCaminho TEXT(255), BaseDadosNome TEXT(150))", connection)) command.ExecuteNonQuery();
                // Company 10 is inserted first, so a selection that silently fell back to the
                // first row would pick the wrong ID.
                var companies = new[] { new Company { Id = 10, Name = "A primeira empresa", Database = first }, new Company { Id = 20, Name = "Empresa enviada pelo ERP", Database = target } };
                foreach (var company in companies)
                    using (var command = new OleDbCommand("INSERT INTO Empresas VALUES (?,?,?,?,?)", connection))
                    {
                        // OLE DB binds ? placeholders by position, so these five values must stay
                        // in the same order as the table's columns; the parameter names are
                        // ignored.
                        command.Parameters.AddWithValue("id", company.Id);
                        command.Parameters.AddWithValue("name", company.Name);
                        command.Parameters.AddWithValue("nif", "TESTE");
                        command.Parameters.AddWithValue("folder", directory);
                        // The catalog keeps the folder and the extensionless file name in separate
                        // columns, e.g. the directory and "primeira".
                        command.Parameters.AddWithValue("file", Path.GetFileNameWithoutExtension(company.Database));
                        command.ExecuteNonQuery();
                    }
            }
            // Hashes are taken after setup and before any UI runs, and are compared again at the
            // very end.
            var hashes = new[] { catalog, first, target }.ToDictionary(path => path, DatabaseService.HashFile);
            // This request carries both the target path and company ID 20.
            var request = DatabaseReviewRequest.Parse(new[] { "--review-database", "--database", target, "--company-id", "20" });
            var available = AdminService.Companies(catalog, directory);
            check(request.Select(available).Id == 20, "Encaminhamento seleciona a empresa indicada, não a primeira");
            check(DatabaseReviewRequest.Parse(new string[0]) == null, "Arranque normal preservado");
            check(DatabaseReviewRequest.Parse(new[] { "--review-database", "--database", target }).Select(available).Id == 20, "Seleção pelo caminho quando não existe ID");
            // A negative ID is accepted by parsing and kept as given.
            check(DatabaseReviewRequest.Parse(new[] { "--review-database", "--database", target, "--company-id", "-7" }).CompanyId == -7, "ID negativo preservado");
            rejected(() => DatabaseReviewRequest.Parse(new[] { "--review-database" }), "Rejeita base em falta");
            rejected(() => DatabaseReviewRequest.Parse(new[] { "--review-database", "--database", "relativa.mdb" }), "Rejeita caminho relativo");
            rejected(() => DatabaseReviewRequest.Parse(new[] { "--review-database", "--database", target, "--company-id", "x" }), "Rejeita ID inválido");
            rejected(() => DatabaseReviewRequest.Parse(new[] { "--review-database", "--database", target, "--database", first }), "Rejeita parâmetro repetido");
            // ID 10 belongs to the first database while the path points to the target, so Select
            // must refuse the mismatch.
            rejected(() => DatabaseReviewRequest.Parse(new[] { "--review-database", "--database", target, "--company-id", "10" }).Select(available), "ID e caminho têm de corresponder à mesma empresa");
            // The list holds only its first company, so the requested one is missing and Select
            // must throw rather than pick another.
            rejected(() => request.Select(new[] { available[0] }), "Empresa não registada não muda para outra base");
            // The form is given the first company's database, yet the checks below expect company
            // 20, which only the request supplies.
            using (var form = new MainForm(directory, first, catalog, true))
            {
                Offscreen(form);
                await form.InitializeStartupAsync(false, request);
                var controls = Descendants(form).ToList();
                // Single throws if the form shows no combo box or more than one.
                var selected = controls.OfType<ComboBox>().Single().SelectedItem as Company;
                check(selected != null && selected.Id == 20, "Administrador abre com a empresa correta selecionada");
                check(controls.OfType<Button>().Any(b => b.Text == "Entrar e comparar"), "Solicita autenticação antes da comparação");
                check(!controls.OfType<Button>().Any(b => b.Text == "Aplicar aprovadas"), "Sem sessão não apresenta aplicação de migrações");
                check(controls.OfType<Label>().Any(l => l.Text.Contains(target) && l.Text.Contains("ERP detetou")), "Contexto apresenta a base enviada pelo ERP");
                Capture(form, Path.Combine(directory, "revisao-db-dark.png"));
            }
            // A long network path, used to check that the full path is kept and wrapped rather
            // than cut.
            const string sharedFolder = @"\\servidor-zenvitor\Empresas\" + @"Implementacao e configuracao de clientes" + @"\" + @"Implementacao e configuracao de clientes" + @"\" + @"Implementacao e configuracao de clientes" + @"\" + @"Implementacao e configuracao de clientes";
            var existing = new CatalogEntry { Id = 37, Name = "Zenvitor · Empresa de demonstração", TaxId = "5000000000", Folder = sharedFolder, DatabaseName = "empresa_principal_2026" };
            foreach (var dark in new[] { false, true })
                using (var dialog = new CatalogEntryDialog(existing, dark))
                {
                    Offscreen(dialog);
                    var path = (TextBox)dialog.Controls.Find("DatabasePath", true).Single();
                    var save = (Button)dialog.Controls.Find("SaveCompany", true).Single();
                    var previousPathWidth = 0;
                    // For each width the path box must stay at least 480 px wide, grow past the
                    // previous width and keep Save inside the client area.
                    foreach (var width in new[] { 764, 940, 1200 })
                    {
                        dialog.ClientSize = new Size(width, 560);
                        dialog.PerformLayout();
                        // Processing pending messages lets layout finish before sizes are
                        // measured.
                        Application.DoEvents();
                        check(path.Width >= 480, "Caminho largo em " + width + " px / " + (dark ? "dark" : "light"));
                        check(path.Text == existing.DatabaseFile && path.Multiline && path.WordWrap, "Caminho completo preservado / " + width + " / " + dark);
                        // Save's screen origin is mapped into dialog client coordinates; the check
                        // fails if any part of the button lies outside.
                        check(dialog.ClientRectangle.Contains(new Rectangle(dialog.PointToClient(save.PointToScreen(Point.Empty)), save.Size)), "Guardar visível / " + width + " / " + dark);
                        if (previousPathWidth != 0) check(path.Width > previousPathWidth, "Campo acompanha o aumento da janela / " + width + " / " + dark);
                        previousPathWidth = path.Width;
                        Capture(dialog, Path.Combine(directory, "catalogo-editar-" + (dark ? "dark" : "light") + "-" + width + ".png"));
                    }
                    // The existing entry's database file is not in the test folder, so saving must
                    // be refused and DialogResult stays None.
                    save.PerformClick();
                    check(dialog.DialogResult == DialogResult.None, "Base inexistente mantém o editor aberto / " + dark);
                    path.Text = target;
                    save.PerformClick();
                    check(dialog.DialogResult == DialogResult.OK && dialog.Value.Id == 37 && dialog.Value.DatabaseFile == target, "Guardar mantém ID e caminho / " + dark);
                    // The original entry is unchanged, so the dialog edited a copy and returned it
                    // through Value.
                    check(existing.DatabaseFile != target, "Editor preserva a entrada original até confirmar / " + dark);
                }
            using (var dialog = new CatalogEntryDialog(null, false))
            {
                Offscreen(dialog);
                ((Button)dialog.Controls.Find("SaveCompany", true).Single()).PerformClick();
                // A new entry starts with empty fields, so saving must leave the dialog open.
                check(dialog.DialogResult == DialogResult.None, "Adicionar exige nome, NIF e base");
                Capture(dialog, Path.Combine(directory, "catalogo-adicionar-light.png"));
            }
            foreach (var pair in hashes) check(DatabaseService.HashFile(pair.Key) == pair.Value, "Sem alteração dos dados: " + Path.GetFileName(pair.Key));
            // The summary holds the pass count and the text of every passed check.
            File.WriteAllText(Path.Combine(directory, "workflow-tests.json"), new JavaScriptSerializer().Serialize(new { passed = results.Count, results = results }));
        }
        /// <summary>
        /// Depth-first, parent before children, covering controls nested inside panels and
        /// containers at any depth.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var c in Descendants(child)) yield return c;
            }
        }
        /// <summary>
        /// Showing the form creates its handle and runs its first layout; DoEvents lets that finish
        /// before the caller measures or captures it.
        /// </summary>
        private static void Offscreen(Form form)
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-32000, -32000);
            form.ShowInTaskbar = false;
            form.Show();
            Application.DoEvents();
        }
        /// <summary>
        /// The bitmap uses the full window size, so borders and caption are captured as well as the
        /// client area.
        /// </summary>
        private static void Capture(Form form, string path)
        {
            using (var bitmap = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                bitmap.Save(path);
            }
        }

        /// <summary>
        /// ADOX is late-bound by ProgID; Create writes an empty Jet 4.0 file and opens a
        /// connection, which is closed at once, and the COM object is released even when Create
        /// fails.
        /// </summary>
        private static void CreateDatabase(string path)
        {
            var type = JetEngine.TypeFromProgID("ADOX.Catalog", true);
            var catalog = Activator.CreateInstance(type);
            try
            {
                ((dynamic)catalog).Create("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path);
                ((dynamic)catalog).ActiveConnection.Close();
            }
            finally { JetEngine.Release(catalog); }
        }
    }
}
