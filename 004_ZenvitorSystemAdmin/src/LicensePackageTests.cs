/*
 * Runs an end-to-end self-test of batch licence handling against throwaway files in a new folder,
 * and stops at the first failed check. Run builds hashed licence files with Fixture and minimal
 * Jet databases with CreateDatabase. It then drives package loading, selection saving, direct
 * batch import, rollback and the selection form in both themes, plus new-company creation when
 * model databases are given. The check and expectFail delegates share the results list, which is
 * written as a JSON report only after every check has passed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Data.OleDb;
using Zenvitor.DbUpdater;

namespace Zenvitor.SystemAdmin
{
    internal static class LicensePackageTests
    {
        internal static void Run(string directory, string model, string catalogModel)
        {
            // Requires a folder that does not exist yet, so leftover licences, databases or
            // backups from an earlier run cannot skew the file and row counts checked below.
            if (Directory.Exists(directory)) throw new IOException("Use uma pasta nova de testes.");
            Directory.CreateDirectory(directory);
            string backup = Path.Combine(directory, "backups"); Directory.CreateDirectory(backup);
            List<string> results = new List<string>();
            // A failed check throws at once and aborts the whole run, so results only ever holds
            // names of passed checks, in order.
            Action<bool,string> check = delegate(bool ok,string name){ if(!ok) throw new Exception("Falhou: "+name); results.Add(name); };
            // Counts as blocked only when one of the four listed exception types is raised; any
            // other exception type escapes and ends the run, and a call that succeeds fails the
            // check.
            Action<Action,string> expectFail = delegate(Action action,string name){ bool blocked=false; try{ action(); }
                catch (InvalidOperationException) { blocked=true; } catch (UnauthorizedAccessException) { blocked=true; } catch (IOException) { blocked=true; } catch (OleDbException) { blocked=true; }
                check(blocked,name);
            };
            // Each fixture is one licence with one module; a, b and extra share the company tax
            // ID, and their module IDs (10, 11, 12) let module rows be told apart later.
            string a = Fixture(directory,1,10);
            string b = Fixture(directory,2,11);
            string extra = Fixture(directory,3,12);
            // d is imported on its own first, so the later batch import can be checked for keeping
            // licences that were already there.
            string d = Fixture(directory,99,50);
            string foreign = Fixture(directory,4,10,"OTHERTEST");
            string expired = Fixture(directory,5,10,"BATCHTEST",true);
            string broken = Path.Combine(directory,"broken.lic");
            // The stored hash is computed over the user count 2 (see Fixture), so changing only
            // that field to 200 leaves the hash stale and must be caught as inconsistent.
            File.WriteAllText(broken,File.ReadAllText(a).Replace("NumberOfUsers:2","NumberOfUsers:200"));
            // The "duplicate" ID deliberately points at the same file as "a", so its content
            // repeats an entry already in the package.
            Dictionary<string,string> source=new Dictionary<string,string>{{"a",a},{"b",b},{"wrong",foreign},{"expired",expired},{"broken",broken},{"duplicate",a}};
            List<string> calls=new List<string>();
            // Records every ID it is asked for, so the test can count fetches; the "network" ID
            // simulates a download failure.
            Func<string,string> resolver=delegate(string id){ calls.Add(id); if(id=="network") throw new InvalidOperationException("Falha simulada de rede"); return File.ReadAllText(source[id]); };
            string packageDir;
            using(LicensePackage package=LicensePackageService.Load(new[]{" a ","b","wrong","expired","broken","network","duplicate","a",""},"BATCHTEST",resolver,null))
            {
                packageDir=package.DirectoryPath;
                check(calls.Count==7 && calls.Distinct().Count()==7,"Obtém todas as licenças autorizadas uma vez por ID");
                // Of the seven entries only a and b are valid: wrong has another tax ID, expired
                // ended yesterday, broken fails its hash, duplicate repeats a and network never
                // downloaded.
                check(package.Entries.Count(e=>e.Valid && e.Selected)==2,"Todas as válidas começam selecionadas");
                check(package.Entries.Where(e=>!e.Valid).All(e=>!e.Selected && !string.IsNullOrWhiteSpace(e.Error)),"Rejeições têm motivo e não ficam selecionadas");
                check(package.Entries.Single(e=>e.Id=="expired").Error.Contains("prazo"),"Exclui licenças caducadas");
                check(package.Entries.Single(e=>e.Id=="wrong").Error.Contains("outra empresa"),"Exclui licenças de outro NIF");
                check(package.Entries.Single(e=>e.Id=="broken").Error.Contains("inconsistente"),"Mantém a verificação da hash legada do ERP");
                check(package.Entries.Single(e=>e.Id=="duplicate").Error.Contains("repetida"),"Identifica conteúdo duplicado sem duplicar importações");
                check(package.Entries.Single(e=>e.Id=="network").Error.Contains("rede"),"Uma falha de descarga não esconde as restantes licenças válidas");
                package.Entries.Single(e=>e.Id=="a").Selected=false;
                // Captures the IDs passed to the server acknowledgement callback, so the test can
                // check that only the operator's choice is confirmed.
                IList<string> acknowledged = null;
                List<string> saved=LicensePackageService.SaveSelection(package,"BATCHTEST",ids=>acknowledged=ids);
                check(acknowledged.SequenceEqual(new[]{"b"}) && saved.Count==1,"Confirma no servidor apenas a seleção do operador");
                // b was built with SolicitacaoId 2, so reading IdSol 2 from the saved file proves
                // that the deselected a was not written.
                check((int)CompanyBootstrap.License(saved[0]).Header.Rows[0]["IdSol"]==2,"Guarda apenas a licença selecionada");
                foreach(string path in saved) File.Delete(path);
                foreach(LicensePackageEntry entry in package.Entries) entry.Selected=false;
                expectFail(()=>LicensePackageService.Selection(package),"Não permite carregar uma seleção vazia");
                package.Entries.Single(e=>e.Id=="wrong").Selected=true;
                expectFail(()=>LicensePackageService.Selection(package),"Não permite forçar a seleção de uma licença inválida");
            }
            // The directory path was captured before Dispose, so its absence shows that disposing
            // the package deletes its temporary folder.
            check(!Directory.Exists(packageDir),"Elimina o pacote temporário ao terminar ou cancelar");
            // An empty expected tax ID stands for an initial install; the test expects a
            // mixed-company selection to be refused until the foreign licence is unticked.
            using(LicensePackage package=LicensePackageService.Load(new[]{"a","wrong"},"",resolver,null))
            {
                expectFail(()=>LicensePackageService.Selection(package),"Instalação inicial exige licenças da mesma empresa");
                package.Entries.Single(e=>e.Id=="wrong").Selected=false;
                check(LicensePackageService.Selection(package).Count==1,"Permite excluir uma empresa diferente da seleção");
            }
            {
                bool ack=false;
                using(LicensePackage package=LicensePackageService.Load(new[]{"a"},"BATCHTEST",resolver,null))
                {
                    // Appends to the licence file after validation, so its content no longer
                    // matches what was checked when the package was loaded.
                    File.AppendAllText(package.Entries[0].Path,"\r\nAlterado:1");
                    expectFail(()=>LicensePackageService.SaveSelection(package,"BATCHTEST",ids=>ack=true),"Recusa alteração do ficheiro depois da validação");
                    check(!ack,"Pacote alterado nunca é confirmado no servidor");
                }
            }
            using(LicensePackage package=LicensePackageService.Load(new[]{"a","b"},"BATCHTEST",resolver,null))
            {
                string licenseDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zenvitor","Administrador","Licencas");
                Directory.CreateDirectory(licenseDir);
                HashSet<string> before=new HashSet<string>(Directory.GetFiles(licenseDir),StringComparer.OrdinalIgnoreCase);
                // The acknowledgement callback throws, standing in for a server that fails to
                // confirm delivery after the files have been written.
                expectFail(()=>LicensePackageService.SaveSelection(package,"BATCHTEST",ids=>{ throw new InvalidOperationException("Falha a confirmar entrega"); }),"Falha de confirmação não apresenta sucesso");
                check(before.SetEquals(Directory.GetFiles(licenseDir)),"Falha de confirmação remove só os novos ficheiros do pacote");
            }
            // A fresh database seeded with one admin user and empty licence tables, built by
            // CreateDatabase.
            string empresa=CreateDatabase(directory,"empresa");
            AdminSession session=Login(empresa);
            LicenseService.ImportBatch(session,new[]{d},backup);
            int backups=Directory.GetFiles(backup).Length;
            string first=LicenseService.ImportBatch(session,new[]{a,b},backup);
            // Three rows are expected: d from the seed import plus a and b from this batch.
            check(first.Contains("2 importada(s)") && Count(empresa,"POSTOS_LIC")==3,"Importa o pacote escolhido e preserva licenças anteriores");
            check(Directory.GetFiles(backup).Length==backups+1,"Uma única cópia de segurança para o pacote inteiro");
            check(Scalar(empresa,"SELECT COUNT(*) FROM POSTOS_LIC WHERE IdSol=3")=="0","Não importa licenças desmarcadas");
            // Each fixture carries one module, so d, a and b give three module rows.
            check(Count(empresa,"POSTOS_LIC_MODULOS")==3,"Importa os módulos de todas as licenças escolhidas");
            // Two history rows: one for the seed import of d and one for the whole a+b batch, not
            // one per licence.
            check(Count(empresa,"UTILIZADOR_HISTORICO")==2,"Um registo de histórico por pacote");
            // Text dump of all licence and module rows, used to prove that re-importing changes
            // nothing.
            string records=Records(empresa);
            // Repeats a within the batch as well as re-importing licences that are already stored.
            LicenseService.ImportBatch(session,new[]{a,b,a},backup);
            check(Records(empresa)==records,"Repetir o pacote é idempotente e não duplica licenças ou módulos");
            // Removes b's module row (module 11) to simulate a partly imported licence;
            // reimporting b must restore it and bring the count back to three.
            Exec(empresa,"DELETE FROM POSTOS_LIC_MODULOS WHERE modulo_id=11");
            LicenseService.ImportBatch(session,new[]{b},backup);
            check(Count(empresa,"POSTOS_LIC_MODULOS")==3,"Repara módulos incompletos sem alterar as outras licenças");
            // File hash of the whole MDB, so the next failed batches can be shown to leave the
            // database byte-for-byte unchanged.
            string beforeInvalid=DatabaseService.HashFile(empresa);
            // extra is valid on its own, so the failure can only come from the foreign licence
            // that shares its batch.
            expectFail(()=>LicenseService.ImportBatch(session,new[]{extra,foreign},backup),"Um NIF diferente impede o pacote antes de gravar");
            check(DatabaseService.HashFile(empresa)==beforeInvalid,"Pacote com NIF errado mantém a MDB intacta");
            expectFail(()=>LicenseService.ImportBatch(session,new[]{extra,broken},backup),"Um ficheiro adulterado impede o pacote antes de gravar");
            expectFail(()=>LicenseService.ImportBatch(session,new[]{extra,expired},backup),"Licença fora do prazo impede a importação direta");
            expectFail(()=>LicenseService.ImportBatch(session,new string[0],backup),"Pacote vazio não altera a base");
            // A second session whose expiry is forced one second into the past, to check that the
            // import checks the session again rather than trusting it.
            AdminSession expiredSession=Login(empresa); expiredSession.ExpiresUtc=DateTime.UtcNow.AddSeconds(-1);
            expectFail(()=>LicenseService.ImportBatch(expiredSession,new[]{extra},backup),"Revalida a sessão administrativa");
            string rollback=CreateDatabase(directory,"rollback");
            // Both a and b have ClientId 1, so this unique index makes the second insert of the
            // batch fail after the first has already been written.
            Exec(rollback,"CREATE UNIQUE INDEX UX_TEST_CLIENT ON POSTOS_LIC (ClientId)");
            expectFail(()=>LicenseService.ImportBatch(Login(rollback),new[]{a,b},backup),"Falha na segunda licença reverte o pacote inteiro");
            check(Count(rollback,"POSTOS_LIC")==0 && Count(rollback,"POSTOS_LIC_MODULOS")==0 && Count(rollback,"UTILIZADOR_HISTORICO")==0,"Rollback retira cabeçalho, módulos e histórico anteriores à falha");
            using(LicensePackage package=LicensePackageService.Load(new[]{"a","b","expired","wrong"},"BATCHTEST",resolver,null))
                foreach(bool dark in new[]{false,true}) using(LicensePackageForm form=new LicensePackageForm(package,dark))
                {
                    // Shows the form off-screen and out of the taskbar so it lays out and paints
                    // without appearing to the user; DoEvents lets pending layout messages run
                    // before the controls are inspected.
                    form.StartPosition=FormStartPosition.Manual; form.Location=new Point(-32000,-32000); form.ShowInTaskbar=false; form.Show(); Application.DoEvents();
                    DataGridView grid=Descendants(form).OfType<DataGridView>().Single();
                    // Four rows for a, b, expired and wrong, with only a and b ticked in the first
                    // (checkbox) column.
                    check(grid.Rows.Count==4 && grid.Rows.Cast<DataGridViewRow>().Count(r=>Convert.ToBoolean(r.Cells[0].Value))==2,"Grelha marca todas as válidas: "+dark);
                    check(grid.Rows.Cast<DataGridViewRow>().Where(r=>Convert.ToString(r.Cells["State"].Value)!="Válida").All(r=>r.Cells[0].ReadOnly),"Grelha bloqueia licenças inválidas: "+dark);
                    foreach(int width in new[]{960,1180})
                    {
                        // Exercises a smaller (960x620) and a larger (1180x720) window to check
                        // that the footer buttons stay inside the form at both sizes.
                        form.Size=new Size(width,width==960?620:720); form.PerformLayout(); Application.DoEvents();
                        Button load=Descendants(form).OfType<Button>().Single(button=>button.Text=="Carregar selecionadas");
                        check(load.Bottom<=load.Parent.ClientSize.Height && load.Enabled,"Rodapé utilizável em "+width+" / "+dark);
                        // Saves a screenshot per theme and size next to the report, for example
                        // licencas-dark-960.png.
                        using(Bitmap bitmap=new Bitmap(form.Width,form.Height)){ form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,form.Size)); bitmap.Save(Path.Combine(directory,"licencas-"+(dark?"dark":"light")+"-"+width+".png")); }
                    }
                    Descendants(form).OfType<Button>().Single(button=>button.Text=="Desmarcar todas").PerformClick();
                    Application.DoEvents();
                    check(!Descendants(form).OfType<Button>().Single(button=>button.Text=="Carregar selecionadas").Enabled,"Desmarcar tudo desativa o carregamento: "+dark);
                    // After "select all valid", the package entries themselves must show two
                    // selections, proving that the grid buttons write back to the model.
                    Descendants(form).OfType<Button>().Single(button=>button.Text=="Selecionar todas as válidas").PerformClick();
                    Application.DoEvents();
                    check(package.Entries.Count(e=>e.Selected)==2,"Selecionar tudo mantém as inválidas excluídas: "+dark);
                }
            // The new-company checks only run when both model databases are supplied; otherwise
            // this part is skipped.
            if(!string.IsNullOrEmpty(model) && !string.IsNullOrEmpty(catalogModel))
            {
                string qr=DatabaseService.HashFile(model), txh=DatabaseService.HashFile(catalogModel);
                // Works on a copy of the catalog, so company registration writes never touch the
                // supplied model.
                string empresas=Path.Combine(directory,"Empresas.mdb"); File.Copy(catalogModel,empresas);
                DataTable artTypes=new DataTable(); artTypes.Columns.Add("TIPO"); artTypes.Columns.Add("SAFTProductType"); artTypes.Rows.Add("Mercadorias","P");
                DataTable families=new DataTable(); families.Columns.Add("NOME"); families.Columns.Add("DESCRICAO"); families.Columns.Add("TIPO_ARTIGO"); families.Rows.Add("Geral","Inicial","Mercadorias");
                // Takes the lowest non-zero profile ID and the tax exemption row with code NOR and
                // rate 14 from the model, so the options refer to rows that really exist there.
                int profile=Convert.ToInt32(CompanyBootstrap.ReadReference(model,"SELECT TOP 1 ID FROM UTILIZADOR_PERFIL WHERE ID<>0 ORDER BY ID").Rows[0][0]);
                int ivaBox=Convert.ToInt32(CompanyBootstrap.ReadReference(model,"SELECT TOP 1 ID FROM Facturas_IVA_isencao WHERE Codigo='NOR' AND Taxa=14").Rows[0][0]);
                BootstrapOptions options=new BootstrapOptions(); options.LicenseFile=a; options.LicenseFiles=new[]{a,b}; options.Catalog=empresas; options.Destination=Path.Combine(directory,"novaempresa.mdb"); options.Address="Teste"; options.Warehouse="Principal"; options.Currency="AKZ"; options.Login="batch.test"; options.Password="Test-only-2026!"; options.UserName="Administrador fictício"; options.Business="Misto"; options.Regime=3; options.TaxId=ivaBox; options.ProfileId=profile; options.ArticleTypes=artTypes; options.Families=families;
                CompanyBootstrap.Create(model,options,null);
                check(Count(options.Destination,"POSTOS_LIC")==2 && Count(options.Destination,"POSTOS_LIC_MODULOS")==2,"Nova empresa recebe todas as licenças selecionadas");
                check(Scalar(options.Destination,"SELECT COUNT(*) FROM UNIDADES WHERE NIF='BATCHTEST'")=="1","Identidade inicial mantém-se ligada à licença principal");
                check(DatabaseService.HashFile(model)==qr && DatabaseService.HashFile(catalogModel)==txh,"Modelos reais não são modificados pelos testes");
            }
            // Reached only when every check has passed; the report holds the pass count and the
            // check names in run order.
            File.WriteAllText(Path.Combine(directory,"license-package-tests.json"),new JavaScriptSerializer().Serialize(new {passed=results.Count,results=results}));
        }
        /// <summary>
        /// Walks the control tree depth-first, yielding each control before its children, so
        /// controls nested inside panels are found too.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control root)
        {
            foreach(Control child in root.Controls) { yield return child; foreach(Control nested in Descendants(child)) yield return nested; }
        }
        private static string Fixture(string directory,int id,int module,string nif="BATCHTEST",bool expired=false)
        {
            // The licence runs from 30 days ago until 30 days ahead, or until yesterday when
            // expired is set.
            string start=DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd"),end=DateTime.Today.AddDays(expired?-1:30).ToString("yyyy-MM-dd");
            string hash;
            // Hashes start date, SolicitacaoId, ClientId 1, NumberOfUsers 2, NumberOfMolules 1,
            // tax ID and end date as uppercase hex without dashes; these values must match the
            // fields written below, or the fixture would fail validation.
            using(SHA256 sha=SHA256.Create()) hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(start+","+id+",1,2,1,"+nif+","+end))).Replace("-","");
            // Naming files by tax ID and ID keeps fixtures apart, for example BATCHTEST-1.lic and
            // OTHERTEST-4.lic.
            string path=Path.Combine(directory,nif+"-"+id+".lic");
            File.WriteAllText(path,"Hash:"+hash+"\r\nClientId:1\r\nClientName:EMPRESA FICTICIA DE TESTE\r\nTaxPayer:"+nif+"\r\nSolicitacaoId:"+id+"\r\nNumberOfUsers:2\r\nNumberOfMolules:1\r\nLicenseStartDate:"+start+"\r\nLicenseEndDate:"+end+"\r\nAddress:Teste\r\nCity:Luanda\r\nCountry:AO\r\n[Module-1]:\r\nModuleId:"+module+"\r\nModuleHash:TEST-NOT-A-REAL-LICENSE\r\n");
            return path;
        }
        private static AdminSession Login(string path)
        {
            // Logs in as the admin user seeded by CreateDatabase, whose stored hash is built from
            // the same "test-only" password.
            return AdminService.Login(new Company { Id=20,Name="Empresa fictícia",TaxId="BATCHTEST",Database=path },"admin","test-only","");
        }
        private static int Count(string path,string table)
        {
            // Brackets the table name so it is read as an identifier.
            return int.Parse(Scalar(path,"SELECT COUNT(*) FROM ["+table+"]"));
        }
        private static string Scalar(string path,string sql)
        {
            // Opens a new connection for each call, so each count reads the database as it is at
            // that moment.
            using(OleDbConnection connection=AdminService.Open(path,"",false)) using(OleDbCommand command=new OleDbCommand(sql,connection)) return Convert.ToString(command.ExecuteScalar());
        }
        private static void Exec(string path,string sql)
        {
            using(OleDbConnection connection=AdminService.Open(path,"",true)) using(OleDbCommand command=new OleDbCommand(sql,connection)) command.ExecuteNonQuery();
        }
        /// <summary>
        /// Rows are ordered by IdSol and id and values formatted with the invariant culture, so two
        /// dumps of unchanged data give the same text.
        /// </summary>
        private static string Records(string path)
        {
            StringBuilder output=new StringBuilder();
            using(OleDbConnection connection=AdminService.Open(path,"",false))
                foreach(string table in new[]{"POSTOS_LIC","POSTOS_LIC_MODULOS"})
                    using(OleDbCommand command=new OleDbCommand("SELECT * FROM "+table+" ORDER BY "+(table=="POSTOS_LIC"?"IdSol":"id"),connection)) using(OleDbDataReader reader=command.ExecuteReader())
                    {
                        DataTable rows=new DataTable(); rows.Load(reader);
                        foreach(DataRow row in rows.Rows) output.AppendLine(string.Join("|",row.ItemArray.Select(v=>Convert.ToString(v,CultureInfo.InvariantCulture))));
                    }
            return output.ToString();
        }
        private static string CreateDatabase(string directory,string name)
        {
            string path=Path.Combine(directory,name+".mdb");
            // Creates the empty Jet file through the ADOX COM catalog; closing its connection and
            // releasing the COM object before the Exec calls keeps the catalog from holding the
            // new file open.
            dynamic catalog=Activator.CreateInstance(JetEngine.TypeFromProgID("ADOX.Catalog",true));
            try { catalog.Create("Provider=Microsoft.Jet.OLEDB.4.0;Data Source="+path); catalog.ActiveConnection.Close(); }
            finally { JetEngine.Release(catalog); }
            Exec(path,"CREATE TABLE UTILIZADOR_PERFIL (ID LONG,NOME TEXT(50))");
            Exec(path,"INSERT INTO UTILIZADOR_PERFIL VALUES (-2,'Administrador')");
            Exec(path,"CREATE TABLE UTILIZADOR (ID LONG,NOME TEXT(100),LOGIN_NOME TEXT(20),LOGIN_TIPO LONG,NIVEL_ID LONG,OPTACESSO LONG,PERFIL LONG,ORIGINAL_PASS TEXT(50),LOGIN_PASS TEXT(32))");
            // ORIGINAL_PASS is left Null and LOGIN_PASS holds the legacy hash of "test-only", the
            // password that Login uses.
            Exec(path,"INSERT INTO UTILIZADOR VALUES (1,'Admin','admin',0,3,1,-2,Null,'"+AdminService.LegacyHash("test-only")+"')");
            Exec(path,"CREATE TABLE UTILIZADOR_HISTORICO (USER_ID LONG,[DATA] DATETIME,ACCAO TEXT(30),DESCRICAO TEXT(255),PC TEXT(255))");
            string[] fields={"IdSol","ClientId","NumberOfUsers","NumberOfMolules","PaternId"};
            string[] times={"LicenseStartDate","LicenseEndDate","Created_at","Updated_at"};
            // POSTOS_LIC is built without keys or indexes, so duplicate rows are not blocked by
            // the schema; the rollback test adds its own unique index for that reason.
            Exec(path,"CREATE TABLE POSTOS_LIC ("+string.Join(",",fields.Select(f=>"["+f+"] LONG").Concat(times.Select(f=>"["+f+"] DATETIME")).Concat(new[]{"hash","ClientName","TaxPayer","ClientAddress","ClientCity","ClientCountry","Parceiro"}.Select(f=>"["+f+"] TEXT(255)")))+")");
            Exec(path,"CREATE TABLE POSTOS_LIC_MODULOS (id LONG PRIMARY KEY,hash TEXT(255),modulo_id LONG,modulo TEXT(50),descricao TEXT(255),hashModulo TEXT(255),tipo LONG,LicenseStartDate DATETIME,LicenseEndDate DATETIME,Created_at DATETIME,Updated_at DATETIME)");
            return path;
        }
    }
}
