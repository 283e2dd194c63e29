/*
 * Example: the ERP's session context handed to the COM module launcher, which opens its user
 * directory as the ERP does. The dialog is closed by a timer after it appears, so the run ends by
 * itself; it prints the action the directory returned (0 = closed).
 */
using System;
using System.Windows.Forms;
using Zenvitor.Interop;
using Zenvitor.Interop.Contracts;

internal static class Example
{
    [STAThread]
    private static void Main()
    {
        var context = new ZenvitorSessionContext { EmpresaId = 1, EmpresaNome = "Empresa exemplo", UtilizadorId = 1, UtilizadorNome = "ADMIN", Theme = "dark" };
        var launcher = new ModuleLauncher();
        Console.WriteLine(launcher.GetVersion() + " ping=" + launcher.Ping());
        launcher.SetUserInterfaceTheme(context.Theme);
        // id|name|login|profile id|profile|level|blocked|POS|e-mail|phone|warehouse|can change access
        string users = "1|Administrador|ADMIN|-2|Administrador|3|0|1|admin@example.invalid||1|0\n2|Operador de caixa|CAIXA1|5|Caixa|1|0|1|||1|1";
        var timer = new Timer { Interval = 1500 };
        timer.Tick += delegate { timer.Stop(); foreach (Form form in Application.OpenForms) { Console.WriteLine("Aberto: " + form.Text); form.Close(); break; } };
        timer.Start();
        int action = launcher.ShowUserDirectory(context.EmpresaNome, users, true, true, true);
        Console.WriteLine("Diretório de utilizadores fechado; ação=" + action + ", utilizador=" + launcher.GetUserDirectorySelectedUserId() + ", tema=" + launcher.GetUserInterfaceTheme());
    }
}
