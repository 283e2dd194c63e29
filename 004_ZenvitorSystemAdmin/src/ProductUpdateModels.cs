/*
 * Models for checking product updates. ProductCatalog and ProductPackage hold a published package
 * list. InstalledProduct pairs a locally found product with its matching package. It also turns
 * the installed and published versions into a status text, using the ProductUpdates helpers to
 * read file versions and parse versions.
 */
using System.Collections.Generic;

namespace Zenvitor.SystemAdmin
{
    sealed class ProductPackage
    {
        public string slug { get; set; }
        public string version { get; set; }
        public string filename { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string channel { get; set; }
        public string notes { get; set; }
    }
    sealed class ProductCatalog
    {
        public int schema { get; set; }
        public List<ProductPackage> packages { get; set; }
    }
    sealed class InstalledProduct
    {
        public string Slug { get; set; }
        public string Name { get; set; }
        public string Directory { get; set; }
        public string Executable { get; set; }
        public string RegisteredVersion { get; set; }
        public string Components { get; set; }
        public string IncludedIn { get; set; }
        public string Conflict { get; set; }
        public ProductPackage Package { get; set; }

        internal string VersionText
        {
            get
            {
                if (Slug == "zenvitor-pos-suite")
                    return RegisteredVersion;

                // The executable's file version is preferred, and the registered version is used
                // only when no file version is returned.
                string fileVersion = ProductUpdates.FileVersion(Executable) ?? RegisteredVersion;

                if (Slug == "zenvitor-erp-web-sync")
                {
                    // For this product, the lower of the main and sync tray versions is reported,
                    // so an older sync component still shows an update as pending.
                    string syncVersion = ProductUpdates.FileVersion(System.IO.Path.Combine(Directory, "Sync", "Zenvitor.SyncAgent.Tray.exe"));
                    var syncParsed = ProductUpdates.ParseVersion(Slug, syncVersion);
                    if (syncParsed != null && syncParsed < ProductUpdates.ParseVersion(Slug, fileVersion))
                        return syncVersion;
                }
                return fileVersion;
            }
        }
        /// <summary>
        /// The checks run in order and the first match wins, so a pending Conflict is reported only
        /// after the version comparison shows that the package is newer.
        /// </summary>
        internal string Availability(bool allowPreview)
        {
            if (IncludedIn != null)
                return "Incluído em " + IncludedIn;

            if (Package == null)
                return "Sem instalador publicado";
            // VersionText is recomputed on each access, which reads the executable files again.
            if (Executable == null || ProductUpdates.ParseVersion(Slug, VersionText) == null)
                return "Instalação ou versão por confirmar";
            if (ProductUpdates.ParseVersion(Slug, VersionText) >= ProductUpdates.ParseVersion(Slug, Package.version))
                return "Atualizado";
            if (Conflict != null)
                return Conflict;
            if (Slug == "zenvitor-erp-update" && ProductUpdates.ErpWouldReplaceNewerAdmin(this))
                return "O pacote ERP contém um Administrador anterior";
            // Packages on the "homologacao" channel get a distinct label unless allowPreview is
            // set.
            return allowPreview || Package.channel != "homologacao" ? "Disponível" : "Disponível em homologação";
        }
    }
}
