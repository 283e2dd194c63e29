/*
 * A Windows Forms editor for one permission profile: the user picks a profile, edits its ID, name
 * and description, and moves permission items between an available list and an active list,
 * filtered by module, tree branch and search text. Service calls run on a worker thread inside
 * Work, which disables the form until they finish. SetEdit then rebuilds the module list and tree
 * and calls RefreshLists, which re-filters both lists. The loading flag silences change handlers
 * while code fills controls, and busy blocks buttons, profile switching and closing during work.
 * Edits stay in memory until Save writes them, after a confirmation and a backup folder choice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Zenvitor.SystemAdmin
{
    sealed class PermissionForm : Form
    {
        /// <summary>
        /// May be null; then Shown loads nothing and the status bar shows "Demonstração" instead of
        /// a company name.
        /// </summary>
        readonly AdminSession session;
        /// <summary>
        /// The profile being edited; null until the first load, and Discard, SyncFields,
        /// RefreshLists and UpdateStatus treat null as nothing to do.
        /// </summary>
        PermissionEdit edit;
        /// <summary>
        /// True while code sets control values, so change handlers don't copy them back into edit
        /// or re-filter a half-built tree.
        /// </summary>
        bool loading;
        /// <summary>
        /// Set only by Work; while true, button clicks are ignored, profile changes return early
        /// and closing is cancelled.
        /// </summary>
        bool busy;
        /// <summary>
        /// ID of the saved profile on screen, or 0 while a new profile is being edited; used to put
        /// the combo back when the user refuses to discard changes.
        /// </summary>
        int selectedProfile;
        /// <summary>
        /// Requested profile; LoadProfiles falls back to the first row when no row has this ID, so
        /// 0 also yields the first profile.
        /// </summary>
        int initialProfile;
        internal bool Dark { get; private set; }

        readonly ComboBox profiles = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly TextBox profileId = new TextBox { Width = 70 };
        readonly TextBox name = new TextBox { Width = 225 };
        readonly TextBox description = new TextBox { Width = 310 };
        readonly TextBox search = new TextBox { Width = 280 };
        readonly ComboBox module = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, BorderStyle = BorderStyle.None };
        readonly PermissionMarkupList available = new PermissionMarkupList();
        readonly PermissionMarkupList active = new PermissionMarkupList();
        readonly Label availableTitle = new Label { Dock = DockStyle.Top, Height = 28 };
        readonly Label activeTitle = new Label { Dock = DockStyle.Top, Height = 28 };
        readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(12, 8, 4, 4) };
        /// <summary>
        /// Each keystroke restarts this timer, so the search filter runs once, 180 ms after typing
        /// pauses, rather than on every character.
        /// </summary>
        readonly Timer debounce = new Timer { Interval = 180 };
        readonly Button save = new Button();

        internal PermissionForm(AdminSession session, bool dark, int profile = 0)
        {
            this.session = session;
            this.Dark = dark;
            initialProfile = profile;
            Text = "Zenvitor | Perfis e permissões";
            Font = new Font("Segoe UI", 9F);
            Size = new Size(1380, 840);
            MinimumSize = new Size(1060, 700);
            StartPosition = FormStartPosition.CenterParent;
            FlowLayoutPanel brandHeader = new FlowLayoutPanel { Name = "BrandHeader", Dock = DockStyle.Top, Height = 64, Padding = new Padding(12), WrapContents = false };
            // The logo is copied into a new Bitmap because an Image from Image.FromStream needs
            // its stream open, and this stream is disposed at the end of the block; with no such
            // resource the header simply has no logo.
            using (Stream s = typeof(PermissionForm).Assembly.GetManifestResourceStream("ZenvitorLogo.png"))
                if (s != null) using (Image logo = Image.FromStream(s))
                        brandHeader.Controls.Add(new PictureBox { Image = new Bitmap(logo), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(140, 40), Margin = new Padding(0, 0, 24, 0) });
            brandHeader.Controls.Add(new Label { Text = "PERFIS E PERMISSÕES", AutoSize = true, Font = new Font("Segoe UI", 14F, FontStyle.Bold), Margin = new Padding(0, 5, 30, 0) });
            brandHeader.Controls.Add(Button("Light / Dark", delegate { Dark = !Dark; Theme(); }));
            brandHeader.Controls.Add(Button("Foco total", delegate { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }));

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(12, 6, 6, 0), WrapContents = false };
            top.Controls.Add(new Label { Text = "Perfil", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            top.Controls.Add(profiles);
            top.Controls.Add(Button("Novo perfil", delegate { StartNew(false); }));
            top.Controls.Add(Button("Duplicar perfil", delegate { StartNew(true); }));
            // Reloads the current profile from the service, but only after the user agrees to drop
            // unsaved changes.
            top.Controls.Add(Button("Recarregar", async delegate { if (Discard()) await LoadProfile(selectedProfile); }));
            save.Text = "Guardar alterações";
            save.AutoSize = true;
            save.MinimumSize = new Size(150, 30);
            save.FlatStyle = FlatStyle.Flat;
            save.Click += async delegate { await Save(); };
            top.Controls.Add(save);

            FlowLayoutPanel info = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 53, Padding = new Padding(12, 8, 4, 0), WrapContents = false };
            AddField(info, "ID", profileId);
            AddField(info, "Nome", name);
            AddField(info, "Descrição", description);
            FlowLayoutPanel filters = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(12, 6, 4, 0), WrapContents = false };
            AddField(filters, "Pesquisar", search);
            AddField(filters, "Módulo", module);
            filters.Controls.Add(Button("Limpar filtros", delegate { search.Clear(); if (module.Items.Count > 0) module.SelectedIndex = 0; if (tree.Nodes.Count > 0) tree.SelectedNode = tree.Nodes[0]; RefreshLists(); }));

            // Panel1 is fixed, so resizing the window widens the two lists while the tree keeps
            // its width.
            SplitContainer split = new SplitContainer { Size = new Size(1200, 500), Dock = DockStyle.Fill, SplitterDistance = 245, FixedPanel = FixedPanel.Panel1, Panel1MinSize = 170 };
            split.Panel1.Controls.Add(tree);
            TableLayoutPanel move = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(8) };
            move.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            move.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136F));
            move.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            Panel availablePanel = new Panel { Dock = DockStyle.Fill };
            availablePanel.Controls.Add(available);
            availablePanel.Controls.Add(availableTitle);
            Panel activePanel = new Panel { Dock = DockStyle.Fill };
            activePanel.Controls.Add(active);
            activePanel.Controls.Add(activeTitle);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(4, 64, 0, 0), WrapContents = false };
            buttons.Controls.Add(Button("Ativar →", delegate { Move(available, true, false); }));
            buttons.Controls.Add(Button("← Desativar", delegate { Move(active, false, false); }));
            buttons.Controls.Add(Button("Ativar visíveis »", delegate { Move(available, true, true); }));
            buttons.Controls.Add(Button("« Retirar visíveis", delegate { Move(active, false, true); }));
            buttons.Controls.Add(new Label { Text = "Ctrl/Shift: seleção múltipla.\r\n\r\nDuplo clique: mover.\r\n\r\nEscolha um pai na árvore para filtrar o ramo.\r\n\r\nNada é gravado até confirmar.", Width = 120, Height = 170, Margin = new Padding(3, 20, 0, 0) });
            move.Controls.Add(availablePanel, 0, 0);
            move.Controls.Add(buttons, 1, 0);
            move.Controls.Add(activePanel, 2, 0);
            split.Panel2.Controls.Add(move);
            // Fill is added first and the top panels in reverse, because docking is laid out from
            // the end of the collection: the brand header ends up topmost, status takes the bottom
            // and the split gets whatever space remains.
            Controls.Add(split);
            Controls.Add(filters);
            Controls.Add(info);
            Controls.Add(top);
            Controls.Add(brandHeader);
            Controls.Add(status);

            // Profile switching: programmatic changes and changes during work are ignored,
            // choosing the same saved profile again does nothing, and refusing to discard puts the
            // combo back on the profile still shown.
            profiles.SelectedIndexChanged += async delegate
            {
                if (loading || busy || profiles.SelectedItem == null) return;
                int selected = Convert.ToInt32(((DataRowView)profiles.SelectedItem)["ID"]);
                // While a new profile is open selectedProfile is 0, so picking any listed profile
                // loads it.
                if (selected == selectedProfile && edit != null && !edit.IsNew) return;
                if (!Discard()) { SelectProfile(selectedProfile); return; }
                await LoadProfile(selected);
            };
            module.SelectedIndexChanged += delegate { if (!loading) RefreshLists(); };
            tree.AfterSelect += delegate { if (!loading) RefreshLists(); };
            search.TextChanged += delegate { debounce.Stop(); debounce.Start(); };
            // Stopping first makes each pause in typing produce exactly one refresh.
            debounce.Tick += delegate { debounce.Stop(); RefreshLists(); };
            name.TextChanged += delegate { SyncFields(); };
            description.TextChanged += delegate { SyncFields(); };
            profileId.TextChanged += delegate { SyncFields(); };
            available.DoubleClick += delegate { Move(available, true, false); };
            active.DoubleClick += delegate { Move(active, false, false); };
            // Closing is cancelled while a service call runs or when the user keeps unsaved
            // changes.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy || !Discard()) e.Cancel = true; };
            // Profiles load only after the form is shown and only when a session exists.
            Shown += async delegate { if (session != null) await LoadProfiles(initialProfile); };
            Theme();
        }

        /// <summary>
        /// Every button made here ignores clicks while busy, in addition to Work disabling the
        /// whole form.
        /// </summary>
        Button Button(string text, Action action)
        {
            Button b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(116, 30), FlatStyle = FlatStyle.Flat, Margin = new Padding(3) };
            b.Click += delegate { if (!busy) action(); };
            return b;
        }

        static void AddField(FlowLayoutPanel panel, string label, Control input)
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
            panel.Controls.Add(input);
            input.Margin = new Padding(0, 3, 16, 0);
        }

        /// <summary>
        /// True when there is nothing to lose or the user answers Yes; false means the caller must
        /// keep the current edit.
        /// </summary>
        bool Discard()
        {
            return edit == null || !edit.Changed || MessageBox.Show(this, "Existem alterações por guardar. Pretende descartá-las?", "Zenvitor | Permissões", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// Runs one operation at a time: a call made while busy returns at once without running
        /// work. Any exception is shown as a warning, and finally always re-enables the form and
        /// clears the wait cursor.
        /// </summary>
        async System.Threading.Tasks.Task Work(Func<System.Threading.Tasks.Task> work)
        {
            if (busy) return;
            busy = true;
            Enabled = false;
            UseWaitCursor = true;
            try { await work(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Zenvitor | Perfis e permissões", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { busy = false; Enabled = true; UseWaitCursor = false; }
        }

        async System.Threading.Tasks.Task LoadProfiles(int id)
        {
            await Work(async delegate
            {
                // The query runs off the UI thread; after the await, execution resumes on the UI
                // thread, so the controls can be set directly.
                DataTable profileTable = await System.Threading.Tasks.Task.Run(() => PermissionService.Profiles(session));
                // Binding a DataSource raises SelectedIndexChanged; loading makes that handler
                // return instead of starting a second load.
                loading = true;
                profiles.DisplayMember = "NOME";
                profiles.ValueMember = "ID";
                profiles.DataSource = profileTable;
                loading = false;
                if (profileTable.Rows.Count == 0) { status.Text = "Sem perfis. Utilize Novo perfil."; return; }
                // Example: asked for ID 7 when the table holds 2 and 5, the form loads 2.
                if (!profileTable.Rows.Cast<DataRow>().Any(delegate(DataRow r) { return Convert.ToInt32(r["ID"]) == id; })) id = Convert.ToInt32(profileTable.Rows[0]["ID"]);
                PermissionEdit loaded = await System.Threading.Tasks.Task.Run(() => PermissionService.Load(session, id, false));
                SetEdit(loaded);
                // Runs after SetEdit so the combo shows the profile that was actually loaded.
                SelectProfile(id);
            });
        }

        /// <summary>
        /// Sets the combo without triggering the selection handler's load.
        /// </summary>
        void SelectProfile(int id)
        {
            loading = true;
            try { profiles.SelectedValue = id; }
            finally { loading = false; }
        }

        async System.Threading.Tasks.Task LoadProfile(int id)
        {
            // ID 0 means no saved profile is shown, so there is nothing to reload.
            if (id == 0) return;
            await Work(async delegate { PermissionEdit loaded = await System.Threading.Tasks.Task.Run(() => PermissionService.Load(session, id, false)); SetEdit(loaded); });
            // selectedProfile changes only if SetEdit ran, so after a failed load the combo still
            // names the profile on screen.
            SelectProfile(selectedProfile);
        }

        /// <summary>
        /// async void because it is called from button delegates that can't await it.
        /// </summary>
        async void StartNew(bool duplicate)
        {
            if (duplicate && (edit == null || edit.IsNew)) { MessageBox.Show(this, "Selecione um perfil já guardado para duplicar.", "Zenvitor | Perfis"); return; }
            if (!Discard()) return;
            // Captured before Work because SetEdit replaces edit during the operation.
            int sourceId = duplicate ? edit.ProfileId : 0;
            await Work(async delegate
            {
                PermissionEdit source = duplicate ? await System.Threading.Tasks.Task.Run(() => PermissionService.Load(session, sourceId, false)) : null;
                PermissionEdit nextProfile = await System.Threading.Tasks.Task.Run(() => PermissionService.Load(session, 0, true));
                if (source != null)
                {
                    // Copying is case-insensitive on Key: each item of the new profile is active
                    // exactly when it is active in the source, and active source items the new
                    // list lacks are appended as active. Example: source active {A, b}, new list
                    // {a, c} gives a active, c inactive, and b appended.
                    HashSet<string> active = new HashSet<string>(source.Items.Where(delegate(PermissionItem x) { return x.Active; }).Select(delegate(PermissionItem x) { return x.Key; }), StringComparer.OrdinalIgnoreCase);
                    foreach (PermissionItem item in nextProfile.Items) item.Active = active.Contains(item.Key);
                    HashSet<string> known = new HashSet<string>(nextProfile.Items.Select(delegate(PermissionItem x) { return x.Key; }), StringComparer.OrdinalIgnoreCase);
                    foreach (PermissionItem item in source.Items.Where(delegate(PermissionItem x) { return x.Active && !known.Contains(x.Key); })) nextProfile.Items.Add(new PermissionItem { Key = item.Key, Name = item.Name, Module = item.Module, Path = item.Path, Search = item.Search, Active = true });
                    nextProfile.Name = source.Name + " (cópia)";
                    nextProfile.Description = source.Description;
                }
                SetEdit(nextProfile);
                // The ID field is focused and selected so the user can type the new profile's ID
                // at once.
                profileId.Focus();
                profileId.SelectAll();
            });
        }

        /// <summary>
        /// Rebuilds every control from value with loading set, then calls RefreshLists only after
        /// loading is cleared, because RefreshLists returns early while loading is true.
        /// </summary>
        internal void SetEdit(PermissionEdit value)
        {
            loading = true;
            try
            {
                edit = value;
                selectedProfile = value.IsNew ? 0 : value.ProfileId;
                // A new profile has no row in the combo, so the selection is cleared.
                if (value.IsNew) profiles.SelectedIndex = -1;
                // A saved profile's ID is shown but can't be edited; only new profiles take an ID
                // from the text box.
                profileId.ReadOnly = !value.IsNew;
                profileId.Text = value.ProfileId.ToString();
                name.Text = value.Name;
                description.Text = value.Description;
                module.Items.Clear();
                module.Items.Add("Todos os módulos");
                // Distinct modules sorted by name follow the "all modules" entry at index 0, which
                // RefreshLists reads as no module filter.
                module.Items.AddRange(value.Items.Select(delegate(PermissionItem x) { return x.Module; }).Distinct().OrderBy(delegate(string x) { return x; }).Cast<object>().ToArray());
                module.SelectedIndex = 0;
                tree.BeginUpdate();
                try
                {
                    tree.Nodes.Clear();
                    TreeNode root = tree.Nodes.Add("Todos os grupos");
                    // One node per item keyed case-insensitively; two keys differing only in case
                    // make ToDictionary throw, which Work reports as a warning when SetEdit runs
                    // inside it.
                    Dictionary<string, TreeNode> nodes = value.Items.ToDictionary(delegate(PermissionItem x) { return x.Key; }, delegate(PermissionItem x) { return new TreeNode(x.Name) { Tag = x.Key }; }, StringComparer.OrdinalIgnoreCase);
                    foreach (PermissionItem item in value.Items)
                    {
                        TreeNode parent;
                        // An item whose Parent matches another item's key goes under that node;
                        // any other item hangs from the root.
                        if (nodes.TryGetValue(item.Parent, out parent)) parent.Nodes.Add(nodes[item.Key]);
                        else root.Nodes.Add(nodes[item.Key]);
                    }
                    root.Expand();
                    // Only the root and its direct children are expanded, so deeper branches start
                    // collapsed.
                    foreach (TreeNode node in root.Nodes) node.Expand();
                    // The root has no Tag, so selecting it means no branch filter.
                    tree.SelectedNode = root;
                }
                finally { tree.EndUpdate(); }
            }
            finally { loading = false; }
            RefreshLists();
        }

        /// <summary>
        /// Copies the text fields into edit and refreshes the status; the ID is parsed only for a
        /// new profile, and non-numeric text gives 0.
        /// </summary>
        void SyncFields()
        {
            if (loading || edit == null) return;
            edit.Name = name.Text;
            edit.Description = description.Text;
            if (edit.IsNew) { int parsed; edit.ProfileId = int.TryParse(profileId.Text, out parsed) ? parsed : 0; }
            UpdateStatus();
        }

        internal void RefreshLists()
        {
            if (loading || edit == null) return;
            // Index 0 is "all modules", passed on as an empty module name.
            string visibleModule = module.SelectedIndex > 0 ? module.Text : "";
            // The root node's Tag is null, which selects the whole tree; other nodes carry their
            // item key.
            string parent = tree.SelectedNode == null ? null : tree.SelectedNode.Tag as string;
            // Both lists use the same module, branch and search criteria and differ only in the
            // final flag: false for the available list, true for the active one.
            available.Replace(PermissionService.Filter(edit, visibleModule, parent, search.Text, false));
            active.Replace(PermissionService.Filter(edit, visibleModule, parent, search.Text, true));
            availableTitle.Text = "DISPONÍVEIS  ·  " + available.Items.Count;
            activeTitle.Text = "ATIVADAS  ·  " + active.Items.Count;
            UpdateStatus();
        }

        void UpdateStatus()
        {
            if (edit == null) return;
            // Saving is possible only while edit reports changes.
            save.Enabled = edit.Changed;
            // Pending changes count the items whose Active differs from Original: activating 3
            // items and deactivating 1 shows 4, and re-enabling a disabled item brings the count
            // back down.
            status.Text = (session?.Company.Name ?? "Demonstração") + "  |  Armazém de contexto: " + edit.Warehouse + "  |  " + edit.Items.Count(delegate(PermissionItem x) { return x.Active; }) + " ativas  |  " + edit.Items.Count(delegate(PermissionItem x) { return x.Active != x.Original; }) + " alterações pendentes. As ações ‘Restringir/Exigir’ aplicam restrições quando ativadas.";
        }

        void Move(PermissionMarkupList list, bool enabled, bool all)
        {
            // With all set, every item still shown in the list after filtering is moved, otherwise
            // only the selected ones; ToList takes a snapshot before RefreshLists replaces the
            // list contents.
            System.Collections.Generic.List<PermissionItem> selected = (all ? list.Items.Cast<PermissionItem>() : list.SelectedItems.Cast<PermissionItem>()).ToList();
            if (selected.Count == 0) return;
            // Only bulk moves ask for confirmation, and they never touch items hidden by the
            // filter.
            if (all && MessageBox.Show(this, (enabled ? "Ativar" : "Desativar") + " as " + selected.Count + " permissões visíveis? Os itens ocultos pelo filtro não serão alterados.", "Zenvitor | Confirmar seleção", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            foreach (PermissionItem item in selected) item.Active = enabled;
            RefreshLists();
        }

        async System.Threading.Tasks.Task Save()
        {
            // Field text is copied into edit first so the Changed check and the save see the
            // latest typing.
            SyncFields();
            if (edit == null || !edit.Changed) return;
            if (MessageBox.Show(this, "Guardar o perfil e as permissões na empresa " + session.Company.Name + "?\r\nFeche o ERP/POS desta base. Será criada uma cópia de segurança.", "Zenvitor | Confirmar alterações", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            using (FolderBrowserDialog folder = new FolderBrowserDialog { Description = "Pasta para a cópia de segurança" })
            {
                if (folder.ShowDialog(this) != DialogResult.OK) return;
                bool saved = false;
                await Work(async delegate
                {
                    // The save runs on a worker thread with the chosen backup folder, and the
                    // message it returns is shown to the user.
                    string result = await System.Threading.Tasks.Task.Run(() => PermissionService.Save(session, edit, folder.SelectedPath));
                    // saved becomes true only if Save returned without throwing.
                    saved = true; RefreshLists(); MessageBox.Show(this, result, "Zenvitor | Guardado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
                // The reload runs after Work has finished, because LoadProfiles starts its own
                // Work, which would return at once while busy; it makes a new or renamed profile
                // appear and be selected.
                if (saved) await LoadProfiles(edit.ProfileId);
            }
        }

        void Theme()
        {
            Color bg = Dark ? Color.FromArgb(17, 25, 33) : Color.FromArgb(245, 246, 248);
            Color surface = Dark ? Color.FromArgb(28, 38, 48) : Color.White;
            Color fg = Dark ? Color.WhiteSmoke : Color.FromArgb(28, 36, 44);
            Action<Control> apply = null;
            apply = delegate(Control c) {
                // Applied recursively: input controls get the surface colour, everything else the
                // background, and all get the foreground colour.
                c.BackColor = (c is TextBox || c is ComboBox || c is TreeView || c is ListBox) ? surface : bg;
                c.ForeColor = fg;
                foreach (Control child in c.Controls) apply(child);
            };
            apply(this);
            // The brand header keeps its fixed dark colours in both themes; it is found by its
            // Name, so that name must stay "BrandHeader".
            Control brand = Controls["BrandHeader"];
            brand.BackColor = Color.FromArgb(10, 19, 26);
            foreach (Control child in brand.Controls) { child.BackColor = brand.BackColor; child.ForeColor = Color.WhiteSmoke; }
            save.BackColor = Color.FromArgb(183, 28, 80);
            save.ForeColor = Color.White;
            // The two lists paint themselves, so they need the flag plus Invalidate to repaint in
            // the new theme.
            available.Dark = active.Dark = Dark;
            available.Invalidate();
            active.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Besides the timer, this disposes the logo Bitmap copy made in the constructor.
                debounce.Dispose();
                Control brand = Controls["BrandHeader"];
                if (brand != null) foreach (PictureBox p in brand.Controls.OfType<PictureBox>()) if (p.Image != null) p.Image.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
