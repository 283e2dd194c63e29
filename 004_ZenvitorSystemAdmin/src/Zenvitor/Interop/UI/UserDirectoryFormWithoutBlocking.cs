/*
 * A Windows Forms dialog that lists users parsed from a pipe-delimited text block and lets the
 * operator search and filter them. It returns the chosen action and user id to its caller instead
 * of performing it. The constructor parses the data, builds the docked panels, wires the events,
 * then applies the theme and fills the list. Every search or filter change rebuilds the ListView
 * through RefreshList, which keeps the previous selection by id and then calls UpdateSelection to
 * refill the details panel. Colours come from string roles stored in each control's Tag, which
 * ApplyTheme reads on every pass.
 */
using Zenvitor.Interop.Contracts;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Zenvitor.Interop.UI
{
    /// <summary>
    /// The outcome is exposed through SelectedAction, SelectedUserId and ThemeName once the form
    /// has closed. Only ReturnAction sets the first two, and it is also the only path that sets
    /// DialogResult to OK.
    /// </summary>
    internal sealed class UserDirectoryForm : Form
    {
        /// <summary>
        /// Codes stored in SelectedAction. ActionClose equals the property's default value of 0, so
        /// closing with Fechar or Escape leaves it unchanged, with DialogResult Cancel.
        /// </summary>
        internal const int ActionClose = 0;
        internal const int ActionNew = 1;
        internal const int ActionEdit = 2;
        internal const int ActionManageProfile = 3;

        /// <summary>
        /// Holds the full parsed set and is never modified after construction. RefreshList only
        /// filters and sorts it, and the footer shows the filtered count against this total.
        /// </summary>
        private readonly List<UserDirectoryItem> users;
        private readonly bool canCreate;
        private readonly bool canEdit;
        private readonly bool canManageProfiles;
        /// <summary>
        /// Flipped by the theme button. ThemeName reports the final value, so the caller can see a
        /// theme changed inside the dialog.
        /// </summary>
        private bool darkTheme;
        /// <summary>
        /// Recomputed from darkTheme at the start of every ApplyTheme call, so it always matches
        /// the current flag.
        /// </summary>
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
        private readonly Button newDetailsButton;
        private readonly Button editButton;
        private readonly Button profileButton;
        private readonly Button closeButton;

        public UserDirectoryForm(
            string companyName,
            string usersData,
            bool allowCreate,
            bool allowEdit,
            bool allowManageProfiles,
            bool initialDarkTheme,
            string profileActionText = "Gerir perfil e permissões")
        {
            // ParseUsers silently drops malformed lines, so this list can be empty. In that case
            // the details panel stays in its "Selecione um utilizador" state.
            users = ParseUsers(usersData);
            canCreate = allowCreate;
            canEdit = allowEdit;
            canManageProfiles = allowManageProfiles;
            darkTheme = initialDarkTheme;
            theme = ZenvitorThemePalette.For(darkTheme);

            Text = "Zenvitor ERP - Utilizadores";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1120, 720);
            MinimumSize = new Size(880, 600);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            KeyPreview = true;
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);

            // Tag strings such as "background", "surface" and "text" are colour roles read by
            // ApplyTheme. The "field" role has no branch there; text boxes, combo boxes and list
            // views are coloured by type instead.
            headerPanel = new Panel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(30, 16, 24, 10), Tag = "background" };
            titleLabel = NewLabel("Utilizadores", 30, 15, 500, 38, 22F, true, "text");
            companyLabel = NewLabel(string.IsNullOrWhiteSpace(companyName) ? "ZENVITOR ERP" : "ZENVITOR ERP  ·  " + companyName.Trim(), 32, 56, 600, 24, 9F, false, "muted");
            // The empty text is filled in by ApplyTheme from darkTheme, so the label always names
            // the theme a click switches to.
            themeButton = NewButton(string.Empty, false);
            // The x coordinate is overwritten by the header Layout handler; only the y position
            // and size set here take effect.
            themeButton.Location = new Point(948, 26);
            themeButton.Size = new Size(138, 38);
            themeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            themeButton.Click += delegate { ToggleTheme(); };
            headerPanel.Controls.AddRange(new Control[] { titleLabel, companyLabel, themeButton });

            toolbarPanel = new Panel { Dock = DockStyle.Top, Height = 78, Padding = new Padding(24, 18, 24, 12), Tag = "surface" };
            Label search = NewLabel("Pesquisar", 25, 6, 120, 18, 8.5F, true, "muted");
            searchText = new TextBox { Location = new Point(25, 28), Size = new Size(300, 30), Font = new Font("Segoe UI", 10F), Tag = "field" };
            searchText.TextChanged += delegate { RefreshList(); };
            // The order of these entries matters. Matches reads SelectedIndex, where 0 means no
            // filter, 1 means active or Core + POS, and 2 means blocked or Core only.
            statusFilter = NewFilter(new string[] { "Todos os estados", "Ativos", "Bloqueados" }, 344, 28, 150);
            platformFilter = NewFilter(new string[] { "Todas plataformas", "Core + POS", "Apenas Core" }, 508, 28, 160);
            // The handlers are attached after NewFilter has already set SelectedIndex to 0, so
            // building the combos does not trigger RefreshList before usersList exists.
            statusFilter.SelectedIndexChanged += delegate { RefreshList(); };
            platformFilter.SelectedIndexChanged += delegate { RefreshList(); };
            newButton = NewButton("+  Novo utilizador", true);
            newButton.Location = new Point(832, 24);
            newButton.Size = new Size(190, 40);
            newButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            newButton.Enabled = canCreate;
            // This button calls ReturnAction directly rather than CreateUser; the canCreate check
            // relies on its Enabled state set just above.
            newButton.Click += delegate { ReturnAction(ActionNew, 0); };
            toolbarPanel.Controls.AddRange(new Control[] { search, searchText, statusFilter, platformFilter, newButton });

            usersList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                GridLines = true,
                Font = new Font("Segoe UI", 9.5F),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = "field"
            };
            usersList.Columns.Add("Nome", 205);
            usersList.Columns.Add("Login", 120);
            usersList.Columns.Add("Perfil", 150);
            usersList.Columns.Add("Nível", 100);
            usersList.Columns.Add("Plataformas", 105);
            usersList.Columns.Add("Estado", 85);
            usersList.SelectedIndexChanged += delegate { UpdateSelection(); };
            usersList.DoubleClick += delegate { EditSelected(); };
            usersList.KeyDown += UsersListKeyDown;
            // The context menu offers the same create, edit and profile actions, each routed
            // through the guarded methods.
            usersList.ContextMenuStrip = UserMenu();
            Panel tablePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 0, 12, 0), Tag = "background" };
            tablePanel.Controls.Add(usersList);

            detailsPanel = new Panel { Dock = DockStyle.Right, Width = 300, Padding = new Padding(22, 20, 22, 18), Tag = "surface" };
            initialsLabel = NewLabel("—", 22, 22, 64, 64, 20F, true, "initials");
            initialsLabel.TextAlign = ContentAlignment.MiddleCenter;
            selectedNameLabel = NewLabel("Selecione um utilizador", 22, 102, 254, 54, 14F, true, "text");
            selectedLoginLabel = NewLabel(string.Empty, 22, 160, 254, 26, 9.5F, false, "muted");
            selectedProfileLabel = NewLabel(string.Empty, 22, 205, 254, 54, 9.5F, false, "text");
            selectedContactLabel = NewLabel(string.Empty, 22, 270, 254, 70, 9F, false, "muted");
            selectedStatusLabel = NewLabel(string.Empty, 22, 352, 254, 34, 9.5F, true, "status");
            newDetailsButton = NewButton("+  Novo utilizador", true);
            // Top is recomputed by the detailsPanel Layout handler; only the x position and size
            // here are kept.
            newDetailsButton.Location = new Point(22, 364);
            newDetailsButton.Size = new Size(254, 42);
            newDetailsButton.Enabled = canCreate;
            // Routed through CreateUser, which checks canCreate again before returning ActionNew.
            newDetailsButton.Click += delegate { CreateUser(); };
            editButton = NewButton("Editar ficha", true);
            editButton.Location = new Point(22, 420);
            editButton.Size = new Size(254, 42);
            // Disabled until UpdateSelection finds a selected user and canEdit is true; the same
            // applies to profileButton with canManageProfiles.
            editButton.Enabled = false;
            editButton.Click += delegate { EditSelected(); };
            profileButton = NewButton(profileActionText, false);
            profileButton.Location = new Point(22, 476);
            profileButton.Size = new Size(254, 42);
            profileButton.Enabled = false;
            profileButton.Click += delegate { ManageSelectedProfile(); };
            detailsPanel.Controls.AddRange(new Control[] { initialsLabel, selectedNameLabel, selectedLoginLabel, selectedProfileLabel, selectedContactLabel, selectedStatusLabel, newDetailsButton, editButton, profileButton });

            footerPanel = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(24, 12, 24, 10), Tag = "surface-alt" };
            countLabel = NewLabel(string.Empty, 24, 19, 500, 24, 9F, false, "muted");
            closeButton = NewButton("Fechar", false);
            closeButton.Location = new Point(950, 11);
            closeButton.Size = new Size(136, 38);
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Together with CancelButton below, Escape or a click on Fechar closes the dialog with
            // Cancel and without touching SelectedAction or SelectedUserId.
            closeButton.DialogResult = DialogResult.Cancel;
            footerPanel.Controls.AddRange(new Control[] { countLabel, closeButton });

            // The Fill table panel is added before the edge-docked panels, so the right, top and
            // bottom panels claim their space first and the table takes the rest. Likewise content
            // is added before headerPanel so the header occupies the top of the form.
            Panel content = new Panel { Dock = DockStyle.Fill, Tag = "background" };
            content.Controls.Add(tablePanel);
            content.Controls.Add(detailsPanel);
            content.Controls.Add(toolbarPanel);
            content.Controls.Add(footerPanel);
            Controls.Add(content);
            Controls.Add(headerPanel);
            CancelButton = closeButton;

            // These handlers keep each right-side button 24 pixels from its panel's right edge
            // whenever the panel lays out. For example, a 1120-wide header puts the 138-wide theme
            // button at x = 958.
            headerPanel.Layout += delegate { themeButton.Left = headerPanel.ClientSize.Width - themeButton.Width - 24; };
            toolbarPanel.Layout += delegate { newButton.Left = toolbarPanel.ClientSize.Width - newButton.Width - 24; };
            footerPanel.Layout += delegate { closeButton.Left = footerPanel.ClientSize.Width - closeButton.Width - 24; };
            detailsPanel.AutoScroll = true;
            detailsPanel.Layout += delegate
            {
                // Pins the three action buttons near the bottom of the details panel, but never
                // above y=386, so they stay below the contact text and the status label.
                // AutoScroll handles panels that are too short.
                newDetailsButton.Top = Math.Max(386, detailsPanel.ClientSize.Height - 156);
                editButton.Top = newDetailsButton.Bottom + 10;
                profileButton.Top = editButton.Bottom + 10;
            };
            KeyDown += FormKeyDown;
            // Forces one more layout pass once the form is displayed at its real, DPI-scaled size,
            // so the positions computed from ClientSize are correct from the first paint.
            Shown += delegate
            {
                headerPanel.PerformLayout();
                toolbarPanel.PerformLayout();
                footerPanel.PerformLayout();
                detailsPanel.PerformLayout();
            };

            // RefreshList ends in UpdateSelection, which calls ApplyTheme again. This first call
            // colours the controls before any row exists.
            ApplyTheme();
            RefreshList();
            // Focus starts in the search box so typing filters the list immediately.
            ActiveControl = searchText;
        }

        public int SelectedAction { get; private set; }
        /// <summary>
        /// Set to 0 for ActionNew and to the selected user's Id for ActionEdit and
        /// ActionManageProfile.
        /// </summary>
        public long SelectedUserId { get; private set; }
        public string ThemeName { get { return darkTheme ? "dark" : "light"; } }

        private void RefreshList()
        {
            string search = searchText.Text.Trim();
            int status = statusFilter.SelectedIndex;
            int platform = platformFilter.SelectedIndex;
            // The selected id is read before Items.Clear, because clearing drops the selection and
            // the row has to be found again by id.
            long selectedId = SelectedItem == null ? 0 : SelectedItem.Id;
            // BeginUpdate and EndUpdate suppress repainting while all rows are rebuilt.
            usersList.BeginUpdate();
            usersList.Items.Clear();
            // Rows are sorted by FullName, then LoginName, with the default culture-aware string
            // comparison. Users with an empty full name sort first even though their row shows the
            // login.
            foreach (UserDirectoryItem user in users.Where(delegate(UserDirectoryItem item) { return Matches(item, search, status, platform); }).OrderBy(delegate(UserDirectoryItem item) { return item.FullName; }).ThenBy(delegate(UserDirectoryItem item) { return item.LoginName; }))
            {
                ListViewItem row = new ListViewItem(DisplayName(user));
                row.SubItems.Add(user.LoginName);
                row.SubItems.Add(string.IsNullOrWhiteSpace(user.ProfileName) ? "Sem perfil" : user.ProfileName);
                row.SubItems.Add(LevelName(user.LevelId));
                row.SubItems.Add(user.UsesPos ? "Core + POS" : "Core");
                row.SubItems.Add(user.Blocked ? "Bloqueado" : "Ativo");
                // The row's Tag keeps the source item, and SelectedItem reads it back from there.
                row.Tag = user;
                usersList.Items.Add(row);
                if (user.Id == selectedId) row.Selected = true;
            }
            usersList.EndUpdate();
            // With 3 of 10 users matching, for example, this shows "3 de 10 utilizadores".
            countLabel.Text = usersList.Items.Count.ToString(CultureInfo.CurrentCulture) + " de " + users.Count.ToString(CultureInfo.CurrentCulture) + " utilizadores";
            // When the previous selection was filtered out, or nothing was selected, the first
            // visible row becomes selected. An empty result leaves nothing selected.
            if (usersList.SelectedItems.Count == 0 && usersList.Items.Count > 0) usersList.Items[0].Selected = true;
            // Called explicitly so the details panel also resets when no selection event fires,
            // for example when the filtered list is empty.
            UpdateSelection();
        }

        /// <summary>
        /// The status and platform filters are checked first, and only items that pass them are
        /// searched. The search is a case-insensitive substring match on name, login, profile,
        /// e-mail or phone; for example, "silva" with Ativos selected keeps only unblocked users
        /// with "Silva" in one of those fields.
        /// </summary>
        private static bool Matches(UserDirectoryItem user, string search, int status, int platform)
        {
            if (status == 1 && user.Blocked) return false;
            if (status == 2 && !user.Blocked) return false;
            if (platform == 1 && !user.UsesPos) return false;
            if (platform == 2 && user.UsesPos) return false;
            if (search.Length == 0) return true;
            return Contains(user.FullName, search) || Contains(user.LoginName, search) || Contains(user.ProfileName, search) || Contains(user.Email, search) || Contains(user.Phone, search);
        }

        /// <summary>
        /// Null fields are treated as empty, and matching uses the current culture ignoring case,
        /// so "ana" matches "Mariana".
        /// </summary>
        private static bool Contains(string source, string value) { return (source ?? string.Empty).IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0; }
        /// <summary>
        /// Returns null when no row is selected or when the row's Tag is not a UserDirectoryItem;
        /// every caller checks for null.
        /// </summary>
        private UserDirectoryItem SelectedItem { get { return usersList.SelectedItems.Count == 0 ? null : usersList.SelectedItems[0].Tag as UserDirectoryItem; } }

        /// <summary>
        /// Enables the action buttons only when a user is selected and the matching permission is
        /// granted, then fills the details labels. It ends with ApplyTheme so the status label's
        /// red or green colour follows the new selection.
        /// </summary>
        private void UpdateSelection()
        {
            UserDirectoryItem item = SelectedItem;
            bool selected = item != null;
            editButton.Enabled = selected && canEdit;
            profileButton.Enabled = selected && canManageProfiles;
            if (!selected)
            {
                initialsLabel.Text = "—";
                selectedNameLabel.Text = "Selecione um utilizador";
                selectedLoginLabel.Text = string.Empty;
                selectedProfileLabel.Text = string.Empty;
                selectedContactLabel.Text = string.Empty;
                selectedStatusLabel.Text = string.Empty;
                ApplyTheme();
                return;
            }
            initialsLabel.Text = Initials(item.FullName, item.LoginName);
            selectedNameLabel.Text = DisplayName(item);
            selectedLoginLabel.Text = item.LoginName;
            // Builds two lines, for example "Caixa" on the first and "Operador  ·  Core + POS" on
            // the second.
            selectedProfileLabel.Text = (string.IsNullOrWhiteSpace(item.ProfileName) ? "Sem perfil" : item.ProfileName) + Environment.NewLine + LevelName(item.LevelId) + "  ·  " + (item.UsesPos ? "Core + POS" : "Apenas Core");
            selectedContactLabel.Text = ContactText(item);
            selectedStatusLabel.Text = item.Blocked ? "●  Acesso bloqueado" : "●  Acesso ativo";
            ApplyTheme();
        }

        /// <summary>
        /// Double-click, Enter and the context menu also reach this method, so the null and
        /// permission guard covers every path, not just the button.
        /// </summary>
        private void EditSelected()
        {
            UserDirectoryItem item = SelectedItem;
            if (item == null || !canEdit) return;
            ReturnAction(ActionEdit, item.Id);
        }

        private void CreateUser()
        {
            if (!canCreate) return;
            ReturnAction(ActionNew, 0);
        }

        /// <summary>
        /// Create's Enabled state is fixed at construction. Edit and profile are re-evaluated in
        /// Opening, because the selection changes after the menu is built.
        /// </summary>
        private ContextMenuStrip UserMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem create = new ToolStripMenuItem("Novo utilizador") { Enabled = canCreate, ShortcutKeys = Keys.Control | Keys.N };
            create.Click += delegate { CreateUser(); };
            ToolStripMenuItem edit = new ToolStripMenuItem("Editar ficha") { Enabled = canEdit };
            edit.Click += delegate { EditSelected(); };
            ToolStripMenuItem profile = new ToolStripMenuItem("Gerir perfil e permissões") { Enabled = canManageProfiles };
            profile.Click += delegate { ManageSelectedProfile(); };
            menu.Items.AddRange(new ToolStripItem[] { create, new ToolStripSeparator(), edit, profile });
            menu.Opening += delegate { bool selected = SelectedItem != null; edit.Enabled = selected && canEdit; profile.Enabled = selected && canManageProfiles; };
            return menu;
        }

        /// <summary>
        /// Because KeyPreview is true, the form sees Ctrl+N before the focused control, so the
        /// shortcut works from the search box too. SuppressKeyPress keeps the N from being typed
        /// into it.
        /// </summary>
        private void FormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.N)
            {
                CreateUser();
                e.SuppressKeyPress = true;
            }
        }

        private void ManageSelectedProfile()
        {
            UserDirectoryItem item = SelectedItem;
            if (item == null || !canManageProfiles) return;
            ReturnAction(ActionManageProfile, item.Id);
        }

        /// <summary>
        /// Enter opens the selected user for editing. F2 moves focus to the search box with its
        /// text selected, so new typing replaces the current search.
        /// </summary>
        private void UsersListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                EditSelected();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.F2)
            {
                searchText.Focus();
                searchText.SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Stores the result before closing. Setting DialogResult to OK is what tells the caller
        /// that an action, not a plain close, was chosen.
        /// </summary>
        private void ReturnAction(int action, long userId)
        {
            SelectedAction = action;
            SelectedUserId = userId;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ToggleTheme() { darkTheme = !darkTheme; ApplyTheme(); }

        /// <summary>
        /// Walks every descendant control and colours it by Tag role, then by type. Text boxes,
        /// combo boxes and list views always get surface and text colours. Buttons tagged "primary"
        /// get an accent background with white text, and all other buttons get surface colours with
        /// a border.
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
                TextBox box = control as TextBox;
                if (box != null) { box.BackColor = theme.Surface; box.ForeColor = theme.Text; }
                ComboBox combo = control as ComboBox;
                if (combo != null) { combo.BackColor = theme.Surface; combo.ForeColor = theme.Text; }
                ListView list = control as ListView;
                if (list != null) { list.BackColor = theme.Surface; list.ForeColor = theme.Text; }
                Button button = control as Button;
                if (button != null)
                {
                    bool primary = role == "primary";
                    button.BackColor = primary ? theme.Accent : theme.Surface;
                    button.ForeColor = primary ? Color.White : theme.Text;
                    button.FlatAppearance.BorderColor = primary ? theme.Accent : theme.Border;
                }
            }
            // The "status" role has no branch in the loop; the label is coloured here instead, red
            // for a blocked user and green otherwise, including when nothing is selected and its
            // text is empty.
            selectedStatusLabel.ForeColor = SelectedItem != null && SelectedItem.Blocked ? Color.FromArgb(229, 72, 77) : Color.FromArgb(32, 151, 94);
            themeButton.Text = darkTheme ? "☀  Light" : "◐  Dark";
        }

        /// <summary>
        /// A lazy depth-first walk that yields each control before its children, so nested panels
        /// and their labels are all reached.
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
            // The transparent background lets each label show its parent panel's themed colour.
            return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), BackColor = Color.Transparent, Tag = role };
        }

        private static Button NewButton(string text, bool primary)
        {
            // FlatStyle.Flat with UseVisualStyleBackColor false is what lets ApplyTheme's
            // BackColor and FlatAppearance.BorderColor take effect. The Tag records primary or
            // secondary for ApplyTheme.
            return new Button { Text = text, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Font = new Font("Segoe UI", 9.5F, primary ? FontStyle.Bold : FontStyle.Regular), Tag = primary ? "primary" : "secondary" };
        }

        private static ComboBox NewFilter(string[] values, int x, int y, int width)
        {
            // DropDownList style blocks typed text, so SelectedIndex is always one of the listed
            // options once it is set to 0 below.
            ComboBox box = new ComboBox { Location = new Point(x, y), Size = new Size(width, 30), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5F), Tag = "field" };
            box.Items.AddRange(values);
            box.SelectedIndex = 0;
            return box;
        }

        /// <summary>
        /// Expects one user per line with at least 11 '|'-separated fields: id, full name, login,
        /// profile id, profile name, level, blocked, uses POS, e-mail, phone, warehouse id. Lines
        /// that are empty, have fewer fields, or have a non-integer id are skipped, and extra
        /// fields are ignored. For example, "7|Ana Silva|asilva|2|Caixa|0|0|1|||3" gives an active
        /// Operador on Core + POS with no e-mail or phone and warehouse 3.
        /// </summary>
        private static List<UserDirectoryItem> ParseUsers(string data)
        {
            List<UserDirectoryItem> rows = new List<UserDirectoryItem>();
            // CRLF is normalised to LF first, so data with Windows or Unix line endings splits the
            // same way.
            string[] lines = (data ?? string.Empty).Replace("\r\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] fields = line.Split(new char[] { '|' });
                long id;
                if (fields.Length < 11 || !long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) continue;
                rows.Add(new UserDirectoryItem { Id = id, FullName = fields[1].Trim(), LoginName = fields[2].Trim(), ProfileId = ParseLong(fields[3]), ProfileName = fields[4].Trim(), LevelId = (int)ParseLong(fields[5]), Blocked = ParseBoolean(fields[6]), UsesPos = ParseBoolean(fields[7]), Email = fields[8].Trim(), Phone = fields[9].Trim(), WarehouseId = ParseLong(fields[10]) });
            }
            return rows;
        }

        /// <summary>
        /// Any text that is not an integer, including an empty field, becomes 0, which ContactText
        /// shows as no main warehouse.
        /// </summary>
        private static long ParseLong(string value) { long result; return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0; }
        /// <summary>
        /// Accepts "1", "-1" or "true" in any case, compared without trimming; every other value,
        /// including "0" and empty text, is false.
        /// </summary>
        private static bool ParseBoolean(string value) { return value == "1" || value == "-1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); }
        private static string DisplayName(UserDirectoryItem user) { return string.IsNullOrWhiteSpace(user.FullName) ? user.LoginName : user.FullName; }

        private static string LevelName(int level)
        {
            string[] names = { "Operador", "Supervisor", "Gerente", "Administrador" };
            // Levels 0 to 3 map to the names above; any other value is shown as its number, so 7
            // becomes "Nível 7" and -1 becomes "Nível -1".
            return level >= 0 && level < names.Length ? names[level] : "Nível " + level.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes the first letter of the first and last space-separated words, falling back to the
        /// login when there is no name. "Ana Maria Silva" gives "AS", "admin" gives "A", and text
        /// with no words gives the dash placeholder.
        /// </summary>
        private static string Initials(string name, string login)
        {
            string source = string.IsNullOrWhiteSpace(name) ? login : name;
            string[] parts = (source ?? string.Empty).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "—";
            string initials = parts[0].Substring(0, 1);
            if (parts.Length > 1) initials += parts[parts.Length - 1].Substring(0, 1);
            return initials.ToUpperInvariant();
        }

        /// <summary>
        /// Returns three lines (e-mail, phone and main warehouse), with a placeholder for each
        /// missing value. A warehouse id of 0 or below counts as none.
        /// </summary>
        private static string ContactText(UserDirectoryItem user)
        {
            string email = string.IsNullOrWhiteSpace(user.Email) ? "Sem e-mail" : user.Email;
            string phone = string.IsNullOrWhiteSpace(user.Phone) ? "Sem telefone" : user.Phone;
            string warehouse = user.WarehouseId > 0 ? "Armazém principal #" + user.WarehouseId.ToString(CultureInfo.CurrentCulture) : "Sem armazém principal";
            return email + Environment.NewLine + phone + Environment.NewLine + warehouse;
        }
    }
}
