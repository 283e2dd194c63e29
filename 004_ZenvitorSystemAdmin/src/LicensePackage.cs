/*
 * Downloads a set of authorised licences into a private temporary folder, parses and checks each
 * one, and records per-licence errors instead of failing the whole batch. The resulting package is
 * then validated as a selection and saved; after saving, the caller is told the kept IDs. Any
 * failure during saving removes the files already saved. Disposing the package deletes its
 * temporary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Zenvitor.Licensing;
namespace Zenvitor.SystemAdmin
{
    internal sealed class LicensePackageEntry
    {
        internal string Id;
        internal string Path;
        internal string Error;
        internal BootstrapLicense License;
        internal bool Selected;
        /// <summary>
        /// An entry counts as valid only if it parsed and no error was recorded.
        /// </summary>
        internal bool Valid{get{return License!=null&&string.IsNullOrEmpty(Error);}}
    }

    internal sealed class LicensePackage:IDisposable
    {
        internal readonly List<LicensePackageEntry> Entries=new List<LicensePackageEntry>();
        /// <summary>
        /// A new GUID per package keeps each package's folder separate.
        /// </summary>
        internal readonly string DirectoryPath=Path.Combine(Path.GetTempPath(),"Zenvitor-licencas-"+Guid.NewGuid().ToString("N"));
        public void Dispose()
        {
            foreach(LicensePackageEntry e in Entries)if(e.Path!=null)
                try{File.Delete(e.Path);}
                catch(IOException){}catch(UnauthorizedAccessException){}
            // The non-recursive delete leaves the folder if anything else remains in it, and that
            // error is ignored.
            try{Directory.Delete(DirectoryPath,false);}
            catch(IOException){}catch(UnauthorizedAccessException){}
        }
    }

    internal static class LicensePackageService
    {
        internal static LicensePackage Load(IEnumerable<string> authorizedIds,string taxId,Func<string,string> download,IProgress<string> progress=null)
        {
            // A null list becomes empty, IDs are trimmed, blanks are dropped and exact duplicates
            // removed; for example " A1", "A1", null, "a1" gives "A1" and "a1".
            List<string> ids=(authorizedIds??Enumerable.Empty<string>()).Select(id=>(id??"").Trim())
                .Where(id=>id.Length>0).Distinct(StringComparer.Ordinal).ToList();
            if(ids.Count==0)throw new InvalidOperationException("O pedido não contém licenças autorizadas.");
            var package=new LicensePackage();
            Directory.CreateDirectory(package.DirectoryPath);
            // Header hashes are compared ignoring case to catch the same licence arriving under
            // two IDs.
            HashSet<string> hashes=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach(string id in ids)
                {
                    // The count is reported before the entry is added; for the second of three IDs
                    // this reads 2 of 3.
                    if(progress!=null)progress.Report("A obter o pacote de licenças: "+(package.Entries.Count+1)+" de "+ids.Count+"…");
                    var entry=new LicensePackageEntry{Id=id,
                        Path=System.IO.Path.Combine(package.DirectoryPath,Guid.NewGuid().ToString("N")+".lic")};
                    package.Entries.Add(entry);
                    try
                    {
                        string payload=download(id);
                        // Payloads that are blank or over 1 MiB of UTF-8 bytes are rejected before
                        // anything is written.
                        if(string.IsNullOrWhiteSpace(payload)||Encoding.UTF8.GetByteCount(payload)>1048576)
                            throw new InvalidOperationException("Conteúdo de licença vazio ou demasiado grande.");
                        File.WriteAllText(entry.Path,payload,new UTF8Encoding(false));
                        BootstrapLicense item=CompanyBootstrap.License(entry.Path);
                        // The company check applies only when an expected tax ID is given, and
                        // both sides are normalised first.
                        if(!string.IsNullOrWhiteSpace(taxId)&&LicensePairingService.NormalizeTaxId(taxId)!=
                            LicensePairingService.NormalizeTaxId(item.TaxId))throw new InvalidOperationException("A licença pertence a outra empresa (NIF "+item.TaxId+").");
                        if(!hashes.Add(Convert.ToString(item.Header.Rows[0]["hash"])))
                            throw new InvalidOperationException("Licença repetida no pacote.");
                        entry.License=item;entry.Selected=true;
                    }
                    catch(Exception e) when(e is InvalidOperationException||e is IOException||e is UnauthorizedAccessException||
                        e is FormatException||e is OverflowException)
                    {
                        entry.Error=e.Message;entry.Selected=false;File.Delete(entry.Path);
                    }
                }
                return package;
            }
            catch{package.Dispose();throw;}
        }

        internal static List<LicensePackageEntry> Selection(LicensePackage package)
        {
            var selected=package.Entries.Where(e=>e.Selected).ToList();
            if(selected.Count==0)throw new InvalidOperationException("Selecione pelo menos uma licença válida.");
            if(selected.Any(e=>!e.Valid))throw new InvalidOperationException("Uma licença selecionada não passou na validação.");
            // Exactly one normalised tax ID may remain; two valid licences from different
            // companies are refused.
            if(selected.Select(e=>LicensePairingService.NormalizeTaxId(e.License.TaxId)).Distinct(StringComparer.Ordinal).Count()!=1)
                throw new InvalidOperationException("Selecione licenças de uma única empresa para continuar a implementação.");
            return selected;
        }
        internal static List<string> SaveSelection(LicensePackage package,string expectedTaxId,Action<IList<string>> complete)
        {
            var selected=Selection(package);
            var saved=new List<string>();
            try
            {
                foreach(LicensePackageEntry entry in selected)
                {
                    // Each file is hashed again and compared with the hash recorded when it was
                    // parsed, to detect a change since loading.
                    if(Zenvitor.DbUpdater.DatabaseService.HashFile(entry.Path)!=entry.License.FileHash)
                        throw new InvalidOperationException("O pacote mudou. Obtenha as licenças novamente.");
                    saved.Add(LicensePairingService.SaveVerifiedLicense(File.ReadAllText(entry.Path),expectedTaxId,entry.Id));
                }
                complete(selected.Select(e=>e.Id).ToList());
                return saved;
            }
            catch
            {
                foreach(string file in saved)
                    try{File.Delete(file);}catch(IOException){}catch(UnauthorizedAccessException){}
                throw;
            }
        }
    }
}
