/*
 * Loads business templates for a new company from JSON files in Templates\Inicializacao. Load
 * first copies any installed JSON file missing from the editable folder under the application
 * root, without overwriting, and then reads that folder. It falls back to the installed folder
 * next to the executable only when the editable folder yields no templates, and throws when both
 * are empty. Each file is deserialized with JavaScriptSerializer and validated, and one bad file
 * aborts the whole load with its file name in the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Zenvitor.SystemAdmin
{
    sealed class TemplateArticleType
    {
        public string Name { get; set; }
        public string SaftProductType { get; set; }
    }

    sealed class TemplateFamily
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ArticleType { get; set; }
    }

    sealed class BusinessTemplate
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<TemplateArticleType> ArticleTypes { get; set; }
        public List<TemplateFamily> Families { get; set; }

        /// <summary>
        /// Set from the file path only after validation passes.
        /// </summary>
        internal string SourcePath { get; set; }

        /// <summary>
        /// Returns Name, so displaying a template shows its name.
        /// </summary>
        public override string ToString() { return Name; }
    }

    static class BusinessTemplateService
    {
        static readonly string FolderName = Path.Combine("Templates", "Inicializacao");

        internal static string EditableDirectory(string appRoot)
        {
            return Path.Combine(appRoot, FolderName);
        }

        static string InstalledDirectory
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FolderName); }
        }

        /// <summary>
        /// The result is sorted by Name, ignoring case, under the current culture, whichever folder
        /// it came from.
        /// </summary>
        internal static List<BusinessTemplate> Load(string appRoot)
        {
            string editable = EditableDirectory(appRoot);
            EnsureEditableTemplates(editable);
            List<BusinessTemplate> templates = LoadDirectory(editable);
            if (templates.Count == 0) templates = LoadDirectory(InstalledDirectory);
            if (templates.Count == 0)
                throw new InvalidOperationException("Não foram encontrados templates de inicialização. Reinstale o Zenvitor Administrador.");
            return templates.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Creates the editable folder and copies only the top-level JSON files it lacks, so edited
        /// copies survive later loads.
        /// </summary>
        static void EnsureEditableTemplates(string editable)
        {
            Directory.CreateDirectory(editable);
            if (!Directory.Exists(InstalledDirectory)) return;
            foreach (string source in Directory.EnumerateFiles(InstalledDirectory, "*.json",
                SearchOption.TopDirectoryOnly))
            {
                string target = Path.Combine(editable, Path.GetFileName(source));
                if (!File.Exists(target)) File.Copy(source, target, false);
            }
        }

        /// <summary>
        /// A missing folder gives an empty list, which lets Load fall back. Files are read in
        /// ordinal, case-insensitive name order, and any deserialization or validation failure is
        /// rethrown with the file name.
        /// </summary>
        static List<BusinessTemplate> LoadDirectory(string directory)
        {
            var result = new List<BusinessTemplate>();
            if (!Directory.Exists(directory)) return result;
            foreach (string path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var item = new JavaScriptSerializer().Deserialize<BusinessTemplate>(File.ReadAllText(path));
                    Validate(item, path);
                    item.SourcePath = path;
                    result.Add(item);
                }
                catch (Exception clientFailure)
                {
                    throw new InvalidOperationException(
                        "Template inválido: " + Path.GetFileName(path) + ". " + clientFailure.Message, clientFailure);
                }
            }
            return result;
        }

        static void Validate(BusinessTemplate item, string path)
        {
            if (item == null || String.IsNullOrWhiteSpace(item.Key) || String.IsNullOrWhiteSpace(item.Name))
                throw new InvalidOperationException("Indique Key e Name.");
            if (item.ArticleTypes == null || item.ArticleTypes.Count == 0 ||
                item.Families == null || item.Families.Count == 0)
                throw new InvalidOperationException("Indique pelo menos um tipo de artigo e uma família.");
            if (item.ArticleTypes.Any(x => x == null || String.IsNullOrWhiteSpace(x.Name) ||
                !new[] { "P", "S", "O", "E", "I" }.Contains((x.SaftProductType ?? "").Trim(), StringComparer.OrdinalIgnoreCase)))
                throw new InvalidOperationException("SAFTProductType deve ser P, S, O, E ou I.");
            if (item.ArticleTypes.Select(x => x.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != item.ArticleTypes.Count)
                throw new InvalidOperationException("Existem tipos de artigo repetidos.");
            if (item.Families.Any(x => x == null || String.IsNullOrWhiteSpace(x.Name) || String.IsNullOrWhiteSpace(x.ArticleType)))
                throw new InvalidOperationException("Cada família precisa de Name e ArticleType.");
            if (item.Families.Select(x => x.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != item.Families.Count)
                throw new InvalidOperationException("Existem famílias repetidas.");
            var allowed = new HashSet<string>(item.ArticleTypes.Select(x => x.Name.Trim()), StringComparer.OrdinalIgnoreCase);
            if (item.Families.Any(x => !allowed.Contains(x.ArticleType.Trim())))
                throw new InvalidOperationException("A família deve referir um ArticleType existente.");
            if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Extensão inválida.");
        }
    }
}
