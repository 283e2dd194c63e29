using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Zenvitor.DbUpdater;

namespace Zenvitor.SystemAdmin {
    internal static class CatalogTests {
        internal static void Run(string directory, string catalogModel, string companyDatabase) {
            // The folder must exist and be empty so the copied catalog and backups cannot mix with
            // earlier files.
            if(!Directory.Exists(directory) || Directory.EnumerateFileSystemEntries(directory).Any()) throw new IOException("Use uma pasta isolada vazia para os testes do catálogo.");
            if(!File.Exists(catalogModel) || !File.Exists(companyDatabase)) throw new FileNotFoundException("Indique o modelo Empresas.mdb e uma base de empresa existentes.");
            var results=new List<string>();
            // Any failed check throws at once, so the report is written only when every check
            // passed and Passed always equals the number of checks.
            Action<bool,string> check=delegate(bool ok,string message){if(!ok) throw new Exception(message); results.Add(message);};
            // Only InvalidOperationException counts as a refusal; any other exception escapes and
            // ends the run.
            Action<Action,string> expectRejected=delegate(Action action,string message){bool rejected=false;try{action();}catch(InvalidOperationException){rejected=true;}check(rejected,message);};
            string catalog=Path.Combine(directory,"Empresas.mdb"),backup=Path.Combine(directory,"Backup");
            // Hashes are taken before any change so the final check can prove neither source file
            // was modified.
            string catalogHashBefore=DatabaseService.HashFile(catalogModel),companyHashBefore=DatabaseService.HashFile(companyDatabase);
            File.Copy(catalogModel,catalog);Directory.CreateDirectory(backup);
            var added=new CatalogEntry{Name="Empresa de validação",TaxId="TEST-CATALOG-001",Folder=Path.GetDirectoryName(companyDatabase),DatabaseName=Path.GetFileNameWithoutExtension(companyDatabase)};
            CatalogService.Add(catalog,added,backup);
            check(added.Id>0&&CatalogService.Read(catalog).Rows.Count==1,"Adiciona empresa ao catálogo sem login");
            check(CatalogService.Read(catalog).Rows[0]["BaseDadosNome"].ToString()==Path.GetFileNameWithoutExtension(companyDatabase),"Mantém BaseDadosNome sem extensão para o ERP VB6");
            expectRejected(delegate(){CatalogService.Add(catalog,added.Copy(),backup);},"Impede duas entradas para a mesma MDB");
            var original=added.Copy();var edited=added.Copy();edited.Name="Empresa de validação editada";edited.TaxId="TEST-CATALOG-002";
            CatalogService.Update(catalog,original,edited,backup);
            check(CatalogService.Read(catalog).Rows[0]["Empresa"].ToString()==edited.Name,"Edita nome e NIF sem login");
            // The stale-delete check passes original, whose name and tax id predate the update, so
            // only an entry still matching the stored values may be removed.
            expectRejected(delegate(){CatalogService.Delete(catalog,original,backup);},"Impede eliminação sobre registo entretanto alterado");
            CatalogService.Delete(catalog,edited,backup);
            check(CatalogService.Read(catalog).Rows.Count==0&&File.Exists(companyDatabase),"Elimina apenas a entrada e preserva a MDB");
            // Add, update and delete each run once above, so at least three backup copies are
            // expected; the rejected calls may or may not add more.
            check(Directory.EnumerateFiles(backup,"*.mdb").Count()>=3,"Cria backups verificados antes de alterações do catálogo");
            check(DatabaseService.HashFile(catalogModel)==catalogHashBefore&&DatabaseService.HashFile(companyDatabase)==companyHashBefore,"Não altera o modelo nem a base de empresa");
            File.WriteAllText(Path.Combine(directory,"catalog-tests.json"),new JavaScriptSerializer().Serialize(new{Passed=results.Count,Checks=results,ComputerName=Environment.MachineName}));
        }
    }
}
