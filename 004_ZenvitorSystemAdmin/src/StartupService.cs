/*
 * Finds or creates the company catalogue database. A catalogue that CompanyBootstrap.CatalogPath
 * accepts is returned unchanged. Otherwise the target is the configured rooted .mdb path, or
 * DB\Empresas.mdb under the application root. If that file is absent, an empty template is copied
 * to a staging file, hash-checked, re-validated as empty and moved into place. StartupCatalog
 * reports the chosen path and whether it was created.
 */
using System;
using System.Data.OleDb;
using System.IO;

namespace Zenvitor.SystemAdmin
{
    internal sealed class StartupCatalog
    {
        internal string Path;
        internal bool Created;
    }

    internal static class StartupService
    {
        internal static StartupCatalog EnsureCatalog(string configured, string appRoot)
        {
            // An InvalidOperationException from CatalogPath means no usable catalogue was found,
            // so control falls through to creation; other exceptions propagate.
            try
            {
                return new StartupCatalog { Path = CompanyBootstrap.CatalogPath(configured), Created = false };
            }
            catch (InvalidOperationException)
            {
            }

            // Example: configured "D:\Dados\cat.mdb" is used as given, while "cat.mdb", null or a
            // rooted ".accdb" falls back to appRoot\DB\Empresas.mdb.
            string target = Path.IsPathRooted(configured ?? "") && string.Equals(Path.GetExtension(configured), ".mdb", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFullPath(configured)
                : Path.Combine(Path.GetFullPath(appRoot), "DB", "Empresas.mdb");
            if (File.Exists(target)) return new StartupCatalog { Path = target, Created = false };

            string template = ResolveTemplate(appRoot);
            ValidateEmptyCatalog(template);
            string folder = Path.GetDirectoryName(target);
            Directory.CreateDirectory(folder);
            AdminService.SpaceFor(folder, new FileInfo(template).Length);

            // The target name only appears after the copy, hash and emptiness checks pass; if any
            // of them fails, the uniquely named staging copy is left beside the target and named
            // in the message.
            string staging = target + ".inicializacao-" + Guid.NewGuid().ToString("N") + ".mdb";
            File.Copy(template, staging, false);
            if (!string.Equals(Zenvitor.DbUpdater.DatabaseService.HashFile(template), Zenvitor.DbUpdater.DatabaseService.HashFile(staging), StringComparison.OrdinalIgnoreCase))
                throw new IOException("O catálogo inicial não passou na verificação SHA-256. Cópia preservada: " + staging);
            ValidateEmptyCatalog(staging);
            // Checked again just before the move so that a catalogue created in the meantime is
            // not replaced; the staging copy is kept for inspection.
            if (File.Exists(target))
                throw new IOException("O catálogo foi criado por outro processo. A cópia de preparação foi preservada: " + staging);
            File.Move(staging, target);
            AdminService.Audit(null, "catalogo-inicial-criado", target);
            return new StartupCatalog { Path = target, Created = true };
        }

        private static string ResolveTemplate(string appRoot)
        {
            string[] candidates =
            {
                Path.Combine(Path.GetFullPath(appRoot), "DB", "Modelos", "Inicializacao", "Empresas.mdb"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB", "Modelos", "Inicializacao", "Empresas.mdb")
            };
            foreach (string candidate in candidates) if (File.Exists(candidate)) return candidate;
            throw new FileNotFoundException("O pacote não contém o modelo vazio Empresas.mdb. Reinstale o Administrador com o setup completo.");
        }

        private static void ValidateEmptyCatalog(string path)
        {
            using (OleDbConnection connection = AdminService.Open(path, "", false))
            using (OleDbCommand command = new OleDbCommand("SELECT COUNT(*) FROM Empresas", connection))
                if (Convert.ToInt32(command.ExecuteScalar()) != 0)
                    throw new InvalidOperationException("O modelo Empresas.mdb contém empresas e não pode iniciar um catálogo novo.");
        }
    }
}
