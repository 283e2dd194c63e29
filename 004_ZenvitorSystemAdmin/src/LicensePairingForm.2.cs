using Zenvitor.Interop.UI;
using Zenvitor.Licensing;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zenvitor.SystemAdmin
{
    internal sealed class LicensePairingForm : Form
    {
        private readonly Company company; private readonly string currentLicenseId; private readonly bool dark;
        private readonly TextBox taxId = new TextBox { Dock = DockStyle.Fill };
        private readonly PictureBox qr = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        private readonly Label code = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 18f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
        private readonly Label state = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
        private readonly Label expiry = new Label { Dock = DockStyle.Fill };
        private readonly Button generate = new Button { Text = "Gerar novo código", AutoSize = true, Height = 38, FlatStyle = FlatStyle.Flat };
        private readonly Button open = new Button { Text = "Abrir MyZenvitor", AutoSize = true, Height = 38, FlatStyle = FlatStyle.Flat, Enabled = false };
        private readonly Button check = new Button { Text = "Verificar agora", AutoSize = true, Height = 38, FlatStyle = FlatStyle.Flat, Enabled = false };
        private readonly Timer timer = new Timer();
        private LicensePairingRequest pairing;
        private bool working;
        internal List<string> LicenseFiles { get; } = new List<string>();

        internal LicensePairingForm(Company company, string taxNumber, string currentLicenseId, bool dark)
        {
            this.company = company; this.currentLicenseId = currentLicenseId; this.dark = dark;
            Text = "Zenvitor | Autorizar licença no MyZenvitor"; Font = new Font("Segoe UI", 10f); Size = new Size(820, 650); MinimumSize = new Size(720, 580);
            StartPosition = FormStartPosition.CenterParent;
            using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenvitorAdmin.ico")) Icon = new Icon(icon);
            // A blank tax number falls back to the company's; the field is locked only when the
            // company has a non-blank tax id.
            taxId.Text = string.IsNullOrWhiteSpace(taxNumber) && company != null ? company.TaxId : taxNumber;
            taxId.ReadOnly = company != null && !string.IsNullOrWhiteSpace(company.TaxId);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 5 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            Controls.Add(root);
            root.Controls.Add(new Label { Text = "Autorizar esta instalação\r\nLeia o QR Code ou use o código manual para entrar no MyZenvitor, escolher a empresa e aprovar a licença deste posto.", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 13f, FontStyle.Bold) });
            var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fields.Controls.Add(new Label { Text = company == null ? "NIF (opcional)" : "NIF da empresa", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            fields.Controls.Add(taxId); root.Controls.Add(fields);
            var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52)); content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            content.Controls.Add(qr, 0, 0);
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 5, ColumnCount = 1 };
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 76)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.Controls.Add(new Label { Text="CÓDIGO MANUAL", Dock=DockStyle.Fill, TextAlign=ContentAlignment.BottomCenter }); right.Controls.Add(code);
            right.Controls.Add(new Label { Text="ESTADO", Dock=DockStyle.Fill, TextAlign=ContentAlignment.BottomLeft }); right.Controls.Add(state); right.Controls.Add(expiry);
            content.Controls.Add(right, 1, 0); root.Controls.Add(content);
            root.Controls.Add(new Label { Text = "O QR Code contém apenas o endereço público temporário. Sem NIF, o MyZenvitor apresenta as empresas autorizadas após o login. A licença descarregada é sempre conferida localmente com a mesma composição de hash do ERP VB6.", Dock=DockStyle.Fill, Padding=new Padding(0,12,0,4) });
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var cancel = new Button { Text = "Cancelar", AutoSize = true, Height = 38, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            actions.Controls.Add(cancel); actions.Controls.Add(check); actions.Controls.Add(open); actions.Controls.Add(generate);
            root.Controls.Add(actions);
            CancelButton = cancel;
            generate.Click += async (s,e) => await GenerateAsync();
            check.Click += async (s,e) => await PollAsync(true);
            open.Click += (s,e) => OpenPortal();
            timer.Tick += async (s,e) => await PollAsync(false);
            // Closing is refused while a request or download is in flight, so the background task
            // never touches a disposed form; otherwise the timer stops, the device secret is
            // dropped and the QR bitmap is released.
            FormClosing += (s,e) => { if (working) { e.Cancel = true; return; } timer.Stop(); if (pairing != null) pairing.DeviceSecret = null; if (qr.Image != null) { qr.Image.Dispose(); qr.Image = null; } };
            Shown += async (s,e) => await GenerateAsync();
            ApplyPalette();
        }

        private async Task GenerateAsync()
        {
            if (working) return;
            string nif = LicensePairingService.NormalizeTaxId(taxId.Text);
            // An empty tax id is allowed and lets the portal list the companies after login.
            // Lengths 1 to 4 are rejected before any network call.
            if (nif.Length > 0 && nif.Length < 5)
            { MessageBox.Show(this, "O NIF indicado é demasiado curto. Pode deixá-lo vazio para escolher a empresa no MyZenvitor.", "Zenvitor | Licenças", MessageBoxButtons.OK, MessageBoxIcon.Warning); taxId.Focus(); return; }
            SetWorking(true); timer.Stop(); state.Text = "A contactar o MyZenvitor…";
            try
            {
                var next = await Task.Run(() => LicensePairingService.Start(company, nif, currentLicenseId));
                // The previous request's device secret is cleared only once a new request has
                // succeeded, so a failed Start leaves the old pairing usable for polling.
                if (pairing != null) pairing.DeviceSecret = null;
                pairing = next; code.Text = pairing.ManualCode; state.Text = "A aguardar autorização no portal";
                expiry.Text = "Expira em " + pairing.ExpiresUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") + ".\r\nDepois de autorizar, esta janela descarrega e valida a licença automaticamente.";
                ShowQr(pairing.VerificationUrl); open.Enabled = check.Enabled = true;
                // Interval comes in seconds and the WinForms timer takes milliseconds; 5 seconds
                // gives 5000. A zero interval would make Start throw, and the catch below would
                // report it.
                timer.Interval = pairing.IntervalSeconds * 1000; timer.Start();
            }
            catch (Exception ex)
            { state.Text = ex.Message; MessageBox.Show(this, ex.Message, "Zenvitor | Autorização não iniciada", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { SetWorking(false); }
        }

        private async Task PollAsync(bool showPending)
        {
            // One flag guards generate, manual check and timer ticks, so a tick that fires during
            // a request is skipped instead of queued.
            if (working || pairing == null) return;
            SetWorking(true);
            try
            {
                var status = await Task.Run(() => LicensePairingService.Status(pairing));
                switch (status.Status)
                {
                    case "pending": state.Text = "A aguardar autorização no MyZenvitor"; if (showPending) MessageBox.Show(this, "O pedido ainda aguarda aprovação.\r\nCódigo: " + pairing.ManualCode, "Zenvitor | Licenças", MessageBoxButtons.OK, MessageBoxIcon.Information); break;
                    // Both approved and delivered lead to a download, so a request whose licences
                    // were already handed out is fetched again. The timer is stopped first so no
                    // tick starts a second download.
                    case "approved": case "delivered": timer.Stop(); await DownloadAsync(status); break;
                    // Both end states stop polling. The user must generate a new code to continue.
                    case "expired": case "rejected": timer.Stop(); state.Text = status.Status=="expired" ? "O pedido expirou. Gere um novo código." : "O pedido foi rejeitado no portal."; break;
                    default: state.Text = "Estado recebido: " + (string.IsNullOrWhiteSpace(status.Status) ? "desconhecido" : status.Status); break;
                }
            }
            catch (Exception ex)
            { timer.Stop(); state.Text = ex.Message; if (showPending) MessageBox.Show(this, ex.Message, "Zenvitor | Verificação", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { SetWorking(false); }
        }

        private async Task DownloadAsync(LicensePairingStatus status)
        {
            // This throws inside PollAsync's try, so an approval with no licences stops the timer
            // and shows the message in the state label.
            if (status.LicenseIds == null || status.LicenseIds.Count == 0) throw new InvalidOperationException("O pedido foi aprovado, mas não contém licenças autorizadas.");
            state.Text = "A descarregar e validar " + status.LicenseIds.Count + " licença(s)…";
            var files = new List<string>();
            // Every licence is downloaded and verified before Complete is called. If any download
            // or check throws, the portal is not told the request finished, and no file path
            // reaches LicenseFiles.
            await Task.Run(() =>
            {
                foreach (string id in status.LicenseIds)
                {
                    string temp = LicensePairingService.Download(pairing, id);
                    // Files are saved under the tax id as typed, while Start received the
                    // normalised value.
                    files.Add(LicensePairingService.SaveVerifiedLicense(temp, taxId.Text, id));
                }
                LicensePairingService.Complete(pairing, status.LicenseIds);
            });
            LicenseFiles.AddRange(files); state.Text = LicenseFiles.Count + " licença(s) descarregada(s) e validadas.";
            MessageBox.Show(this, state.Text + "\r\nNenhuma licença anterior foi removida.", "Zenvitor | Autorização concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Working is cleared by hand before Close, because the FormClosing handler cancels the
            // close while working is true and the finally in PollAsync runs only after this method
            // returns.
            working = false; UseWaitCursor = false; DialogResult = DialogResult.OK; Close();
        }

        private void ShowQr(string url)
        {
            // The old bitmap is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image.
            var old = qr.Image;
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q))
            using (var code = new QRCode(data))
                qr.Image = code.GetGraphic(8, Color.Black, Color.White, true);
            if (old != null) old.Dispose();
        }
        private void OpenPortal() { if (pairing != null && !string.IsNullOrWhiteSpace(pairing.VerificationUrl)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pairing.VerificationUrl) { UseShellExecute = true }); }
        private void SetWorking(bool value)
        {
            // Check and Open stay disabled until a pairing exists, even when not working.
            working = value; generate.Enabled = !value; check.Enabled = !value && pairing != null; open.Enabled = !value && pairing != null; UseWaitCursor = value;
        }
        private void ApplyPalette()
        {
            var p = ZenvitorThemePalette.For(dark);
            MainForm.ApplyPalette(this, p);
            // The QR background is forced to white after theming so the code keeps its contrast in
            // the dark palette.
            qr.BackColor = Color.White;
        }
    }
}
