/*
 * Example: the ERP's session context handed to the COM module launcher, which opens its document
 * editor on a company database copied from the shipped model (Modelos/Inicializacao beside the
 * program), with one warehouse, customer and priced article added as the ERP would have them. A
 * timer closes the editor after it appears, so the run ends by itself; it prints what the editor
 * loaded and the action it returned (0 = closed, nothing saved), and exits with 1 when the editor
 * listed nothing or lost a quantity typed into a line before moving to another cell.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.Interop;
using Zenvitor.Interop.Contracts;

internal static class Example
{
    [STAThread]
    private static int Main()
    {
        string database = Path.Combine(Path.GetTempPath(), "zenvitor-exemplo-" + Guid.NewGuid().ToString("N") + ".mdb");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modelos", "Inicializacao", "zenvitordb_nova_empresa.mdb"), database);
        var context = new ZenvitorSessionContext { EmpresaId = 1, EmpresaNome = "Empresa exemplo", UtilizadorId = 1, UtilizadorNome = "ADMIN", Theme = "dark", ConnectionString = "Data Source=" + database };
        using (var connection = new OleDbConnection(context.ConnectionString))
        {
            connection.Open();
            foreach (string sql in new[] {
                "INSERT INTO Armazens (ID, Empresa, Armazem, NivelAutorizacao) VALUES (1, 'Empresa exemplo', 'Central', 0)",
                "INSERT INTO Clientes (Nome, NIF, M_Telefone) VALUES ('Cliente exemplo', '5000000001', '923000000')",
                "INSERT INTO PRODUTOS (CODIGO, NOME, IMPOSTO_ID, MOVIMENTA_STOCK) VALUES ('A001', 'Artigo exemplo', 1, True)",
                "INSERT INTO PRODUTOS_PRECOS (P_CODIGO, SUB_UNIDADE_ID, PVP) VALUES ('A001', 1, 1500)" })
                using (var command = new OleDbCommand(sql, connection)) command.ExecuteNonQuery();
        }
        var launcher = new ModuleLauncher();
        Console.WriteLine(launcher.GetVersion() + " ping=" + launcher.Ping());
        launcher.SetUserInterfaceTheme(context.Theme);
        int lists = 0;
        bool edited = false;
        var timer = new Timer { Interval = 1500 };
        timer.Tick += delegate
        {
            // The last open form is the topmost: the editor, or a message box in front of it.
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault();
            if (form == null) return;
            Console.WriteLine("Aberto: " + form.Text);
            foreach (ComboBox combo in Controls(form).OfType<ComboBox>().Where(c => c.Items.Count > 0))
            {
                lists++;
                Console.WriteLine("  lista: " + string.Join(", ", combo.Items.Cast<object>().Select(combo.GetItemText)));
            }
            // Two manual lines; the quantity typed in the second is kept when the user moves on to
            // another cell, which ends the edit while the grid changes its current cell.
            DataGridView grid = Controls(form).OfType<DataGridView>().FirstOrDefault();
            if (grid != null)
            {
                Button addLine = Controls(form).OfType<Button>().First(b => b.Text == "+ Linha manual");
                addLine.PerformClick();
                addLine.PerformClick();
                grid.CurrentCell = grid.Rows[1].Cells[2];
                grid.BeginEdit(true);
                grid.EditingControl.Text = "3";
                grid.CurrentCell = grid.Rows[0].Cells[3];
                edited = Convert.ToDecimal(grid.Rows[1].Cells[2].Value) == 3;
                Console.WriteLine("  linha editada: quantidade " + grid.Rows[1].Cells[2].Value);
            }
            form.Close();
        };
        timer.Start();
        int action = launcher.ShowDocumentEditor(context.EmpresaNome, context.ConnectionString, context.UtilizadorId, 3, 1, DateTime.Today.ToString("yyyy-MM-dd"));
        timer.Stop();
        Console.WriteLine("Editor de documentos fechado; ação=" + action + ", documento=" + launcher.GetDocumentEditorSavedDocumentId() + ", tema=" + launcher.GetUserInterfaceTheme());
        File.Delete(database);
        return lists > 0 && edited ? 0 : 1;
    }

    private static System.Collections.Generic.IEnumerable<Control> Controls(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control grandchild in Controls(child)) yield return grandchild;
        }
    }
}
