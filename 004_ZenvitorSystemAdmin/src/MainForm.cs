/*
 * Builds and runs the main administration window, laid out as a three-column, four-row shell. The
 * shell holds a header with the logo and option search, a toolbar for the catalog path, company,
 * login and theme, a left navigation rail, a central content area, a right information panel and a
 * bottom status bar. Rail buttons call page methods, each of which first resets the content area
 * through Page and then adds its own action buttons and grid data. Most buttons are gated by
 * initial-setup mode and by the current AdminSession. Slow work goes through Run, which disables
 * the form and awaits a background Task.Run call; failures go to Error, which drops the session on
 * UnauthorizedAccessException. The constructor only builds the controls, and
 * InitializeStartupAsync must be called afterwards to resolve the catalog, load companies and open
 * the wizard, the login or a review page.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// The window keeps its state in instance fields (session, setup mode, theme, busy flag and
    /// login throttling), and all page methods read and change them on the UI thread.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Application folder passed to the company, KDS and sync services and to the company
        /// wizard, and used as the starting folder when picking an executable.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Model file handed to DbUpdater.DatabaseService for both comparing and applying
        /// migrations.
        /// </summary>
        private readonly string model;
        /// <summary>
        /// Outer layout grid; column 0 switches between 250 and 82 pixels when the rail collapses,
        /// and column 2 between 225 and 0 when the window narrows.
        /// </summary>
        private TableLayoutPanel shell;
        private bool navigationCollapsed;
        /// <summary>
        /// The authenticated session, or null when nobody is logged in; EndSession clears its two
        /// password fields before dropping the reference.
        /// </summary>
        private AdminSession session;
        /// <summary>
        /// Catalog path typed or chosen by the user; every reader trims it before use, except the
        /// company wizard.
        /// </summary>
        private readonly TextBox catalog = new TextBox();
        /// <summary>
        /// Its DataSource is the company list returned by AdminService.Companies, and SelectedItem
        /// is read as a Company throughout the form.
        /// </summary>
        private readonly ComboBox companies = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        /// <summary>
        /// Toolbar line describing the access mode or, after login, the company, account and
        /// database file.
        /// </summary>
        private readonly Label context = new Label();
        private readonly Label heading = new Label();
        private readonly Label description = new Label();
        private readonly Label status = new Label();
        /// <summary>
        /// Single grid shared by every page; Page unbinds it so one page's rows never show on the
        /// next page.
        /// </summary>
        private readonly DataGridView grid = new DataGridView();
        /// <summary>
        /// Rail contents in insertion order: the collapse button, the group labels and one
        /// NavigationButton per option. Filtering, theming and tile clicks find these controls by
        /// type.
        /// </summary>
        private readonly FlowLayoutPanel menu = new FlowLayoutPanel();
        /// <summary>
        /// Per-page action buttons, disposed and recreated on every Page call.
        /// </summary>
        private readonly FlowLayoutPanel actions = new FlowLayoutPanel();
        private readonly Button login = new Button();
        private readonly Button theme = new Button();
        private readonly TextBox menuSearch = new TextBox();
        private readonly Panel header = new Panel();
        /// <summary>
        /// Tile panel sharing the grid's cell; only the overview shows it.
        /// </summary>
        private readonly FlowLayoutPanel home = new FlowLayoutPanel();
        /// <summary>
        /// Right-hand panel whose text SetStatus rebuilds completely each time.
        /// </summary>
        private readonly Label information = new Label();
        private readonly ToolTip navigationTips = new ToolTip();
        private bool dark;
        /// <summary>
        /// True while Run or the startup load is in progress; it makes Run ignore new operations
        /// and blocks closing the window.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True when the catalog holds no companies; secured menu items refuse to run in this mode,
        /// and a successful login clears it.
        /// </summary>
        private bool initialSetupMode;
        /// <summary>
        /// Makes InitializeStartupAsync run only once per form.
        /// </summary>
        private bool startupInitialized;
        /// <summary>
        /// Earliest UTC time at which Login accepts a new attempt; it is set 30 seconds ahead after
        /// five failures in a row.
        /// </summary>
        private DateTime nextLoginUtc;
        /// <summary>
        /// Failed background logins since the last success or lockout; reset to zero on both.
        /// </summary>
        private int failedLogins;
        /// <summary>
        /// One-shot request, set by the review page, to compare the database as soon as the next
        /// login succeeds.
        /// </summary>
        private bool compareAfterLogin;
        /// <summary>
        /// Group currently being filled while the rail is built; AddMenu stamps it on each button
        /// as GroupName and uses it to choose the icon.
        /// </summary>
        private string menuGroup = "INÍCIO";

        /// <summary>
        /// Takes the application root, the model path, the initial catalog path and the starting
        /// theme. It builds every control, then calls EndSession, ShowHome and ApplyTheme in that
        /// order so the first paint already has the context text, the overview page and the
        /// colours. Companies are not loaded here.
        /// </summary>
        internal MainForm(string appRoot, string modelPath, string source, bool isDark)
        {
            this.root = appRoot;
            this.model = modelPath;
            this.dark = isDark;
            Text = "Zenvitor | Administrador de sistema 0.6.16";
            // The window icon and the header logo are both read from manifest resources embedded
            // in the executing assembly.
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenvitorAdmin.ico")) Icon = new Icon(stream);
            Font = new Font("Segoe UI", 10F);
            Size = new Size(1440, 940);
            MinimumSize = new Size(1100, 760);
            StartPosition = FormStartPosition.CenterScreen;

            // Columns are rail 250, content fill and information 225 pixels; rows are header 64,
            // toolbar 120, content fill and status 55.
            shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(0) };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 225));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            Controls.Add(shell);

            header.Dock = DockStyle.Fill;
            header.Margin = new Padding(0);
            shell.Controls.Add(header, 0, 0);
            shell.SetColumnSpan(header, 3);
            var logoPictureBox = new PictureBox { Location = new Point(18, 4), Size = new Size(118, 56), SizeMode = PictureBoxSizeMode.Zoom };
            // The logo is copied into a new Bitmap because a GDI+ image made by Image.FromStream
            // needs its stream to stay open, and both the stream and the source image are disposed
            // here.
            using (var logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenvitorLogo.png"))
            using (var logoImage = Image.FromStream(logoStream))
                logoPictureBox.Image = new Bitmap(logoImage);
            header.Controls.Add(logoPictureBox);
            Label title = new Label { Text = "Administrador", Font = new Font(Font.FontFamily, 17, FontStyle.Bold), Location = new Point(145, 12), Size = new Size(210, 40), TextAlign = ContentAlignment.MiddleLeft };
            header.Controls.Add(title);
            // Re-filters the rail on every keystroke, so the visible options always match the
            // current text.
            menuSearch.Location = new Point(365, 21); menuSearch.Width = 330; menuSearch.AccessibleName = "Pesquisar opções do administrador"; menuSearch.TextChanged += delegate { FilterNavigation(); };
            header.Controls.Add(menuSearch);
            Label searchHint = new Label { Text = "Pesquisar opções · Ctrl+K", Location = new Point(710, 22), Size = new Size(225, 28) };
            header.Controls.Add(searchHint);
            // KeyPreview lets Ctrl+K reach the form's KeyDown whatever control has focus;
            // SuppressKeyPress keeps the key out of that control.
            KeyPreview = true;
            KeyDown += delegate(object sender, KeyEventArgs e) { if (e.Control && e.KeyCode == Keys.K) { menuSearch.Focus(); menuSearch.SelectAll(); e.SuppressKeyPress = true; } };

            // Toolbar columns are label 100, field fill, then two buttons of 145 and 120 pixels;
            // the third row, spanning all four columns, holds the context line.
            var toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 3 };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            toolbar.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            toolbar.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            toolbar.Controls.Add(new Label { Text = "Catálogo", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            catalog.Text = source;
            catalog.Dock = DockStyle.Fill;
            toolbar.Controls.Add(catalog, 1, 0);
            // Ends the current session before loading, because the company list is about to be
            // replaced. The catalog is then read on a background thread inside Run.
            Button load = Button("Carregar empresas", delegate
            {
                Run(async delegate
                {
                    EndSession();
                    companies.DataSource = await Task.Run(() => AdminService.Companies(catalog.Text.Trim(), root));
                    SetStatus("Selecione a empresa e autentique-se.");
                });
            });
            toolbar.Controls.Add(load, 2, 0);
            theme.Text = "Light / Dark"; theme.FlatStyle = FlatStyle.Flat; theme.Dock = DockStyle.Fill;
            // Only flips the flag and repaints; pages that open dialogs pass the flag along and
            // take back the dialog's final choice.
            theme.Click += delegate { dark = !dark; ApplyTheme(); };
            toolbar.Controls.Add(theme, 3, 0);
            toolbar.Controls.Add(new Label { Text = "Empresa", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            companies.Dock = DockStyle.Fill;
            // Any change of company ends the session, clears the grid and returns to the overview,
            // so a session never stays open on a company other than the one it was made for.
            companies.SelectedIndexChanged += delegate { EndSession(); grid.DataSource = null; ShowHome(); };
            toolbar.Controls.Add(companies, 1, 1);
            // Owner drawing lets the dropdown follow the palette. Selected items get the accent
            // colour with white text; the rest get the surface colour with the palette text
            // colour.
            companies.DrawMode = DrawMode.OwnerDrawFixed;
            companies.ItemHeight = 24;
            companies.DrawItem += delegate (object sender, DrawItemEventArgs e)
            {
                var palette = Zenvitor.Interop.UI.ZenvitorThemePalette.For(dark);
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (var brush = new SolidBrush(selected ? palette.Accent : palette.Surface))
                    e.Graphics.FillRectangle(brush, e.Bounds);
                // An index below zero (no item to draw) leaves only the background; long names are
                // cut with an ellipsis.
                if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, companies.Items[e.Index].ToString(), companies.Font, e.Bounds, selected ? Color.White : palette.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            login.Text = "Entrar"; login.FlatStyle = FlatStyle.Flat; login.Dock = DockStyle.Fill;
            login.Click += delegate
            {
                // One button does both jobs: with a session it logs out and shows the overview,
                // and without one it starts Login.
                if (session != null) { EndSession(); ShowHome(); } else Login();
            };
            toolbar.Controls.Add(login, 2, 1);
            toolbar.Controls.Add(Button("Escolher MDB", BrowseCatalog), 3, 1);
            context.Dock = DockStyle.Fill; context.AutoEllipsis = true;
            toolbar.Controls.Add(context, 0, 2); toolbar.SetColumnSpan(context, 4);
            toolbar.Padding = new Padding(12, 8, 12, 0);
            shell.Controls.Add(toolbar, 1, 1); shell.SetColumnSpan(toolbar, 2);

            // Top-down flow without wrapping keeps one option per line, with a scroll bar when the
            // options overflow.
            menu.Dock = DockStyle.Fill; menu.FlowDirection = FlowDirection.TopDown; menu.WrapContents = false; menu.AutoScroll = true; menu.Margin = new Padding(0); menu.Padding = new Padding(10, 10, 2, 0);
            // The rail spans rows 1 and 2, beside both the toolbar and the content.
            shell.Controls.Add(menu, 0, 1); shell.SetRowSpan(menu, 2);
            Button collapseButton = Button("☰  Recolher / expandir", ToggleNavigation); collapseButton.Width = 220; menu.Controls.Add(collapseButton);
            // Each Group call must come before its options, since AddMenu reads menuGroup at the
            // moment it is called.
            Group("EMPRESAS");
            // Passing false leaves an item unsecured, so it runs without a login even in
            // initial-setup mode; here that covers the overview, company creation, catalog
            // management, product updates and diagnostics.
            AddMenu("Visão geral", ShowHome, false);
            AddMenu("Abrir ERP / POS", LaunchPage);
            AddMenu("Criar empresa", NewCompanyPage, false);
            AddMenu("Gerir catálogo", CatalogPage, false);
            Group("BASES DE DADOS");
            AddMenu("Cópias de segurança", BackupPage);
            AddMenu("Comparar / atualizar DB", UpdatePage);
            AddMenu("Base KDS da empresa", KdsPage);
            AddMenu("Sincronizador", SyncPage);
            Group("CONFIGURAÇÃO");
            // Configuration options come from the keys of AdminService.Views. "Utilizadores" opens
            // the users page, "Perfis" and "Permissões" both open the permissions page, and every
            // other key opens the generic table view.
            foreach (string view in AdminService.Views.Keys)
            {
                // A local copy per loop pass gives each button's closure its own view name.
                string captured = view;
                AddMenu(view, delegate { if (captured == "Utilizadores") UsersPage(); else if (captured == "Perfis" || captured == "Permissões") PermissionsPage(); else View(captured); });
            }
            Group("LICENCIAMENTO E FISCAL");
            AddMenu("Licenças e módulos", LicensesPage);
            // The SAF-T dialog gets the current session and theme; being secured, it opens only
            // after the session check has passed.
            AddMenu("SAF-T AO · C#", delegate { using (var d = new SystemAdmin.Saft.SaftForm(session, dark, false)) d.ShowDialog(this); });
            Group("FERRAMENTAS");
            AddMenu("Atualizar produtos", OpenProductUpdates, false);
            AddMenu("Consola SQL", ConsolePage);
            AddMenu("Diagnóstico da máquina", DiagnosticsPage, false);
            // Creates the log folder if it does not exist, then opens it through the shell.
            AddMenu("Registo de operações", delegate { Directory.CreateDirectory(AdminService.LogDirectory); Process.Start(new ProcessStartInfo(AdminService.LogDirectory) { UseShellExecute = true }); });

            // Content rows are heading 48, description 116, actions 50 and the rest for data; the
            // grid and the home tiles are both placed in that last row and shown one at a time.
            var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(14, 0, 0, 0) };
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 116));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            heading.Dock = DockStyle.Fill; heading.Font = new Font(Font.FontFamily, 18, FontStyle.Bold);
            description.Dock = DockStyle.Fill;
            actions.Dock = DockStyle.Fill; actions.WrapContents = false; actions.AutoScroll = true;
            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells; grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            content.Controls.Add(heading, 0, 0); content.Controls.Add(description, 0, 1); content.Controls.Add(actions, 0, 2); content.Controls.Add(grid, 0, 3);
            shell.Controls.Add(content, 1, 2);
            home.Dock = DockStyle.Fill; home.AutoScroll = true; home.WrapContents = true; content.Controls.Add(home, 0, 3);
            information.Dock = DockStyle.Fill; information.Padding = new Padding(16); information.Font = new Font(Font.FontFamily, 10F); shell.Controls.Add(information, 2, 2);
            status.Dock = DockStyle.Fill; status.Padding = new Padding(12, 12, 0, 0); status.AutoEllipsis = true; shell.Controls.Add(status, 0, 3); shell.SetColumnSpan(status, 3);
            // The information panel is shown only at 1330 pixels of width or more; at the
            // 1100-pixel minimum its column shrinks to 0 and the content takes the space.
            Resize += delegate { bool wide = Width >= 1330; information.Visible = wide; shell.ColumnStyles[2].Width = wide ? 225 : 0; };
            // Closing is refused while a background operation runs, so its continuation never
            // touches a closed form.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; SetStatus("Aguarde o fim da operação antes de fechar."); } };
            // EndSession fills the context line and ShowHome the content area, and ApplyTheme then
            // colours everything built above.
            EndSession();
            ShowHome();
            ApplyTheme();
        }

        /// <summary>
        /// Must run once after the form is created; later calls return immediately. It sets busy
        /// and disables the form by hand instead of using Run, because the follow-up steps (review
        /// page, wizard or login) must run after the form is enabled again. The catalog is resolved
        /// by StartupService.EnsureCatalog, and the returned path replaces the toolbar text before
        /// companies are loaded from it. For example, with three companies and no review, the
        /// status reads "3 empresa(s) carregada(s)..." and nothing else opens.
        /// </summary>
        internal async Task InitializeStartupAsync(bool forceNewCompany, DatabaseReviewRequest review = null)
        {
            if (startupInitialized) return;
            startupInitialized = true;
            busy = true;
            Enabled = false;
            UseWaitCursor = true;
            bool openWizard = false;
            bool openFirstAdministrator = false;
            try
            {
                var startup = await Task.Run(() => StartupService.EnsureCatalog(catalog.Text.Trim(), root));
                catalog.Text = startup.Path;
                var available = await Task.Run(() => AdminService.Companies(startup.Path, root));
                companies.DataSource = available;
                // An empty catalog puts the window into initial-setup mode, which also forces the
                // company wizard to open.
                initialSetupMode = available.Count == 0;
                openWizard = forceNewCompany || initialSetupMode;
                // With exactly one company and no wizard, the window checks whether that company
                // has any users yet. If the count is zero, the login dialog opens by itself; if
                // the check throws, the error is ignored and no dialog opens.
                if (!openWizard && available.Count == 1)
                {
                    try
                    {
                        openFirstAdministrator = await Task.Run(() => FirstAdministratorService.UserCount(available[0], "") == 0);
                    }
                    catch { openFirstAdministrator = false; }
                }
                // Status text priority: a newly created catalog first, then an empty catalog, then
                // the company count.
                SetStatus(startup.Created
                    ? "Catálogo vazio criado e verificado. Conclua agora a primeira empresa e o respetivo administrador."
                    : initialSetupMode
                    ? "Catálogo vazio. Crie a primeira empresa; não é necessário login nesta fase."
                    : available.Count + " empresa(s) carregada(s). Selecione uma empresa e autentique-se.");
            }
            catch (Exception ex) { Error(ex); }
            finally
            {
                busy = false;
                Enabled = true;
                UseWaitCursor = false;
            }
            // A review sent by the ERP selects its company and asks for a login before comparing.
            if (review != null)
            {
                // Setting SelectedItem runs the selection handler, which ends any session and
                // shows the overview; ReviewPage then replaces that page. The return skips the
                // wizard and the automatic login.
                try { companies.SelectedItem = review.Select((System.Collections.Generic.List<Company>)companies.DataSource); ReviewPage(review); }
                catch (Exception ex) { Error(ex); }
                return;
            }
            // These dialogs open only after the finally block has re-enabled the form, so they
            // have a live owner.
            if (openWizard) OpenInitialization();
            else if (openFirstAdministrator) Login();
        }

        /// <summary>
        /// Factory for flat 180×38 buttons. The click is wrapped so that exceptions thrown before
        /// or outside Run, such as a failed session check, reach Error instead of escaping the
        /// event handler.
        /// </summary>
        private Button Button(string text, Action action)
        {
            var b = new Button { Text = text, Height = 38, Width = 180, FlatStyle = FlatStyle.Flat, Margin = new Padding(3), AutoEllipsis = true };
            b.Click += delegate { try { action(); } catch (Exception ex) { Error(ex); } };
            return b;
        }
        /// <summary>
        /// Creates one rail button that records its group and icon. The icon is picked in this
        /// order: "Visão" gives home, the user and profile names give users, "Licenças" gives
        /// shield, any option in "BASES DE DADOS" gives data, and everything else gives document.
        /// For example, "Sincronizador" gives data and "Consola SQL" gives document. The
        /// "utilizador" test is case-sensitive, which is why "Utilizadores" is matched by equality.
        /// </summary>
        private void AddMenu(string text, Action action, bool secured = true)
        {
            string symbol = text.Contains("Visão") ? "home" : (text.Contains("utilizador") || text == "Utilizadores" || text == "Perfis" || text == "Permissões") ? "users" : text.Contains("Licenças") ? "shield" : menuGroup == "BASES DE DADOS" ? "data" : "document";
            // Rail buttons are always drawn dark, whatever the content theme.
            var b = new NavigationButton { Text = text, AccessibleName = text, GroupName = menuGroup, Symbol = symbol, Dark = true };
            navigationTips.SetToolTip(b, text);
            b.Click += delegate
            {
                try
                {
                    // Setup mode is checked before the session, so during installation the user
                    // sees the setup message instead of a login error. The highlight changes only
                    // after both checks pass, so a refused click leaves the previous option
                    // highlighted.
                    if (secured)
                    {
                        if (initialSetupMode)
                            throw new UnauthorizedAccessException("Conclua primeiro a criação da empresa e do primeiro administrador.");
                        AdminService.Require(session);
                    }
                    // Exactly one rail button ends up selected; Invalidate repaints each one with
                    // its new state.
                    foreach (NavigationButton other in menu.Controls.OfType<NavigationButton>()) { other.Selected = other == b; other.Invalidate(); }
                    action();
                }
                catch (Exception ex) { Error(ex); }
            };
            menu.Controls.Add(b);
        }
        /// <summary>
        /// Group labels carry the same text as their buttons' GroupName, which is how
        /// FilterNavigation decides whether a label still has any visible options.
        /// </summary>
        private void Group(string name)
        {
            menuGroup = name;
            menu.Controls.Add(new Label { Text = name, Width = 220, Height = 28, Padding = new Padding(8, 10, 0, 0), Font = new Font(Font.FontFamily, 8, FontStyle.Bold) });
        }
        /// <summary>
        /// Switches the rail between 82 and 250 pixels and resizes every button in the menu to
        /// match (45 or 220). It then re-runs the filter, which hides the group labels while the
        /// rail is collapsed.
        /// </summary>
        internal void ToggleNavigation()
        {
            navigationCollapsed = !navigationCollapsed;
            shell.ColumnStyles[0].Width = navigationCollapsed ? 82 : 250;
            foreach (Button item in menu.Controls.OfType<Button>()) item.Width = navigationCollapsed ? 45 : 220;
            FilterNavigation();
        }
        /// <summary>
        /// Case-insensitive substring match on either the option text or its group; an empty query
        /// matches everything, because IndexOf with an empty string returns 0. For example, "dados"
        /// keeps all four options of "BASES DE DADOS" visible. A label stays visible only when the
        /// rail is expanded and at least one of its buttons is still visible.
        /// </summary>
        private void FilterNavigation()
        {
            string query = menuSearch.Text.Trim();
            foreach (NavigationButton button in menu.Controls.OfType<NavigationButton>())
                button.Visible = button.Text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 || button.GroupName.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
            foreach (Label group in menu.Controls.OfType<Label>()) group.Visible = !navigationCollapsed && menu.Controls.OfType<NavigationButton>().Any(button => button.GroupName == group.Text && button.Visible);
        }
        /// <summary>
        /// Page-level buttons use the same error-wrapping factory as the rest of the window.
        /// </summary>
        private void Action(string text, Action action) { actions.Controls.Add(Button(text, action)); }
        /// <summary>
        /// Every page method calls this first. It sets the heading and description, shows the grid
        /// instead of the tiles, disposes the previous action buttons, unbinds the grid and
        /// refreshes the status. Disposing a control removes it from its parent, so the while loop
        /// shrinks the collection until it is empty. A typical status reads "Empresa: X | Sessão
        /// até 14:35", with the expiry shown in local time.
        /// </summary>
        private void Page(string title, string detail)
        {
            heading.Text = title; description.Text = detail; home.Visible = false; grid.Visible = true;
            while (actions.Controls.Count > 0) actions.Controls[0].Dispose(); grid.DataSource = null;
            SetStatus("Empresa: " + ((companies.SelectedItem as Company)?.Name ?? "nenhuma") + " | " + (session == null ? "Sem sessão" : "Sessão até " + session.ExpiresUtc.ToLocalTime().ToString("HH:mm")));
            ApplyTheme();
        }
        /// <summary>
        /// Sets the status bar and rebuilds the information panel from the selected company, the
        /// session and setup mode; callers use it after any of these change so the panel stays
        /// current.
        /// </summary>
        private void SetStatus(string text)
        {
            var selected = companies.SelectedItem as Company;
            status.Text = text;
            information.Text = "PAINEL DE INFORMAÇÃO\r\n\r\nEMPRESA\r\n" + (selected?.Name ?? "Nenhuma selecionada") + "\r\nID do catálogo: " + (selected == null ? "—" : selected.Id.ToString()) + "\r\nNIF catálogo: " + (selected?.TaxId ?? "—") + "\r\n\r\nSESSÃO\r\n" + (initialSetupMode ? "Instalação inicial" : (session == null ? "Não autenticada" : session.UserName + "\r\nAté " + session.ExpiresUtc.ToLocalTime().ToString("HH:mm"))) + "\r\n\r\nESTADO\r\n" + text + "\r\n\r\nSAF-T AO\r\nExportação e validação\r\n\r\nADMINISTRADOR\r\n0.6.16 · " + Environment.MachineName;
        }
        /// <summary>
        /// Central error sink. An UnauthorizedAccessException also ends the session and returns to
        /// the overview before the message is shown; every other exception leaves the session as it
        /// was.
        /// </summary>
        private void Error(Exception ex)
        {
            if (ex is UnauthorizedAccessException)
            {
                EndSession();
                ShowHome();
            }
            SetStatus(ex.Message);
            MessageBox.Show(this, ex.Message, "Zenvitor | Administração", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Fire-and-forget runner, declared async void, so callers carry on before the operation
        /// finishes. While busy, a second call is dropped without any message, and the whole form
        /// is disabled so no other click can start work. Exceptions from the awaited operation are
        /// caught here and passed to Error.
        /// </summary>
        private async void Run(Func<Task> operation)
        {
            if (busy) return;
            busy = true; Enabled = false; UseWaitCursor = true;
            try { await operation(); }
            catch (Exception ex) { Error(ex); }
            finally { busy = false; Enabled = true; UseWaitCursor = false; }
        }
        /// <summary>
        /// Clears the password fields on the session object itself before dropping it, then resets
        /// the login button and the context line according to setup mode. It does not refresh the
        /// page, so callers follow it with ShowHome or a reload.
        /// </summary>
        private void EndSession()
        {
            if (session != null) { session.DatabasePassword = null; session.PasswordHash = null; }
            session = null;
            login.Text = "Entrar";
            context.Text = initialSetupMode
                ? "Instalação inicial • Crie a primeira empresa e o primeiro administrador sem login prévio."
                : "Acesso por empresa • Parceiros, técnicos e administradores dos clientes usam uma conta autorizada.";
        }
        /// <summary>
        /// Choosing a catalog file only replaces the path and empties the company list; companies
        /// are loaded when the user presses the load button.
        /// </summary>
        private void BrowseCatalog()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Catálogo de empresas|*.mdb;*.accdb", Title = "Selecionar Empresas.mdb" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    EndSession(); companies.DataSource = null; catalog.Text = dialog.FileName; ShowHome();
                }
        }
        /// <summary>
        /// The compare request is consumed on entry, even when the lockout or missing-company check
        /// stops the login. LoginDialog either returns Yes with a session it already built, which
        /// is taken as is, or OK with credentials, which are checked in the background by
        /// AdminService.Login.
        /// </summary>
        private void Login()
        {
            // Set by the review page, so that its login goes straight on to the comparison.
            bool compare = compareAfterLogin; compareAfterLogin = false;
            // Lockout check; for example, after a fifth failure at 10:00:00, attempts are refused
            // until 10:00:30.
            if (DateTime.UtcNow < nextLoginUtc) { Error(new InvalidOperationException("Aguarde 30 segundos antes de voltar a tentar.")); return; }
            var company = companies.SelectedItem as Company;
            if (company == null) { Error(new InvalidOperationException("Carregue e selecione primeiro uma empresa.")); return; }
            using (var dialog = new LoginDialog(company, dark))
            {
                var result = dialog.ShowDialog(this);
                // Accepting a ready session gives the same result as a checked login: the failure
                // count is reset, setup mode ends and the toolbar shows the account.
                if (result == DialogResult.Yes && dialog.CreatedSession != null)
                {
                    session = dialog.CreatedSession;
                    failedLogins = 0;
                    initialSetupMode = false;
                    login.Text = "Terminar sessão";
                    context.Text = company.Name + " | Conta: " + session.UserName + " | " + company.Database;
                    ShowHome();
                }
                else if (result == DialogResult.OK)
                {
                    // Copies the credentials into locals so the dialog can clear its own copies
                    // before it is disposed; the locals are nulled in the finally block below.
                    string user = dialog.UserName, password = dialog.Password, dbPassword = dialog.DatabasePassword;
                    dialog.ClearPasswords();
                    // The failure count goes up only when the background login throws. On the
                    // fifth failure it arms the 30-second lockout and resets to zero, and the
                    // exception is rethrown to Run for the message.
                    Run(async delegate
                    {
                        try
                        {
                            // The session field changes only when the login succeeds; a failure
                            // keeps the previous null value.
                            session = await Task.Run(() => AdminService.Login(company, user, password, dbPassword));
                            failedLogins = 0;
                            initialSetupMode = false;
                            login.Text = "Terminar sessão";
                            context.Text = company.Name + " | Conta: " + session.UserName + " | " + company.Database;
                            // For a review, the update page is built right away, but the
                            // comparison is queued with BeginInvoke. A direct call would still be
                            // inside this Run, whose busy flag would make the comparison's own Run
                            // call a no-op.
                            if (!compare) ShowHome();
                            else { UpdatePage(); BeginInvoke(new System.Action(CompareWithModel)); }
                        }
                        catch { if (++failedLogins >= 5) { nextLoginUtc = DateTime.UtcNow.AddSeconds(30); failedLogins = 0; } throw; }
                        finally { password = null; dbPassword = null; }
                    });
                }
            }
        }
        /// <summary>
        /// Selects the overview option in the rail, then shows a welcome page whose text depends on
        /// setup mode. The feature table is bound to the grid, which is then hidden behind the
        /// tiles. The tiles are rebuilt from scratch on each call.
        /// </summary>
        private void ShowHome()
        {
            foreach (NavigationButton item in menu.Controls.OfType<NavigationButton>()) item.Selected = item.Text == "Visão geral";
            Page("Bem-vindo(a), " + (session?.UserName ?? "Administrador"), initialSetupMode ? "Instalação inicial do ecossistema Zenvitor\r\nAinda não existe uma empresa no catálogo. Abra Criar empresa: o assistente validará a licença, criará a MDB e configurará o primeiro administrador.\r\nDepois desse passo, todas as gestões internas passam a exigir login." : "Administração do ecossistema Zenvitor\r\nSelecione uma empresa e entre com uma conta Administrador. A sessão é revalidada em cada operação e expira ao fim de 15 minutos.\r\nAcesso rápido às bases de dados, configurações, licenças e ferramentas.");
            var table = new DataTable();
            table.Columns.Add("Área"); table.Columns.Add("Disponibilidade nesta prévia");
            table.Rows.Add("Empresas e acesso", "Catálogo, seleção e autenticação por empresa");
            table.Rows.Add("Bases de dados", "Cópia exclusiva + SHA-256; comparação e migrações aprovadas");
            table.Rows.Add("Configurações", "Cadastro de utilizadores partilhado com ERP/POS; artigos, documentos, perfis, IVA e permissões");
            table.Rows.Add("ERP / POS", "Lançamento do executável escolhido; mantém o login próprio");
            table.Rows.Add("Novas empresas", "Catálogo vazio, licença, modelo de negócio e primeiro administrador numa inicialização guiada");
            table.Rows.Add("SAF-T AO em C#", "Cinco secções, validação XSD local e comparação com exportações anteriores");
            table.Rows.Add("Consola SQL", "Consultas diretas autenticadas, alterações transacionais e exportação JSON");
            grid.DataSource = table; while (home.Controls.Count > 0) home.Controls[0].Dispose();
            // Each tile forwards its click to the rail button with exactly the same text, using
            // Single. Every name here must therefore match exactly one rail option, including the
            // configuration names that come from AdminService.Views. The forwarded click goes
            // through that option's login check.
            foreach (string item in new[] { "Atualizar produtos", "Cópias de segurança", "Comparar / atualizar DB", "Base KDS da empresa", "Sincronizador", "Tipos de artigo", "Tipos de documento", "Perfis", "Utilizadores", "IVA e isenções", "Licenças e módulos", "SAF-T AO · C#", "Abrir ERP / POS" })
            {
                string name = item;
                // Unlike the rail, tiles follow the current theme, and their icon is chosen from
                // their own text.
                var tile = new NavigationButton { Text = name, Width = 245, Height = 82, Margin = new Padding(5), Symbol = name.Contains("Licenças") ? "shield" : name.Contains("DB") || name.Contains("segurança") ? "data" : "document", Dark = dark };
                tile.Click += delegate { menu.Controls.OfType<NavigationButton>().Single(b => b.Text == name).PerformClick(); };
                home.Controls.Add(tile);
            }
            home.Controls.Add(new Label { Text = "Zenvitor Administrador\r\nGestão centralizada · Bases de dados preservadas\r\n\r\nSAF-T AO integrado · Exportação, validação e comparação.", AutoSize = false, Width = 530, Height = 135, Padding = new Padding(16), Font = new Font(Font.FontFamily, 13F) });
            // The tiles are brought to the front of the cell they share with the grid, then
            // recoloured.
            grid.Visible = false; home.Visible = true; home.BringToFront(); ApplyTheme();
        }
        /// <summary>
        /// Opens user management at once and also leaves a button to reopen it after the dialog
        /// closes.
        /// </summary>
        private void UsersPage()
        {
            Page("Utilizadores", "Crie e edite contas da empresa no mesmo cadastro usado pelo Zenvitor ERP e pelos POS.\r\nA ficha inclui identificação, código inicial, supervisor, perfil e acessos. Light/Dark disponível.\r\nA autorização Gmail/Microsoft é gerida na ficha do ERP.");
            Action("Abrir gestão de utilizadores", OpenUsers);
            OpenUsers();
        }

        /// <summary>
        /// A Retry result from the product update dialog closes this main window.
        /// </summary>
        private void OpenProductUpdates()
        {
            using (var dialog = new ProductUpdatesForm(root, dark))
                if (dialog.ShowDialog(this) == DialogResult.Retry) Close();
        }
        /// <summary>
        /// The controller returns the theme chosen inside it. ApplyTheme runs in finally, so the
        /// colours are updated even if the dialog throws. The status line then reads the company
        /// from the session.
        /// </summary>
        private void OpenUsers()
        {
            try { dark = UserManagementController.Show(this, session, dark); }
            finally { ApplyTheme(); }
            SetStatus("Gestão de utilizadores encerrada. Empresa: " + session.Company.Name);
        }
        private void PermissionsPage()
        {
            Page("Perfis e permissões", "Gestão por árvore e listas formatadas. Escolha um perfil, filtre por módulo ou grupo e passe as permissões entre disponíveis e ativadas.\r\nAs alterações só são aplicadas ao guardar, com backup e histórico. IDs negativos são permitidos.");
            Action("Abrir gestão de perfis e permissões", OpenPermissions);
            OpenPermissions();
        }
        /// <summary>
        /// The permission dialog can change the theme, and its final choice is copied back before
        /// recolouring.
        /// </summary>
        private void OpenPermissions()
        {
            using (var dialog = new PermissionForm(session, dark))
            {
                dialog.ShowDialog(this);
                dark = dialog.Dark;
            }
            ApplyTheme();
        }
        /// <summary>
        /// Generic configuration page. Tables known to ConfigurationEditor get its guidance text
        /// and an edit button; any other view is read-only. "Atualizar lista" rebuilds the whole
        /// page. The data loads in the background.
        /// </summary>
        private void View(string name)
        {
            Page(name, ConfigurationEditor.Tables.ContainsKey(name)
                ? ConfigurationEditor.Guidance(name) + "\r\nUse Editar dados; a gravação exige confirmação, backup e transação."
                : "Consulta dos dados da empresa. IDs negativos preservados. Permissões pela existência do registo, sem avaliar PERMITE. A atribuição de permissões continua no ERP.");
            Action("Atualizar lista", delegate { View(name); });
            if (ConfigurationEditor.Tables.ContainsKey(name)) Action("Editar dados", delegate
            {
                AdminService.Require(session);
                // The editor receives the DataTable currently bound to the grid; if nothing is
                // bound yet, for example while the load is still running, the click does nothing.
                var data = grid.DataSource as DataTable;
                if (data == null) return;
                using (var dialog = new ConfigurationForm(session, name, data, dark)) dialog.ShowDialog(this);
                View(name);
            });
            // The session is captured into a local when the page opens, so the background read
            // uses that session even if the field changes before it runs.
            AdminSession active = session;
            Run(async delegate { grid.DataSource = await Task.Run(() => AdminService.ReadView(active, name)); ApplyTheme(); });
        }
        /// <summary>
        /// Loads every license of the company into the grid. The "hash" column is hidden but kept
        /// in the data, because the module action reads it from the selected row.
        /// </summary>
        private void LicensesPage()
        {
            Page("Licenças e módulos", "Todas as licenças desta base, sem substituir as anteriores. Pode carregar um ficheiro local ou autorizar esta instalação no MyZenvitor por QR Code/código manual.\r\nAntes da importação, o Administrador valida o NIF, prazo, módulos e a mesma hash legada usada pelo ERP. Os direitos contratuais nunca são editados aqui.");
            Action("Atualizar lista", LicensesPage);
            Action("Carregar ficheiro .lic", ImportLicenseFile);
            Action("Autorizar no MyZenvitor", AuthorizeLicenses);
            Action("Módulos da licença", delegate
            {
                // Needs a selected row from a table that has a "hash" column; the module list then
                // replaces the license list, and the heading shows that row's IdSol.
                var row = grid.CurrentRow?.DataBoundItem as DataRowView;
                if (row == null || !row.DataView.Table.Columns.Contains("hash")) throw new InvalidOperationException("Selecione uma licença na lista.");
                string hash = Convert.ToString(row["hash"]); AdminSession active = session;
                Run(async delegate { grid.DataSource = await Task.Run(() => LicenseService.Modules(active, hash)); heading.Text = "Módulos da licença " + row["IdSol"]; ApplyTheme(); });
            });
            Action("Dados da empresa na licença", delegate
            {
                AdminSession active = session;
                Run(async delegate
                {
                    // The license identity is read with the company and its database password,
                    // then shown as plain text.
                    var identity = await Task.Run(() => LicenseService.Identity(active.Company, active.DatabasePassword));
                    MessageBox.Show(this, identity.Description, "Zenvitor | Dados de licença", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            });
            // The session is checked and the opening is audited before the portal is started
            // through the shell.
            Action("Abrir portal Zenvitor", delegate { AdminService.Require(session); AdminService.Audit(session, "licencas-abrir-portal", "Sem dados na URL"); Process.Start(new ProcessStartInfo("https://portal.example") { UseShellExecute = true }); });
            AdminSession current = session;
            Run(async delegate { grid.DataSource = await Task.Run(() => LicenseService.Load(current)); if (grid.Columns.Contains("hash")) grid.Columns["hash"].Visible = false; ApplyTheme(); });
        }

        /// <summary>
        /// Checks the session before the file dialog opens. The import and the list reload run in
        /// one background operation, and the import's status text is shown last.
        /// </summary>
        private void ImportLicenseFile()
        {
            AdminService.Require(session);
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Licença Zenvitor|*.lic|Todos os ficheiros|*.*", Title = "Carregar licença para a empresa selecionada" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                AdminSession active = session; string path = dialog.FileName;
                Run(async delegate
                {
                    string status = await Task.Run(() => LicenseService.Import(active, path));
                    grid.DataSource = await Task.Run(() => LicenseService.Load(active));
                    if (grid.Columns.Contains("hash")) grid.Columns["hash"].Visible = false;
                    ApplyTheme();
                    MessageBox.Show(this, status, "Zenvitor | Licença validada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }
        }
        /// <summary>
        /// The pairing dialog gets the company, its tax ID and the newest local license ID. The
        /// files it returns are imported one by one in a single background task; if any import
        /// throws, the loop stops there and Error reports it. On success, the per-file results are
        /// shown one per line.
        /// </summary>
        private void AuthorizeLicenses()
        {
            AdminService.Require(session);
            AdminSession active = session;
            string localLicenseId = LicenseService.LatestLicenseId(active);
            using (LicensePairingForm dialog = new LicensePairingForm(active.Company, active.Company.TaxId, localLicenseId, dark))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.LicenseFiles.Count == 0) return;
                string[] files = dialog.LicenseFiles.ToArray();
                Run(async delegate
                {
                    string[] results = await Task.Run(() => files.Select(path => LicenseService.Import(active, path)).ToArray());
                    grid.DataSource = await Task.Run(() => LicenseService.Load(active));
                    if (grid.Columns.Contains("hash")) grid.Columns["hash"].Visible = false;
                    ApplyTheme();
                    MessageBox.Show(this, string.Join(Environment.NewLine, results), "Zenvitor | Licenças atualizadas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }
        }
        /// <summary>
        /// The backup action checks the session, asks for a destination folder, and runs
        /// AdminService.Backup in the background, showing the result string it returns.
        /// </summary>
        private void BackupPage()
        {
            Page("Cópias de segurança", "Feche o ERP e os POS que usam esta base antes de copiar. Escolha o disco onde guardar.\r\nA cópia só é feita se for possível obter acesso exclusivo ao ficheiro; no fim é comparado o SHA-256. Não substitui cópias existentes.\r\nRestauro ainda não disponibilizado nesta prévia.");
            Action("Criar cópia verificada", delegate
            {
                AdminService.Require(session);
                using (var dialog = new FolderBrowserDialog { Description = "Pasta local para guardar a cópia (pode ser noutro disco)" })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                AdminSession active = session; string directory = dialog.SelectedPath;
                Run(async delegate { string result = await Task.Run(() => AdminService.Backup(active, directory)); SetStatus("Cópia verificada: " + result); MessageBox.Show(this, result, "Zenvitor | Cópia verificada"); });
                    }
            });
            // Action buttons are created after Page has applied the theme, so each page recolours
            // at its end to paint them.
            ApplyTheme();
        }
        /// <summary>
        /// Page shown when the ERP reports differences. Without a session, its button logs in with
        /// the compare request set; with one, it goes straight to the update page.
        /// </summary>
        private void ReviewPage(DatabaseReviewRequest review)
        {
            Page("Comparar e atualizar a base", "O ERP detetou diferenças na base " + review.Database + ".\r\nEntre com uma conta de administrador desta empresa; depois use Comparar / atualizar DB.");
            Action("Entrar e comparar", delegate { if (session == null) { compareAfterLogin = true; Login(); } else UpdatePage(); });
            ApplyTheme();
        }
        /// <summary>
        /// The session is checked again on the background thread, then the company database is
        /// compared with the model file using the session's database password, and the differences
        /// fill the grid.
        /// </summary>
        private void CompareWithModel()
        {
            AdminSession active = session;
            Run(async delegate { grid.DataSource = await Task.Run(() => { AdminService.Require(active); return new DbUpdater.DatabaseService(model).Compare(active.Company.Database, active.DatabasePassword); }); ApplyTheme(); });
        }
        /// <summary>
        /// The page offers a comparison and the application of approved migrations.
        /// </summary>
        private void UpdatePage()
        {
            Page("Comparar e atualizar a base", "Reutiliza o motor Zenvitor.DbUpdater e o modelo validado. Aplica apenas as migrações aprovadas; diferenças adicionais exigem revisão.\r\nAntes de qualquer alteração, o Administrador configura automaticamente o Jet x86 MaxLocksPerFile para 200000; esta ação exige executar o Administrador como Windows Administrator. A atualização usa cópia de segurança, acesso exclusivo e transação.");
            Action("Comparar", CompareWithModel);
            // Order matters here. The session is checked, the user confirms (the default button is
            // No), and the Jet setting is prepared on the UI thread, where an elevation prompt can
            // appear. Only then does the background work start.
            Action("Aplicar aprovadas", delegate
            {
                AdminService.Require(session);
                if (MessageBox.Show(this, "Empresa: " + session.Company.Name + "\r\nBase: " + session.Company.Database + "\r\n\r\nFeche o ERP e os POS. Aplicar as migrações aprovadas com backup automático?", "Zenvitor | Confirmar atualização", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                PrepareJetForUpdate();
                AdminSession active = session;
                Run(async delegate
                {
                    DbUpdater.DatabaseTarget result = await Task.Run(() =>
                    {
                        AdminService.Require(active);
                        // Free space of twice the database size is required in both the database
                        // folder and the temp folder; for example, a 300 MB file needs 600 MB in
                        // each. The checked multiplication throws OverflowException instead of
                        // wrapping to a wrong size.
                        long length = new FileInfo(active.Company.Database).Length;
                        AdminService.SpaceFor(Path.GetDirectoryName(active.Company.Database), checked(length * 2));
                        AdminService.SpaceFor(Path.GetTempPath(), checked(length * 2));
                        AdminService.Audit(active, "migracao-inicio", "20261015.01");
                        return new DbUpdater.DatabaseService(model).Apply(new DbUpdater.DatabaseTarget { Company = active.Company.Name, Path = active.Company.Database }, active.DatabasePassword, false);
                    });
                    SetStatus(result.Status + " | Log: " + result.Log);
                    MessageBox.Show(this, result.Status + "\r\nBackup: " + result.Backup + "\r\nLog: " + result.Log, "Zenvitor | Atualização");
                });
            });
            ApplyTheme();
        }
        /// <summary>
        /// Tries to set Jet MaxLocksPerFile to 200000 in this process. If that throws
        /// InvalidOperationException, it starts this same executable with "--configure-jet" through
        /// the "runas" verb, waits for it, and tries again in this process. A non-zero exit code
        /// becomes an error. The Win32Exception that Process.Start raises when elevation is refused
        /// becomes an InvalidOperationException. Any other exception from the first attempt
        /// propagates unchanged. WaitForExit blocks the UI thread until the elevated process ends.
        /// </summary>
        private static void PrepareJetForUpdate()
        {
            try { DbUpdater.DatabaseService.EnsureJetMaxLocksPerFile(200000); }
            catch (InvalidOperationException ex)
            {
                try
                {
                    ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, "--configure-jet") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                    using (Process configuration = Process.Start(info)) { configuration.WaitForExit(); if (configuration.ExitCode != 0) throw new InvalidOperationException("A preparação automática do Jet não foi concluída. Confirme o pedido do Windows e tente novamente.", ex); }
                    DbUpdater.DatabaseService.EnsureJetMaxLocksPerFile(200000);
                }
                catch (System.ComponentModel.Win32Exception winEx) { throw new InvalidOperationException("A atualização foi cancelada porque o Windows não autorizou preparar MaxLocksPerFile.", winEx); }
            }
        }
        /// <summary>
        /// Provisioning runs in the background with the application root; the folder button opens
        /// the directory of the path that KdsService.DatabasePath builds for the session's company.
        /// </summary>
        private void KdsPage()
        {
            Page("Base KDS da empresa", "Cria e valida a base independente usada pelo KDS: zenvitordb_kds_<ID do catálogo>.mdb, na pasta da base principal.\r\nA cópia parte do modelo KDS validado, nunca substitui uma base KDS existente e grava o CompanyID da empresa selecionada em KDS_CONFIG.");
            Action("Gerar / validar KDS", delegate
            {
                AdminService.Require(session);
                AdminSession active = session;
                Run(async delegate { var result = await Task.Run(() => KdsService.Provision(active, root)); SetStatus(result.Status + " " + result.Path); MessageBox.Show(this, result.Status + "\r\n\r\n" + result.Path, "Zenvitor | KDS"); });
            });
            Action("Abrir pasta da base KDS", delegate { AdminService.Require(session); Process.Start(new ProcessStartInfo(Path.GetDirectoryName(KdsService.DatabasePath(session.Company))) { UseShellExecute = true }); });
            ApplyTheme();
        }
        /// <summary>
        /// Unlike most pages, the company overview is read from the catalog synchronously on the UI
        /// thread every time this page is built, including after "Atualizar estado".
        /// </summary>
        private void SyncPage()
        {
            Page("Gestor do sincronizador", "Mostra todas as empresas do catálogo e o estado real da configuração e do serviço de cada uma.\r\nO Administrador transmite apenas o ID da empresa selecionada; o assistente do Sync calcula e valida tenant, base ERP e credenciais online.");
            Action("Abrir gestor do Sync", delegate
            {
                AdminService.Require(session);
                // Only the catalog ID of the company is handed to the sync tools, together with
                // the application root.
                SyncAgentIntegration.OpenManager(session.Company.Id, root);
                SetStatus("Gestor do Sync aberto na empresa " + session.Company.Id + ".");
            });
            Action("Setup desta empresa", delegate
            {
                AdminService.Require(session);
                SyncAgentIntegration.OpenSetup(session.Company.Id, root);
                SetStatus("Setup do Sync aberto para a empresa " + session.Company.Id + ".");
            });
            Action("Atualizar estado", SyncPage);
            Action("Compatibilidade ERP", delegate
            {
                AdminService.Require(session);
                using (var dialog = new SyncSettingsForm(session, dark))
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        SetStatus("Configuração SYNC legada gravada para o ID de catálogo " + session.Company.Id + ".");
            });
            // The grid lists every catalog company, not only the one that is logged in; the
            // "Configuração" column fills the remaining width when present.
            grid.DataSource = SyncAgentIntegration.Overview(AdminService.Companies(catalog.Text.Trim(), root));
            if (grid.Columns.Contains("Configuração")) grid.Columns["Configuração"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            ApplyTheme();
        }
        private void NewCompanyPage()
        {
            // This page and its wizard are unsecured, so a company can be created before any
            // login, which initial setup requires.
            Page("Criar empresa — inicialização guiada", "Comece por uma licença Zenvitor: nome e NIF são lidos do ficheiro e não podem ser editados no assistente.\r\nEscolha o modelo de negócio, IVA, tipos de artigo e a primeira conta administrativa. Nenhum movimento ou utilizador de exemplo é copiado.\r\nA criação e o registo no catálogo não exigem login; a gestão da empresa criada continua protegida pela conta ERP.");
            Action("Inicializar empresa", OpenCompanyWizard);
            ApplyTheme();
        }
        /// <summary>
        /// The wizard gets the model path derived from the root, the catalog path, the root, the
        /// current session (possibly null) and the theme. Nothing changes unless it returns OK and
        /// reports a created company.
        /// </summary>
        private void OpenCompanyWizard()
        {
            using (var dialog = new CompanyBootstrapForm(CompanyBootstrapForm.ModelPath(root), catalog.Text, root, session, dark))
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.CompanyCreated)
                {
                    EndSession();
                    // The catalog is reread so the new company appears in the list. Initial setup
                    // mode ends only once the catalog holds at least one company; it is set before
                    // the list, whose selection handler redraws the context and home page with it.
                    var available = AdminService.Companies(catalog.Text.Trim(), root);
                    initialSetupMode = available.Count == 0;
                    companies.DataSource = available;
                    if (dialog.CreatedSession != null)
                    {
                        // Selecting the new company runs the selection handler, which ends any
                        // session, so the created session is taken only afterwards.
                        companies.SelectedItem = available.FirstOrDefault(x => x.Id == dialog.CreatedSession.Company.Id);
                        session = dialog.CreatedSession;
                        login.Text = "Terminar sessão";
                        context.Text = session.Company.Name + " | Conta: " + session.UserName + " | " + session.Company.Database;
                        SetStatus("Empresa, primeiro administrador e serviços iniciais configurados. Sessão iniciada.");
                        ShowHome();
                    }
                    else SetStatus("Empresa e primeiro administrador criados. Selecione a empresa e entre com a conta configurada.");
                }
        }
        /// <summary>
        /// The page is built first so it stays behind the wizard; after a successful run with a
        /// session, the overview replaces it.
        /// </summary>
        internal void OpenInitialization()
        {
            NewCompanyPage();
            OpenCompanyWizard();
        }
        /// <summary>
        /// Whatever the catalog dialog returns, the session is ended and the company list reloaded,
        /// since entries may have been added, changed or removed.
        /// </summary>
        private void CatalogPage()
        {
            Page("Catálogo de empresas", "Adicione, edite ou remova entradas do Empresas.mdb sem login. O Admin resolve o catálogo selecionado ou configurado por DSN, mas altera apenas o ficheiro MDB encontrado.\r\nCada alteração pede confirmação e backup verificado. Remover uma entrada não elimina a base da empresa.");
            Action("Abrir gestão do catálogo", delegate
            {
                using (var dialog = new CatalogForm(catalog.Text.Trim(), dark)) dialog.ShowDialog(this);
                EndSession(); companies.DataSource = AdminService.Companies(catalog.Text.Trim(), root);
                SetStatus("Catálogo atualizado. Selecione a empresa e entre para gerir dados internos.");
            });
            ApplyTheme();
        }
        /// <summary>
        /// Launches a chosen ERP or POS executable for the logged-in company. The user picks the
        /// file, sees its file version and confirms (the default is No). The session is checked
        /// again because it may have expired while the dialogs were open. The launch is audited,
        /// then the program starts in its own folder with "/E" and the company ID; for example, ID
        /// 7 gives "/E7".
        /// </summary>
        private void LaunchPage()
        {
            Page("Abrir ERP ou POS", "Escolha explicitamente o executável da versão pretendida. O administrador não escolhe uma versão de produção automaticamente.\r\nÉ enviado apenas /E<ID da empresa>, conforme o contrato de arranque VB6. Não são transmitidas palavras-passe. O ERP/POS mantém a sua autenticação e tem de usar o mesmo catálogo.");
            Action("Selecionar executável", delegate
            {
                AdminService.Require(session);
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Executável Zenvitor|*.exe", InitialDirectory = root })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(dialog.FileName);
                    if (MessageBox.Show(this, dialog.FileName + "\r\nVersão: " + info.FileVersion + "\r\nEmpresa: " + session.Company.Name + " (/E" + session.Company.Id + ")\r\n\r\nConfirma que esta aplicação utiliza o mesmo catálogo de empresas?", "Zenvitor | Abrir aplicação", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        return;
                    AdminService.Require(session);
                    AdminService.Audit(session, "abrir-aplicacao", dialog.FileName);
                    Process.Start(new ProcessStartInfo(dialog.FileName, "/E" + session.Company.Id) { WorkingDirectory = Path.GetDirectoryName(dialog.FileName), UseShellExecute = true });
                }
            });
            ApplyTheme();
        }
        /// <summary>
        /// The console dialog gets the session and theme, and the session is checked again when the
        /// button is pressed.
        /// </summary>
        private void ConsolePage()
        {
            Page("Consola SQL", "Execute consultas diretamente na base da empresa autenticada. SELECT/TRANSFORM apresentam resultados e podem ser exportados para JSON.\r\nComandos de alteração exigem confirmação, usam acesso exclusivo e transação; em erro é feito rollback. Todas as execuções ficam auditadas pelo resumo SHA-256 da instrução.");
            Action("Abrir consola", delegate { AdminService.Require(session); using (var dialog = new SqlConsoleForm(session, dark)) dialog.ShowDialog(this); });
            ApplyTheme();
        }
        /// <summary>
        /// Unsecured, so it runs without a login. It passes the selected company's database path,
        /// or null when nothing is selected, and the diagnostic text becomes the page description.
        /// </summary>
        private void DiagnosticsPage()
        {
            Page("Diagnóstico local", AdminService.Diagnostics((companies.SelectedItem as Company)?.Database));
            Action("Atualizar diagnóstico", DiagnosticsPage); ApplyTheme();
        }
        /// <summary>
        /// The content palette is applied to the whole window first. The header and rail are then
        /// repainted with the dark palette, so they stay dark in both themes; reversing this order
        /// would let the first pass overwrite the rail. Grid colours are set one by one, and
        /// EnableHeadersVisualStyles is turned off so the header colours take effect.
        /// </summary>
        private void ApplyTheme()
        {
            var p = Zenvitor.Interop.UI.ZenvitorThemePalette.For(dark);
            ApplyPalette(this, p); heading.ForeColor = p.Text; status.ForeColor = p.MutedText;
            grid.BackgroundColor = p.Surface; grid.EnableHeadersVisualStyles = false;
            grid.DefaultCellStyle.BackColor = p.Surface; grid.DefaultCellStyle.ForeColor = p.Text;
            grid.DefaultCellStyle.SelectionBackColor = p.Accent; grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.BackColor = p.SurfaceAlternative; grid.ColumnHeadersDefaultCellStyle.ForeColor = p.Text;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = p.SurfaceAlternative; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = p.Text;
            grid.GridColor = p.Border;
            var rail = Zenvitor.Interop.UI.ZenvitorThemePalette.For(true);
            ApplyPalette(header, rail); ApplyPalette(menu, rail); menu.BackColor = rail.Surface; status.BackColor = rail.Background; status.ForeColor = rail.Text;
            foreach (Label label in menu.Controls.OfType<Label>()) { label.BackColor = rail.Surface; label.ForeColor = rail.MutedText; }
            foreach (NavigationButton button in menu.Controls.OfType<NavigationButton>()) { button.Dark = true; button.Invalidate(); }
            foreach (NavigationButton tile in home.Controls.OfType<NavigationButton>()) { tile.Dark = dark; tile.Invalidate(); }
            information.BackColor = p.Surface;
        }
        /// <summary>
        /// Recursively paints a control tree. Text boxes, combo boxes and buttons get the surface
        /// colour, other controls the background colour, and flat buttons get the border colour.
        /// Any colour set earlier on a child is overwritten, so specific colours must be applied
        /// after this call.
        /// </summary>
        internal static void ApplyPalette(Control control, Zenvitor.Interop.UI.ZenvitorThemePalette p)
        {
            control.BackColor = control is TextBox || control is ComboBox || control is Button ? p.Surface : p.Background; control.ForeColor = p.Text;
            if (control is Button button) button.FlatAppearance.BorderColor = p.Border;
            foreach (Control child in control.Controls) ApplyPalette(child, p);
        }
    }
}
