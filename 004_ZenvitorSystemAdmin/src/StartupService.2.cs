using System;
using System.Data.OleDb;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QRCoder;
using Zenvitor.DbUpdater;
using Zenvitor.Interop;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// Creates or locates the company catalog; an existing catalog is never overwritten, and a new
    /// one comes only from the empty template.
    /// </summary>
    internal static class StartupService
    {
        internal static StartupCatalog EnsureCatalog(string configured, string appRoot)
        {
            // If CompanyBootstrap can resolve the configured catalog, it is used as-is; an
            // InvalidOperationException falls through to creation.
            try
            {
                return new StartupCatalog { Path = CompanyBootstrap.CatalogPath(configured), Created = false };
            }
            catch (InvalidOperationException) { }
            // Only a rooted path ending in .mdb is taken from configuration; anything else,
            // including null, falls back to DB\Empresas.mdb under appRoot.
            string catalog = Path.IsPathRooted(configured ?? "") && String.Equals(Path.GetExtension(configured), ".mdb", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFullPath(configured)
                : Path.Combine(Path.GetFullPath(appRoot), "DB", "Empresas.mdb");
            if (File.Exists(catalog)) return new StartupCatalog { Path = catalog, Created = false };
            string template = ResolveTemplate(appRoot);
            // The template is checked before copying so a populated template never becomes a
            // catalog.
            ValidateEmptyCatalog(template);
            string directory = Path.GetDirectoryName(catalog);
            Directory.CreateDirectory(directory);
            AdminService.SpaceFor(directory, new FileInfo(template).Length);
            // The copy goes to a uniquely named sibling file, so the final catalog only appears
            // after the hash and content checks pass.
            string temporary = catalog + ".inicializacao-" + Guid.NewGuid().ToString("N") + ".mdb";
            File.Copy(template, temporary, false);
            // A hash mismatch keeps the temporary copy on disk for inspection rather than deleting
            // it.
            if (!String.Equals(DatabaseService.HashFile(template), DatabaseService.HashFile(temporary), StringComparison.OrdinalIgnoreCase))
                throw new IOException("O catálogo inicial não passou na verificação SHA-256. Cópia preservada: " + temporary);
            ValidateEmptyCatalog(temporary);
            // Rechecked just before the move because another process may have created the catalog
            // while the copy was verified; File.Move would also fail on an existing target.
            if (File.Exists(catalog)) throw new IOException("O catálogo foi criado por outro processo. A cópia de preparação foi preservada: " + temporary);
            File.Move(temporary, catalog);
            AdminService.Audit(null, "catalogo-inicial-criado", catalog);
            return new StartupCatalog { Path = catalog, Created = true };
        }

        /// <summary>
        /// The appRoot location wins over the assembly base directory when both hold a template.
        /// </summary>
        private static string ResolveTemplate(string appRoot)
        {
            string[] candidates = {
                Path.Combine(Path.GetFullPath(appRoot), "DB", "Modelos", "Inicializacao", "Empresas.mdb"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB", "Modelos", "Inicializacao", "Empresas.mdb")
            };
            foreach (string candidate in candidates) if (File.Exists(candidate)) return candidate;
            throw new FileNotFoundException("O pacote não contém o modelo vazio Empresas.mdb. Reinstale o Administrador com o setup completo.");
        }

        /// <summary>
        /// Throws unless the Empresas table has zero rows.
        /// </summary>
        private static void ValidateEmptyCatalog(string path)
        {
            using (OleDbConnection connection = AdminService.Open(path, "", false))
            using (OleDbCommand command = new OleDbCommand("SELECT COUNT(*) FROM Empresas", connection))
                if (Convert.ToInt32(command.ExecuteScalar()) != 0)
                    throw new InvalidOperationException("O modelo Empresas.mdb contém empresas e não pode iniciar um catálogo novo.");
        }
    }
}
