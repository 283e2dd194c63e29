/*
 * Starts the administrator: reads the settings, opens MainForm on the catalog and runs its startup.
 * --configure-jet sets MaxLocksPerFile and exits (MainForm relaunches itself with it);
 * --review-database --database P [--company-id N] opens the comparison asked for by the ERP;
 * --self-test [folder] runs every self-test in a new scratch folder and exits non-zero on a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Zenvitor.DbUpdater;

namespace Zenvitor.SystemAdmin
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (Array.IndexOf(args, "--configure-jet") >= 0)
            {
                try { DatabaseService.EnsureJetMaxLocksPerFile(200000); return 0; }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (Array.IndexOf(args, "--self-test") >= 0) return SelfTest(args);
            AppConfiguration configuration = AppConfiguration.Read();
            DatabaseReviewRequest review = DatabaseReviewRequest.Parse(args);
            string model = DatabaseService.DefaultModel(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB"));
            using (MainForm form = new MainForm(configuration.AppRoot, model, configuration.Companies, Array.IndexOf(args, "--dark") >= 0))
            {
                form.Shown += async delegate { await form.InitializeStartupAsync(false, review); };
                Application.Run(form);
            }
            return 0;
        }

        /// <summary>
        /// Each test gets its own new folder under the scratch folder. Tests that need the approved
        /// company model are reported as not run when the installed model is not that one.
        /// </summary>
        private static int SelfTest(string[] args)
        {
            int index = Array.IndexOf(args, "--self-test");
            string scratch = index + 1 < args.Length ? Path.GetFullPath(args[index + 1]) : Path.Combine(Path.GetTempPath(), "zenvitor-admin-tests-" + Guid.NewGuid().ToString("N"));
            string models = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB", "Modelos", "Inicializacao");
            string catalogModel = Path.Combine(models, "Empresas.mdb"), companyModel = Path.Combine(models, "zenvitordb_nova_empresa.mdb");
            bool approved = DatabaseService.ApprovedModel(companyModel);
            Func<string, string> fresh = name => { string d = Path.Combine(scratch, name); Directory.CreateDirectory(d); return d; };
            var tests = new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("SelfTests", () => SelfTests.Run(fresh("self"), catalogModel, companyModel)),
                new KeyValuePair<string, Action>("AdminWorkflowTests", () => AdminWorkflowTests.Run(Path.Combine(scratch, "workflow"))),
                new KeyValuePair<string, Action>("NavigatorUpdateTests", () => NavigatorUpdateTests.Run(Path.Combine(scratch, "navigator"), null)),
                new KeyValuePair<string, Action>("UserManagementTests", () => UserManagementTests.Run(fresh("users"), companyModel)),
                new KeyValuePair<string, Action>("CatalogTests", () => CatalogTests.Run(fresh("catalog"), catalogModel, companyModel)),
                new KeyValuePair<string, Action>("PermissionTests", () => PermissionTests.Run(fresh("permissions"), CompanyFromModel(companyModel, fresh("permissions-company")))),
                new KeyValuePair<string, Action>("Saft.Tests", () => Saft.Tests.Run(fresh("saft"))),
            };
            if (approved)
            {
                tests.Add(new KeyValuePair<string, Action>("BootstrapTests", () => BootstrapTests.Run(fresh("bootstrap"), companyModel, catalogModel)));
                tests.Add(new KeyValuePair<string, Action>("LicensePackageTests", () => LicensePackageTests.Run(Path.Combine(scratch, "licenses"), companyModel, catalogModel)));
                tests.Add(new KeyValuePair<string, Action>("Saft.AccessTests", () => Saft.AccessTests.Run(fresh("saft-access"), companyModel)));
            }
            else Console.WriteLine("NÃO EXECUTADOS BootstrapTests, LicensePackageTests, Saft.AccessTests: o modelo instalado não é o modelo aprovado.");
            foreach (var test in tests)
            {
                try { test.Value(); Console.WriteLine("OK    " + test.Key); }
                catch (Exception ex) { Console.WriteLine("FALHA " + test.Key + ": " + ex); return 1; }
            }
            Console.WriteLine(tests.Count + " passed, 0 failed");
            return 0;
        }

        /// <summary>
        /// A company database made from the model, holding its first administrator (ID 1, profile
        /// -2) as every company in use does; PermissionTests reads its users.
        /// </summary>
        private static string CompanyFromModel(string model, string directory)
        {
            string path = Path.Combine(directory, "empresa.mdb");
            File.Copy(model, path, false);
            using (var connection = AdminService.Open(path, "", true))
            using (var insert = new System.Data.OleDb.OleDbCommand("INSERT INTO UTILIZADOR (ID,NOME,LOGIN_NOME,LOGIN_PASS,LOGIN_TIPO,NIVEL_ID,OPTACESSO,PERFIL,SUBUNIDADE_ID) VALUES (1,'Administrador','ADMIN',?,0,3,2,-2,1)", connection))
            {
                insert.Parameters.AddWithValue("hash", AdminService.LegacyHash(Guid.NewGuid().ToString("N")));
                insert.ExecuteNonQuery();
            }
            return path;
        }
    }
}
