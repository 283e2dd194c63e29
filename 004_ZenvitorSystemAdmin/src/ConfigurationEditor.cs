/*
 * Lets an administrator edit a fixed set of configuration tables in a grid and write only
 * permitted field changes back to the company database. ConfigurationForm edits a copy of the
 * loaded table and makes only the columns listed in Fields editable. On save it uses
 * ConfigurationEditor.Changes to count the edits, asks for confirmation and a backup folder, then
 * runs Save on a worker task. Save checks the changes again, takes a backup and writes audit
 * entries. Inside one transaction it then re-reads each row to detect concurrent edits, checks
 * column sizes and business rules, and updates only the changed fields. The form calls
 * AcceptChanges only after Save returns, so a failed save leaves the edits pending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    static class ConfigurationEditor
    {
        /// <summary>
        /// Maps each view caption shown to the user to the table it edits; Changes refuses any view
        /// that is not a key here.
        /// </summary>
        internal static readonly Dictionary<string, string> Tables = new Dictionary<string, string>
        { {"Tipos de artigo","PRODUTOS_TIPO"},{"Tipos de documento","FACTURAS_TIPO"},{"Perfis","UTILIZADOR_PERFIL"},{"IVA e isenções","Facturas_IVA_isencao"} };
        /// <summary>
        /// Lists, per view, the only columns that may change; every other column, including ID, is
        /// read-only in the grid and rejected by Changes. Keys must match those of Tables.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Fields = new Dictionary<string, string[]>
        { {"Tipos de artigo",new[]{"TIPO","SAFTProductType","IVA_ID"}},{"Tipos de documento",new[]{"DESCRICAO"}},{"Perfis",new[]{"NOME","DESCRICAO"}},{"IVA e isenções",new[]{"Codigo","Taxa","TaxType","TaxCountryRegion","Motivo"}} };
        /// <summary>
        /// Any view other than the three named falls through to the article-type guidance.
        /// </summary>
        internal static string Guidance(string view)
        {
            if (view=="Tipos de documento") return "Pode editar a descrição. Série, tipo fiscal, movimentos e numeração ficam protegidos para não alterar documentos já emitidos.";
            if (view=="IVA e isenções") return "Taxas entre 0 e 100. Impostos já utilizados em linhas de documentos ficam protegidos; não se deve reclassificar o histórico.";
            if (view=="Perfis") return "Edita nome e descrição, mantendo o ID, incluindo IDs negativos. Não altera permissões nem promove contas.";
            return "Tipo SAF-T: P, S, O, E ou I. IVA_ID deve corresponder a um imposto existente. Esta configuração pode afetar exportações de documentos anteriores: confirme a classificação correta.";
        }
        /// <summary>
        /// Rejects the whole edit if a row was added or deleted, or if a protected column changed.
        /// It then returns only rows whose editable fields really differ from the original: a cell
        /// edited from "A" to "B" and back to "A" leaves the row Modified, but the row is dropped
        /// here.
        /// </summary>
        internal static List<DataRow> Changes(string view, DataTable edited)
        {
            if(!Tables.ContainsKey(view)) throw new InvalidOperationException("Esta tabela não tem editor autorizado.");
            if(edited.Rows.Cast<DataRow>().Any(r=>r.RowState==DataRowState.Added||r.RowState==DataRowState.Deleted)) throw new InvalidOperationException("Este editor não cria nem elimina registos.");
            var changed=edited.Rows.Cast<DataRow>().Where(r=>r.RowState==DataRowState.Modified).ToList();
            // Every column is compared, not just the editable ones, so a change to ID or another
            // protected column aborts the save instead of being skipped.
            foreach(DataRow r in changed) foreach(DataColumn c in edited.Columns) if(!Equals(r[c,DataRowVersion.Original],r[c]) && !Fields[view].Contains(c.ColumnName)) throw new InvalidOperationException("Campo protegido: "+c.ColumnName);
            return changed.Where(r=>Fields[view].Any(f=>!Equals(r[f,DataRowVersion.Original],r[f]))).ToList();
        }
        /// <summary>
        /// Runs inside the save transaction, so its lookups see the same state as the update; any
        /// throw makes the caller roll back every row.
        /// </summary>
        static void Validate(OleDbConnection c,OleDbTransaction tx,string view,DataRow row)
        {
            foreach(string f in Fields[view]) if(row[f] is string s && s.IndexOf('\0')>=0) throw new InvalidOperationException("Texto inválido em "+f);
            // Picks the column that must not be blank for each view; any view not named falls to
            // "Codigo", the tax view's key.
            string key=view=="Tipos de artigo"?"TIPO":view=="Tipos de documento"?"DESCRICAO":view=="Perfis"?"NOME":"Codigo";
            if(string.IsNullOrWhiteSpace(Convert.ToString(row[key]))) throw new InvalidOperationException("Preencha "+key+".");
            if(view=="Tipos de artigo")
            {
                if(!new[]{"P","S","O","E","I"}.Contains(Convert.ToString(row["SAFTProductType"]))) throw new InvalidOperationException("Tipo SAF-T permitido: P, S, O, E ou I.");
                // Exactly one matching tax row is required; zero matches or duplicates both reject
                // the IVA_ID.
                using(OleDbCommand q=new OleDbCommand("SELECT COUNT(*) FROM Facturas_IVA_isencao WHERE ID=?",c,tx)){q.Parameters.AddWithValue("id",row["IVA_ID"]);if(Convert.ToInt32(q.ExecuteScalar())!=1) throw new InvalidOperationException("IVA_ID não corresponde a um imposto existente.");}
            }
            if(view=="IVA e isenções")
            {
                // NaN, infinity and values outside 0–100 are refused, so 23 passes and 150 fails.
                double rate=Convert.ToDouble(row["Taxa"]);if(double.IsNaN(rate)||double.IsInfinity(rate)||rate<0||rate>100) throw new InvalidOperationException("A taxa deve ficar entre 0 e 100.");
                if(string.IsNullOrWhiteSpace(Convert.ToString(row["TaxType"]))||string.IsNullOrWhiteSpace(Convert.ToString(row["TaxCountryRegion"]))) throw new InvalidOperationException("Preencha o tipo de imposto e país/região.");
                // Any use in document lines blocks the whole row, whichever field was edited. The
                // current ID equals the original because Changes rejects ID edits.
                using(OleDbCommand q=new OleDbCommand("SELECT COUNT(*) FROM FACTURAS_ITENS WHERE IVA_ID=?",c,tx)){q.Parameters.AddWithValue("id",row["ID"]);if(Convert.ToInt32(q.ExecuteScalar())>0) throw new InvalidOperationException("Imposto "+row["ID"]+" já utilizado em documentos. Alteração bloqueada para preservar o histórico.");}
            }
        }
        /// <summary>
        /// Relies on the DataTable still holding original row versions, since change detection and
        /// concurrency checks compare against DataRowVersion.Original. Returns a status message and
        /// throws with a user-facing message on failure.
        /// </summary>
        internal static string Save(AdminSession session,string view,DataTable edited,string backupDirectory)
        {
            // Changes are computed before the session check and backup, so an unchanged grid
            // returns without touching the database.
            var changes=Changes(view,edited);if(changes.Count==0) return "Sem alterações.";
            // The backup is taken before the connection opens, and its path goes into the first
            // audit entry and any error text for recovery. The operation id links every audit
            // entry of this save.
            AdminService.Require(session);string file=AdminService.Backup(session,backupDirectory);string operation=Guid.NewGuid().ToString("N");
            AdminService.Audit(session,"configuracao-inicio",operation+" | "+view+" | backup="+file);
            using(OleDbConnection c=AdminService.Open(session.Company.Database,session.DatabasePassword,true))
            {AdminService.RequireOnConnection(session,c);using(OleDbTransaction tx=c.BeginTransaction())try
            {
                foreach(DataRow row in changes)
                {
                    string table=Tables[view];
                    // Re-reads the stored row by its original ID to compare it with what the user
                    // loaded.
                    using(OleDbCommand q=new OleDbCommand("SELECT * FROM ["+table+"] WHERE ID=?",c,tx))
                    {
                        q.Parameters.AddWithValue("id",row["ID",DataRowVersion.Original]);
                        using(OleDbDataReader reader=q.ExecuteReader())
                        {
                            if(!reader.Read()) throw new InvalidOperationException("Registo removido entretanto. Recarregue a lista.");
                            DataTable schema=reader.GetSchemaTable();
                            // All columns of the edited table are compared, so a concurrent change
                            // to any column, even a protected one, aborts the save. Values are
                            // compared with Equals, so reader and DataTable types must match.
                            foreach(DataColumn col in edited.Columns) if(!Equals(reader[col.ColumnName],row[col,DataRowVersion.Original])) throw new InvalidOperationException("O registo "+row["ID"]+" foi alterado entretanto. Recarregue a lista antes de gravar.");
                            foreach(string field in Fields[view])
                            {
                                // Single throws if an editable field is absent from the table's
                                // schema.
                                DataRow s=schema.Rows.Cast<DataRow>().Single(x=>(string)x["ColumnName"]==field);
                                // Enforces the database's own column width: a 60-character
                                // description against a ColumnSize of 50 is refused here instead
                                // of failing in the UPDATE.
                                string text=row[field] as string;if(text!=null && text.Length>Convert.ToInt32(s["ColumnSize"])) throw new InvalidOperationException(field+": máximo "+s["ColumnSize"]+" caracteres nesta base.");
                            }
                            // A second row with the same ID would let UPDATE ... WHERE ID=? change
                            // several rows, so the save is refused.
                            if(reader.Read()) throw new InvalidOperationException("ID duplicado; gravação recusada.");
                        }
                    }
                    Validate(c,tx,view,row);
                    // Only differing fields enter the SET list; Changes guarantees at least one.
                    string[] modified=Fields[view].Where(f=>!Equals(row[f],row[f,DataRowVersion.Original])).ToArray();
                    // Records old and new values per field before the update runs.
                    var audit=new{operacao=operation,tabela=table,id=row["ID"],campos=modified.Select(f=>new{campo=f,antes=row[f,DataRowVersion.Original],depois=row[f]}).ToArray()};
                    AdminService.Audit(session,"configuracao-preparada",new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(audit));
                    // Column names come only from Fields. Values are positional OleDb parameters,
                    // so they must be added in SET-list order, followed by the ID.
                    using(OleDbCommand q=new OleDbCommand("UPDATE ["+table+"] SET "+string.Join(",",modified.Select(f=>"["+f+"]=?"))+" WHERE ID=?",c,tx))
                    {
                        foreach(string field in modified) q.Parameters.AddWithValue("p",row[field]);
                        q.Parameters.AddWithValue("id",row["ID"]);if(q.ExecuteNonQuery()!=1) throw new InvalidOperationException("Número inesperado de registos alterados.");
                    }
                }
                // Commits only after every row has passed; one failing row discards them all.
                tx.Commit();
            }
            catch(Exception failure)
            {
                // If rollback itself fails, the database state is unknown, so the error carries
                // the operation id, the backup path and the original failure. Audit errors here
                // are swallowed so they cannot mask it.
                try{tx.Rollback();}catch(Exception rollback){try{AdminService.Audit(session,"configuracao-resultado-indeterminado",operation);}catch{} throw new InvalidOperationException("Não foi possível confirmar a reversão. Não repita a gravação sem verificar a base. Operação: "+operation+"; backup: "+file+". Erro inicial: "+failure.Message+". Rollback: "+rollback.Message,failure);}
                // After a successful rollback the original exception is rethrown unchanged.
                try{AdminService.Audit(session,"configuracao-revertida",operation);}catch{}throw;
            }}
            // The transaction is already committed, so a failed closing audit entry is reported as
            // success with the operation id instead of thrown.
            try{AdminService.Audit(session,"configuracao-concluida",operation);}catch{return "Gravado. Não foi possível fechar o log; conserve o identificador "+operation+". Backup: "+file;}
            return changes.Count+" registo(s) gravado(s). Backup: "+file;
        }
    }

    sealed class ConfigurationForm:Form
    {
        /// <summary>
        /// busy blocks a second save and closing while Save runs; dark selects the palette.
        /// </summary>
        readonly DataTable data;readonly DataGridView grid=new DataGridView();bool busy,dark;
        internal ConfigurationForm(AdminSession session,string view,DataTable source,bool isDark)
        {
            // Copying and then accepting changes makes the loaded values the Original version that
            // Changes and Save compare against, and leaves the caller's table untouched.
            data=source.Copy();data.AcceptChanges();dark=isDark;
            Text="Zenvitor | Editar "+view;Size=new Size(1080,700);MinimumSize=new Size(800,500);
            using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenvitorAdmin.ico")) Icon=new Icon(s);
            StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10F);
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),RowCount=4,ColumnCount=1};
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,42F));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,95F));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100F));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,50F));
            layout.Controls.Add(new Label{Text=view+" — "+session.Company.Name,Font=new Font(Font.FontFamily,17F,FontStyle.Bold),Dock=DockStyle.Fill});
            layout.Controls.Add(new Label{Text=ConfigurationEditor.Guidance(view)+"\r\nEdite as células e grave. IDs e colunas cinzentas são protegidos. Feche ERP/POS antes de gravar; será pedida uma pasta para o backup.",Dock=DockStyle.Fill});
            grid.Dock=DockStyle.Fill;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.RowHeadersVisible=false;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells;grid.DataSource=data;
            // Read-only flags are reapplied after every bind, then Palette shades the protected
            // columns.
            grid.DataBindingComplete+=(s,e)=>{foreach(DataGridViewColumn c in grid.Columns) c.ReadOnly=!ConfigurationEditor.Fields[view].Contains(c.Name);Palette();};
            // A value of the wrong type is cancelled in the cell and reported, instead of
            // throwing.
            grid.DataError+=(s,e)=>{e.ThrowException=false;e.Cancel=true;MessageBox.Show(this,"Valor incompatível com o campo. Corrija o valor antes de gravar.","Zenvitor");};
            layout.Controls.Add(grid);
            var bar=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
            var save=new Button{Text="Gravar alterações",Width=175,Height=38,FlatStyle=FlatStyle.Flat};
            var close=new Button{Text="Fechar",Width=120,Height=38,FlatStyle=FlatStyle.Flat};
            var theme=new Button{Text="Light / Dark",Width=130,Height=38,FlatStyle=FlatStyle.Flat};
            theme.Click+=(s,e)=>{dark=!dark;Palette();};close.Click+=(s,e)=>Close();
            save.Click+=async(s,e)=>{if(busy)return;try{
                // Pushes any pending cell edit into the DataTable before counting; if the grid
                // refuses the edit, the save stops.
                if(!grid.EndEdit()) return;BindingContext[data].EndCurrentEdit();
                // Calling Changes here makes protected or empty edits fail before confirmation;
                // Save repeats the check on the worker task.
                int total=ConfigurationEditor.Changes(view,data).Count;
                if(total==0){MessageBox.Show(this,"Sem alterações.","Zenvitor");return;}
                // The default button is No, so pressing Enter cancels.
                if(MessageBox.Show(this,"Empresa: "+session.Company.Name+"\r\nTabela: "+view+"\r\nRegistos: "+total+"\r\n\r\nConfirmar as alterações com backup e transação?","Zenvitor | Confirmar",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
                using(var folder=new FolderBrowserDialog{Description="Escolha uma pasta local para o backup obrigatório"}){if(folder.ShowDialog(this)!=DialogResult.OK) return;
                busy=true;Enabled=false;UseWaitCursor=true;string path=folder.SelectedPath;
                // Save runs off the UI thread. AcceptChanges follows only on success, so the next
                // save compares against the values now stored; on failure the edits stay pending.
                string result=await Task.Run(()=>ConfigurationEditor.Save(session,view,data,path));data.AcceptChanges();
                MessageBox.Show(this,result,"Zenvitor | Alterações gravadas");}
            }catch(Exception ex){MessageBox.Show(this,"Não foi possível gravar.\r\n"+ex.Message,"Zenvitor",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{busy=false;Enabled=true;UseWaitCursor=false;}};
            bar.Controls.Add(save);bar.Controls.Add(close);bar.Controls.Add(theme);layout.Controls.Add(bar);Controls.Add(layout);
            // Closing is refused while saving, and pending edits need confirmation before they are
            // discarded.
            FormClosing+=(s,e)=>{if(busy){e.Cancel=true;return;}grid.EndEdit();BindingContext[data].EndCurrentEdit();if(data.GetChanges()!=null&&MessageBox.Show(this,"Sair sem guardar as alterações pendentes?","Zenvitor",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)e.Cancel=true;};
            Palette();
        }
        /// <summary>
        /// Protected columns get the alternative surface colour, which gives the grey look the
        /// guidance label describes.
        /// </summary>
        void Palette()
        {
            ZenvitorThemePalette p=ZenvitorThemePalette.For(dark);MainForm.ApplyPalette(this,p);
            grid.BackgroundColor=p.Surface;grid.EnableHeadersVisualStyles=false;
            grid.DefaultCellStyle.BackColor=p.Surface;grid.DefaultCellStyle.ForeColor=p.Text;grid.DefaultCellStyle.SelectionBackColor=p.Accent;grid.DefaultCellStyle.SelectionForeColor=Color.White;
            grid.ColumnHeadersDefaultCellStyle.BackColor=p.SurfaceAlternative;grid.ColumnHeadersDefaultCellStyle.ForeColor=p.Text;
            foreach(DataGridViewColumn c in grid.Columns) c.DefaultCellStyle.BackColor=c.ReadOnly?p.SurfaceAlternative:p.Surface;
            grid.GridColor=p.Border;
        }
    }
}
