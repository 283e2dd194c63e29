/*
 * Collects an ERP login for the chosen company: a user name picked from the accounts read from the
 * company database or typed by hand, a password, and an optional database password. The caller
 * reads these after the dialog closes. The constructor builds the layout, wires the buttons and
 * calls LoadAccounts. The Atualizar button calls LoadAccounts again, so a database password typed
 * later can unlock the account list. When the database has no users, the dialog offers
 * first-administrator setup instead. A successful setup stores its session in CreatedSession and
 * closes with DialogResult.Yes rather than OK, so callers can tell a ready session from
 * credentials that still need checking.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin;

internal sealed class LoginDialog : Form {
    /// <summary>
    /// Both LoadAccounts and the first-administrator form read this company's database.
    /// </summary>
    private readonly Company company;
    private readonly bool dark;
    /// <summary>
    /// An editable combo, so a login can be typed when no list loads; UserName falls back to the
    /// typed text.
    /// </summary>
    private readonly ComboBox user = new() { DropDownStyle = ComboBoxStyle.DropDown, MaxLength = 20, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
    private readonly TextBox password = new() { UseSystemPasswordChar = true };
    private readonly TextBox dbPassword = new() { UseSystemPasswordChar = true };
    private readonly Label accountStatus = new() { Dock = DockStyle.Fill, AutoEllipsis = true };
    /// <summary>
    /// Shown only when LoadAccounts finds a database with zero users.
    /// </summary>
    private readonly Button firstAdministrator = new() { Text = "Configurar primeiro administrador", AutoSize = true, Height = 35, Visible = false };
    internal LoginDialog(Company selectedCompany, bool dark) {
        company = selectedCompany ?? throw new ArgumentNullException(nameof(selectedCompany));
        this.dark = dark;
        Text = "Zenvitor | Entrar na empresa";
        ClientSize = new Size(510, 390);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 10);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 9 };
        // One absolute height per row, in the order controls are added below: title, label,
        // selection row, status, two label/field pairs, buttons.
        foreach (var height in new[] { 38, 22, 38, 42, 22, 32, 22, 32, 44 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.Controls.Add(new Label { Text = company.Name + @" — conta Administrador", Dock = DockStyle.Fill, Height = 38, AutoEllipsis = true });
        layout.Controls.Add(new Label { Text = "Utilizador do ERP", AutoSize = true });
        var selectionRow = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 2 };
        selectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        selectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
        user.Dock = DockStyle.Fill;
        selectionRow.Controls.Add(user, 0, 0);
        var reload = new Button { Text = "Atualizar", Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 0) };
        reload.Click += (_, _) => LoadAccounts();
        selectionRow.Controls.Add(reload, 1, 0);
        layout.Controls.Add(selectionRow);
        layout.Controls.Add(accountStatus);
        foreach (var field in new[] { ("Palavra-passe", password), ("Palavra-passe da MDB (apenas se protegida)", dbPassword) }) {
            layout.Controls.Add(new Label { Text = field.Item1, AutoSize = true });
            field.Item2.Dock = DockStyle.Fill;
            layout.Controls.Add(field.Item2);
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 44 };
        var accept = new Button { Text = "Entrar", DialogResult = DialogResult.OK, Width = 140, Height = 35 };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 140, Height = 35 };
        firstAdministrator.Click += (_, _) => CreateFirstAdministrator();
        buttons.Controls.Add(accept);
        buttons.Controls.Add(firstAdministrator);
        buttons.Controls.Add(cancel);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = accept;
        CancelButton = cancel;
        MainForm.ApplyPalette(this, ZenvitorThemePalette.For(dark));
        // LoadAccounts casts AcceptButton to Button, so this call must come after AcceptButton is
        // assigned.
        LoadAccounts();
    }
    /// <summary>
    /// A listed account gives its Login; otherwise the typed text is trimmed, so " admin " yields
    /// "admin".
    /// </summary>
    internal string UserName => (user.SelectedItem as LoginAccount)?.Login ?? user.Text.Trim();

    private void LoadAccounts() {
        // Captured before the items are cleared, so a reload can reselect the same account.
        var current = UserName;
        try {
            var accounts = AdminService.LoginAccounts(company, dbPassword.Text);
            var users = FirstAdministratorService.UserCount(company, dbPassword.Text);
            user.BeginUpdate();
            // WinForms refuses Items changes while a DataSource is bound, so the binding is
            // dropped first.
            user.DataSource = null;
            user.Items.Clear();
            foreach (var account in accounts) user.Items.Add(account);
            user.EndUpdate();
            // Zero users swaps the combo for the setup button; the combo stays disabled until
            // users exist.
            firstAdministrator.Visible = users == 0;
            user.Enabled = users != 0;
            if (accounts.Count != 0) {
                // The match ignores case: a previous "admin" reselects "ADMIN" at its index, and
                // no match falls back to the first account.
                var index = accounts.FindIndex(x => string.Equals(x.Login, current, StringComparison.OrdinalIgnoreCase));
                user.SelectedIndex = index >= 0 ? index : 0;
                accountStatus.Text = accounts.Count + " utilizador(es) disponíveis. Selecione uma conta e introduza a palavra-passe.";
            } else if (users == 0) {
                user.Text = "";
                accountStatus.Text = "Base sem utilizadores. Configure agora a primeira conta administrativa.";
            } else {
                user.Text = current;
                accountStatus.Text = "A base contém utilizadores, mas nenhum possui login. Regularize as contas no ERP.";
            }
            ((Button)AcceptButton).Enabled = accounts.Count != 0;
        } catch (Exception exception) {
            // On failure every control is re-enabled, so a login can still be typed; the error
            // text is appended to the status.
            user.Enabled = true;
            firstAdministrator.Visible = false;
            ((Button)AcceptButton).Enabled = true;
            user.Text = current;
            accountStatus.Text = "Não foi possível carregar utilizadores. Introduza o login manualmente ou indique a palavra-passe da MDB e clique Atualizar. " + exception.Message;
        }
    }

    private void CreateFirstAdministrator() {
        using var dialog = new FirstAdministratorForm(company, dbPassword.Text, dark);
        // Cancelling setup, or setup ending without a session, leaves this dialog open unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.CreatedSession == null) return;
        CreatedSession = dialog.CreatedSession;
        ClearPasswords();
        DialogResult = DialogResult.Yes;
        Close();
    }
    internal string Password => password.Text;
    internal string DatabasePassword => dbPassword.Text;
    internal AdminSession? CreatedSession { get; private set; }
    /// <summary>
    /// Also callable by the owner once it has used Password and DatabasePassword.
    /// </summary>
    internal void ClearPasswords() {
        password.Clear();
        dbPassword.Clear();
    }
}
