/*
 * Exercises the catalogue operations end to end on a copy of a model catalogue inside an empty
 * folder. It adds an entry, rejects a duplicate, edits the entry, rejects a delete made with stale
 * data, and deletes with current data. It then checks that backups were written and that the model
 * and company database files are byte-identical to before. The first failed check throws and stops
 * the run, so the JSON report is written only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Zenvitor.DbUpdater;

namespace Zenvitor.SystemAdmin
{
    internal static class CatalogTests
    {
        internal static void Run(string directory, string catalogModel, string companyDatabase)
        {
            // An empty folder makes the backup count meaningful, and lets File.Copy create the
            // catalogue copy without colliding with an existing file.
            if (!Directory.Exists(directory) || Directory.EnumerateFileSystemEntries(directory).Any()) throw new IOException("Use uma pasta isolada vazia para os testes do catálogo.");
            if (!File.Exists(catalogModel) || !File.Exists(companyDatabase)) throw new FileNotFoundException("Indique o modelo Empresas.mdb e uma base de empresa existentes.");
            var results = new List<string>();
            Action<bool, string> check = (ok, message) => { if (!ok) throw new Exception(message); results.Add(message); };
            // Passes only when the action throws InvalidOperationException. Any other exception
            // type propagates out of Run.
            Action<Action, string> expect = (action, message) => { var rejected = false; try { action(); } catch (InvalidOperationException) { rejected = true; } check(rejected, message); };
            var catalog = Path.Combine(directory, "Empresas.mdb");
            var backup = Path.Combine(directory, "Backup");
            // Both hashes are taken before any catalogue change, so the final check compares
            // against the untouched files.
            var modelHash = DatabaseService.HashFile(catalogModel);
            var companyHash = DatabaseService.HashFile(companyDatabase);
            File.Copy(catalogModel, catalog);
            Directory.CreateDirectory(backup);
            var added = new CatalogEntry { Name = "Empresa de validação", TaxId = "TEST-CATALOG-001", Folder = Path.GetDirectoryName(companyDatabase), DatabaseName = Path.GetFileNameWithoutExtension(companyDatabase) };
            CatalogService.Add(catalog, added, backup);
            check(added.Id > 0 && CatalogService.Read(catalog).Rows.Count == 1, "Adiciona empresa ao catálogo sem login");
            check(CatalogService.Read(catalog).Rows[0]["BaseDadosNome"].ToString() == Path.GetFileNameWithoutExtension(companyDatabase), "Mantém BaseDadosNome sem extensão para o ERP VB6");
            // The copy points at the same folder and database name, so adding it must be refused.
            expect(() => CatalogService.Add(catalog, added.Copy(), backup), "Impede duas entradas para a mesma MDB");
            var original = added.Copy();
            var edited = added.Copy(); edited.Name = "Empresa de validação editada"; edited.TaxId = "TEST-CATALOG-002";
            CatalogService.Update(catalog, original, edited, backup);
            check(CatalogService.Read(catalog).Rows[0]["Empresa"].ToString() == edited.Name, "Edita nome e NIF sem login");
            // original still holds the pre-edit name and tax number, so deleting with it must be
            // refused. This step has to come after the update.
            expect(() => CatalogService.Delete(catalog, original, backup), "Impede eliminação sobre registo entretanto alterado");
            CatalogService.Delete(catalog, edited, backup);
            check(CatalogService.Read(catalog).Rows.Count == 0 && File.Exists(companyDatabase), "Elimina apenas a entrada e preserva a MDB");
            // The three successful changes (add, update, delete) are expected to leave at least
            // three MDB backups.
            check(Directory.EnumerateFiles(backup, "*.mdb").Count() >= 3, "Cria backups verificados antes de alterações do catálogo");
            check(DatabaseService.HashFile(catalogModel) == modelHash && DatabaseService.HashFile(companyDatabase) == companyHash, "Não altera o modelo nem a base de empresa");
            // passed equals the number of checks recorded, which is 8 whenever the report is
            // reached.
            File.WriteAllText(Path.Combine(directory, "catalog-tests.json"), new JavaScriptSerializer().Serialize(new { passed = results.Count, results, machine = Environment.MachineName }));
        }
    }
}
