/*
 * Shows a modal WinForms dialog that edits one user record across five tabs and hands the edits
 * back through properties rather than by changing its input. The constructor keeps a baseline copy
 * in data, fills every control from it and seeds Result with a second copy. Collect rebuilds a
 * record from the controls on top of the baseline; Save validates that record and Finish closes
 * the dialog with an action code. After ShowDialog the caller reads SelectedAction, Result and
 * ThemeName. Colours come from string roles stored in each control's Tag, which ApplyTheme reads
 * on every toggle of the theme button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.Interop.Contracts;

namespace Zenvitor.Interop.UI
{
    /// <summary>
    /// Action codes returned by UserRegistrationForm.SelectedAction.
    /// </summary>
    internal static class UserRegistrationAction
    {
        /// <summary>
        /// Closing with Fechar or Esc never reaches Finish, so SelectedAction keeps its default 0
        /// and Result stays the unedited copy.
        /// </summary>
        public const int Close = 0;
        public const int Save = 1;
        public const int ManageProfiles = 2;
    }

    /// <summary>
    /// Modal user card. It edits a copy of the given data in five tabs and reports the chosen
    /// action, the edited copy (Result) and the theme; it never writes to a database itself.
    /// Choice lists are "ID|Name" lines, as built by the caller.
    /// </summary>
    internal sealed class UserRegistrationForm : Form
    {
        /// <summary>
        /// Baseline that Collect starts from, so record fields with no control, such as UserId,
        /// pass through unchanged; SelectedId also falls back to its values.
        /// </summary>
        private readonly UserRegistrationData data;
        private readonly bool readOnly;
        /// <summary>
        /// Flipped by the theme button; ThemeName reports it as "dark" or "light".
        /// </summary>
        private bool darkTheme;

        private readonly Panel headerPanel;
        private readonly Panel footerPanel;
        private readonly Button themeButton;
        private readonly TabControl pages;
        private readonly TextBox fullNameText;
        private readonly TextBox loginText;
        private readonly TextBox initialPasswordText;
        private readonly TextBox phoneText;
        private readonly TextBox supervisorText;
        private readonly ComboBox profileCombo;
        private readonly ComboBox levelCombo;
        private readonly ComboBox accessCombo;
        private readonly CheckBox usesPosCheck;
        private readonly CheckBox endSessionCheck;
        private readonly CheckBox drawerCheck;
        private readonly NumericUpDown discountNumber;
        private readonly ComboBox warehouseCombo;
        private readonly ComboBox tillCombo;
        private readonly ComboBox accountCombo;
        private readonly TextBox emailText;
        private readonly ComboBox providerCombo;
        private readonly CheckBox connectOAuthCheck;
        private readonly Label summaryLabel;
        private readonly Button saveButton;
        private readonly Button profilesButton;
        private readonly Button closeButton;

        public UserRegistrationForm(
            string companyName,
            UserRegistrationData registration,
            string profilesData,
            string warehousesData,
            string tillTypesData,
            string commissionAccountsData,
            int maxLevel,
            int maxAccess,
            bool readOnly,
            bool initialDarkTheme,
            bool allowOAuthConnect)
        {
            // A null registration becomes a default record. Result gets its own clone so that
            // closing without an action still returns the starting values.
            data = (registration ?? new UserRegistrationData()).Clone();
            this.readOnly = readOnly;
            darkTheme = initialDarkTheme;
            Result = data.Clone();

            Text = "Zenvitor ERP - Ficha de utilizador";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(700, 520);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);

            // The Tag strings are theme roles; ApplyTheme maps "background", "surface",
            // "surface-alt", "text" and "muted" to palette colours.
            headerPanel = new Panel { Dock = DockStyle.Top, Height = 90, Tag = "background" };
            // A UserId of 0 means a new user, here and in the rules for the initial code and in
            // Save.
            Label title = NewLabel(data.UserId == 0 ? "Novo utilizador" : "Ficha de utilizador", 24, 14, 460, 36, 18f, true, "text");
            Label company = NewLabel(string.IsNullOrWhiteSpace(companyName) ? "ZENVITOR ERP" : "ZENVITOR ERP  ·  " + companyName.Trim(), 26, 52, 460, 24, 9f, false, "muted");
            themeButton = NewButton(string.Empty, false);
            themeButton.Size = new Size(138, 38);
            themeButton.Top = 24;
            themeButton.Click += delegate { darkTheme = !darkTheme; ApplyTheme(); };
            headerPanel.Controls.AddRange(new Control[] { title, company, themeButton });
            // Runs on every layout pass, keeping the theme button 24 pixels from the right edge
            // when the header is resized.
            headerPanel.Layout += delegate { themeButton.Left = headerPanel.ClientSize.Width - themeButton.Width - 24; };

            pages = new TabControl { Dock = DockStyle.Fill };
            TabPage identity = NewPage("Identificação");
            fullNameText = AddText(identity, "Nome completo", data.FullName, 0, false);
            loginText = AddText(identity, "Login", data.LoginName, 1, false);
            initialPasswordText = AddText(identity, "Código inicial", data.InitialPassword, 2, true);
            phoneText = AddText(identity, "Telemóvel", data.Phone, 3, false);
            supervisorText = AddText(identity, "Código de supervisor", data.SupervisorCode, 4, true);
            // An existing account keeps its password; the initial code is only for new users.
            initialPasswordText.Enabled = data.UserId == 0;

            TabPage profile = NewPage("Perfil");
            profileCombo = AddCombo(profile, "Perfil", Choices(profilesData), data.ProfileId, 0);
            // Both bounds are clamped so the range is never empty: a maxLevel of 0 still offers
            // "Nível 1", and a maxAccess of 3 offers "Âmbito 0" to "Âmbito 3".
            levelCombo = AddCombo(profile, "Nível", Range(1, Math.Max(1, maxLevel), "Nível "), data.LevelId, 1);
            accessCombo = AddCombo(profile, "Âmbito de acesso", Range(0, Math.Max(0, maxAccess), "Âmbito "), data.AccessMode, 2);

            TabPage access = NewPage("Acessos");
            usesPosCheck = AddCheck(access, "Utiliza o POS", data.UsesPos, 0);
            endSessionCheck = AddCheck(access, "Terminar sessão ao sair do POS", data.EndSessionAtPosExit, 1);
            drawerCheck = AddCheck(access, "Pode abrir a gaveta", data.CanOpenDrawer, 2);
            AddLabel(access, "Desconto máximo (%)", 3);
            // The stored discount is clamped to 0–100 and assigned after Minimum and Maximum,
            // because NumericUpDown throws when Value falls outside that range.
            discountNumber = new NumericUpDown { Location = new Point(220, Row(3)), Size = new Size(120, 28), DecimalPlaces = 2, Maximum = 100, Minimum = 0, Value = (decimal)Math.Max(0, Math.Min(100, data.MaxDiscount)) };
            access.Controls.Add(discountNumber);
            // The prepended "0|…" line makes ID 0 mean "none". Choices keeps the first line for
            // each ID, so a caller line with ID 0 is ignored.
            warehouseCombo = AddCombo(access, "Armazém principal", Choices(warehousesData, "0|Sem armazém principal"), data.WarehouseId, 4);
            tillCombo = AddCombo(access, "Tipo de caixa", Choices(tillTypesData), data.TillTypeId, 5);
            accountCombo = AddCombo(access, "Conta de comissões", Choices(commissionAccountsData, "0|Sem conta"), data.CommissionAccountId, 6);

            TabPage mail = NewPage("E-mail");
            emailText = AddText(mail, "E-mail", data.Email, 0, false);
            // The three providers are fixed. The stored provider name is matched against the shown
            // names; an unknown or empty name leaves GOOGLE selected.
            providerCombo = AddCombo(mail, "Fornecedor", new List<KeyValuePair<long, string>> { new KeyValuePair<long, string>(0, "GOOGLE"), new KeyValuePair<long, string>(1, "MICROSOFT"), new KeyValuePair<long, string>(2, "SMTP") }, 0, 1);
            int provider = providerCombo.FindStringExact(data.EmailProvider ?? string.Empty);
            if (provider >= 0) providerCombo.SelectedIndex = provider;
            // This status text is set once from OAuthActive and does not change while the form is
            // open.
            AddLabel(mail, data.OAuthActive ? "Ligação OAuth ativa" : "Sem ligação OAuth", 2);
            connectOAuthCheck = AddCheck(mail, "Ligar OAuth depois de guardar", data.ConnectOAuthAfterSave, 3);
            // Only a host that can open a browser offers the OAuth connection.
            connectOAuthCheck.Visible = allowOAuthConnect;

            TabPage confirm = NewPage("Confirmar");
            summaryLabel = new Label { Location = new Point(24, 20), Size = new Size(680, 300), Tag = "text" };
            confirm.Controls.Add(summaryLabel);
            pages.TabPages.AddRange(new[] { identity, profile, access, mail, confirm });
            // The summary is rebuilt each time the Confirmar tab is selected, so it reflects the
            // edits made so far without saving them.
            pages.SelectedIndexChanged += delegate { if (pages.SelectedTab == confirm) summaryLabel.Text = Summary(Collect()); };

            footerPanel = new Panel { Dock = DockStyle.Bottom, Height = 62, Tag = "surface-alt" };
            profilesButton = NewButton("Gerir perfis", false);
            profilesButton.SetBounds(24, 11, 150, 38);
            // Finish also collects the current edits into Result, so the caller can keep them
            // while profiles are managed.
            profilesButton.Click += delegate { Finish(UserRegistrationAction.ManageProfiles); };
            saveButton = NewButton("Guardar", true);
            saveButton.Size = new Size(136, 38);
            saveButton.Top = 11;
            // Save checks readOnly again, so a read-only card cannot report a save even if the
            // button is clicked by code.
            saveButton.Enabled = !readOnly;
            saveButton.Click += delegate { Save(); };
            closeButton = NewButton("Fechar", false);
            closeButton.Size = new Size(136, 38);
            closeButton.Top = 11;
            // A Cancel DialogResult closes the modal form directly, skipping Finish.
            closeButton.DialogResult = DialogResult.Cancel;
            footerPanel.Controls.AddRange(new Control[] { profilesButton, saveButton, closeButton });
            // Close is kept 24 pixels from the right edge and Save 12 pixels to its left; the
            // profiles button keeps its fixed left position.
            footerPanel.Layout += delegate
            {
                closeButton.Left = footerPanel.ClientSize.Width - closeButton.Width - 24;
                saveButton.Left = closeButton.Left - saveButton.Width - 12;
            };
            CancelButton = closeButton;

            // The Fill control is added first so that it is docked last and takes only the space
            // left between the header and the footer.
            Controls.Add(pages);
            Controls.Add(footerPanel);
            Controls.Add(headerPanel);
            // Only controls placed directly on the tab pages are disabled. The header and footer
            // buttons are not, so the theme toggle and Gerir perfis still work on a read-only
            // card.
            if (readOnly)
                foreach (TabPage page in pages.TabPages)
                    foreach (Control control in page.Controls) if (!(control is Label)) control.Enabled = false;
            ApplyTheme();
        }

        public int SelectedAction { get; private set; }
        public UserRegistrationData Result { get; private set; }
        public string ThemeName { get { return darkTheme ? "dark" : "light"; } }

        private UserRegistrationData Collect()
        {
            // Starting from a clone of the baseline keeps fields the form does not edit.
            UserRegistrationData result = data.Clone();
            result.FullName = fullNameText.Text.Trim();
            // Logins are trimmed and upper-cased with the invariant culture, so "ana " becomes
            // "ANA". The password on the next line is taken exactly as typed, spaces included.
            result.LoginName = loginText.Text.Trim().ToUpperInvariant();
            result.InitialPassword = initialPasswordText.Text;
            result.Phone = phoneText.Text.Trim();
            result.SupervisorCode = supervisorText.Text.Trim();
            // An empty selection falls back to the original ID. This happens when the stored ID
            // was not in the list, because AddCombo then selected nothing.
            result.ProfileId = SelectedId(profileCombo, data.ProfileId);
            result.LevelId = (int)SelectedId(levelCombo, data.LevelId);
            result.AccessMode = (int)SelectedId(accessCombo, data.AccessMode);
            result.UsesPos = usesPosCheck.Checked;
            result.EndSessionAtPosExit = endSessionCheck.Checked;
            result.CanOpenDrawer = drawerCheck.Checked;
            result.MaxDiscount = (double)discountNumber.Value;
            result.WarehouseId = SelectedId(warehouseCombo, data.WarehouseId);
            result.TillTypeId = SelectedId(tillCombo, data.TillTypeId);
            result.CommissionAccountId = SelectedId(accountCombo, data.CommissionAccountId);
            result.Email = emailText.Text.Trim();
            // The provider is stored as its display text, such as "SMTP", not as its list index.
            result.EmailProvider = providerCombo.Text;
            // A hidden option always reports false, whatever its checked state.
            result.ConnectOAuthAfterSave = connectOAuthCheck.Visible && connectOAuthCheck.Checked;
            return result;
        }

        private void Save()
        {
            if (readOnly) return;
            UserRegistrationData result = Collect();
            // Only the first failing rule is reported, in this order: name, login, then initial
            // code. The code is required only for new users, since the box is disabled for
            // existing ones.
            string problem = result.FullName.Length == 0 ? "Indique o nome completo."
                : result.LoginName.Length == 0 ? "Indique o login."
                : result.UserId == 0 && result.InitialPassword.Length == 0 ? "Indique o código inicial."
                : null;
            if (problem != null)
            {
                MessageBox.Show(this, problem, "Zenvitor ERP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Result = result;
            Finish(UserRegistrationAction.Save);
        }

        private void Finish(int action)
        {
            // Save has already stored its validated record, while the other actions collect the
            // edits unvalidated.
            if (action != UserRegistrationAction.Save) Result = Collect();
            SelectedAction = action;
            // Save and ManageProfiles both end with OK, so the caller tells them apart by
            // SelectedAction.
            DialogResult = DialogResult.OK;
            Close();
        }

        private static string Summary(UserRegistrationData value)
        {
            // Numbers use the invariant culture; with "0.##" a discount of 12.5 shows "12.5 %" and
            // 10 shows "10 %".
            return string.Join("\r\n", new[]
            {
                "Nome: " + value.FullName,
                "Login: " + value.LoginName,
                "Perfil: " + value.ProfileId.ToString(CultureInfo.InvariantCulture) + "   Nível: " + value.LevelId.ToString(CultureInfo.InvariantCulture) + "   Âmbito: " + value.AccessMode.ToString(CultureInfo.InvariantCulture),
                "POS: " + (value.UsesPos ? "sim" : "não") + "   Desconto máximo: " + value.MaxDiscount.ToString("0.##", CultureInfo.InvariantCulture) + " %",
                "E-mail: " + value.Email
            });
        }

        private static List<KeyValuePair<long, string>> Choices(string text, string first = null)
        {
            List<KeyValuePair<long, string>> choices = new List<KeyValuePair<long, string>>();
            // The optional first line is placed before the caller's text and CRLF becomes LF;
            // empty lines are dropped. Each kept line needs an integer ID before a "|" at position
            // 1 or later, and its name is trimmed. For "3|Caixa A\n3|Outra\nx|y\n|Z" only (3,
            // "Caixa A") remains.
            foreach (string line in ((first == null ? string.Empty : first + "\n") + (text ?? string.Empty)).Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int bar = line.IndexOf('|');
                long id;
                if (bar > 0 && long.TryParse(line.Substring(0, bar), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && choices.All(choice => choice.Key != id))
                    choices.Add(new KeyValuePair<long, string>(id, line.Substring(bar + 1).Trim()));
            }
            return choices;
        }

        private static List<KeyValuePair<long, string>> Range(int from, int to, string prefix)
        {
            // The range includes both ends and holds to − from + 1 entries; Enumerable.Range
            // throws if to is below from − 1, which the callers' clamping prevents.
            return Enumerable.Range(from, to - from + 1).Select(value => new KeyValuePair<long, string>(value, prefix + value.ToString(CultureInfo.InvariantCulture))).ToList();
        }

        private static long SelectedId(ComboBox combo, long fallback)
        {
            // Items are stored as boxed KeyValuePair values, so the pattern match fails only when
            // nothing is selected.
            return combo.SelectedItem is KeyValuePair<long, string> choice ? choice.Key : fallback;
        }

        /// <summary>
        /// Rows are 42 pixels apart from a top of 24: row 0 is at y 24 and row 3 at y 150.
        /// </summary>
        private static int Row(int index) { return 24 + index * 42; }

        private static TabPage NewPage(string text) { return new TabPage(text) { Tag = "surface", AutoScroll = true }; }

        private static void AddLabel(TabPage page, string text, int row)
        {
            page.Controls.Add(NewLabel(text, 24, Row(row) + 4, 190, 24, 9.5f, false, "muted"));
        }

        private static TextBox AddText(TabPage page, string caption, string value, int row, bool password)
        {
            AddLabel(page, caption, row);
            TextBox box = new TextBox { Location = new Point(220, Row(row)), Size = new Size(320, 28), Text = value ?? string.Empty, UseSystemPasswordChar = password };
            page.Controls.Add(box);
            return box;
        }

        private static ComboBox AddCombo(TabPage page, string caption, List<KeyValuePair<long, string>> choices, long selected, int row)
        {
            AddLabel(page, caption, row);
            // DisplayMember "Value" shows the name half of each pair, and DropDownList stops free
            // typing, so a selection is always one of the listed IDs or none.
            ComboBox combo = new ComboBox { Location = new Point(220, Row(row)), Size = new Size(320, 28), DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Value" };
            foreach (KeyValuePair<long, string> choice in choices) combo.Items.Add(choice);
            // FindIndex returns −1 for an ID that is not listed, and setting SelectedIndex to −1
            // leaves the combo empty.
            combo.SelectedIndex = choices.FindIndex(choice => choice.Key == selected);
            page.Controls.Add(combo);
            return combo;
        }

        private static CheckBox AddCheck(TabPage page, string caption, bool value, int row)
        {
            CheckBox check = new CheckBox { Text = caption, Checked = value, Location = new Point(24, Row(row)), Size = new Size(420, 28), Tag = "text" };
            page.Controls.Add(check);
            return check;
        }

        private void ApplyTheme()
        {
            ZenvitorThemePalette theme = ZenvitorThemePalette.For(darkTheme);
            BackColor = theme.Background;
            themeButton.Text = darkTheme ? "Tema claro" : "Tema escuro";
            // Walks the whole control tree with an explicit stack and colours each control from
            // its own Tag or type. Because each control sets only its own colours, the order of
            // the walk does not matter.
            Stack<Control> pending = new Stack<Control>(Controls.Cast<Control>());
            while (pending.Count > 0)
            {
                Control control = pending.Pop();
                foreach (Control child in control.Controls) pending.Push(child);
                string role = control.Tag as string;
                if (role == "background") control.BackColor = theme.Background;
                if (role == "surface") control.BackColor = theme.Surface;
                if (role == "surface-alt") control.BackColor = theme.SurfaceAlternative;
                if (role == "text") control.ForeColor = theme.Text;
                if (role == "muted") control.ForeColor = theme.MutedText;
                // Input controls are coloured by type, after the Tag rules, so their Tag never
                // changes their colours.
                if (control is TextBox || control is ComboBox || control is NumericUpDown) { control.BackColor = theme.Surface; control.ForeColor = theme.Text; }
                if (control is Button button)
                {
                    // NewButton marks the default action with "primary", which gets the accent
                    // fill and white text; every other button uses the surface colours.
                    bool primary = (button.Tag as string) == "primary";
                    button.BackColor = primary ? theme.Accent : theme.Surface;
                    button.ForeColor = primary ? Color.White : theme.Text;
                    button.FlatAppearance.BorderColor = primary ? theme.Accent : theme.Border;
                }
            }
        }

        private static Label NewLabel(string text, int x, int y, int width, int height, float size, bool bold, string role)
        {
            // A transparent back colour lets each label show its themed panel or page behind the
            // text.
            return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), BackColor = Color.Transparent, Tag = role };
        }

        private static Button NewButton(string text, bool primary)
        {
            // With UseVisualStyleBackColor off, the flat button uses the BackColor that ApplyTheme
            // sets instead of the system style.
            return new Button { Text = text, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Font = new Font("Segoe UI", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular), Tag = primary ? "primary" : "secondary" };
        }
    }
}
