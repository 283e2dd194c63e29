/*
 * Runs a six-page wizard that creates a new company database from a model database. The
 * constructor builds the pages in order, so tab index 5 is always the review page. Once the form
 * is shown, `References` loads the VAT, currency and profile lists in the background. The user
 * then loads a license, applies a business template and edits the type and family grids. `Review`
 * rebuilds the summary after most changes and decides whether the create button is enabled. `Save`
 * validates the input, calls `CompanyBootstrap.Create`, finds the new company in the catalog, logs
 * in to it and then optionally configures sync and KDS; the shared `busy` flag blocks re-entry and
 * closing while this runs.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Zenvitor.Interop.UI;
using System.Threading.Tasks;
namespace Zenvitor.SystemAdmin {
    internal sealed class CompanyBootstrapForm : Form {
  /// <summary>
  /// `busy` is true while a background load or the creation runs; it blocks re-entry and cancels
  /// closing. `referencesLoaded` becomes true only after all three reference lists are filled.
  /// `license` stays null until a file passes full validation, so a preview-only load cannot enable
  /// creation.
  /// </summary>
  readonly string model,appRoot; readonly AdminSession session; bool busy,dark,referencesLoaded; BootstrapLicense license; DataTable typeData,familyData; List<BusinessTemplate> templates;
  internal bool CompanyCreated { get; private set; } internal AdminSession CreatedSession { get; private set; }
  /// <summary>
  /// The tax list only needs items here, not a selection, because `References` leaves tax
  /// unselected on purpose; the profile and currency must already have a preselected value.
  /// </summary>
  internal bool InitialChoicesLoaded => referencesLoaded && tax.Items.Count>0 && profile.SelectedIndex>=0 && currency.SelectedIndex>=0;
        readonly TabControl tabs=new TabControl{Dock=DockStyle.Fill};
  /// <summary>
  /// Company name and NIF are read-only because only `LoadLicenseFile` fills them from the license.
  /// </summary>
  readonly TextBox licenseFile=new TextBox(),companyName=new TextBox{ReadOnly=true},nif=new TextBox{ReadOnly=true},address=new TextBox(),phone=new TextBox(),email=new TextBox(),warehouse=new TextBox{Text="Principal"},userName=new TextBox{Text="Zenvitor ADM"},login=new TextBox{Text="ZENVITOR.ADM"},password=new TextBox{UseSystemPasswordChar=true},confirmation=new TextBox{UseSystemPasswordChar=true},destination=new TextBox(),catalog=new TextBox();
  readonly TextBox review=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical};
        readonly TextBox syncFolder=new TextBox();
        readonly CheckBox cloneProfile=new CheckBox{Text="Criar perfil com as permissões do perfil selecionado"},syncEnabled=new CheckBox{Text="Ativar sincronizador depois de criar a empresa"},syncEntities=new CheckBox{Text="Entidades",Checked=true},syncArticles=new CheckBox{Text="Artigos",Checked=true},syncDocuments=new CheckBox{Text="Documentos",Checked=true},createKds=new CheckBox{Text="Criar e associar a base KDS desta empresa",Checked=true};
        readonly TextBox newProfileName=new TextBox{Enabled=false,MaxLength=150},newProfileDescription=new TextBox{Enabled=false,MaxLength=255};
        readonly ComboBox business=Combo(),regime=Combo(),tax=Combo(),currency=Combo(),profile=Combo();
        readonly DataGridView types=new DataGridView{Dock=DockStyle.Fill,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false},families=new DataGridView{Dock=DockStyle.Fill,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false};
        readonly Label status=new Label{Dock=DockStyle.Fill};
  readonly Button create=new Button{Text="Criar empresa",AutoSize=true,Height=38,FlatStyle=FlatStyle.Flat};
  /// <summary>
  /// The order of construction matters: `LoadTemplates` runs before `typeData` exists, which is why
  /// `Review` null-checks the tables. `Preset(false)` runs only after both tables and the template
  /// list are ready, so it fills the grids without asking the user.
  /// </summary>
  internal CompanyBootstrapForm(string cleanModel,string catalogPath,string appRoot,AdminSession currentSession,bool isDark){model=cleanModel;this.appRoot=appRoot;session=currentSession;dark=isDark;
      Text="Zenvitor | Inicializar nova empresa";Font=new Font("Segoe UI",10);Size=new Size(1060,800);MinimumSize=new Size(920,740);StartPosition=FormStartPosition.CenterParent;
      // The window icon is read from a resource embedded in the executing assembly.
      using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenvitorAdmin.ico"))Icon=new Icon(stream);
      var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=4,ColumnCount=1};
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,76));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,58));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));Controls.Add(root);
      root.Controls.Add(new Label{Text="Uma empresa nova, preparada para começar\r\nIdentidade da licença · configurações revistas por si · sem movimentos de exemplo",Dock=DockStyle.Fill,Font=new Font(Font.FontFamily,14,FontStyle.Bold)});
      root.Controls.Add(tabs);root.Controls.Add(status);var commands=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
      // Because the panel flows right to left, the first control added (create) appears at the far
      // right and the theme button at the far left.
      commands.Controls.Add(create);commands.Controls.Add(Btn("Seguinte →",()=>{if(tabs.SelectedIndex<tabs.TabCount-1)tabs.SelectedIndex++;}));commands.Controls.Add(Btn("← Anterior",()=>{if(tabs.SelectedIndex>0)tabs.SelectedIndex--;}));commands.Controls.Add(Btn("Light / Dark",()=>{dark=!dark;Palette();}));root.Controls.Add(commands);
      var p=Page("1 · Licença","Carregue um ficheiro .lic ou autorize esta instalação no MyZenvitor. O nome e o NIF vêm sempre da licença. Antes de avançar, o Administrador confere prazo, módulos e exatamente a mesma hash legada usada pelo ERP.");
      Row(p,"Ficheiro da licença",WithButton(licenseFile,"Escolher…",ReadLicense));Row(p,"Nome da empresa",companyName);Row(p,"NIF",nif);
      Row(p,"MyZenvitor",Btn("Autorizar / obter licença…",AuthorizeOnline));
      var t=Page("2 · Negócio","Escolha um template de atividade. Ele sugere tipos de artigo e famílias, mas todos os dados abaixo permanecem editáveis antes de criar a base.");
      LoadTemplates();
      Row(t,"Template de negócio",business);Row(t,"Aplicar template",Btn("Aplicar sugestões",()=>Preset(true)));
      var templateCommands=new FlowLayoutPanel{Dock=DockStyle.Fill};templateCommands.Controls.Add(Btn("Recarregar templates",LoadTemplates));templateCommands.Controls.Add(Btn("Abrir pasta editável",()=>Process.Start(new ProcessStartInfo(BusinessTemplateService.EditableDirectory(appRoot)){UseShellExecute=true})));Row(t,"Templates JSON",templateCommands);Row(t,"Morada",address);Row(t,"Telefone",phone);Row(t,"Email",email);Row(t,"Armazém / filial",warehouse);Row(t,"Moeda",currency);
      var f=Page("3 · IVA, artigos e famílias","Escolha explicitamente o regime e a regra de IVA com o responsável fiscal. O template sugere listas editáveis. P=Produto, S=Serviço, O=Outro, E=Imposto especial, I=Imposto.");regime.Items.AddRange(new object[]{"1 · Transitório","2 · Não sujeição","3 · Geral","4 · Simplificado","5 · Exclusão","6 · Regime de caixa"});Row(f,"Regime fiscal",regime);Row(f,"IVA padrão",tax);
      // Setting ThrowException to false stops a bad cell value from raising the grid's default
      // error; the user sees a status message and can correct the cell.
      typeData=new DataTable();typeData.Columns.Add("TIPO");typeData.Columns.Add("SAFTProductType");types.DataSource=typeData;types.DataError+=(s,e)=>{e.ThrowException=false;status.Text="Corrija o valor na lista de tipos de artigo.";};
      familyData=new DataTable();familyData.Columns.Add("NOME");familyData.Columns.Add("DESCRICAO");familyData.Columns.Add("TIPO_ARTIGO");families.DataSource=familyData;families.DataError+=(s,e)=>{e.ThrowException=false;status.Text="Corrija o valor na lista de famílias.";};
      var split=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Horizontal,SplitterDistance=150};var typesPanel=new Panel{Dock=DockStyle.Fill};typesPanel.Controls.Add(types);typesPanel.Controls.Add(new Label{Text="Tipos de artigo sugeridos (editável)",Dock=DockStyle.Top,Height=24});split.Panel1.Controls.Add(typesPanel);
      var familiesPanel=new Panel{Dock=DockStyle.Fill};familiesPanel.Controls.Add(families);familiesPanel.Controls.Add(new Label{Text="Famílias / categorias iniciais sugeridas (editável)",Dock=DockStyle.Top,Height=24});split.Panel2.Controls.Add(familiesPanel);
      // This percent row takes the remaining height below the fixed rows, and the split spans both
      // the label and the field column.
      f.RowStyles.Add(new RowStyle(SizeType.Percent,100));int row=f.RowCount++;f.Controls.Add(split,0,row);f.SetColumnSpan(split,2);
      Preset(false);
      var a=Page("4 · Administrador","Crie a primeira conta administrativa. Pode usar um perfil incluído no modelo ou criar um perfil próprio a partir dele. O perfil novo recebe as mesmas permissões e fica disponível para edição após a entrada.");Row(a,"Nome do responsável",userName);Row(a,"Login",login);Row(a,"Palavra-passe (mín. 8)",password);Row(a,"Confirmar palavra-passe",confirmation);Row(a,"Perfil do modelo",profile);Row(a,"Novo perfil",cloneProfile);Row(a,"Nome do novo perfil",newProfileName);Row(a,"Descrição do perfil",newProfileDescription);
      cloneProfile.CheckedChanged+=(s,e)=>{newProfileName.Enabled=newProfileDescription.Enabled=cloneProfile.Checked;Review();};
      var p2=Page("5 · Serviços","Prepare já os serviços dependentes do ID da nova empresa. O Sync usa exatamente as chaves lidas pelo ERP VB6; a base KDS é criada a partir do modelo distribuído e recebe o ID do catálogo.");
      syncFolder.Text=Path.Combine(appRoot,"SYNC");Row(p2,"Sincronizador",syncEnabled);Row(p2,"Pasta Sync",WithButton(syncFolder,"Escolher…",()=>{
          using(var dialog=new FolderBrowserDialog{Description="Pasta de sincronização desta instalação"})
              if(dialog.ShowDialog(this)==DialogResult.OK)syncFolder.Text=dialog.SelectedPath;
      }));
      var p3=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};p3.Controls.AddRange(new Control[]{syncEntities,syncArticles,syncDocuments});Row(p2,"Dados a sincronizar",p3);Row(p2,"KDS",createKds);
      var r=Page("6 · Rever e criar","Só será criado um novo ficheiro. O catálogo é copiado antes do registo. A base de origem e empresas existentes não são alteradas. Esta criação não exige sessão; no final o Admin confirma a MDB, o registo no catálogo, a primeira conta e os serviços escolhidos.");
      catalog.Text=catalogPath;destination.Text=Path.Combine(appRoot,@"DB\nova_empresa.mdb");
      Row(r,"Catálogo de empresas",WithButton(catalog,"Escolher…",()=>{using(var d=new OpenFileDialog{Filter="Catálogo de empresas|*.mdb"})if(d.ShowDialog(this)==DialogResult.OK)catalog.Text=d.FileName;}));Row(r,"Novo ficheiro da empresa",WithButton(destination,"Escolher…",()=>{using(var d=new SaveFileDialog{Filter="Base Access|*.mdb",FileName="nova_empresa.mdb",OverwritePrompt=true})if(d.ShowDialog(this)==DialogResult.OK)destination.Text=d.FileName;}));
      // The same pattern as the VAT page: a fill row at the bottom for the read-only summary.
      r.RowStyles.Add(new RowStyle(SizeType.Percent,100));row=r.RowCount++;r.Controls.Add(review,0,row);r.SetColumnSpan(review,2);
      // The reference load is started on Shown rather than in the constructor, so the window is
      // already visible while the model is queried.
      tabs.SelectedIndexChanged+=(s,e)=>Review();create.Click+=async(s,e)=>await Save();FormClosing+=(s,e)=>{if(busy)e.Cancel=true;};Shown+=async(s,e)=>await References();Palette();Review();
  }
        /// <summary>
        /// Exceptions from the action are shown in the status label instead of escaping the click
        /// handler. An async void action such as `AuthorizeOnline` returns at its first await, so
        /// it catches its own errors.
        /// </summary>
        Button Btn(string text,Action action) {var b=new Button{Text=text,AutoSize=true,Height=36,FlatStyle=FlatStyle.Flat};b.Click+=(s,e)=>{try{action();}catch(Exception ex){status.Text=ex.Message;}};return b;}
        /// <summary>
        /// The text box fills the left column and the button sits in a fixed 112-pixel column on
        /// the right.
        /// </summary>
        Control WithButton(TextBox box,string text,Action action){var p=new TableLayoutPanel{ColumnCount=2,Dock=DockStyle.Fill,Margin=Padding.Empty,ColumnStyles={new ColumnStyle(SizeType.Percent,100),new ColumnStyle(SizeType.Absolute,112)}};box.Dock=DockStyle.Fill;p.Controls.Add(box);p.Controls.Add(Btn(text,action));return p;}
        /// <summary>
        /// Row 0 of each page is a 96-pixel hint that spans both columns. Because RowCount starts
        /// at 1, the first `Row` call places its field in row 1.
        /// </summary>
        TableLayoutPanel Page(string name,string hint){var p=new TabPage(name){Padding=new Padding(16)};tabs.TabPages.Add(p);var table=new TableLayoutPanel{ColumnCount=2,RowCount=1,Dock=DockStyle.Fill,AutoScroll=true};table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,200));table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));table.RowStyles.Add(new RowStyle(SizeType.Absolute,96));p.Controls.Add(table);var hintLabel=new Label{Text=hint,Dock=DockStyle.Fill,Padding=new Padding(0,4,0,8)};table.Controls.Add(hintLabel);table.SetColumnSpan(hintLabel,2);return table;}
        /// <summary>
        /// `RowCount++` returns the old count, which becomes the new row's index; each field row is
        /// a fixed 44 pixels high.
        /// </summary>
        void Row(TableLayoutPanel p,string label,Control control){var r=p.RowCount++;p.RowStyles.Add(new RowStyle(SizeType.Absolute,44));p.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,r);control.Dock=DockStyle.Fill;p.Controls.Add(control,1,r);}
        /// <summary>
        /// All three queries run in one background task against the model. The resulting array is
        /// indexed positionally: 0 holds VAT rules, 1 holds currencies and 2 holds profiles,
        /// excluding ID 0.
        /// </summary>
        async Task References(){busy=true;referencesLoaded=false;create.Enabled=false;status.Text="A verificar modelo limpo e carregar configurações…";try{var values=await Task.Run(()=>new[]{CompanyBootstrap.ReadReference(model,"SELECT ID, Codigo & ' | ' & Taxa & '%' & ' | ' & Motivo AS Nome FROM Facturas_IVA_isencao ORDER BY ID"),CompanyBootstrap.ReadReference(model,"SELECT CODIGO, CODIGO & ' | ' & MOEDA AS Nome FROM MOEDAS ORDER BY CODIGO"),CompanyBootstrap.ReadReference(model,"SELECT ID,NOME FROM UTILIZADOR_PERFIL WHERE ID<>0 ORDER BY NOME,ID")});
 // An empty result for any of the three lists aborts the load; the message goes to the status
 // label and `referencesLoaded` stays false.
 if(values.Any(x=>x.Rows.Count==0))throw new InvalidOperationException("A base modelo tem de incluir perfis, regras de IVA e moedas.");
 // VAT is left unselected so the user must choose it on page 3. Profile selection takes the first
 // row whose name contains ADMIN in any case, or else the first row with a non-zero ID. For
 // example, with profiles sorted as Caixa, Gestor Admin, the second one is chosen. The finally
 // block clears `busy` and calls `Review`, which updates the create button.
 tax.DisplayMember="Nome";tax.ValueMember="ID";tax.DataSource=values[0];tax.SelectedIndex=-1;currency.DisplayMember="Nome";currency.ValueMember="CODIGO";currency.DataSource=values[1];currency.SelectedValue="AKZ";profile.DisplayMember="NOME";profile.ValueMember="ID";profile.DataSource=values[2];profile.SelectedIndex=-1;for(int i=0;i<values[2].Rows.Count;i++)if(Convert.ToInt32(values[2].Rows[i]["ID"])!=0&&Convert.ToString(values[2].Rows[i]["NOME"]).IndexOf("ADMIN",StringComparison.OrdinalIgnoreCase)>=0){profile.SelectedIndex=i;break;}if(profile.SelectedIndex<0)for(int i=0;i<values[2].Rows.Count;i++)if(Convert.ToInt32(values[2].Rows[i]["ID"])!=0){profile.SelectedIndex=i;break;}referencesLoaded=true;status.Text="Perfis, regras de IVA e moedas carregados. Confirme o regime e o IVA padrão no passo 3.";}catch(Exception ex){status.Text="Não foi possível carregar as configurações do modelo. "+ex.Message;}finally{busy=false;Review();}}
        void ReadLicense(){using(var d=new OpenFileDialog{Filter="Licença Zenvitor|*.lic|Todos os ficheiros|*.*"}){if(d.ShowDialog(this)!=DialogResult.OK)return;LoadLicenseFile(d.FileName);}}
        /// <summary>
        /// `license` and the identity fields are cleared first, so a failed load never leaves an
        /// older license active. If full validation fails, `PreviewLicense` fills only the name and
        /// NIF for display, and `license` stays null. The address is prefilled from the first
        /// header row but remains editable.
        /// </summary>
        void LoadLicenseFile(string path){license=null;companyName.Clear();nif.Clear();licenseFile.Text=path;try{license=CompanyBootstrap.License(path);companyName.Text=license.Name;nif.Text=license.TaxId;address.Text=Convert.ToString(license.Header.Rows[0]["ClientAddress"]);status.Text="Licença validada com a hash do ERP: "+license.Modules.Count+" módulo(s).";}catch(Exception ex){try{var preview=CompanyBootstrap.PreviewLicense(path);companyName.Text=preview.Name;nif.Text=preview.TaxId;status.Text="Dados carregados apenas para pré-visualização; não é possível criar a empresa. "+preview.Warning+" Motivo: "+ex.Message;}catch(Exception previewEx){status.Text="A licença não pôde ser lida. "+ex.Message+" "+previewEx.Message;}}finally{Review();}}
        /// <summary>
        /// Returns at once while another operation is busy. The pairing dialog receives the current
        /// NIF.
        /// </summary>
        async void AuthorizeOnline() {
            if(busy)return;
            try{
                using(var form=new LicensePairingForm(null,nif.Text,null,dark)){
                    if(form.ShowDialog(this)!=DialogResult.OK||form.LicenseFiles.Count==0)return;
                    // When several license files come back, each is parsed in the background and
                    // the one with the latest LicenseEndDate wins. For example, files ending in
                    // March and in December lead to the December file. That file is then loaded
                    // and validated again through `LoadLicenseFile`.
                    LoadLicenseFile(await Task.Run(()=>form.LicenseFiles.OrderByDescending(path=>(System.DateTime)CompanyBootstrap.License(path).Header.Rows[0]["LicenseEndDate"]).First()));
                    status.Text="Licença obtida no MyZenvitor e validada localmente. Pode continuar a configuração da empresa.";
                }
            }catch(Exception ex){status.Text=ex.Message;MessageBox.Show(this,ex.Message,"Zenvitor | Licença",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        }
        /// <summary>
        /// The previous selection is kept when its Key still exists after a reload; otherwise the
        /// template keyed "comercio" (any case) is chosen, or else the first one. DataSource is set
        /// to null before Items.Clear because a bound ComboBox rejects direct changes to Items.
        /// BeginUpdate and EndUpdate avoid redrawing while the list is rebuilt.
        /// </summary>
        void LoadTemplates(){templates=BusinessTemplateService.Load(appRoot);var oldSelection=business.SelectedItem as BusinessTemplate;var selectedIndex=templates.FirstOrDefault(x=>oldSelection!=null&&x.Key==oldSelection.Key)??templates.FirstOrDefault(x=>x.Key.Equals("comercio",StringComparison.OrdinalIgnoreCase))??templates[0];business.BeginUpdate();business.DataSource=null;business.Items.Clear();foreach(var template in templates)business.Items.Add(template);business.SelectedIndex=templates.IndexOf(selectedIndex);business.EndUpdate();status.Text="Templates carregados de "+BusinessTemplateService.EditableDirectory(appRoot)+".";Review();}
        /// <summary>
        /// When `confirm` is true the user must answer Yes; the default button is No. Both tables
        /// are cleared and refilled from the template, so manual edits to types and families are
        /// lost. Tax and the other fields are not touched. A missing template throws, and the
        /// button wrapper shows the message in the status label.
        /// </summary>
        void Preset(bool confirm){var t=business.SelectedItem as BusinessTemplate;if(t==null)throw new InvalidOperationException("Selecione um template de negócio.");if(confirm&&MessageBox.Show(this,"Substituir os tipos e as famílias atualmente propostos por ‘"+t.Name+"’? Não altera impostos nem bases existentes.","Zenvitor",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;typeData.Clear();familyData.Clear();
      foreach(var type in t.ArticleTypes)typeData.Rows.Add(type.Name,type.SaftProductType);foreach(var family in t.Families)familyData.Rows.Add(family.Name,family.Description??"",family.ArticleType);status.Text="Template aplicado: "+t.Name+". "+t.Description;Review();}
                /// <summary>
                /// Rows marked Deleted are skipped because reading the values of a deleted DataRow
                /// throws. The create button is enabled only when nothing is busy, the references
                /// are loaded, a fully validated license is held and the review tab (index 5) is
                /// showing.
                /// </summary>
                void Review(){if(review==null)return;review.Text="IDENTIDADE DA LICENÇA\r\n"+(license==null?"Ainda não carregada":license.Name+"\r\nNIF: "+license.TaxId)+"\r\n\r\nCONFIGURAÇÃO PROPOSTA\r\nTemplate: "+business.Text+"\r\nArmazém: "+warehouse.Text+" | Moeda: "+currency.Text+"\r\nRegime: "+regime.Text+"\r\nIVA: "+tax.Text+"\r\nTipos: "+(typeData==null?"":string.Join("; ",typeData.Rows.Cast<DataRow>().Where(x=>x.RowState!=DataRowState.Deleted).Select(x=>x[0]+" ("+x[1]+")")))+"\r\nFamílias: "+(familyData==null?"":string.Join("; ",familyData.Rows.Cast<DataRow>().Where(x=>x.RowState!=DataRowState.Deleted).Select(x=>x[0])))+"\r\nAdministrador: "+userName.Text+" | Perfil: "+profile.Text+"\r\nSync: "+(syncEnabled.Checked?syncFolder.Text+" · "+string.Join(", ",new[]{syncEntities.Checked?"Entidades":null,syncArticles.Checked?"Artigos":null,syncDocuments.Checked?"Documentos":null}.Where(x=>x!=null)):"inativo")+"\r\nKDS: "+(createKds.Checked?"criar e associar":"não criar")+"\r\n\r\nNão serão copiados movimentos, artigos de exemplo, saldos, contas antigas, numeração ou postos ativados.\r\n\r\nDepois de criar: rever configurações, ativar o posto no ERP e configurar caixa e séries antes da primeira emissão.";if(cloneProfile.Checked)review.Text+="\r\n\r\nNovo perfil: "+newProfileName.Text.Trim()+" (permissões de "+profile.Text+")";create.Enabled=!busy&&referencesLoaded&&license!=null&&tabs.SelectedIndex==5;}
        /// <summary>
        /// Pending grid edits are committed to both tables first; if a grid refuses to end its
        /// edit, the save stops silently. The license file is parsed again and its FileHash
        /// compared with the loaded one, so a file changed after loading is rejected. These checks
        /// run before anything is written.
        /// </summary>
        async Task Save(){if(busy||!referencesLoaded)return;try{if(!types.EndEdit())return;((CurrencyManager)BindingContext[typeData]).EndCurrentEdit();if(!families.EndEdit())return;((CurrencyManager)BindingContext[familyData]).EndCurrentEdit();if(license==null||CompanyBootstrap.License(licenseFile.Text).FileHash!=license.FileHash)throw new InvalidOperationException("Volte a carregar a licença: o ficheiro foi alterado.");if(password.Text!=confirmation.Text)throw new InvalidOperationException("As palavras-passe não coincidem.");if(regime.SelectedIndex<0||tax.SelectedIndex<0||profile.SelectedIndex<0||currency.SelectedIndex<0)throw new InvalidOperationException("Escolha explicitamente regime fiscal, IVA, moeda e perfil.");if(cloneProfile.Checked&&string.IsNullOrWhiteSpace(newProfileName.Text))throw new InvalidOperationException("Indique o nome do novo perfil.");
if(syncEnabled.Checked&&string.IsNullOrWhiteSpace(syncFolder.Text))throw new InvalidOperationException("Indique a pasta do sincronizador ou desative-o.");
// The sync folder is created before the confirmation, so a path that cannot be created fails
// before the database exists.
if(syncEnabled.Checked)Directory.CreateDirectory(Path.GetFullPath(syncFolder.Text));
// Any exception from the KDS model lookup reaches the catch before the confirmation and before
// creation. `Review` refreshes the summary that the dialog below shows.
if(createKds.Checked)KdsService.ModelPath(appRoot);Review();
            if(MessageBox.Show(this,review.Text+"\r\n\r\nCriar em: "+destination.Text+"?","Zenvitor | Confirmar inicialização",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
      // The regime number is the selected index plus one, matching the numbered items: 3 · Geral
      // has index 2, which gives 3. The tables are copied so the background creation does not work
      // on the tables bound to the grids.
      var options=new BootstrapOptions{LicenseFile=licenseFile.Text,Catalog=catalog.Text,Destination=destination.Text,Address=address.Text,Phone=phone.Text,Email=email.Text,Warehouse=warehouse.Text,Currency=Convert.ToString(currency.SelectedValue),Business=business.Text,Regime=regime.SelectedIndex+1,TaxId=Convert.ToInt32(tax.SelectedValue),ProfileId=Convert.ToInt32(profile.SelectedValue),Login=login.Text,Password=password.Text,UserName=userName.Text,ArticleTypes=typeData.Copy(),Families=familyData.Copy()};
      if(cloneProfile.Checked){options.NewProfileName=newProfileName.Text.Trim();options.NewProfileDescription=newProfileDescription.Text.Trim();}
      // The form is disabled and `busy` set before the first await, so no second save or close can
      // start. After `Create`, the catalog is read again and the company whose database path
      // matches the destination is looked up, comparing full paths without regard to case;
      // `Single` throws unless exactly one matches. The login is upper-cased for the session.
      busy=true;Enabled=false;UseWaitCursor=true;status.Text="A criar a empresa e a cópia do catálogo…";var passwordForSession=options.Password;var result=await Task.Run(()=>CompanyBootstrap.Create(model,options,session));var company=await Task.Run(()=>AdminService.Companies(catalog.Text,appRoot).Single(x=>string.Equals(Path.GetFullPath(x.Database),Path.GetFullPath(destination.Text),StringComparison.OrdinalIgnoreCase)));CreatedSession=await Task.Run(()=>AdminService.Login(company,options.Login.ToUpperInvariant(),passwordForSession,""));
// Sync settings are written through the session of the new company, using the full folder path.
if(syncEnabled.Checked)await Task.Run(()=>SyncSettingsService.Save(CreatedSession,new SyncSettings{Enabled=true,Path=Path.GetFullPath(syncFolder.Text),Entities=syncEntities.Checked,Articles=syncArticles.Checked,Documents=syncDocuments.Checked}));
// The KDS provisioning status and path are added to the message shown at the end.
if(createKds.Checked){var kds=await Task.Run(()=>KdsService.Provision(CreatedSession,appRoot));result+="\r\n"+kds.Status+" "+kds.Path;}
// Password references are dropped and the boxes cleared only on this success path.
// `CompanyCreated` is set only after every chosen step has succeeded.
options.Password=null;passwordForSession=null;password.Clear();confirmation.Clear();CompanyCreated=true;
      // `busy` is cleared before `Close` because the FormClosing handler cancels while it is true.
      // Any failure shows a warning and leaves the form open; the finally block re-enables it and
      // refreshes the create button.
      MessageBox.Show(this,result,"Zenvitor | Empresa criada");busy=false;DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Zenvitor | Inicialização não concluída",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{busy=false;Enabled=true;UseWaitCursor=false;Review();}}
        /// <summary>
        /// Lets a caller open the wizard on a given page; changing the tab also triggers `Review`.
        /// </summary>
        internal void SelectStep(int index){tabs.SelectedIndex=index;}
        /// <summary>
        /// The shared palette is applied to the whole form first. The grids then get their colors
        /// set directly, and EnableHeadersVisualStyles is turned off so the header colors take
        /// effect.
        /// </summary>
        void Palette(){var p=ZenvitorThemePalette.For(dark);MainForm.ApplyPalette(this,p);types.BackgroundColor=p.Surface;types.EnableHeadersVisualStyles=false;types.GridColor=p.Border;families.BackgroundColor=p.Surface;families.EnableHeadersVisualStyles=false;families.GridColor=p.Border;
 types.DefaultCellStyle.BackColor=p.Surface;types.DefaultCellStyle.ForeColor=p.Text;types.DefaultCellStyle.SelectionBackColor=p.Accent;types.DefaultCellStyle.SelectionForeColor=Color.White;types.ColumnHeadersDefaultCellStyle.BackColor=p.SurfaceAlternative;types.ColumnHeadersDefaultCellStyle.ForeColor=p.Text;families.DefaultCellStyle.BackColor=p.Surface;families.DefaultCellStyle.ForeColor=p.Text;families.DefaultCellStyle.SelectionBackColor=p.Accent;families.DefaultCellStyle.SelectionForeColor=Color.White;families.ColumnHeadersDefaultCellStyle.BackColor=p.SurfaceAlternative;families.ColumnHeadersDefaultCellStyle.ForeColor=p.Text;}
        /// <summary>
        /// Looks first under the application root and then under the executable's base directory.
        /// The fallback path is returned even when it does not exist either.
        /// </summary>
        internal static string ModelPath(string appRoot){string candidate=Path.Combine(appRoot,"DB","Modelos","Inicializacao","zenvitordb_nova_empresa.mdb");if(!File.Exists(candidate))candidate=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DB","Modelos","Inicializacao","zenvitordb_nova_empresa.mdb");return candidate;}
        /// <summary>
        /// DropDownList allows only listed values, so SelectedIndex -1 reliably means nothing has
        /// been chosen, which the checks in `Save` depend on.
        /// </summary>
        static ComboBox Combo()=>new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};
    }
}
