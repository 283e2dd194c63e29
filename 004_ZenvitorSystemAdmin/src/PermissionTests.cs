/*
 * Runs a permissions test suite against an empty folder and a model database file, and stops at
 * the first failed assertion. First it feeds synthetic navigator, document, warehouse and account
 * tables into PermissionService.BuildCatalog and checks the keys it generates. Then it drives
 * PermissionForm off screen in the light and dark themes, saves screenshots and times the filter.
 * Next it copies the model into the folder, inserts a throwaway negative profile and user into the
 * copy, logs in against it, and tests Load and Save round trips, conflicts, rollback and session
 * expiry. Finally it confirms the model's hash is unchanged and writes the passed checks to a JSON
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Zenvitor.DbUpdater;

namespace Zenvitor.SystemAdmin
{
    internal static class PermissionTests
    {
        /// <summary>
        /// Builds an empty table whose columns all take the default string type of Columns.Add, so
        /// every fixture value below, numbers included, is passed as text.
        /// </summary>
        private static DataTable Table(params string[] fields)
        {
            var t = new DataTable();
            foreach (var f in fields) t.Columns.Add(f);
            return t;
        }

        /// <summary>
        /// Runs one non-query on an open connection; OleDb binds "?" placeholders by position, so
        /// the values must follow the order of the placeholders in the SQL.
        /// </summary>
        private static void Sql(OleDbConnection c, string sql, params object[] values)
        {
            using (var cmd = new OleDbCommand(sql, c))
            {
                foreach (var v in values) cmd.Parameters.AddWithValue("?", v);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads a private instance field by reflection so the test can inspect the form's
        /// internals; a wrong name makes GetField return null, and the call then throws
        /// NullReferenceException.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        internal static void Run(string directory, string model)
        {
            // Requires an existing folder with no earlier test database, because the copy step
            // below refuses to overwrite one.
            if (!Directory.Exists(directory) || File.Exists(Path.Combine(directory, "permissions-test.mdb")))
                throw new InvalidOperationException("Use uma pasta de testes vazia existente.");
            var results = new List<string>();
            // Throws on the first false assertion, so results only ever holds the messages of
            // checks that passed.
            Action<bool, string> check = (ok, message) =>
            {
                if (!ok) throw new Exception(message);
                results.Add(message);
            };
            // Passes only when the action throws InvalidOperationException; any other exception
            // escapes and ends the run.
            Action<Action, string> expectFailure = (action, message) =>
            {
                var failed = false;
                try { action(); }
                catch (InvalidOperationException) { failed = true; }
                check(failed, message);
            };

            // Navigator fixture linked through PAI: ROOT, then Vendas, then a chain from THIRD to
            // SEVENTH whose codes grow by one digit per level, from three to seven characters.
            var nav = Table("CODIGO","CHAVE","NOME","PAI");
            nav.Rows.Add("1","ROOT","Zenvitor","");
            nav.Rows.Add("11","Vendas","Vendas","ROOT");
            nav.Rows.Add("999","THIRD","Terceiro nível","Vendas");
            nav.Rows.Add("9999","FOURTH","Quarto nível","THIRD");
            nav.Rows.Add("99999","FIFTH","Quinto nível","FOURTH");
            nav.Rows.Add("999999","SIXTH","Sexto nível","FIFTH");
            nav.Rows.Add("9999999","SEVENTH","Não incluir","SIXTH");
            nav.Rows.Add("12","Artigos","Artigos","ROOT");
            nav.Rows.Add("121","Artigo","Ficha de artigo","Artigos");
            nav.Rows.Add("122","Armazem","Armazéns","Artigos");
            nav.Rows.Add("13","Tesouraria","Tesouraria","ROOT");
            nav.Rows.Add("131","TesourariaBancosContas","Contas","Tesouraria");
            nav.Rows.Add("111","DocVendas","Documentos de venda","Vendas");
            // Documents 1 and 2 share type FT, which exercises the duplicate-key suffix, and
            // document 3 has type FE.
            var docs = Table("ID","TIPO","DESCRICAO","SAFTSourceDocuments","Stock","contacorrente","Devolucao","FINANCEIRO_TIPO_ID","COD_Permissao");
            docs.Rows.Add("1","FT","Fatura","SalesInvoices","0","1","0","-1","0");
            docs.Rows.Add("2","FT","Fatura duplicada","SalesInvoices","0","1","0","-1","0");
            docs.Rows.Add("3","FE","Fatura eletrónica","FE","0","1","0","-1","0");
            var warehouses = Table("ID","NOME");
            warehouses.Rows.Add("7","Central");
            var accounts = Table("ID","CONTA","Banco");
            accounts.Rows.Add("1","001","Banco");

            var catalog = PermissionService.BuildCatalog(nav, docs, warehouses, accounts, 7);
            // SEVENTH, with a seven-character code, must be excluded, while SIXTH, with six
            // characters, must be kept with Vendas among its ancestors.
            check(catalog.Any(x=>x.Key=="SIXTH" && x.Ancestors.Contains("Vendas")) && !catalog.Any(x=>x.Key=="SEVENTH"), "LEN(CODIGO) até seis, ligação pelo PAI e não pelo prefixo");
            check(catalog.Any(x=>x.Key=="DocVendasFT111") && catalog.Any(x=>x.Key=="DocVendasFT111;DOCID=2;ARM=7"), "Chaves do documento iguais ao ERP, incluindo tag do grupo e duplicados");
            check(catalog.Any(x=>x.Key=="DocTipo;FT;view;DocVendas;DOCID=2;ARM=7") && catalog.Any(x=>x.Key=="DocTipo;FT;quantidade;DocVendas") && catalog.Any(x=>x.Key=="DocTipo;FT;TrocarMesa;DocVendas"), "Permissões de documentos, linhas e POS");
            check(catalog.Any(x=>x.Key=="DocTipo;FE;view;DocVendas_fe"), "Documentos FE incluídos");
            check(catalog.Any(x=>x.Key=="DocVendas_feFE11D") && catalog.Any(x=>x.Key=="DocCompras" && x.Code=="HUB" && x.Parent==""), "Grupos gerados usam tag pai+D ou HUB como no ERP");
            check(catalog.Any(x=>x.Key=="Artigo;121;PCU") && catalog.Any(x=>x.Key=="Armazem;7;view") && catalog.Any(x=>x.Key=="Contas;001;edit"), "Opções de listas, artigos, armazéns e contas");
            check(catalog.Select(x=>x.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count()==catalog.Count, "Nenhuma chave duplicada no catálogo");

            // The same navigator with its columns shifted: the code sits in CHAVE, the key in NOME
            // and the parent in MODULO; the check expects TEST under Vendas with code 111.
            var reorder = Table("CODIGO","CHAVE","NOME","DESCRICAO","MODULO");
            reorder.Rows.Add("", "1", "ROOT", "Zenvitor", ""); reorder.Rows.Add("", "11", "Vendas", "Vendas", "ROOT"); reorder.Rows.Add("", "111", "TEST", "Alternativo", "Vendas");
            check(PermissionService.BuildCatalog(reorder, docs, warehouses, accounts, 7).Any(x=>x.Key=="TEST" && x.Parent=="Vendas" && x.Code=="111"), "Compatibilidade com layout reorganizado do navegador");

            // Pointing ROOT's parent at SIXTH closes the loop ROOT, Vendas, THIRD, FOURTH, FIFTH,
            // SIXTH, ROOT. The build must fail with InvalidOperationException, and the step after
            // restores the empty parent for later use.
            nav.Rows[0]["PAI"]="SIXTH";
            expectFailure(() => PermissionService.BuildCatalog(nav, docs, warehouses, accounts, 7), "Deteta ciclos sem recursão infinita");
            nav.Rows[0]["PAI"]="";

            // An empty OriginalKeys set and matching names and descriptions make this edit start
            // with no saved state.
            var edit = new PermissionEdit { ProfileId=-7, Name="Perfil demonstração", OriginalName="Perfil demonstração", Description="", OriginalDescription="", Items=catalog, Warehouse=7, OriginalKeys=new HashSet<string>() };
            catalog.First(x=>x.Key=="SIXTH").Active=true;
            check(PermissionService.Filter(edit, "Vendas", "THIRD", "sexto", true).Count==1, "Filtro combinado por módulo, pai e texto mantém seleção");
            // Marks every third item active (indexes 0, 3, 6 and so on) and sets Original to the
            // same value, so the form opens with no pending changes.
            for (var i=0;i<catalog.Count;i++) catalog[i].Original = catalog[i].Active = (i%3==0);
            foreach (var dark in new[]{false,true})
            {
                using (var form = new PermissionForm(null,dark,0))
                {
                    form.StartPosition = FormStartPosition.Manual;
                    // The far off-screen location keeps the window out of view while it still lays
                    // out and paints.
                    form.Location = new Point(-32000,-32000);
                    form.ShowInTaskbar = false;
                    form.SetEdit(edit);
                    form.Show();
                    Application.DoEvents();
                    var available = Field<PermissionMarkupList>(form,"available");
                    var active = Field<PermissionMarkupList>(form,"active");
                    // The two lists together must hold as many items as the catalog.
                    check(available.Items.Count + active.Items.Count == catalog.Count, "Duas listas completas em " + (dark?"dark":"light"));
                    var move = form.GetType().GetMethod("Move", BindingFlags.Instance | BindingFlags.NonPublic);
                    available.SetSelected(0,true);
                    var moved = (PermissionItem)available.Items[0];
                    // Invokes the private Move method with the first available item selected, then
                    // expects that item to become active and appear in the active list.
                    move.Invoke(form,new object[]{available,true,false});
                    check(moved.Active && active.Items.Contains(moved), "Mover seleção atualiza lista ativa em " + (dark?"dark":"light"));
                    // Restores the moved item and refreshes the lists, so the width checks and
                    // screenshots below show the original split.
                    moved.Active=moved.Original; form.RefreshLists();
                    foreach (var width in new[]{1380,1060})
                    {
                        // Each width is laid out and its messages pumped before measuring; both
                        // lists must stay wider than 200 pixels.
                        form.Size = new Size(width,840); form.PerformLayout(); Application.DoEvents();
                        check(available.Width>200 && active.Width>200, "Listas visíveis à largura "+width+" tema "+dark);
                        // Writes one PNG per theme and width, four in all.
                        using (var bitmap=new Bitmap(form.Width,form.Height)) { form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,form.Size)); bitmap.Save(Path.Combine(directory,"permissions-"+(dark?"dark":"light")+"-"+width+".png")); }
                    }
                }
            }

            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Repeats the same in-memory filter 100 times; the whole loop must finish in under
            // 2000 ms.
            for (var i=0;i<100;i++) PermissionService.Filter(edit,"Vendas",null,"doc",false);
            clock.Stop();
            check(clock.ElapsedMilliseconds<2000,"100 filtros em memória abaixo de 2 segundos ("+clock.ElapsedMilliseconds+" ms)");

            // The hash is taken before copying and compared at the end, to show the run only
            // changed the copy.
            var modelHash = DatabaseService.HashFile(model);
            var testPath = Path.Combine(directory,"permissions-test.mdb");
            File.Copy(model,testPath,false);
            // A random suffix of ten hex digits gives a login that no existing user is expected to
            // hold.
            var login = "P" + Guid.NewGuid().ToString("N").Substring(0,10);
            int profileId;
            using (var c=AdminService.Open(testPath,"",true))
            {
                // The next user ID is MAX(ID)+1, which assumes UTILIZADOR has at least one row for
                // MAX to return.
                var userId = Convert.ToInt32(PermissionService.Read(c,"SELECT MAX(ID) FROM UTILIZADOR").Rows[0][0]) + 1;
                // The result is always negative and below every existing ID: with a MIN of 5 it
                // gives min(0,5)-1 = -1, and with a MIN of -3 it gives -4.
                profileId = Math.Min(0,Convert.ToInt32(PermissionService.Read(c,"SELECT MIN(ID) FROM UTILIZADOR_PERFIL").Rows[0][0])) - 1;
                Sql(c,"INSERT INTO UTILIZADOR_PERFIL (ID,NOME,DESCRICAO) VALUES (?,'Perfil teste Admin','Sintético')",profileId);
                Sql(c,"INSERT INTO UTILIZADOR (ID,NOME,LOGIN_NOME,LOGIN_PASS,LOGIN_TIPO,PERFIL,NIVEL_ID,OPTACESSO,SUBUNIDADE_ID) VALUES (?,'Teste Admin',?,?,0,?,3,2,1)",userId,login,AdminService.LegacyHash("permissions-test"),profileId);
            }
            // Logs in through the normal path, with a company record that points at the isolated
            // copy.
            var session = AdminService.Login(new Company { Id=-999,Name="COPIA ISOLADA DE TESTE",Database=testPath}, login, "permissions-test", "");
            clock.Restart(); var loaded = PermissionService.Load(session,profileId,false); clock.Stop(); var loadMs=clock.ElapsedMilliseconds;
            check(loaded.Items.Count>0, "Carrega catálogo do modelo real em cópia isolada ("+loaded.Items.Count+" itens, "+loadMs+" ms)");
            using (var form=new PermissionForm(null,false,0)) {
                form.StartPosition=FormStartPosition.Manual; form.Location=new Point(-32000,-32000); form.ShowInTaskbar=false; form.Show(); Application.DoEvents();
                // Before any profile is loaded the module list and the tree are empty.
                var clearFilters=form.Controls.OfType<FlowLayoutPanel>().SelectMany(p=>p.Controls.OfType<Button>()).First(b=>b.Text=="Limpar filtros");
                // Clicking the button must not throw ArgumentOutOfRangeException while the lists
                // are still empty.
                bool cleared=true; try { clearFilters.PerformClick(); } catch (ArgumentOutOfRangeException) { cleared=false; }
                check(cleared,"Limpar filtros sem perfil carregado");
                // Times how long the form takes to load the real catalog; the available list must
                // then hold every loaded item.
                clock.Restart(); form.SetEdit(loaded); Application.DoEvents(); clock.Stop();
                check(Field<PermissionMarkupList>(form,"available").Items.Count==loaded.Items.Count,"Janela carrega catálogo real completo ("+clock.ElapsedMilliseconds+" ms)");
                clock.Restart(); for(var i=0;i<100;i++) PermissionService.Filter(loaded,"",null,"doc",false); clock.Stop();
                check(clock.ElapsedMilliseconds<3000,"100 filtros sobre catálogo real ("+clock.ElapsedMilliseconds+" ms)");
            }
            // Activates the first item and renames the profile, so the save writes both a profile
            // change and a permission change.
            var chosen = loaded.Items.First(); chosen.Active=true; loaded.Name="Perfil alterado"; PermissionService.Save(session,loaded,directory);
            check(PermissionService.Load(session,profileId,false).Items.Single(x=>x.Key==chosen.Key).Active,"Grava e relê ativação em perfil negativo");
            // Clears PERMITE directly in the database; the reload must still report the item
            // active, because only the presence of the row matters.
            using (var c=AdminService.Open(testPath,"",true)) Sql(c,"UPDATE NAVEGADOR_PERMISSOES SET PERMITE=0 WHERE UTILIZADOR_PERFIL=?",profileId);
            loaded=PermissionService.Load(session,profileId,false);
            check(loaded.Items.Single(x=>x.Key==chosen.Key).Active,"PERMITE=0 não impede permissão: existência apenas");
            // This snapshot is taken before the next save and is saved later to provoke a
            // conflict.
            var stale=PermissionService.Load(session,profileId,false);
            loaded.Items.Single(x=>x.Key==chosen.Key).Active=false; PermissionService.Save(session,loaded,directory);
            check(!PermissionService.Load(session,profileId,false).Items.Single(x=>x.Key==chosen.Key).Active,"Desativar remove registo");
            // The stale snapshot still shows the earlier item as active, so saving it after the
            // deactivation must be refused with InvalidOperationException.
            stale.Name="Desatualizado"; expectFailure(()=>PermissionService.Save(session,stale,directory),"Conflito de permissões rejeitado sem sobrescrever");
            // Starts a new profile from Load with a zero ID and true, then gives it the next lower
            // negative ID.
            loaded=PermissionService.Load(session,0,true); loaded.ProfileId=profileId-1; loaded.Name="Novo negativo";
            loaded.Items.First().Active=true; PermissionService.Save(session,loaded,directory);
            check(PermissionService.Load(session,profileId-1,false).Items.Any(x=>x.Active),"Cria novo perfil negativo com permissões numa transação");
            using (var c=AdminService.Open(testPath,"",true))
            {
                // The new row ID is MAX(ID)+1; the row uses a key that is not in the catalog, with
                // PERMITE set to 0.
                var key=Convert.ToInt32(PermissionService.Read(c,"SELECT MAX(ID) FROM NAVEGADOR_PERMISSOES").Rows[0][0])+1;
                Sql(c,"INSERT INTO NAVEGADOR_PERMISSOES (ID,UTILIZADOR_PERFIL,CHAVE,MODULO,PERMITE) VALUES (?,?,'LEGACY_QA','Antigo',0)",key,profileId-1);
            }
            loaded=PermissionService.Load(session,profileId-1,false);
            check(loaded.Items.Any(x=>x.Key=="LEGACY_QA" && x.Active),"Permissões fora do catálogo continuam visíveis e ativas");
            loaded.Description="Preservação legado"; PermissionService.Save(session,loaded,directory);
            check(PermissionService.Load(session,profileId-1,false).Items.Any(x=>x.Key=="LEGACY_QA" && x.Active),"Editar perfil preserva permissões legadas");
            // A 500-character name must be refused before anything is written.
            loaded=PermissionService.Load(session,profileId-1,false); loaded.Name=new string('X',500);
            expectFailure(()=>PermissionService.Save(session,loaded,directory),"Valida comprimento real dos campos");
            loaded=PermissionService.Load(session,profileId-1,false); loaded.Items.First(x=>!x.Active).Active=true;
            // Dropping the history table makes the save's history write fail after its permission
            // changes.
            using (var c=AdminService.Open(testPath,"",true)) Sql(c,"DROP TABLE UTILIZADOR_HISTORICO");
            bool historyFailed=false;
            try { PermissionService.Save(session,loaded,directory); }
            catch (OleDbException) { historyFailed=true; }
            // Profile profileId-1 had two active entries, the first item and LEGACY_QA; the third
            // activation must be rolled back, which leaves the count at 2.
            check(historyFailed && PermissionService.Load(session,profileId-1,false).Items.Count(x=>x.Active)==2,"Falha de histórico reverte permissões na mesma transação");
            // Changing the edit's target database must be rejected.
            loaded.Database="outra.mdb"; expectFailure(()=>PermissionService.Save(session,loaded,directory),"Impede gravar em empresa diferente");
            // Moving the expiry one minute into the past must make Profiles throw
            // UnauthorizedAccessException.
            session.ExpiresUtc=DateTime.UtcNow.AddMinutes(-1); bool expired=false;
            try { PermissionService.Profiles(session); } catch (UnauthorizedAccessException) { expired=true; }
            check(expired,"Sessão expirada não permite gestão");
            check(modelHash==DatabaseService.HashFile(model),"Modelo original preservado por SHA-256");
            // The summary holds the count and messages of the passed checks, plus the time taken
            // to load the catalog.
            File.WriteAllText(Path.Combine(directory,"permissions-tests.json"),new JavaScriptSerializer().Serialize(new {checks=results.Count,results,loadMs=loadMs,note="Catálogo sintético e cópia isolada do modelo. Nenhuma base de cliente alterada."}));
        }
    }
}
