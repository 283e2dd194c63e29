/*
 * A window for running ad-hoc SQL against the session company's database and showing the outcome
 * in a grid. Run classifies the typed text with SqlConsoleService.IsQuery and asks for
 * confirmation before anything that is not a query. It then executes the text on a thread-pool
 * task and binds the returned DataTable to the grid. The result field is shared by Run, Export and
 * the clear button. Export works only after a run has stored a table, and the theme is applied
 * once, at construction, from the dark flag.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    internal sealed class SqlConsoleForm : Form
    {
        /// <summary>
        /// Never null: the constructor throws ArgumentNullException before anything reads Company
        /// from it.
        /// </summary>
        private readonly AdminSession session;
        private readonly bool dark;
        private readonly TextBox sql = new TextBox{
            Multiline=true,AcceptsReturn=true,AcceptsTab=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill,Font=new Font("Consolas",10F)};
        private readonly DataGridView grid = new DataGridView{
            Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
            RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells};
        private readonly Label status=new Label{Dock=DockStyle.Fill,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};
        private readonly Button execute=new Button{Text="Executar  (F5)",Width=140,Height=36,FlatStyle=FlatStyle.Flat};
        /// <summary>
        /// Last table bound to the grid; null before the first run and after "Limpar resultados",
        /// in which case Export refuses.
        /// </summary>
        private DataTable result;

        internal SqlConsoleForm(AdminSession current, bool isDark)
        {
            session=current ?? throw new ArgumentNullException("current");
            dark=isDark;
            Text="Zenvitor | Consola SQL — "+session.Company.Name;
            Font=new Font("Segoe UI",10F);
            Size=new Size(1120,760);
            MinimumSize=new Size(800,560);
            StartPosition=FormStartPosition.CenterParent;
            // Lets the form see F5 before the focused SQL box does, so F5 runs the statement while
            // typing in the editor.
            KeyPreview=true;
            // Controls added below fill the single column top to bottom: title, SQL editor (38% of
            // leftover height), buttons, grid (62%), status line.
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=1,RowCount=5};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,62));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,62));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));
            root.Controls.Add(new Label{
                Text="Consola SQL direta\r\n"+session.Company.Database,Dock=DockStyle.Fill,
                Font=new Font(Font.FontFamily,13F,FontStyle.Bold),AutoEllipsis=true});
            sql.Text="SELECT TOP 100 * FROM FACTURAS ORDER BY ID DESC";
            root.Controls.Add(sql);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
            execute.Click +=(s,e)=>Run();
            buttons.Controls.Add(execute);
            var export=new Button{Text="Exportar JSON",Width=140,Height=36,FlatStyle=FlatStyle.Flat};
            export.Click +=(s,e)=>Export();
            buttons.Controls.Add(export);
            var clear=new Button{Text="Limpar resultados",Width=150,Height=36,FlatStyle=FlatStyle.Flat};
            clear.Click +=(s,e)=>{result=null;grid.DataSource=null;status.Text="Resultados limpos.";};
            buttons.Controls.Add(clear);
            var close=new Button{Text="Fechar",Width=110,Height=36,FlatStyle=FlatStyle.Flat};
            close.Click +=(s,e)=>Close();
            buttons.Controls.Add(close);
            root.Controls.Add(buttons);
            root.Controls.Add(grid);
            root.Controls.Add(status);
            Controls.Add(root);
            KeyDown +=(s,e)=>{
                // Suppressing the key press keeps F5 from also reaching the text box.
                if(e.KeyCode==Keys.F5){e.SuppressKeyPress=true;Run();}
            };
            ApplyPalette();
            // Selecting the sample statement lets the first keystroke replace it.
            sql.SelectAll();
            sql.Focus();
        }

        /// <summary>
        /// Being async void, any exception must stay inside; the catch below turns failures into a
        /// status line and a message box.
        /// </summary>
        private async void Run()
        {
            // While a run is in progress the button is disabled, so F5 pressed again returns here
            // instead of starting a second execution.
            if(!execute.Enabled)return;
            try{
                // The text is read once, on the UI thread, so the statement that runs is the one
                // that was classified and confirmed.
                string text=sql.Text;
                bool query=SqlConsoleService.IsQuery(text);
                // Button2 ("No") is the default, so pressing Enter on the warning cancels the
                // change.
                if(!query && MessageBox.Show(this,
                    "Esta instrução pode alterar a base de dados.\r\n\r\n"+
                    "Empresa: "+session.Company.Name+"\r\n"+
                    "Será executada com acesso exclusivo e transação. Em erro será feito rollback.\r\n\r\n"+
                    "Continuar?","Zenvitor | Confirmar alteração SQL",
                    MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)
                    !=DialogResult.Yes)return;
                // Disabled only after confirmation; the finally block re-enables it even when the
                // dialog was declined and the method returned early.
                execute.Enabled=false;
                UseWaitCursor=true;
                status.Text=query?"A executar consulta…":"A executar alteração transacional…";
                // Runs off the UI thread, on the text read above.
                SqlConsoleResult outcome=await System.Threading.Tasks.Task.Run(()=>
                    SqlConsoleService.Execute(session,text));
                result=outcome.Table;
                grid.DataSource=result;
                // Example: a query returning 100 rows of 5 columns in 1.234 s shows "100 linha(s),
                // 5 coluna(s), 1.23 s."; N2 follows the current culture, so the decimal mark may
                // be a comma.
                status.Text=outcome.IsQuery
                    ?outcome.Affected+" linha(s), "+result.Columns.Count+" coluna(s), "+outcome.Elapsed.TotalSeconds.ToString("N2")+" s."
                    :outcome.Affected+" registo(s) afetado(s), "+outcome.Elapsed.TotalSeconds.ToString("N2")+" s. Alteração confirmada.";
            }catch(Exception error){
                status.Text="Falhou; nenhuma alteração transacional foi confirmada.";
                MessageBox.Show(this,error.Message,"Zenvitor | Consola SQL",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
            }finally{
                execute.Enabled=true;
                UseWaitCursor=false;
            }
        }

        private void Export()
        {
            try{
                // Thrown rather than returned so the same message box below reports it.
                if(result==null)throw new InvalidOperationException("Execute primeiro uma consulta com resultados.");
                using (var save=new SaveFileDialog
                {
                    Filter="JSON|*.json",DefaultExt="json",AddExtension=true,OverwritePrompt=false,
                    FileName="consulta_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".json"})
                {
                    if(save.ShowDialog(this)==DialogResult.OK){
                        SqlConsoleService.ExportJson(session,result,save.FileName);
                        status.Text="JSON exportado: "+save.FileName;
                    }
                }
            }catch(Exception error){
                MessageBox.Show(this,error.Message,"Zenvitor | Exportar JSON",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// MainForm.ApplyPalette is called first, then the grid's own colours are set from the same
        /// palette.
        /// </summary>
        private void ApplyPalette()
        {
            ZenvitorThemePalette palette=ZenvitorThemePalette.For(dark);
            MainForm.ApplyPalette(this,palette);
            grid.BackgroundColor=palette.Surface;
            // Without this, WinForms uses the system visual style for column headers and ignores
            // the header colours set below.
            grid.EnableHeadersVisualStyles=false;
            grid.GridColor=palette.Border;
            grid.DefaultCellStyle.BackColor=palette.Surface;
            grid.DefaultCellStyle.ForeColor=palette.Text;
            grid.DefaultCellStyle.SelectionBackColor=palette.Accent;
            // Selected cells always use white text on the accent colour, in both light and dark
            // themes.
            grid.DefaultCellStyle.SelectionForeColor=Color.White;
            grid.ColumnHeadersDefaultCellStyle.BackColor=palette.SurfaceAlternative;
            grid.ColumnHeadersDefaultCellStyle.ForeColor=palette.Text;
        }
    }
}
