using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.Interop.Contracts;

namespace Zenvitor.Interop.UI
{
    internal sealed class ClassicLoginForm : Form
    {
        private readonly TextBox userText;
        private readonly TextBox passwordText;
        private readonly DateTimePicker workDate;

        public ClassicLoginForm(string companyName, string backgroundImagePath, string lastUser)
        {
            Text = "Zenvitor ERP - Login Classic C#";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(891, 452);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 10f);

            // The background image is loaded only when the path exists. It is copied into a new
            // Bitmap so the file handle is released when the source image is disposed.
            if (!string.IsNullOrWhiteSpace(backgroundImagePath) && File.Exists(backgroundImagePath))
            {
                using (Image source = Image.FromFile(backgroundImagePath))
                {
                    BackgroundImage = new Bitmap(source);
                }
                BackgroundImageLayout = ImageLayout.Stretch;
            }
            else
            {
                BackColor = Color.FromArgb(35, 48, 63);
            }

            // Alpha 238 draws the panel as nearly opaque white over the background image.
            Panel panel = new Panel { BackColor = Color.FromArgb(238, 255, 255, 255), Location = new Point(585, 20), Size = new Size(285, 410) };
            Label title = NewLabel("ZENVITOR ERP", 20, 22, 245, 32, 18f, true);
            Label company = NewLabel(string.IsNullOrWhiteSpace(companyName) ? "Empresa" : companyName, 20, 62, 245, 44, 9f, false);
            Label userLabel = NewLabel("Utilizador", 20, 122, 245, 24, 9f, true);
            userText = NewTextBox(lastUser, 20, 148, false);
            Label passwordLabel = NewLabel("Palavra-passe", 20, 198, 245, 24, 9f, true);
            passwordText = NewTextBox(string.Empty, 20, 224, true);
            Label dateLabel = NewLabel("Data de trabalho", 20, 274, 245, 24, 9f, true);
            workDate = new DateTimePicker { Location = new Point(20, 300), Size = new Size(245, 29), Format = DateTimePickerFormat.Long };
            Button cancel = new Button { Text = "Sair", DialogResult = DialogResult.Cancel, Location = new Point(20, 350), Size = new Size(105, 40) };
            // Clicking OK closes the dialog with OK unless ValidateLogin resets DialogResult
            // first.
            Button ok = new Button { Text = "Entrar", DialogResult = DialogResult.OK, Location = new Point(135, 350), Size = new Size(130, 40), BackColor = Color.FromArgb(47, 91, 63), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            ok.Click += ValidateLogin;
            panel.Controls.AddRange(new Control[] { title, company, userLabel, userText, passwordLabel, passwordText, dateLabel, workDate, cancel, ok });
            Controls.Add(panel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The user name is trimmed, but the password is returned exactly as typed.
        /// </summary>
        public string LoginUser { get { return userText.Text.Trim(); } }
        public string LoginPassword { get { return passwordText.Text; } }
        /// <summary>
        /// Only the date part is kept, with the time of day set to midnight.
        /// </summary>
        public DateTime WorkDate { get { return workDate.Value.Date; } }

        private static Label NewLabel(string text, int x, int y, int width, int height, float size, bool bold)
        {
            return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), BackColor = Color.Transparent };
        }

        private static TextBox NewTextBox(string text, int x, int y, bool password)
        {
            return new TextBox { Text = text ?? string.Empty, Location = new Point(x, y), Size = new Size(245, 30), UseSystemPasswordChar = password };
        }

        private void ValidateLogin(object sender, EventArgs e)
        {
            if (LoginUser.Length == 0)
            {
                MessageBox.Show(this, "Indique o utilizador.", "Zenvitor ERP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Setting DialogResult to None stops the OK button from closing the form when the
                // user name is empty.
                DialogResult = DialogResult.None;
                userText.Focus();
            }
        }
    }

    // A shorter repeat of UserDirectoryForm (UserDirectoryForm.cs holds the full one); kept out of the build.
#if USER_DIRECTORY_REPEAT
    internal sealed class UserDirectoryForm : Form
    {
        internal const int ActionClose = 0;
        internal const int ActionNew = 1;
        internal const int ActionEdit = 2;
        internal const int ActionManageProfile = 3;

        private readonly List<UserDirectoryItem> users;
        private readonly bool canCreate;
        private readonly bool canEdit;
        private readonly bool canManageProfiles;
        private bool darkTheme;
        private ZenvitorThemePalette theme;

        private readonly Panel headerPanel;
        private readonly Panel toolbarPanel;
        private readonly Panel detailsPanel;
        private readonly Panel footerPanel;
        private readonly Label titleLabel;
        private readonly Label companyLabel;
        private readonly Label countLabel;
        private readonly Label selectedNameLabel;
        private readonly Label selectedLoginLabel;
        private readonly Label selectedProfileLabel;
        private readonly Label selectedContactLabel;
        private readonly Label selectedStatusLabel;
        private readonly Label initialsLabel;
        private readonly TextBox searchText;
        private readonly ComboBox statusFilter;
        private readonly ComboBox platformFilter;
        private readonly ListView usersList;
        private readonly Button themeButton;
        private readonly Button newButton;
        private readonly Button editButton;
        private readonly Button profileButton;
        private readonly Button closeButton;

        public UserDirectoryForm(string companyName, string usersData, bool allowCreate, bool allowEdit, bool allowManageProfiles, bool initialDarkTheme, string profileActionText = "Gerir perfil e permissões")
        {
            users = ParseUsers(usersData);
            canCreate = allowCreate;
            canEdit = allowEdit;
            canManageProfiles = allowManageProfiles;
            darkTheme = initialDarkTheme;
            theme = ZenvitorThemePalette.For(darkTheme);

            Text = "Zenvitor ERP - Utilizadores";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1120, 720);
            MinimumSize = new Size(1040, 660);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);

            headerPanel = new Panel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(30, 16, 24, 10), Tag = "background" };
            titleLabel = NewLabel("Utilizadores", 30, 15, 500, 38, 22f, true, "text");
            companyLabel = NewLabel(string.IsNullOrWhiteSpace(companyName) ? "ZENVITOR ERP" : "ZENVITOR ERP  ·  " + companyName.Trim(), 32, 56, 600, 24, 9f, false, "muted");
            themeButton = NewButton(string.Empty, false);
            themeButton.Location = new Point(948, 26);
            themeButton.Size = new Size(138, 38);
            themeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            themeButton.Click += delegate { ToggleTheme(); };
            headerPanel.Controls.AddRange(new Control[] { titleLabel, companyLabel, themeButton });

            toolbarPanel = new Panel { Dock = DockStyle.Top, Height = 78, Padding = new Padding(24, 18, 24, 12), Tag = "surface" };
            Label searchLabel = NewLabel("Pesquisar", 25, 6, 120, 18, 8.5f, true, "muted");
            searchText = new TextBox { Location = new Point(25, 28), Size = new Size(300, 30), Font = new Font("Segoe UI", 10f), Tag = "field" };
            searchText.TextChanged += delegate { RefreshList(); };
            statusFilter = NewFilter(new[] { "Todos os estados", "Ativos", "Bloqueados" }, 344, 28, 150);
            platformFilter = NewFilter(new[] { "Todas plataformas", "Core + POS", "Apenas Core" }, 508, 28, 160);
            statusFilter.SelectedIndexChanged += delegate { RefreshList(); };
            platformFilter.SelectedIndexChanged += delegate { RefreshList(); };
            newButton = NewButton("+  Novo utilizador", true);
            newButton.Location = new Point(832, 24);
            newButton.Size = new Size(190, 40);
            newButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            newButton.Enabled = canCreate;
            newButton.Click += delegate { ReturnAction(ActionNew, 0); };
            toolbarPanel.Controls.AddRange(new Control[] { searchLabel, searchText, statusFilter, platformFilter, newButton });

            usersList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, GridLines = true, Font = new Font("Segoe UI", 9.5f), BorderStyle = BorderStyle.FixedSingle, Tag = "field" };
            usersList.Columns.Add("Nome", 205);
            usersList.Columns.Add("Login", 120);
            usersList.Columns.Add("Perfil", 150);
            usersList.Columns.Add("Nível", 100);
            usersList.Columns.Add("Plataformas", 105);
            usersList.Columns.Add("Estado", 85);
            usersList.SelectedIndexChanged += delegate { UpdateSelection(); };
            usersList.DoubleClick += delegate { EditSelected(); };
            usersList.KeyDown += UsersListKeyDown;

            Panel listPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 0, 12, 0), Tag = "background" };
            listPanel.Controls.Add(usersList);

            detailsPanel = new Panel { Dock = DockStyle.Right, Width = 300, Padding = new Padding(22, 20, 22, 18), Tag = "surface" };
            initialsLabel = NewLabel("—", 22, 22, 64, 64, 20f, true, "initials");
            initialsLabel.TextAlign = ContentAlignment.MiddleCenter;
            selectedNameLabel = NewLabel("Selecione um utilizador", 22, 102, 254, 54, 14f, true, "text");
            selectedLoginLabel = NewLabel(string.Empty, 22, 160, 254, 26, 9.5f, false, "muted");
            selectedProfileLabel = NewLabel(string.Empty, 22, 205, 254, 54, 9.5f, false, "text");
            selectedContactLabel = NewLabel(string.Empty, 22, 270, 254, 70, 9f, false, "muted");
            selectedStatusLabel = NewLabel(string.Empty, 22, 352, 254, 34, 9.5f, true, "status");
            editButton = NewButton("Editar ficha", true);
            editButton.Location = new Point(22, 420);
            editButton.Size = new Size(254, 42);
            editButton.Enabled = false;
            editButton.Click += delegate { EditSelected(); };
            profileButton = NewButton(profileActionText, false);
            profileButton.Location = new Point(22, 476);
            profileButton.Size = new Size(254, 42);
            profileButton.Enabled = false;
            profileButton.Click += delegate { ManageSelectedProfile(); };
            detailsPanel.Controls.AddRange(new Control[] { initialsLabel, selectedNameLabel, selectedLoginLabel, selectedProfileLabel, selectedContactLabel, selectedStatusLabel, editButton, profileButton });

            footerPanel = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(24, 12, 24, 10), Tag = "surface-alt" };
            countLabel = NewLabel(string.Empty, 24, 19, 500, 24, 9f, false, "muted");
            closeButton = NewButton("Fechar", false);
            closeButton.Location = new Point(950, 11);
            closeButton.Size = new Size(136, 38);
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            closeButton.DialogResult = DialogResult.Cancel;
            footerPanel.Controls.AddRange(new Control[] { countLabel, closeButton });

            Panel content = new Panel { Dock = DockStyle.Fill, Tag = "background" };
            content.Controls.Add(listPanel);
            content.Controls.Add(detailsPanel);
            content.Controls.Add(toolbarPanel);
            // Docked controls are laid out in reverse order of addition. The footer and toolbar
            // claim their edges first, then the details panel takes the right side, and the list
            // fills what is left.
            content.Controls.Add(footerPanel);
            Controls.Add(content);
            // The header is added last, so it docks above the content panel, which fills the
            // remaining area.
            Controls.Add(headerPanel);

            CancelButton = closeButton;
            // Right-aligned buttons are placed from the panel's client width on every layout pass,
            // keeping a 24-pixel right margin.
            headerPanel.Layout += delegate { themeButton.Left = headerPanel.ClientSize.Width - themeButton.Width - 24; };
            toolbarPanel.Layout += delegate { newButton.Left = toolbarPanel.ClientSize.Width - newButton.Width - 24; };
            footerPanel.Layout += delegate { closeButton.Left = footerPanel.ClientSize.Width - closeButton.Width - 24; };
            detailsPanel.AutoScroll = true;
            // The edit button sits 104 pixels above the bottom of the details panel but never
            // higher than y=386, so it stays below the status label. The profile button always
            // follows 10 pixels below it.
            detailsPanel.Layout += delegate { editButton.Top = Math.Max(386, detailsPanel.ClientSize.Height - 104); profileButton.Top = editButton.Bottom + 10; };
            // Layout is forced once the form is shown, so the button positions use the final
            // client sizes.
            Shown += delegate { headerPanel.PerformLayout(); toolbarPanel.PerformLayout(); footerPanel.PerformLayout(); detailsPanel.PerformLayout(); };
            ApplyTheme();
            RefreshList();
            ActiveControl = searchText;
        }

        public int SelectedAction { get; private set; }
        public long SelectedUserId { get; private set; }
        public string ThemeName { get { return darkTheme ? "dark" : "light"; } }

        private void RefreshList()
        {
            string search = searchText.Text.Trim();
            int status = statusFilter.SelectedIndex;
            int platform = platformFilter.SelectedIndex;
            // The selected id is captured before the list is cleared, so the same user can be
            // reselected if they still pass the new filter. An id of 0 stands for no selection.
            long previousId = SelectedItem == null ? 0 : SelectedItem.Id;
            usersList.BeginUpdate();
            usersList.Items.Clear();
            foreach (UserDirectoryItem user in users
                .Where(delegate(UserDirectoryItem item) { return Matches(item, search, status, platform); })
                .OrderBy(delegate(UserDirectoryItem item) { return item.FullName; })
                .ThenBy(delegate(UserDirectoryItem item) { return item.LoginName; }))
            {
                ListViewItem item = new ListViewItem(DisplayName(user));
                item.SubItems.Add(user.LoginName);
                item.SubItems.Add(string.IsNullOrWhiteSpace(user.ProfileName) ? "Sem perfil" : user.ProfileName);
                item.SubItems.Add(LevelName(user.LevelId));
                item.SubItems.Add(user.UsesPos ? "Core + POS" : "Core");
                item.SubItems.Add(user.Blocked ? "Bloqueado" : "Ativo");
                item.Tag = user;
                usersList.Items.Add(item);
                if (user.Id == previousId)
                {
                    item.Selected = true;
                }
            }
            usersList.EndUpdate();
            // Shows the visible count against the total loaded, for example "3 de 12 utilizadores"
            // when the filters leave 3 of 12.
            countLabel.Text = usersList.Items.Count.ToString(CultureInfo.CurrentCulture) + " de " + users.Count.ToString(CultureInfo.CurrentCulture) + " utilizadores";
            // If the previous user was filtered out, the first visible row is selected instead, so
            // the details panel is never left empty while rows exist.
            if (usersList.SelectedItems.Count == 0 && usersList.Items.Count > 0)
            {
                usersList.Items[0].Selected = true;
            }
            // This is called explicitly because the selection is changed inside
            // BeginUpdate/EndUpdate, and the panel and buttons must match the final state.
            UpdateSelection();
        }

        private static bool Matches(UserDirectoryItem user, string search, int status, int platform)
        {
            // The filter indexes follow the item order in NewFilter. For status, 1 means active
            // only and 2 means blocked only; for platform, 1 means POS only and 2 means Core only.
            // Index 0 applies no filter, so reordering those items changes these rules.
            if (status == 1 && user.Blocked) return false;
            if (status == 2 && !user.Blocked) return false;
            if (platform == 1 && !user.UsesPos) return false;
            if (platform == 2 && user.UsesPos) return false;
            // An empty search matches every user who passed the status and platform filters.
            if (search.Length == 0) return true;
            return Contains(user.FullName, search) || Contains(user.LoginName, search) || Contains(user.ProfileName, search) || Contains(user.Email, search) || Contains(user.Phone, search);
        }

        private static bool Contains(string source, string value)
        {
            // A null field is treated as empty, so it never matches a non-empty search. The
            // comparison ignores case and follows the current culture.
            return (source ?? string.Empty).IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private UserDirectoryItem SelectedItem
        {
            // The row's Tag holds the UserDirectoryItem set in RefreshList. Null means nothing is
            // selected.
            get { return usersList.SelectedItems.Count == 0 ? null : usersList.SelectedItems[0].Tag as UserDirectoryItem; }
        }

        private void UpdateSelection()
        {
            UserDirectoryItem user = SelectedItem;
            bool hasSelection = user != null;
            editButton.Enabled = hasSelection && canEdit;
            profileButton.Enabled = hasSelection && canManageProfiles;
            if (!hasSelection)
            {
                initialsLabel.Text = "—";
                selectedNameLabel.Text = "Selecione um utilizador";
                selectedLoginLabel.Text = string.Empty;
                selectedProfileLabel.Text = string.Empty;
                selectedContactLabel.Text = string.Empty;
                selectedStatusLabel.Text = string.Empty;
                // The theme is reapplied on both paths because the status label colour depends on
                // whether the selected user is blocked.
                ApplyTheme();
                return;
            }
            initialsLabel.Text = Initials(user.FullName, user.LoginName);
            selectedNameLabel.Text = DisplayName(user);
            selectedLoginLabel.Text = user.LoginName;
            selectedProfileLabel.Text = (string.IsNullOrWhiteSpace(user.ProfileName) ? "Sem perfil" : user.ProfileName) + Environment.NewLine + LevelName(user.LevelId) + "  ·  " + (user.UsesPos ? "Core + POS" : "Apenas Core");
            selectedContactLabel.Text = ContactText(user);
            selectedStatusLabel.Text = user.Blocked ? "●  Acesso bloqueado" : "●  Acesso ativo";
            ApplyTheme();
        }

        private void EditSelected()
        {
            UserDirectoryItem user = SelectedItem;
            // The canEdit check repeats the button's enabled state, because double-click and Enter
            // reach this method without going through the button.
            if (user == null || !canEdit) return;
            ReturnAction(ActionEdit, user.Id);
        }

        private void ManageSelectedProfile()
        {
            UserDirectoryItem user = SelectedItem;
            if (user == null || !canManageProfiles) return;
            ReturnAction(ActionManageProfile, user.Id);
        }

        private void UsersListKeyDown(object sender, KeyEventArgs e)
        {
            // Enter opens the selected user for editing. Handling it here stops the key from
            // reaching any default button.
            if (e.KeyCode == Keys.Return) { EditSelected(); e.Handled = true; return; }
            if (e.KeyCode == Keys.F2) { searchText.Focus(); searchText.SelectAll(); e.Handled = true; }
        }

        /// <summary>
        /// Closes the dialog with OK and the chosen action. Closing with the Fechar button or
        /// Escape leaves SelectedAction at ActionClose (0) and returns Cancel.
        /// </summary>
        private void ReturnAction(int action, long userId)
        {
            SelectedAction = action;
            SelectedUserId = userId;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ToggleTheme()
        {
            darkTheme = !darkTheme;
            ApplyTheme();
        }

        /// <summary>
        /// Colours are assigned by each control's Tag role. Text boxes, combo boxes, list views and
        /// buttons are also styled by type, so any new control needs a matching role or type here.
        /// </summary>
        private void ApplyTheme()
        {
            theme = ZenvitorThemePalette.For(darkTheme);
            BackColor = theme.Background;
            foreach (Control control in AllControls(this))
            {
                string role = control.Tag as string;
                if (role == "background") control.BackColor = theme.Background;
                if (role == "surface") control.BackColor = theme.Surface;
                if (role == "surface-alt") control.BackColor = theme.SurfaceAlternative;
                if (role == "text") control.ForeColor = theme.Text;
                if (role == "muted") control.ForeColor = theme.MutedText;
                if (role == "initials") { control.BackColor = theme.AccentSoft; control.ForeColor = theme.Accent; }
                TextBox textBox = control as TextBox;
                if (textBox != null) { textBox.BackColor = theme.Surface; textBox.ForeColor = theme.Text; }
                ComboBox combo = control as ComboBox;
                if (combo != null) { combo.BackColor = theme.Surface; combo.ForeColor = theme.Text; }
                ListView list = control as ListView;
                if (list != null) { list.BackColor = theme.Surface; list.ForeColor = theme.Text; }
                Button button = control as Button;
                if (button != null)
                {
                    // Only buttons tagged "primary" by NewButton get the accent fill. All other
                    // buttons use the surface colour.
                    bool primary = role == "primary";
                    button.BackColor = primary ? theme.Accent : theme.Surface;
                    button.ForeColor = primary ? Color.White : theme.Text;
                    button.FlatAppearance.BorderColor = primary ? theme.Accent : theme.Border;
                }
            }
            // The red or green status colour is applied after the role loop so the loop does not
            // overwrite it.
            selectedStatusLabel.ForeColor = SelectedItem != null && SelectedItem.Blocked ? Color.FromArgb(229, 72, 77) : Color.FromArgb(32, 151, 94);
            themeButton.Text = darkTheme ? "☀  Light" : "◐  Dark";
        }

        /// <summary>
        /// Walks the control tree depth-first, yielding each child before its descendants, so
        /// controls in nested panels are themed too.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in AllControls(child)) yield return nested;
            }
        }

        private static Label NewLabel(string text, int x, int y, int width, int height, float size, bool bold, string role)
        {
            return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), BackColor = Color.Transparent, Tag = role };
        }

        private static Button NewButton(string text, bool primary)
        {
            return new Button { Text = text, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Font = new Font("Segoe UI", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular), Tag = primary ? "primary" : "secondary" };
        }

        private static ComboBox NewFilter(string[] values, int x, int y, int width)
        {
            ComboBox combo = new ComboBox { Location = new Point(x, y), Size = new Size(width, 30), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f), Tag = "field" };
            combo.Items.AddRange(values);
            combo.SelectedIndex = 0;
            return combo;
        }

        private static List<UserDirectoryItem> ParseUsers(string data)
        {
            List<UserDirectoryItem> parsed = new List<UserDirectoryItem>();
            // Both Windows and Unix line endings are normalised before splitting, and blank lines
            // are dropped rather than parsed.
            foreach (string line in (data ?? string.Empty).Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Split('|');
                // Each record is pipe-separated with at least 11 fields, in this order: id, full
                // name, login, profile id, profile name, level, blocked, POS, email, phone,
                // warehouse. Shorter lines are skipped silently, and extra fields are ignored.
                if (fields.Length < 11) continue;
                long id;
                // A line whose id is not an invariant-culture integer is dropped. Any other
                // numeric field that fails to parse becomes 0 instead.
                if (!long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) continue;
                // The level is narrowed from long to int. A value outside the int range wraps
                // rather than failing, and LevelName then shows it as "Nível n".
                parsed.Add(new UserDirectoryItem { Id = id, FullName = fields[1].Trim(), LoginName = fields[2].Trim(), ProfileId = ParseLong(fields[3]), ProfileName = fields[4].Trim(), LevelId = (int)ParseLong(fields[5]), Blocked = ParseBoolean(fields[6]), UsesPos = ParseBoolean(fields[7]), Email = fields[8].Trim(), Phone = fields[9].Trim(), WarehouseId = ParseLong(fields[10]) });
            }
            return parsed;
        }

        private static long ParseLong(string value)
        {
            long parsed;
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0L;
        }

        private static bool ParseBoolean(string value)
        {
            // Only "1", "-1" and "true" (in any case) count as true, so "0", "false", an empty
            // field and any other text all read as false.
            return value == "1" || value == "-1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string DisplayName(UserDirectoryItem user)
        {
            return string.IsNullOrWhiteSpace(user.FullName) ? user.LoginName : user.FullName;
        }

        private static string LevelName(int level)
        {
            string[] names = { "Operador", "Supervisor", "Gerente", "Administrador" };
            // Levels 0 to 3 map to names. Any other value, including negative ones, is shown as
            // "Nível n", for example "Nível 7".
            return level >= 0 && level < names.Length ? names[level] : "Nível " + level.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the full name, or the login if the name is blank. It takes the first letters of the
        /// first and last words, in upper case, so "ana maria silva" gives "AS" and a single word
        /// gives one letter. With no words it returns "—".
        /// </summary>
        private static string Initials(string name, string login)
        {
            string source = string.IsNullOrWhiteSpace(name) ? login : name;
            string[] parts = (source ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "—";
            string result = parts[0].Substring(0, 1);
            if (parts.Length > 1) result += parts[parts.Length - 1].Substring(0, 1);
            return result.ToUpperInvariant();
        }

        private static string ContactText(UserDirectoryItem user)
        {
            string email = string.IsNullOrWhiteSpace(user.Email) ? "Sem e-mail" : user.Email;
            string phone = string.IsNullOrWhiteSpace(user.Phone) ? "Sem telefone" : user.Phone;
            // A warehouse id of 0 or below, which includes a value that failed to parse, counts as
            // no warehouse.
            string warehouse = user.WarehouseId > 0 ? "Armazém #" + user.WarehouseId.ToString(CultureInfo.CurrentCulture) : "Sem armazém definido";
            return email + Environment.NewLine + phone + Environment.NewLine + warehouse;
        }
    }
#endif
}
