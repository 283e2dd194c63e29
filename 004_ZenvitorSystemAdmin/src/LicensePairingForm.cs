/*
 * Runs the licence-pairing dialog: it starts a pairing request, shows its manual code and QR
 * image, polls the request status on a timer or on demand, and when approved downloads and checks
 * the licence package, lets the user choose, then saves the chosen licences. The `working` flag is
 * shared by every async handler so that only one network step runs at a time, and it also blocks
 * the form from closing mid-step. The `pairing` field holds the current request from
 * `GenerateAsync` until it is replaced or the form closes. Paths of saved files are left in
 * `LicenseFiles` for the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zenvitor.Interop.UI;
using QRCoder;

using Zenvitor.Licensing;
namespace Zenvitor.SystemAdmin
{
    internal sealed class LicensePairingForm:Form
    {
        private readonly Company company;
        private readonly string currentLicenseId;
        private readonly bool dark;
        private readonly TextBox taxId=new TextBox{Dock=DockStyle.Fill};
        private readonly PictureBox qr=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom};
        private readonly Label code=new Label{Dock=DockStyle.Fill,Font=new Font("Segoe UI",18,FontStyle.Bold),TextAlign=ContentAlignment.MiddleCenter};
        private readonly Label state=new Label{Dock=DockStyle.Fill,AutoEllipsis=true};
        private readonly Label expiry=new Label{Dock=DockStyle.Fill};
        private readonly Button generate=new Button{Text="Gerar novo código",AutoSize=true,Height=38,FlatStyle=FlatStyle.Flat};
        private readonly Button open=new Button{Text="Abrir MyZenvitor",AutoSize=true,Height=38,FlatStyle=FlatStyle.Flat,Enabled=false};
        private readonly Button check=new Button{Text="Verificar agora",AutoSize=true,Height=38,FlatStyle=FlatStyle.Flat,Enabled=false};
        private readonly Timer timer=new Timer();
        private LicensePairingRequest pairing;
        private bool working;
        internal List<string> LicenseFiles{get;}=new List<string>();
        internal LicensePairingForm(Company company,string taxNumber,string currentLicenseId,bool dark)
        {
            this.company=company;
            this.currentLicenseId=currentLicenseId;
            this.dark=dark;
            Text="Zenvitor | Autorizar licença no MyZenvitor";
            Font=new Font("Segoe UI",10F);
            Size=new Size(820,650);MinimumSize=new Size(720,580);
            StartPosition=FormStartPosition.CenterParent;
            using(Stream i=Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenvitorAdmin.ico"))Icon=new Icon(i);
            // Falls back to the company's tax ID only when no tax number was passed, and the box
            // is locked only when the company has one of its own.
            taxId.Text=string.IsNullOrWhiteSpace(taxNumber)&&company!=null?company.TaxId:taxNumber;
            taxId.ReadOnly=company!=null&&!string.IsNullOrWhiteSpace(company.TaxId);
            TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=5};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,78));root.RowStyles.Add(new RowStyle(SizeType.Absolute,46));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,74));root.RowStyles.Add(new RowStyle(SizeType.Absolute,54));
            Controls.Add(root);
            root.Controls.Add(new Label{Text="Obter o pacote de licenças\r\nLeia o QR Code ou use o código manual para autorizar a empresa no MyZenvitor. Depois pode desmarcar licenças do pacote.",Dock=DockStyle.Fill,Font=new Font(Font.FontFamily,13,FontStyle.Bold)});
            TableLayoutPanel form=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            form.Controls.Add(new Label{Text=company==null?"NIF (opcional)":"NIF da empresa",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft});
            form.Controls.Add(taxId);root.Controls.Add(form);
            TableLayoutPanel content=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,52));content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,48));
            content.Controls.Add(qr,0,0);
            TableLayoutPanel info=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),RowCount=5,ColumnCount=1};
            info.RowStyles.Add(new RowStyle(SizeType.Absolute,34));info.RowStyles.Add(new RowStyle(SizeType.Absolute,76));
            info.RowStyles.Add(new RowStyle(SizeType.Absolute,34));info.RowStyles.Add(new RowStyle(SizeType.Absolute,44));info.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            info.Controls.Add(new Label{Text="CÓDIGO MANUAL",Dock=DockStyle.Fill,TextAlign=ContentAlignment.BottomCenter});info.Controls.Add(code);
            info.Controls.Add(new Label{Text="ESTADO",Dock=DockStyle.Fill,TextAlign=ContentAlignment.BottomLeft});
            info.Controls.Add(state);info.Controls.Add(expiry);content.Controls.Add(info,1,0);root.Controls.Add(content);
            Label privacy=new Label{Text="O QR Code contém apenas o endereço público temporário. Sem NIF, o MyZenvitor apresenta as empresas autorizadas após o login. A licença descarregada é sempre conferida localmente com a mesma composição de hash do ERP VB6.",Dock=DockStyle.Fill,Padding=new Padding(0,12,0,4)};
            root.Controls.Add(privacy);
            FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
            Button cancel=new Button{Text="Cancelar",AutoSize=true,Height=38,FlatStyle=FlatStyle.Flat,DialogResult=DialogResult.Cancel};
            buttons.Controls.Add(cancel);buttons.Controls.Add(check);buttons.Controls.Add(open);buttons.Controls.Add(generate);
            root.Controls.Add(buttons);
            CancelButton=cancel;
            generate.Click+=async delegate{await GenerateAsync();};
            check.Click+=async delegate{await PollAsync(true);};
            open.Click+=delegate{OpenPortal();};
            timer.Tick+=async delegate{await PollAsync(false);};
            // Refuses to close while a step is running; otherwise it stops polling, clears the
            // request's device secret and releases the QR bitmap.
            FormClosing+=delegate(object sender,FormClosingEventArgs e)
            {
                if(working){e.Cancel=true;return;}
                timer.Stop();
                if(pairing!=null)pairing.DeviceSecret=null;
                if(qr.Image!=null){qr.Image.Dispose();qr.Image=null;}
            };
            Shown+=async delegate{await GenerateAsync();};
            ApplyPalette();
        }
        private async Task GenerateAsync()
        {
            if(working)return;
            // An empty tax ID is allowed, so the portal can list companies after login, but 1 to 4
            // characters are rejected; for example "123" shows the warning and nothing is sent.
            string nif=LicensePairingService.NormalizeTaxId(taxId.Text);
            if(nif.Length>0&&nif.Length<5)
            {
                MessageBox.Show(this,"O NIF indicado é demasiado curto. Pode deixá-lo vazio para escolher a empresa no MyZenvitor.","Zenvitor | Licenças",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                taxId.Focus();return;
            }
            SetWorking(true);timer.Stop();state.Text="A contactar o MyZenvitor…";
            try
            {
                // The service call runs on the thread pool, and the await resumes on the UI
                // thread, so the label and button updates below run on the control's own thread.
                var request=await Task.Run(()=>LicensePairingService.Start(company,nif,currentLicenseId));
                // Clears the device secret of the request being replaced, so only the newest
                // request holds one.
                if(pairing!=null)pairing.DeviceSecret=null;
                pairing=request;code.Text=pairing.ManualCode;state.Text="A aguardar autorização no portal";
                expiry.Text="Expira em "+pairing.ExpiresUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")+".\r\nDepois de autorizar, serão obtidas as licenças aprovadas e apresentada a seleção do pacote.";
                ShowQr(pairing.VerificationUrl);
                // Polling starts only after a request exists; the service's interval in seconds
                // becomes milliseconds, so 5 becomes 5000.
                open.Enabled=check.Enabled=true;timer.Interval=pairing.IntervalSeconds*1000;timer.Start();
            }
            catch(Exception ex)
            {
                state.Text=ex.Message;
                MessageBox.Show(this,ex.Message,"Zenvitor | Autorização não iniciada",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
            finally{SetWorking(false);}
        }
        /// <summary>
        /// Both the timer (`showPending` false) and the manual check button (true) use this method;
        /// the `working` guard drops a tick that arrives while another step is still running.
        /// Message boxes appear only for the manual check.
        /// </summary>
        private async Task PollAsync(bool showPending)
        {
            if(working||pairing==null)return;
            SetWorking(true);
            try
            {
                var result=await Task.Run(()=>LicensePairingService.Status(pairing));
                switch(result.Status)
                {
                    case "pending":
                        state.Text="A aguardar autorização no MyZenvitor";
                        if(showPending)MessageBox.Show(this,"O pedido ainda aguarda aprovação.\r\nCódigo: "+pairing.ManualCode,"Zenvitor | Licenças",MessageBoxButtons.OK,MessageBoxIcon.Information);
                        break;
                    // Both statuses lead to the download; the timer is stopped first so no tick
                    // starts another poll while the package dialog is open.
                    case "approved":case "delivered":
                        timer.Stop();await DownloadAsync(result);break;
                    case "expired":case "rejected":
                        timer.Stop();state.Text=result.Status=="expired"?"O pedido expirou. Gere um novo código.":"O pedido foi rejeitado no portal.";
                        break;
                    default:
                        state.Text="Estado recebido: "+(string.IsNullOrWhiteSpace(result.Status)?"desconhecido":result.Status);break;
                }
            }
            catch(Exception ex)
            {
                timer.Stop();state.Text=ex.Message;
                if(showPending)MessageBox.Show(this,ex.Message,"Zenvitor | Verificação",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
            finally{SetWorking(false);}
        }
        /// <summary>
        /// Loads the approved licences into a temporary package, shows the selection dialog, saves
        /// the chosen ones, and reports completion to the portal. The package's temporary files are
        /// deleted in every outcome after loading.
        /// </summary>
        private async Task DownloadAsync(LicensePairingStatus status)
        {
            if(status.LicenseIds==null||status.LicenseIds.Count==0)
                throw new InvalidOperationException("O pedido foi aprovado, mas não contém licenças autorizadas.");
            // The tax ID is read from the text box on the UI thread before the worker starts.
            string expectedTaxId=taxId.Text;
            // `Progress` is created on the UI thread, so each report from the worker is posted
            // back there to update the label.
            var progress=new Progress<string>(delegate(string message){state.Text=message;});
            LicensePackage package=await Task.Run(()=>LicensePackageService.Load(status.LicenseIds,expectedTaxId,
                delegate(string id){return LicensePairingService.Download(pairing,id);},progress));
            try
            {
                using(LicensePackageForm selector=new LicensePackageForm(package,dark))
                {
                    if(selector.ShowDialog(this)!=DialogResult.OK)
                    {
                        // The request is kept and the timer stays stopped, so pressing the check
                        // button again reruns the download.
                        state.Text="Pacote cancelado. Nenhuma licença foi carregada. Pode verificar novamente.";
                        return;
                    }
                }
                state.Text="A guardar o pacote selecionado…";
                List<string> files=await Task.Run(()=>LicensePackageService.SaveSelection(package,expectedTaxId,
                    delegate(IList<string> ids){LicensePairingService.Complete(pairing,ids);}));
                LicenseFiles.AddRange(files);
            }
            finally{package.Dispose();}
            // The count comes from `LicenseFiles`, the file paths returned by the save.
            state.Text=LicenseFiles.Count+" licença(s) descarregada(s) e validadas.";
            MessageBox.Show(this,state.Text+"\r\nNenhuma licença anterior foi removida.","Zenvitor | Autorização concluída",MessageBoxButtons.OK,MessageBoxIcon.Information);
            // `working` must be cleared here because the `finally` in `PollAsync` has not run yet,
            // and the `FormClosing` handler would otherwise cancel the close.
            working=false;UseWaitCursor=false;
            DialogResult=DialogResult.OK;
            Close();
        }
        private void ShowQr(string url)
        {
            // The old image is disposed only after the new one is assigned, so the picture box
            // never holds a disposed bitmap.
            Image old=qr.Image;
            using(QRCodeGenerator generator=new QRCodeGenerator())
            using(QRCodeData data=generator.CreateQrCode(url,QRCodeGenerator.ECCLevel.Q))
            using(QRCode code=new QRCode(data))qr.Image=code.GetGraphic(8);
            if(old!=null)old.Dispose();
        }
        private void OpenPortal()
        {
            if(pairing==null||string.IsNullOrWhiteSpace(pairing.VerificationUrl))return;
            // Shell execution opens the address with the system's default handler.
            Process.Start(new ProcessStartInfo(pairing.VerificationUrl){UseShellExecute=true});
        }
        private void SetWorking(bool value)
        {
            // Check and open are enabled only when idle and a request exists.
            working=value;generate.Enabled=!value;check.Enabled=!value&&pairing!=null;
            open.Enabled=!value&&pairing!=null;UseWaitCursor=value;
        }
        private void ApplyPalette()
        {
            var c=ZenvitorThemePalette.For(dark);
            // The QR background stays white in both light and dark themes.
            MainForm.ApplyPalette(this,c);qr.BackColor=Color.White;
        }
    }
}
