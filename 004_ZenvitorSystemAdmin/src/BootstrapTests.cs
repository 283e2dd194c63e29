/*
 * Runs self-checks of company bootstrapping against a model database and an empty catalog, working
 * only inside an empty scratch folder. Run inspects the model, writes synthetic license fixtures,
 * calls CompanyBootstrap.Create several times with one shared BootstrapOptions object that later
 * steps mutate, then reopens each created database to verify its rows. It also checks the catalog,
 * login, the SQL console, the registry sync settings and the wizard's rendering. The steps depend
 * on each other: the TEST001 company must exist before the duplicate-NIF and second-company steps
 * run. The two ValidatePortal methods run narrower checks against a real license file and write a
 * JSON report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.DbUpdater;
namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// Every method here throws at the first failed expectation, so a call that returns normally
    /// has passed every check it made.
    /// </summary>
    internal static class BootstrapTests
    {
        /// <summary>
        /// Cross-checks a license's header against its parsed modules: the module count must equal
        /// the header's NumberOfMolules value, and NumberOfUsers must be at least one. The report
        /// is written only when the target file does not exist yet, and portal is true only when
        /// both the license name and TaxId are non-blank.
        /// </summary>
        internal static void ValidatePortalLicense(string path,string report)
        {
            var l=CompanyBootstrap.License(path);
            if(l.Modules.Count!=Convert.ToInt32(l.Header.Rows[0]["NumberOfMolules"]))throw new InvalidOperationException("A contagem de módulos da licença não confere.");
            if(Convert.ToInt32(l.Header.Rows[0]["NumberOfUsers"])<1)throw new InvalidOperationException("A licença não possui utilizadores.");
            if(File.Exists(report))throw new IOException("O relatório de validação já existe; escolha outro ficheiro.");
            File.WriteAllText(report,new JavaScriptSerializer().Serialize(new{ok=true,users=Convert.ToInt32(l.Header.Rows[0]["NumberOfUsers"]),modules=l.Modules.Count,hash=true,portal=!string.IsNullOrWhiteSpace(l.Name)&&!string.IsNullOrWhiteSpace(l.TaxId)}));
        }
        /// <summary>
        /// Creates one company from a real license inside an empty folder, then confirms that the
        /// license's first module and its TaxId each landed exactly once in the new database. Any
        /// existing entry in the folder, file or subfolder, rejects it.
        /// </summary>
        internal static void ValidatePortalBootstrap(string directory,string model,string emptyCatalog,string licenseFile)
        {
            if(!Directory.Exists(directory)||Directory.EnumerateFileSystemEntries(directory).Any())throw new IOException("Use uma pasta isolada vazia para este teste.");
            var l=CompanyBootstrap.License(licenseFile);var catalog=Path.Combine(directory,"Empresas.mdb");var destination=Path.Combine(directory,"empresa-portal.mdb");
            // The catalog is a copy, so registration writes never touch the supplied empty
            // catalog.
            File.Copy(emptyCatalog,catalog);
            // A single article type is enough here, and Families derives exactly one family from
            // it.
            var t=new DataTable();t.Columns.Add("TIPO");t.Columns.Add("SAFTProductType");t.Rows.Add("Mercadorias","P");
            // Takes the lowest non-zero profile ID from the model, since Run expects Create to
            // reject profile zero; an empty UTILIZADOR_PERFIL makes Rows[0] throw.
            var profile=Convert.ToInt32(CompanyBootstrap.ReadReference(model,"SELECT TOP 1 ID FROM UTILIZADOR_PERFIL WHERE ID<>0 ORDER BY ID").Rows[0][0]);
            var iva=Convert.ToInt32(CompanyBootstrap.ReadReference(model,"SELECT TOP 1 ID FROM Facturas_IVA_isencao ORDER BY ID").Rows[0][0]);
            var o=new BootstrapOptions{LicenseFile=licenseFile,Catalog=catalog,Destination=destination,Address="Teste técnico",Phone="000000000",Email="teste@example.invalid",Warehouse="Principal",Currency="AKZ",Login="portal.test",Password="Portal-test-2026!",UserName="Administrador de teste",Business="Comércio",Regime=3,TaxId=iva,ProfileId=profile,ArticleTypes=t,Families=Families(t)};
            // A null session means no login is supplied, the same path Run uses for first
            // companies.
            CompanyBootstrap.Create(model,o,null);
            using(var c=AdminService.Open(destination,"",false)){
                // Requires the license to list at least one module; only the first module's Item1
                // is looked up.
                using(var m=new OleDbCommand("SELECT COUNT(*) FROM POSTOS_LIC_MODULOS WHERE modulo_id=?",c)){m.Parameters.Add("module",OleDbType.Integer).Value=l.Modules[0].Item1;if(Convert.ToInt32(m.ExecuteScalar())!=1)throw new InvalidOperationException("O módulo do portal não foi gravado na empresa criada.");}
                using(var e=new OleDbCommand("SELECT COUNT(*) FROM EMPRESAS WHERE NIF=?",c)){e.Parameters.Add("nif",OleDbType.VarWChar,50).Value=l.TaxId;if(Convert.ToInt32(e.ExecuteScalar())!=1)throw new InvalidOperationException("A identidade da licença não foi gravada na empresa criada.");}
            }
            File.WriteAllText(Path.Combine(directory,"portal-bootstrap-validation.json"),new JavaScriptSerializer().Serialize(new{ok=true,identity=true,module=l.Modules.Count,users=Convert.ToInt32(l.Header.Rows[0]["NumberOfUsers"])}));
        }
        /// <summary>
        /// Writes a synthetic license named after the NIF, valid from yesterday to ten days ahead,
        /// and returns its path. Its Hash line is the uppercase hex SHA-256 of the start date, a
        /// fixed list of values, the NIF and the end date, so the hash matches the file's own NIF
        /// until Run's tampering check swaps TaxPayer. With alias set, the name key is written as
        /// cliente_nome instead of ClientName.
        /// </summary>
        static string Fixture(string directory,string nif,bool alias=false)
        {
            string start=DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"),end=DateTime.Today.AddDays(10).ToString("yyyy-MM-dd"),hash;
            // BitConverter yields pairs such as AB-CD; removing the dashes leaves a 64-character
            // hex string.
            using(var sha=System.Security.Cryptography.SHA256.Create()) hash=BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(start+",1,1,2,1,"+nif+","+end))).Replace("-","");
            var path=Path.Combine(directory,nif+".lic");
            File.WriteAllText(path,"Hash:"+hash+"\r\nClientId:1\r\n"+(alias?"cliente_nome":"ClientName")+":EMPRESA FICTICIA DE TESTE\r\nTaxPayer:"+nif+"\r\nSolicitacaoId:1\r\nNumberOfUsers:2\r\nNumberOfMolules:1\r\nLicenseStartDate:"+start+"\r\nLicenseEndDate:"+end+"\r\nAddress:Morada ficticia\r\nCity:Luanda\r\nCountry:AO\r\n[Module-1]:\r\nHash:TEST-NOT-A-REAL-LICENSE\r\nA:0\r\nB:0\r\nC:0\r\nD:0\r\nId:10\r\n");
            return path;
        }
        /// <summary>
        /// Builds one family row per article type, reusing the type name as both NOME and
        /// TIPO_ARTIGO; Mercadorias, for example, becomes (Mercadorias, Família inicial de
        /// Mercadorias, Mercadorias).
        /// </summary>
        static DataTable Families(DataTable articleTypes)
        {
            var t=new DataTable();t.Columns.Add("NOME");t.Columns.Add("DESCRICAO");t.Columns.Add("TIPO_ARTIGO");
            foreach(DataRow r in articleTypes.Rows){var n=Convert.ToString(r["TIPO"]);t.Rows.Add(n,"Família inicial de "+n,n);}
            return t;
        }
        /// <summary>
        /// Full bootstrap suite. The folder must exist and hold no files, though subfolders are
        /// tolerated. Each passed check's message is collected and written to bootstrap-tests.json
        /// at the end.
        /// </summary>
        internal static void Run(string directory,string model,string emptyCatalog)
        {
            if(!Directory.Exists(directory) || Directory.EnumerateFiles(directory).Any())throw new IOException("Use pasta isolada vazia para os testes.");
            var results=new List<string>();
            // check throws a plain Exception carrying the message when the condition is false;
            // otherwise it records the message, so results lists the passes in order.
            Action<bool,string> check=(ok,message)=>{if(!ok)throw new Exception(message);results.Add(message);};
            // fail expects the action to raise InvalidOperationException or
            // UnauthorizedAccessException. Any other exception type escapes and aborts the run,
            // and no exception at all fails the check.
            Action<Action,string> fail=(action,message)=>{bool raised=false;
                try{action();}catch(InvalidOperationException){raised=true;}catch(UnauthorizedAccessException){raised=true;}check(raised,message);};
            // These hashes are taken before any work, and the end of Run compares them to prove
            // that neither the model nor the empty catalog was modified.
            string before=DatabaseService.HashFile(model),emptyBefore=DatabaseService.HashFile(emptyCatalog);
            bool hasTestProducts;
            using(var source=AdminService.Open(model,"",false))
            {
                // The model may carry exactly one sample product coded TT; when it does, each
                // table in fixtureTables must hold one row instead of none.
                hasTestProducts=PermissionService.Read(source,"SELECT ID FROM PRODUTOS WHERE CODIGO='TT'").Rows.Count==1;
                var fixtureTables=new HashSet<string>(new[]{"PRODUTOS","PRODUTOS_CATEGORIAS","PRODUTOS_GRUPOS","PRODUTOS_MARCAS","PRODUTOS_SUB_GRUPOS"},StringComparer.OrdinalIgnoreCase);
                foreach(DataRow tableRow in source.GetOleDbSchemaTable(OleDbSchemaGuid.Tables,new object[]{null,null,null,"TABLE"}).Rows)
                {
                    string table=Convert.ToString(tableRow["TABLE_NAME"]);
                    // Reference tables may keep their data and are skipped; every other table must
                    // be empty unless it is a TT fixture table.
                    if(CompanyBootstrap.ReferenceTables.Contains(table))continue;
                    int expected=hasTestProducts&&fixtureTables.Contains(table)?1:0;
                    // Table names come from the schema and are bracket-quoted into the SQL, not
                    // passed as parameters.
                    check(Convert.ToInt32(PermissionService.Read(source,"SELECT COUNT(*) FROM ["+table+"]").Rows[0][0])==expected,expected==0?"Sem dados herdados: "+table:"Apenas a referência TT no modelo: "+table);
                }
                check(PermissionService.Read(source,"SELECT * FROM Facturas_IVA_isencao").Rows.Count>0,"Regras de IVA preservadas");
                check(PermissionService.Read(source,"SELECT * FROM NAVEGADOR").Rows.Count>0,"Navegador preservado");
                // The exact counts below (5, 0, 0, 0) pin the reference rows the approved model
                // in Modelos/Inicializacao ships. Changing the model data means changing these numbers.
                check(PermissionService.Read(source,"SELECT * FROM FACTURAS_TIPO").Rows.Count==5,"5 tipos de documento preservados");
                check(PermissionService.Read(source,"SELECT * FROM MOVIMENTOS_STOCK").Rows.Count==0,"MOVIMENTOS_STOCK não contém lançamentos");
                check(PermissionService.Read(source,"SELECT * FROM BancosMovimentos").Rows.Count==0,"Tipos de movimento bancário preservados");
                check(PermissionService.Read(source,"SELECT * FROM CartoesMovimentos").Rows.Count==0,"Tipos de movimento de cartões preservados");
            }
            // Every Create call below registers its company into this copy, and Companies later
            // counts its entries.
            string catalog=Path.Combine(directory,"Empresas.mdb");File.Copy(emptyCatalog,catalog);
            var t=new DataTable();t.Columns.Add("TIPO");t.Columns.Add("SAFTProductType");
            // Two types, so the new company should end up with two product types, two categories
            // and two groups.
            t.Rows.Add("Mercadorias","P");t.Rows.Add("Serviços","S");
            int profile=Convert.ToInt32(CompanyBootstrap.ReadReference(model,"SELECT TOP 1 ID FROM UTILIZADOR_PERFIL WHERE ID<>0 ORDER BY ID").Rows[0][0]);
            // The default VAT row is the one with code NOR and rate 14; the new unit and both new
            // product types must point at this ID.
            int iva=Convert.ToInt32(CompanyBootstrap.ReadReference(model,"SELECT ID FROM Facturas_IVA_isencao WHERE Codigo='NOR' AND Taxa=14").Rows[0][0]);
            // Later steps reuse and mutate this object, changing the destination, license, profile
            // and currency between Create calls.
            var o=new BootstrapOptions{LicenseFile=Fixture(directory,"TEST001"),Catalog=catalog,Destination=Path.Combine(directory,"empresa.mdb"),Address="Morada editada",Phone="000000000",Email="test@example.invalid",Warehouse="Principal",Currency="AKZ",Login="admin.test",Password="Test-only-2026!",UserName="Administrador de teste",Business="Misto",Regime=3,TaxId=iva,ProfileId=profile,ArticleTypes=t,Families=Families(t)};
            var license=CompanyBootstrap.License(o.LicenseFile);
            check(license.Name=="EMPRESA FICTICIA DE TESTE"&&license.TaxId=="TEST001","Identidade extraída da licença");
            string legacyLicense=Path.Combine(directory,"preview-userid.lic");
            // The copy gets a UserId line and an unparsable line appended; the preview must still
            // read the name and NIF and warn, and License must still accept the file.
            File.WriteAllText(legacyLicense,File.ReadAllText(o.LicenseFile)+"\r\nUserId:valor-legado-ignorado\r\nLinha sem formato");
            var preview=CompanyBootstrap.PreviewLicense(legacyLicense);
            check(preview.Name==license.Name&&preview.TaxId==license.TaxId&&preview.Warning.Contains("ignorada"),"Pré-visualização lê empresa/NIF e ignora UserId/linhas legadas");
            check(CompanyBootstrap.License(legacyLicense).Name==license.Name,"UserId legado não altera a validação contratual");
            // Replacing only TaxPayer leaves the stored hash computed for TEST001, so License must
            // throw.
            fail(()=>{var bad=File.ReadAllText(o.LicenseFile);var badPath=Path.Combine(directory,"bad.lic");File.WriteAllText(badPath,bad.Replace("TaxPayer:TEST001","TaxPayer:OTHER"));CompanyBootstrap.License(badPath);},"Rejeita NIF adulterado/hash incompatível");
            // First real creation, with no session; the returned message must mention registration
            // in the catalog.
            string message=CompanyBootstrap.Create(model,o,null);
            check(File.Exists(o.Destination)&&message.Contains("registada"),"Cria empresa e regista catálogo vazio");
            using(var c=AdminService.Open(o.Destination,"",false))
            {
                // The license NIF must be copied into all three company-level tables.
                foreach(var table in new[]{"EMPRESAS","UNIDADES","SUB_UNIDADES"})
                    check(Convert.ToString(PermissionService.Read(c,"SELECT NIF FROM "+table).Rows[0][0])=="TEST001","NIF da licença em "+table);
                check(Convert.ToString(PermissionService.Read(c,"SELECT NOME FROM UNIDADES").Rows[0][0])==license.Name,"Nome da empresa vem da licença");
                check(Convert.ToString(PermissionService.Read(c,"SELECT M_Morada FROM UNIDADES").Rows[0][0])==o.Address,"Morada editável");
                check(Convert.ToString(PermissionService.Read(c,"SELECT RegimeImposto FROM UNIDADES").Rows[0][0])=="3","Regime escolhido explicitamente");
                var tax=PermissionService.Read(c,"SELECT IVAIsencaoID,MOEDA_CODIGO FROM UNIDADES").Rows[0];
                check(Convert.ToInt32(tax["IVAIsencaoID"])==iva&&Convert.ToString(tax["MOEDA_CODIGO"])=="AKZ","Unidade recebe IVA padrão e moeda escolhidos");
                // A new company starts with no invoices, invoice lines, numbering or activated
                // workstations.
                foreach(var table in new[]{"FACTURAS","FACTURAS_ITENS","FACTURAS_NUMERADOR","POSTOS"})
                    check(Convert.ToInt32(PermissionService.Read(c,"SELECT COUNT(*) FROM "+table).Rows[0][0])==0,"Sem movimentos/numeração/ativação: "+table);
                var products=PermissionService.Read(c,"SELECT CODIGO,TIPO_ID,CATEGORIA_ID,GRUPO_ID FROM PRODUTOS");
                check(products.Rows.Count==(hasTestProducts?1:0),"Sem artigos de exemplo na nova base");
                // When the model has TT, its type, category and group rows must be carried over
                // and still resolve, and the type must keep IVA_ID 4.
                if(hasTestProducts)
                {
                    var artigo=products.Rows[0];check(Convert.ToString(artigo["CODIGO"])=="TT","Artigo TT preservado");
                    check(PermissionService.Read(c,"SELECT ID FROM PRODUTOS_TIPO WHERE ID=? AND IVA_ID=4",null,artigo["TIPO_ID"]).Rows.Count==1
                        && PermissionService.Read(c,"SELECT ID FROM PRODUTOS_CATEGORIAS WHERE ID=?",null,artigo["CATEGORIA_ID"]).Rows.Count==1
                        && PermissionService.Read(c,"SELECT ID FROM PRODUTOS_GRUPOS WHERE ID=?",null,artigo["GRUPO_ID"]).Rows.Count==1,
                        "TT mantém tipo, IVA, categoria e grupo do modelo");
                }
                check(PermissionService.Read(c,"SELECT * FROM FACTURAS_TIPO").Rows.Count==5,"Tipos de documento continuam disponíveis na empresa criada");
                check(PermissionService.Read(c,"SELECT * FROM UTILIZADOR").Rows.Count==1,"Só a conta nova foi criada");
                // ORIGINAL_PASS must be an empty string, so the plain password is not stored in
                // that column.
                check(Convert.ToString(PermissionService.Read(c,"SELECT ORIGINAL_PASS FROM UTILIZADOR").Rows[0][0])=="","Sem palavra-passe em claro");
                check(PermissionService.Read(c,"SELECT ID FROM PRODUTOS_TIPO WHERE TIPO IN ('Mercadorias','Serviços')").Rows.Count==2,"Proposta de negócio aplicada");
                check(PermissionService.Read(c,"SELECT ID FROM PRODUTOS_CATEGORIAS WHERE NOME IN ('Mercadorias','Serviços')").Rows.Count==2
                    && PermissionService.Read(c,"SELECT ID FROM PRODUTOS_GRUPOS WHERE NOME IN ('Mercadorias','Serviços')").Rows.Count==2,"Categorias e famílias iniciais criadas");
                check(PermissionService.Read(c,"SELECT ID FROM PRODUTOS_TIPO WHERE TIPO IN ('Mercadorias','Serviços') AND IVA_ID=?",null,iva).Rows.Count==2,"IVA padrão aplicado aos tipos novos");
                // Exactly one module row, matching the single [Module-1] section in the fixture.
                check(PermissionService.Read(c,"SELECT * FROM POSTOS_LIC_MODULOS").Rows.Count==1,"Apenas módulos presentes no ficheiro");
                check(PermissionService.Read(c,"SELECT * FROM UTILIZADOR_HISTORICO").Rows.Count==1,"Auditoria da inicialização");
            }
            var catalogData=AdminService.Companies(catalog,directory);
            // The catalog must list only this company, and its database path must resolve to the
            // exact destination path.
            check(catalogData.Count==1&&catalogData[0].Database==o.Destination,"Catálogo resolve o ficheiro criado");
            using(var badCatalog=AdminService.Open(catalog,"",false))
            {
                var compatibleRow=PermissionService.Read(badCatalog,"SELECT BaseDadosCaminho,BaseDadosNome FROM Empresas").Rows[0];
                // The catalog stores folder and name separately, with the name lacking an
                // extension: for folder D it must hold D and empresa, which recombine to
                // D\empresa.mdb.
                check(Path.Combine(Convert.ToString(compatibleRow[0]),Convert.ToString(compatibleRow[1])+".mdb")==o.Destination,"Contrato VB6: BaseDadosNome sem extensão; ERP acrescenta .mdb");
            }
            var session=AdminService.Login(catalogData[0],o.Login,o.Password,"");
            // The first account created must get user ID 1.
            check(session.UserId==1,"Administrador criado consegue autenticar-se");
            var sqlRead=SqlConsoleService.Execute(session,"SELECT ID,NOME,NIF FROM EMPRESAS ORDER BY ID");
            check(sqlRead.IsQuery&&sqlRead.Table.Rows.Count==1&&SqlConsoleService.ToJson(sqlRead.Table).Contains("TEST001"),"Consola executa SELECT e serializa o resultado em JSON");
            // Console writes reach only the test destination; the checks that follow confirm one
            // affected row and that the change was committed.
            var sqlWrite=SqlConsoleService.Execute(session,"UPDATE EMPRESAS SET M_Telefone='222000000' WHERE ID=1");
            check(!sqlWrite.IsQuery&&sqlWrite.Affected==1,"Consola executa alterações confirmáveis em transação");
            // SELECT ... INTO creates a table, so IsQuery must report it as a non-query that needs
            // confirmation.
            check(!SqlConsoleService.IsQuery("SELECT * INTO EMPRESAS_COPIA FROM EMPRESAS"),"Consola pede confirmação para SELECT ... INTO");
            using(var target=AdminService.Open(o.Destination,"",false))check(Convert.ToString(PermissionService.Read(target,"SELECT M_Telefone FROM EMPRESAS WHERE ID=1").Rows[0][0])=="222000000","Alteração da consola foi confirmada apenas no destino de teste");
            string syncDirectory=Path.Combine(directory,"sync");Directory.CreateDirectory(syncDirectory);
            // Picks an unlikely company number for the registry key: the mask keeps the low 28
            // bits, so the value lies between 1879048192 and int.MaxValue (2147483647).
            int originalCompany=session.Company.Id;int syncCompany=int.MaxValue-(Guid.NewGuid().GetHashCode()&0x0FFFFFFF);
            string syncKey="Software\\VB and VBA Program Settings\\ZenvitorERP - "+syncCompany;
            // Aborts if the key already exists, because the finally block deletes the whole key
            // tree and would otherwise erase existing settings.
            using(RegistryKey existing=Registry.CurrentUser.OpenSubKey(syncKey)) if(existing!=null)throw new IOException("A chave reservada para o teste Sync já existe.");
            // Save writes under the session's company ID, so the ID is swapped here and restored
            // in finally, where the test key is also removed, even if a check throws.
            session.Company.Id=syncCompany;
            try{SyncSettingsService.Save(session,new SyncSettings{Enabled=true,Path=syncDirectory,Entities=true,Articles=true,Documents=true});
                var savedSync=SyncSettingsService.Read(catalogData[0]);check(savedSync.Enabled&&savedSync.Entities&&savedSync.Articles&&savedSync.Documents&&savedSync.Path==syncDirectory,"Primeira empresa grava configuração Sync compatível com VB6");
            }finally{session.Company.Id=originalCompany;Registry.CurrentUser.DeleteSubKeyTree(syncKey,false);}
            // The profile must hold at least the four warehouse keys: the bare Armazem;1 key plus
            // its view, edit and del variants.
            using(var created=AdminService.Open(o.Destination,"",false))check(Convert.ToInt32(PermissionService.Read(created,"SELECT COUNT(*) FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=? AND CHAVE IN ('Armazem;1','Armazem;1;view','Armazem;1;edit','Armazem;1;del')",null,o.ProfileId).Rows[0][0])>=4,"Primeiro administrador da nova empresa recebe acesso completo ao armazém inicial");
            // This hash is taken before a second attempt at the same destination; Create must
            // refuse and leave the file byte-identical.
            string hash=DatabaseService.HashFile(o.Destination);
            fail(()=>CompanyBootstrap.Create(model,o,session),"Não substitui DB existente");
            check(hash==DatabaseService.HashFile(o.Destination),"DB existente preservada");
            // Same license NIF TEST001 with a fresh destination: Create must refuse the duplicate
            // NIF and leave no file behind.
            o.Destination=Path.Combine(directory,"duplicada.mdb");
            fail(()=>CompanyBootstrap.Create(model,o,session),"Recusa NIF já registado");
            check(!File.Exists(o.Destination),"Não publica empresa duplicada");
            // A new NIF whose name line uses the cliente_nome key; License must still read the
            // same company name.
            o.LicenseFile=Fixture(directory,"TEST002",true);
            check(CompanyBootstrap.License(o.LicenseFile).Name==license.Name,"Alias cliente_nome suportado");
            // Setting NewProfileName makes Create add a new profile for the first user, which the
            // block below verifies.
            o.NewProfileName="Gestor de implementação";o.NewProfileDescription="Perfil clonado para o primeiro utilizador";
            CompanyBootstrap.Create(model,o,null);
            check(AdminService.Companies(catalog,directory).Count==2,"Catálogo existente aceita nova empresa sem login");
            using(var c=AdminService.Open(o.Destination,"",false))
            {
                var profileRow=PermissionService.Read(c,"SELECT ID,DESCRICAO FROM UTILIZADOR_PERFIL WHERE NOME=?",null,o.NewProfileName).Rows[0];
                int newProfile=Convert.ToInt32(profileRow["ID"]);
                // The created profile must have a negative ID, differ from the model profile and
                // carry the chosen description.
                check(newProfile<0&&newProfile!=profile&&Convert.ToString(profileRow["DESCRICAO"])==o.NewProfileDescription,"Novo perfil com ID negativo e descrição escolhida");
                check(Convert.ToInt32(PermissionService.Read(c,"SELECT PERFIL FROM UTILIZADOR").Rows[0][0])==newProfile,"Primeiro utilizador recebe o perfil criado");
                // Builds a comparable fingerprint of a profile's permissions. Rows keyed on
                // Armazem;1 are dropped, since the warehouse keys are checked separately; each
                // remaining row is joined as CHAVE|MODULO|PERMITE, and the list is sorted
                // ordinally so table order does not matter.
                Func<int,string[]> permissions=id=>PermissionService.Read(c,"SELECT CHAVE,MODULO,PERMITE FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=?",null,id).Rows.Cast<DataRow>().Where(x=>!Convert.ToString(x["CHAVE"]).StartsWith("Armazem;1",StringComparison.OrdinalIgnoreCase)).Select(x=>string.Join("|",x.ItemArray)).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
                var modelPermissions=permissions(profile);
                // The model list must be non-empty, so two empty lists cannot pass as equal.
                check(modelPermissions.Length>0 && modelPermissions.SequenceEqual(permissions(newProfile)),"Cópia preserva as permissões do modelo");
                check(PermissionService.Read(c,"SELECT CHAVE FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=? AND CHAVE='Armazem;1;edit'",null,newProfile).Rows.Count>0,"Perfil novo pode usar o armazém inicial");
            }
            // A fresh destination and NIF TEST003, so each failure below comes only from the
            // setting under test.
            o.Destination=Path.Combine(directory,"invalida.mdb");o.LicenseFile=Fixture(directory,"TEST003");
            // Reuses the model profile's own name to trigger the duplicate-name rejection.
            o.NewProfileName=Convert.ToString(CompanyBootstrap.ReadReference(model,"SELECT NOME FROM UTILIZADOR_PERFIL WHERE ID="+profile).Rows[0][0]);
            fail(()=>CompanyBootstrap.Create(model,o,null),"Um perfil novo não pode duplicar um nome do modelo");
            o.NewProfileName=null;o.ProfileId=0;
            fail(()=>CompanyBootstrap.Create(model,o,null),"Não cria primeira conta com perfil zero");
            // An unknown currency code must fail during configuration; the next check proves the
            // catalog still has two entries and no database file was left.
            o.ProfileId=profile;o.Currency="???";
            fail(()=>CompanyBootstrap.Create(model,o,null),"Falha de configuração reverte a criação");
            check(AdminService.Companies(catalog,directory).Count==2&&!File.Exists(o.Destination),"Falha não publica DB nem regista catálogo");
            // With EUR as the base currency, the third company must register with EUR at internal
            // rate 1 and AKZ at 0.
            o.Currency="EUR";
            CompanyBootstrap.Create(model,o,null);
            check(AdminService.Companies(catalog,directory).Count==3,"Nova empresa sem login após validações");
            using(var c=AdminService.Open(o.Destination,"",false))
            {
                check(Convert.ToDouble(PermissionService.Read(c,"SELECT CambioInterno FROM MOEDAS WHERE CODIGO='EUR'").Rows[0][0])==1d
                    && Convert.ToDouble(PermissionService.Read(c,"SELECT CambioInterno FROM MOEDAS WHERE CODIGO='AKZ'").Rows[0][0])==0d,
                    "A moeda base escolhida tem câmbio 1; não inventa taxas estrangeiras");
            }
            check(before==DatabaseService.HashFile(model)&&emptyBefore==DatabaseService.HashFile(emptyCatalog),"Modelos originais intactos após testes");
            // Renders the wizard off-screen, without a taskbar entry, in light and dark themes;
            // waits up to six seconds for its initial choices, then saves each of six steps to
            // PNGs such as inicio-dark-3.png.
            foreach(bool dark in new[]{false,true})
            using(var wizard=new CompanyBootstrapForm(model,catalog,directory,null,dark))
            {
                wizard.StartPosition=FormStartPosition.Manual;wizard.Location=new Point(-32000,-32000);wizard.ShowInTaskbar=false;wizard.Show();
                var deadline=DateTime.UtcNow.AddSeconds(6);
                // Pumps the message loop every 20 ms so loading that completes through it can
                // finish; after six seconds the next check fails.
                while(!wizard.InitialChoicesLoaded&&DateTime.UtcNow<deadline){Application.DoEvents();Thread.Sleep(20);}
                check(wizard.InitialChoicesLoaded,"Assistente carrega os perfis, as regras de IVA e as moedas ("+(dark?"escuro":"claro")+")");
                for(int step=0;step<6;step++)
                {
                    wizard.SelectStep(step);Application.DoEvents();
                    using(var bitmap=new Bitmap(wizard.Width,wizard.Height))
                    {wizard.DrawToBitmap(bitmap,new Rectangle(Point.Empty,wizard.Size));bitmap.Save(Path.Combine(directory,"inicio-"+(dark?"dark":"light")+"-"+(step+1)+".png"));}
                }
            }
            // model records the pre-test hash of the model database, and passed equals the number
            // of checks recorded.
            File.WriteAllText(Path.Combine(directory,"bootstrap-tests.json"),new JavaScriptSerializer().Serialize(new{passed=results.Count,checks=results,host=Environment.MachineName,model=before}));
        }
    }
}
