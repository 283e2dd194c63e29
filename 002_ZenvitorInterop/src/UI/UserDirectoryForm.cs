/*
 * Shows a modal directory of staff accounts parsed from a pipe-delimited text block. The operator
 * can narrow it by free-text search, access state and POS use, and the form reports back one
 * chosen action with a user id. Every filter change rebuilds the list through RefreshList, which
 * reselects the previous user by id and then calls UpdateSelection to fill the details panel and
 * set which action buttons are enabled. The create, edit, access and profile paths all end in
 * ReturnAction, which stores the result and closes with OK. Colors come from ApplyTheme, which
 * walks every control and colors it by the role string kept in its Tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.Interop.Contracts;

namespace Zenvitor.Interop.UI
{
    internal sealed class UserDirectoryForm : Form
    {
        /// <summary>
        /// Action codes the caller reads from SelectedAction. ActionClose equals the property's
        /// default 0, so closing with the Fechar button, Escape or the window frame leaves it
        /// unchanged alongside a Cancel result. Every other code is set only by ReturnAction,
        /// together with an OK result.
        /// </summary>
        internal const int ActionClose = 0;
        internal const int ActionNew = 1;
        internal const int ActionEdit = 2;
        internal const int ActionManageProfile = 3;
        internal const int ActionBlock = 4;
        internal const int ActionUnblock = 5;

        /// <summary>
        /// Display DPI read through Graphics, since Mono's Control has no DeviceDpi.
        /// </summary>
        private int ScreenDpi { get { using (Graphics g = CreateGraphics()) return (int)Math.Round(g.DpiX); } }

        /// <summary>
        /// Parsed once in the constructor and never changed afterwards; filtering only decides
        /// which of these entries get list items.
        /// </summary>
        private readonly List<UserDirectoryItem> users;
        /// <summary>
        /// Permission flags fixed at construction. Each action method checks them again besides the
        /// buttons' Enabled state, so the keyboard, double-click and menu routes obey the same
        /// limits.
        /// </summary>
        private readonly bool canCreate;
        private readonly bool canEdit;
        private readonly bool canManageProfiles;
        /// <summary>
        /// Flipped by ToggleTheme. ThemeName reports it, and ApplyTheme rebuilds the palette from
        /// it on every call.
        /// </summary>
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
        private readonly Button accessButton;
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
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);

            headerPanel = new Panel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(30, 16, 24, 10), Tag = "background" };
            titleLabel = NewLabel("Utilizadores", 30, 15, 500, 38, 22f, true, "text");
            // A blank or whitespace-only company name leaves only the fixed brand text; otherwise
            // the trimmed name is appended after a separator.
            companyLabel = NewLabel(string.IsNullOrWhiteSpace(companyName) ? "ZENVITOR ERP" : "ZENVITOR ERP  ·  " + companyName.Trim(), 32, 56, 600, 24, 9f, false, "muted");
            // Created with empty text because ApplyTheme sets the caption from darkTheme.
            themeButton = NewButton(string.Empty, false);
            themeButton.Location = new Point(948, 26);
            themeButton.Size = new Size(138, 38);
            themeButton.Anchor = AnchorStyles.Top | AnchorStyles.Left; // placed by headerPanel.Layout below
            themeButton.Click += delegate { ToggleTheme(); };
            headerPanel.Controls.AddRange(new Control[] { titleLabel, companyLabel, themeButton });

            toolbarPanel = new Panel { Dock = DockStyle.Top, Height = 78, Padding = new Padding(24, 18, 24, 12), Tag = "surface" };
            Label searchLabel = NewLabel("Pesquisar", 25, 6, 120, 18, 8.5f, true, "muted");
            searchText = new TextBox { Location = new Point(25, 28), Size = new Size(300, 30), Font = new Font("Segoe UI", 10f), Tag = "field" };
            searchText.TextChanged += delegate { RefreshList(); };
            // Filter positions carry meaning. Matches reads status index 1 as active only and 2 as
            // blocked only, platform index 1 as POS users only and 2 as users without POS, and
            // index 0 passes everyone. Reordering these strings changes the filtering.
            statusFilter = NewFilter(new[] { "Todos os estados", "Ativos", "Bloqueados" }, 344, 28, 150);
            platformFilter = NewFilter(new[] { "Todas plataformas", "Core + POS", "Apenas Core" }, 508, 28, 160);
            // Attached only after NewFilter has already set index 0, so building the filters does
            // not run RefreshList before the list and labels exist.
            statusFilter.SelectedIndexChanged += delegate { RefreshList(); };
            platformFilter.SelectedIndexChanged += delegate { RefreshList(); };
            newButton = NewButton("+  Novo utilizador", true);
            newButton.Location = new Point(832, 24);
            newButton.Size = new Size(190, 40);
            newButton.Anchor = AnchorStyles.Top | AnchorStyles.Left; // placed by toolbarPanel.Layout below
            newButton.Enabled = canCreate;
            newButton.Click += delegate { CreateUser(); };
            toolbarPanel.Controls.AddRange(new Control[] { searchLabel, searchText, statusFilter, platformFilter, newButton });

            usersList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                GridLines = true,
                Font = new Font("Segoe UI", 9.5f),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = "field"
            };
            usersList.Columns.Add("Nome", 205);
            usersList.Columns.Add("Login", 120);
            usersList.Columns.Add("Perfil", 150);
            usersList.Columns.Add("Nível", 100);
            usersList.Columns.Add("Plataformas", 105);
            usersList.Columns.Add("Estado", 85);
            // Widths are recomputed whenever the list's client area changes, which includes window
            // resizing and a vertical scrollbar appearing or disappearing.
            usersList.ClientSizeChanged += delegate { ResizeColumns(); };
            usersList.SelectedIndexChanged += delegate { UpdateSelection(); };
            usersList.DoubleClick += delegate { EditSelected(); };
            usersList.KeyDown += UsersListKeyDown;
            usersList.ContextMenuStrip = UserMenu();
            Panel listPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 0, 12, 0), Tag = "background" };
            listPanel.Controls.Add(usersList);

            detailsPanel = new Panel { Dock = DockStyle.Right, Width = 300, Padding = new Padding(22, 16, 22, 12), Tag = "surface" };
            Panel detailsContent = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Tag = "surface" };
            initialsLabel = NewLabel("—", 0, 0, 52, 52, 18f, true, "initials");
            initialsLabel.TextAlign = ContentAlignment.MiddleCenter;
            selectedNameLabel = NewLabel("Selecione um utilizador", 0, 62, 236, 44, 14f, true, "text");
            selectedLoginLabel = NewLabel(string.Empty, 0, 107, 236, 22, 9.5f, false, "muted");
            selectedProfileLabel = NewLabel(string.Empty, 0, 136, 236, 42, 9.5f, false, "text");
            selectedContactLabel = NewLabel(string.Empty, 0, 185, 236, 54, 9f, false, "muted");
            // Its location is ignored later because it is docked into the actions table rather
            // than placed in detailsContent.
            selectedStatusLabel = NewLabel(string.Empty, 0, 0, 236, 24, 9.5f, true, "status");
            // AutoEllipsis lets long names, logins and contact lines end with an ellipsis inside
            // their fixed label sizes instead of being cut off silently.
            foreach (Label detailsLabel in new[] { selectedNameLabel, selectedLoginLabel, selectedProfileLabel, selectedContactLabel }) {
                detailsLabel.AutoEllipsis = true;
            }
            detailsContent.Controls.AddRange(new Control[] { initialsLabel, selectedNameLabel, selectedLoginLabel, selectedProfileLabel, selectedContactLabel });

            // Row 0 is a 24-pixel status line, and the three buttons share the rest in equal
            // percentage rows. With Height 156, each button row gets about 44 pixels, 6 of which
            // are the button's top margin.
            TableLayoutPanel actions = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 156,
                ColumnCount = 1,
                RowCount = 4,
                Tag = "surface"
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            selectedStatusLabel.Dock = DockStyle.Fill;
            selectedStatusLabel.Margin = Padding.Empty;
            selectedStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            actions.Controls.Add(selectedStatusLabel, 0, 0);

            editButton = NewButton("Editar ficha", true);
            editButton.Click += delegate { EditSelected(); };
            accessButton = NewButton("Bloquear utilizador", false);
            accessButton.Click += delegate { ChangeSelectedAccess(); };
            profileButton = NewButton(profileActionText, false);
            profileButton.Click += delegate { ManageSelectedProfile(); };
            foreach (Button button in new[] { editButton, accessButton, profileButton })
            {
                actions.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333332f));
                button.Dock = DockStyle.Fill;
                button.Margin = new Padding(0, 6, 0, 0);
                // The row index comes from the current child count. The status label is already
                // child 0, so the buttons land in rows 1, 2 and 3 in the order edit, access,
                // profile.
                actions.Controls.Add(button, 0, actions.Controls.Count);
            }
            // detailsContent is added before the bottom-docked actions table. Windows Forms docks
            // later-added children first, so the table takes the bottom strip and the fill panel
            // gets what remains.
            detailsPanel.Controls.Add(detailsContent);
            detailsPanel.Controls.Add(actions);

            footerPanel = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(24, 12, 24, 10), Tag = "surface-alt" };
            countLabel = NewLabel(string.Empty, 24, 19, 500, 24, 9f, false, "muted");
            closeButton = NewButton("Fechar", false);
            closeButton.Location = new Point(950, 11);
            closeButton.Size = new Size(136, 38);
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Left; // placed by footerPanel.Layout below
            closeButton.DialogResult = DialogResult.Cancel;
            footerPanel.Controls.AddRange(new Control[] { countLabel, closeButton });

            // The same docking rule applies here. Footer, toolbar and details dock before the
            // list, which is added first so its Fill takes the leftover middle area. Content is
            // added to the form before the header, so the header keeps the top strip.
            Panel content = new Panel { Dock = DockStyle.Fill, Tag = "background" };
            content.Controls.Add(listPanel);
            content.Controls.Add(detailsPanel);
            content.Controls.Add(toolbarPanel);
            content.Controls.Add(footerPanel);
            Controls.Add(content);
            Controls.Add(headerPanel);
            // Escape triggers closeButton, whose DialogResult of Cancel closes the modal dialog
            // without going through ReturnAction.
            CancelButton = closeButton;
            // Keeps the theme button 24 pixels from the header's right edge on every layout pass.
            headerPanel.Layout += delegate { themeButton.Left = headerPanel.ClientSize.Width - themeButton.Width - 24; };
            // Captured before any layout runs, so the search box never grows past its initial
            // width and only shrinks when the toolbar gets narrow.
            int maxSearchWidth = searchText.Width;
            // At a toolbar width of 1120, gap is 12 and newButton.Left is 1120-190-24=906.
            // availableSearch is then 906-25-150-160-36=535, so the search box stays 300,
            // statusFilter moves to 337 and platformFilter to 499. At a width of 880,
            // availableSearch is 295 and the box shrinks to 295.
            toolbarPanel.Layout += delegate {
                int gap = toolbarPanel.Padding.Left / 2;
                newButton.Left = toolbarPanel.ClientSize.Width - newButton.Width - toolbarPanel.Padding.Right;
                int availableSearch = newButton.Left - searchText.Left - statusFilter.Width - platformFilter.Width - (gap * 3);
                searchText.Width = Math.Max(1, Math.Min(maxSearchWidth, availableSearch));
                statusFilter.Left = searchText.Right + gap;
                platformFilter.Left = statusFilter.Right + gap;
            };
            footerPanel.Layout += delegate { closeButton.Left = footerPanel.ClientSize.Width - closeButton.Width - 24; };
            KeyDown += FormKeyDown;
            // Runs once more after the form is shown, when the list has its real client width;
            // before that, ResizeColumns may return early on a zero width.
            Shown += delegate { ResizeColumns(); };
            // ApplyTheme colors everything first. RefreshList then fills the list, and its
            // UpdateSelection call applies the theme again with the selected user's status.
            ApplyTheme();
            RefreshList();
            ActiveControl = searchText;
        }

        /// <summary>
        /// Meaningful only when the dialog returns OK. SelectedUserId stays 0 for ActionNew and for
        /// a plain close.
        /// </summary>
        public int SelectedAction { get; private set; }
        public long SelectedUserId { get; private set; }

        /// <summary>
        /// Reports the theme as toggled while the dialog was open, as "dark" or "light".
        /// </summary>
        public string ThemeName
        {
            get { return darkTheme ? "dark" : "light"; }
        }

        private void RefreshList()
        {
            string search = searchText.Text.Trim();
            int status = statusFilter.SelectedIndex;
            int platform = platformFilter.SelectedIndex;
            // The selected user's id is remembered before Clear, so the same user can be
            // reselected after filtering if they still match.
            long previous = SelectedItem == null ? 0L : SelectedItem.Id;
            // BeginUpdate and EndUpdate batch the clear-and-refill into one repaint.
            usersList.BeginUpdate();
            usersList.Items.Clear();
            // Sorts by the default culture-aware string comparison of FullName and then LoginName.
            // Entries with an empty FullName sort ahead of named ones even though their row shows
            // the login.
            foreach (UserDirectoryItem user in users.Where(item => Matches(item, search, status, platform)).OrderBy(item => item.FullName).ThenBy(item => item.LoginName))
            {
                ListViewItem item = new ListViewItem(DisplayName(user));
                item.SubItems.Add(user.LoginName);
                item.SubItems.Add(string.IsNullOrWhiteSpace(user.ProfileName) ? "Sem perfil" : user.ProfileName);
                item.SubItems.Add(LevelName(user.LevelId));
                item.SubItems.Add(user.UsesPos ? "Core + POS" : "Core");
                item.SubItems.Add(user.Blocked ? "Bloqueado" : "Ativo");
                item.Tag = user;
                usersList.Items.Add(item);
                if (user.Id == previous) item.Selected = true;
            }
            usersList.EndUpdate();
            ResizeColumns();
            countLabel.Text = usersList.Items.Count.ToString(CultureInfo.CurrentCulture) + " de " + users.Count.ToString(CultureInfo.CurrentCulture) + " utilizadores";
            // Falls back to the first visible row when the previous user was filtered out or
            // nothing was selected. With zero rows, nothing is selected and UpdateSelection shows
            // the placeholder text.
            if (usersList.SelectedItems.Count == 0 && usersList.Items.Count > 0)
                usersList.Items[0].Selected = true;
            UpdateSelection();
        }

        /// <summary>
        /// The first three columns share whatever width is left after three DPI-scaled fixed
        /// widths, split 40/30/rest. At 96 DPI with an 800-pixel list, the fixed widths are 108, 96
        /// and 82. That leaves variable=514, giving widths of 205, 154 and 155. At 144 DPI, the
        /// fixed widths become 162, 144 and 123.
        /// </summary>
        private void ResizeColumns()
        {
            int clientWidth = usersList.ClientSize.Width;
            // A list with no client area yet, such as one that is not laid out or is minimized,
            // keeps its current widths.
            if (clientWidth <= 0) return;
            int dpi = ScreenDpi, fixedWidth = (102 + 6) * dpi / 96, scrollbarSafety = 0;
            int levelW = (96 + scrollbarSafety) * dpi / 96;
            int platformW = (82 + scrollbarSafety) * dpi / 96;
            // Math.Max keeps the shared width positive when the list is narrower than the fixed
            // columns, so no width goes negative.
            int variable = Math.Max(3, clientWidth - fixedWidth - levelW - platformW);
            int nameW = variable * 40 / 100, loginW = variable * 30 / 100;
            int[] widths = new[] { nameW, loginW, variable - nameW - loginW, fixedWidth, levelW, platformW };
            for (int index = 0; index < widths.Length; index++)
                if (usersList.Columns[index].Width != widths[index]) usersList.Columns[index].Width = widths[index];
        }

        /// <summary>
        /// State and platform filters reject first; the text search runs only for entries that pass
        /// both.
        /// </summary>
        private static bool Matches(UserDirectoryItem user, string search, int status, int platform)
        {
            if (status == 1 && user.Blocked) return false;
            if (status == 2 && !user.Blocked) return false;
            if (platform == 1 && !user.UsesPos) return false;
            if (platform == 2 && user.UsesPos) return false;
            if (search.Length == 0) return true;
            // The search matches a substring of any one of name, login, profile, e-mail or phone.
            return Contains(user.FullName, search) || Contains(user.LoginName, search) || Contains(user.ProfileName, search) || Contains(user.Email, search) || Contains(user.Phone, search);
        }

        /// <summary>
        /// A null field is treated as empty, so it never matches a non-empty search term; the
        /// comparison ignores case under the current culture.
        /// </summary>
        private static bool Contains(string source, string value) { return (source ?? string.Empty).IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0; }

        private UserDirectoryItem SelectedItem
        {
            // Returns null when nothing is selected or when the row's Tag does not hold a
            // UserDirectoryItem.
            get { return usersList.SelectedItems.Count == 0 ? null : usersList.SelectedItems[0].Tag as UserDirectoryItem; }
        }

        private void UpdateSelection()
        {
            UserDirectoryItem user = SelectedItem;
            bool selected = user != null;
            editButton.Enabled = selected && canEdit;
            // Blocking also needs the entry's own CanChangeAccess flag, which ParseUsers sets to
            // false when the optional twelfth field is missing.
            accessButton.Enabled = selected && canEdit && user.CanChangeAccess;
            // The caption follows the entry's current state, so one button serves both block and
            // unblock.
            accessButton.Text = selected && user.Blocked ? "Desbloquear utilizador" : "Bloquear utilizador";
            profileButton.Enabled = selected && canManageProfiles;
            if (!selected) {
                initialsLabel.Text = "—"; selectedNameLabel.Text = "Selecione um utilizador"; selectedLoginLabel.Text = string.Empty;
                selectedProfileLabel.Text = string.Empty; selectedContactLabel.Text = string.Empty; selectedStatusLabel.Text = string.Empty;
                // ApplyTheme runs on every selection change, partly so the status label's color
                // follows the newly selected entry.
                ApplyTheme(); return;
            }
            initialsLabel.Text = Initials(user.FullName, user.LoginName);
            selectedNameLabel.Text = DisplayName(user);
            selectedLoginLabel.Text = user.LoginName;
            selectedProfileLabel.Text = string.IsNullOrWhiteSpace(user.ProfileName) ? "Sem perfil" : user.ProfileName;
            // Appends a second line with level and platform, for example "Gerente  ·  Core + POS"
            // for level 2 with POS.
            selectedProfileLabel.Text += Environment.NewLine + LevelName(user.LevelId) + "  ·  " + (user.UsesPos ? "Core + POS" : "Apenas Core");
            selectedContactLabel.Text = ContactText(user);
            selectedStatusLabel.Text = user.Blocked ? "●  Acesso bloqueado" : "●  Acesso ativo";
            ApplyTheme();
        }

        private void EditSelected()
        {
            UserDirectoryItem user = SelectedItem;
            // Double-click and Enter reach here too, so the selection and permission checks are
            // repeated even though the button may already be disabled.
            if (user == null || !canEdit) return;
            ReturnAction(ActionEdit, user.Id);
        }

        private void CreateUser()
        {
            if (!canCreate) return;
            ReturnAction(ActionNew, 0);
        }

        private void ChangeSelectedAccess()
        {
            UserDirectoryItem user = SelectedItem;
            // Repeats the button's enabling rules because the method is only reached through the
            // button, but the checks still keep the guard in one place.
            if (user == null || !canEdit || !user.CanChangeAccess) return;
            string action = user.Blocked ? "Desbloquear" : "Bloquear";
            // The No button is the default, so pressing Enter on the prompt cancels; the code
            // returned depends on the entry's state before the change.
            if (MessageBox.Show(this, action + " o acesso de " + DisplayName(user) + "?", "Zenvitor | Utilizadores", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                ReturnAction(user.Blocked ? ActionUnblock : ActionBlock, user.Id);
        }

        /// <summary>
        /// Builds the list's context menu; its Opening handler recomputes edit and profile
        /// availability from the current selection each time the menu opens.
        /// </summary>
        private ContextMenuStrip UserMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            // The Ctrl+N shortcut is also handled by FormKeyDown through KeyPreview; both routes
            // end in CreateUser, which checks canCreate itself.
            ToolStripMenuItem create = new ToolStripMenuItem("Novo utilizador") { Enabled = canCreate, ShortcutKeys = Keys.N | Keys.Control };
            create.Click += delegate { CreateUser(); };
            ToolStripMenuItem edit = new ToolStripMenuItem("Editar ficha") { Enabled = canEdit };
            edit.Click += delegate { EditSelected(); };
            ToolStripMenuItem profile = new ToolStripMenuItem("Gerir perfil e permissões") { Enabled = canManageProfiles };
            profile.Click += delegate { ManageSelectedProfile(); };
            menu.Items.AddRange(new ToolStripItem[] { create, new ToolStripSeparator(), edit, profile });
            menu.Opening += delegate(object sender, CancelEventArgs e) {
                bool selected = SelectedItem != null;
                edit.Enabled = selected && canEdit;
                profile.Enabled = selected && canManageProfiles;
            };
            return menu;
        }

        private void FormKeyDown(object sender, KeyEventArgs e)
        {
            // SuppressKeyPress keeps the keystroke from reaching the focused control, such as the
            // search box, after the create action starts.
            if (e.Control && e.KeyCode == Keys.N) { CreateUser(); e.SuppressKeyPress = true; }
        }

        private void ManageSelectedProfile()
        {
            UserDirectoryItem user = SelectedItem;
            if (user == null || !canManageProfiles) return;
            ReturnAction(ActionManageProfile, user.Id);
        }

        private void UsersListKeyDown(object sender, KeyEventArgs e)
        {
            // Enter opens the selected entry for editing; F2 moves focus to the search box with
            // its text selected for overwriting.
            if (e.KeyCode == Keys.Return) { EditSelected(); e.Handled = true; return; }
            if (e.KeyCode == Keys.F2) { searchText.Focus(); searchText.SelectAll(); e.Handled = true; }
        }

        /// <summary>
        /// Stores the result before closing, so the caller reads SelectedAction and SelectedUserId
        /// after ShowDialog returns OK.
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
        /// Colors controls by their Tag role. The "background", "surface" and "surface-alt" roles
        /// set the back color, "text" and "muted" set the fore color, and "initials" sets both.
        /// Text boxes, combo boxes and list views get surface colors by type whatever their tag.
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
                if (control is TextBox) { control.BackColor = theme.Surface; control.ForeColor = theme.Text; }
                if (control is ComboBox) { control.BackColor = theme.Surface; control.ForeColor = theme.Text; }
                if (control is ListView) { control.BackColor = theme.Surface; control.ForeColor = theme.Text; }
                // Buttons tagged "primary" get the accent fill with white text, and every other
                // button gets the surface fill; the flat border color follows the same split.
                if (control is Button)
                {
                    bool primary = role == "primary";
                    control.BackColor = primary ? theme.Accent : theme.Surface;
                    control.ForeColor = primary ? Color.White : theme.Text;
                    ((Button)control).FlatAppearance.BorderColor = primary ? theme.Accent : theme.Border;
                }
            }
            // The status color depends only on the selected entry's blocked state, one fixed color
            // for blocked and another otherwise, in both themes.
            selectedStatusLabel.ForeColor = SelectedItem != null && SelectedItem.Blocked ? Color.FromArgb(229, 72, 77) : Color.FromArgb(32, 151, 94);
            themeButton.Text = darkTheme ? "☀  Light" : "◐  Dark";
        }

        /// <summary>
        /// Yields every descendant depth-first, each parent before its children, so nested panels
        /// and the actions table are all colored.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control child in root.Controls) { yield return child; foreach (Control nested in AllControls(child)) yield return nested; }
        }

        private static Label NewLabel(string text, int x, int y, int width, int height, float size, bool bold, string role)
        {
            // A transparent back color lets the parent panel's themed color show behind the label.
            Label label = new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), BackColor = Color.Transparent, Tag = role };
            return label;
        }

        private static Button NewButton(string text, bool primary)
        {
            // Flat style with UseVisualStyleBackColor off lets the back color and border set by
            // ApplyTheme show; the Tag value "primary" is what ApplyTheme reads.
            return new Button { Text = text, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Font = new Font("Segoe UI", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular), Tag = primary ? "primary" : "secondary" };
        }

        private static ComboBox NewFilter(string[] values, int x, int y, int width)
        {
            // DropDownList restricts the choice to the listed values, so SelectedIndex always maps
            // to a known filter position.
            ComboBox combo = new ComboBox { Location = new Point(x, y), Size = new Size(width, 30), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f), Tag = "field" };
            combo.Items.AddRange(values);
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Each non-empty line holds pipe-separated fields in the order id, name, login, profile
        /// id, profile name, level, blocked, POS, e-mail, phone, warehouse, plus an optional access
        /// flag. For example, "7|Name|login|3|Profile|2|0|1|||4" yields id 7, level 2, active, POS,
        /// warehouse 4 and CanChangeAccess false.
        /// </summary>
        private static List<UserDirectoryItem> ParseUsers(string data)
        {
            List<UserDirectoryItem> values = new List<UserDirectoryItem>();
            string[] rows = (data ?? string.Empty).Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in rows) {
                string[] f = raw.Split('|'); long id;
                // Lines with fewer than 11 fields or a non-numeric id are dropped silently rather
                // than failing the whole load.
                if (f.Length >= 11 && long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) {
                    values.Add(new UserDirectoryItem { Id = id, FullName = f[1].Trim(), LoginName = f[2].Trim(), ProfileId = ParseLong(f[3]), ProfileName = f[4].Trim(), LevelId = (int)ParseLong(f[5]), Blocked = ParseBoolean(f[6]), UsesPos = ParseBoolean(f[7]), Email = f[8].Trim(), Phone = f[9].Trim(), WarehouseId = ParseLong(f[10]), CanChangeAccess = f.Length > 11 && ParseBoolean(f[11]) });
                }
            }
            return values;
        }

        /// <summary>
        /// Returns 0 when parsing fails; NumberStyles.Integer accepts surrounding whitespace and a
        /// leading sign.
        /// </summary>
        private static long ParseLong(string value) { long result; return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0L; }
        /// <summary>
        /// Only "1", "-1" or "true" in any case count as true. The value is not trimmed, so " 1" is
        /// false.
        /// </summary>
        private static bool ParseBoolean(string value) { return value == "1" || value == "-1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); }
        private static string DisplayName(UserDirectoryItem user) { return string.IsNullOrWhiteSpace(user.FullName) ? user.LoginName : user.FullName; }
        /// <summary>
        /// Levels 0 to 3 map to named roles; anything else shows as "Nível" plus the number, such
        /// as "Nível 7" or "Nível -1".
        /// </summary>
        private static string LevelName(int level) { string[] names = { "Operador", "Supervisor", "Gerente", "Administrador" }; return level >= 0 && level < names.Length ? names[level] : "Nível " + level.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Takes the first letter of the first and last words. "first middle last" gives "FL", a
        /// single word "admin" gives "A", and empty input gives the dash placeholder.
        /// </summary>
        private static string Initials(string name, string login) {
            string source = string.IsNullOrWhiteSpace(name) ? login : name; if (source == null) source = string.Empty;
            string[] parts = source.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "—"; string result = parts[0].Substring(0, 1);
            if (parts.Length > 1) result += parts[parts.Length - 1].Substring(0, 1);
            return result.ToUpperInvariant();
        }
        /// <summary>
        /// Builds three lines, using placeholders for a missing e-mail or phone and for a warehouse
        /// id of zero or less.
        /// </summary>
        private static string ContactText(UserDirectoryItem user) {
            string email = string.IsNullOrWhiteSpace(user.Email) ? "Sem e-mail" : user.Email;
            string phone = string.IsNullOrWhiteSpace(user.Phone) ? "Sem telefone" : user.Phone;
            string warehouse = user.WarehouseId > 0 ? "Armazém principal #" + user.WarehouseId.ToString(CultureInfo.CurrentCulture) : "Sem armazém principal";
            return email + Environment.NewLine + phone + Environment.NewLine + warehouse;
        }
    }

    /// <summary>Named action codes of UserDirectoryForm.SelectedAction.</summary>
    internal static class UserDirectoryAction
    {
        internal const int New = UserDirectoryForm.ActionNew;
    }
}
