/*
 * Finds installed Zenvitor products, compares them with a published catalog and installs newer
 * versions. Detect builds the product list from the Windows uninstall registry and from
 * executables under the ERP folder, while FetchAsync and ParseCatalog turn the remote updates.json
 * into validated packages keyed by slug. DownloadAsync stores each installer in a per-user cache,
 * but only after OpenVerified has checked its size, header and SHA-256. StartBatch writes a plan
 * and launches a copy of the running program. Through InstallBatchFromFile and ExecuteBatch, that
 * copy waits for the launching process to exit, runs each installer elevated and re-detects the
 * folder to confirm the new version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Zenvitor.SystemAdmin
{
    static class ProductUpdates
    {
 /// <summary>
 /// Slugs key Definitions, catalog entries and InstalledProduct.Slug; ParseCatalog skips any
 /// catalog package whose slug is not one of these.
 /// </summary>
 internal const string Erp = "zenvitor-erp-update";
 internal const string Suite = "zenvitor-pos-suite";
 internal const string Gourmet = "zenvitor-pos-gourmet";
 internal const string Mini = "zenvitor-pos-mini";
 internal const string Pharmacy = "zenvitor-pos-farmacia";
 internal const string Admin = "zenvitor-administrador";
 internal const string Sync = "zenvitor-erp-web-sync";
 /// <summary>
 /// Read from the configuration on every access and joined by plain concatenation, giving BaseUrl +
 /// "updates.json" for the catalog and BaseUrl + slug + "/" + filename for installers.
 /// </summary>
 private static string BaseUrl => AppConfiguration.Read().ProductUpdates;
 /// <summary>
 /// Relative to an install folder; KdsExe sits one subfolder deep, and inside a Suite the Mini
 /// executable is looked up under a "POS Mini" subfolder.
 /// </summary>
 private const string AdminExe = "Zenvitor.SystemAdmin.exe";
 private const string KdsExe = @"KDS\Zenvitor KDS.exe";
 private const string MiniExe = "Zenvitor POS Mini.exe";
 private const string GourmetExe = "Zenvitor POS Gourmet.exe";

        /// <summary>
        /// Yields null when the file is absent or has no version text; ParseVersion turns that null
        /// into a null Version, which the callers test for.
        /// </summary>
        internal static string FileVersion(string path)
        {
            if (!File.Exists(path)) return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            if (!string.IsNullOrWhiteSpace(info.FileVersion)) return info.FileVersion.Trim();
            return null;
        }

        internal static Version ParseVersion(string slug, string value)
        {
            if (!Version.TryParse(value?.Trim(), out Version version) || version.Build < 0) return null;
            // ERP versions of the form 8.0.<build>.<revision> with a build of 2000 or more are
            // shifted left to compare as 8.<build>.<revision>.0; for example, 8.0.2026.301 becomes
            // 8.2026.301.0, while 8.0.1999.5 stays unchanged.
            if (slug == Erp && version.Major == 8 && version.Minor == 0 && version.Build >= 2000 && version.Revision >= 0)
                return new Version(version.Major, version.Build, version.Revision, 0);
            return new Version(version.Major, version.Minor, version.Build, Math.Max(0, version.Revision));
        }

        internal static bool ErpWouldReplaceNewerAdmin(InstalledProduct product)
        {
            return ParseVersion(Erp, product.Package.version) == new Version(8, 2026, 301, 0)
                && ParseVersion(Admin, FileVersion(Path.Combine(product.Directory, AdminExe))) > new Version(0, 6, 15, 0);
        }

        private static InstalledProduct Create(string slug, string directory, string registeredVersion = null)
        {
            // Index 1 of a definition is the display name, and the entries from index 2 on are
            // candidate executables in order of preference.
            var definition = Definitions[slug];
            var files = definition.Skip(2).Select(file => Path.Combine(directory, file)).ToArray();
            var components = new List<string>();
            // Components records the optional parts present, so the reinstall keeps the same set
            // through /COMPONENTS. For a Suite where only the KDS file exists, the value is "kds",
            // and Executable falls to the KDS path because it is the first candidate that exists.
            if (slug == Gourmet || slug == Suite)
            {
                if (File.Exists(Path.Combine(directory, GourmetExe))) components.Add("gourmet");
                if (File.Exists(Path.Combine(directory, KdsExe))) components.Add("kds");
                if (slug == Suite && File.Exists(Path.Combine(directory, "POS Mini", MiniExe))) components.Add("mini");
            }
            return new InstalledProduct
            {
                Slug = slug,
                Name = definition[1],
                Directory = directory,
                Executable = files.FirstOrDefault(File.Exists),
                RegisteredVersion = registeredVersion,
                Components = string.Join(",", components)
            };
        }

        internal static List<InstalledProduct> Detect(string erpRoot)
        {
            var products = new List<InstalledProduct>();
            // On 64-bit Windows both registry views are read, since 32-bit installers register
            // under the redirected view; a 32-bit system has only one view.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry32, RegistryView.Registry64 }
                : new[] { RegistryView.Registry32 })
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // A hive or view without the Uninstall key is skipped rather than treated as an
                // error.
                if (uninstall == null) continue;
                foreach (string id in uninstall.GetSubKeyNames())
                using (RegistryKey key = uninstall.OpenSubKey(id))
                {
                    if (key == null) continue;
                    string display = key.GetValue("DisplayName") as string;
                    // Inno Setup names its uninstall key after the AppId plus "_is1", so the
                    // subkey name alone identifies a known product.
                    var known = Definitions.FirstOrDefault(p => string.Equals(p.Value[0] + "_is1", id, StringComparison.OrdinalIgnoreCase));
                    string slug = known.Key;
                    // Entries that match no known AppId are still kept when their display name
                    // mentions Zenvitor, so they can be listed even though they cannot be updated.
                    if (slug == null && (display == null || display.IndexOf("Zenvitor", StringComparison.OrdinalIgnoreCase) < 0))
                        continue;
                    string version = key.GetValue("DisplayVersion") as string;
                    // The folder comes from InstallLocation or from Inno Setup's own path value.
                    // It is dropped when blank, relative or unparsable, and trailing separators
                    // are removed so that later folder comparisons match.
                    string location = ((key.GetValue("InstallLocation") as string) ?? (key.GetValue("Inno Setup: App Path") as string))?.Trim();
                    if (string.IsNullOrWhiteSpace(location) || !Path.IsPathRooted(location)) location = null;
                    else try { location = Path.GetFullPath(location).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
                    catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { location = null; }
                    // A known slug needs a folder to become updatable; without one it survives
                    // only as a slug-less entry, and only if its display name mentions Zenvitor.
                    if (slug != null && location != null) products.Add(Create(slug, location, version));
                    else if (display?.IndexOf("Zenvitor", StringComparison.OrdinalIgnoreCase) >= 0)
                        products.Add(new InstalledProduct { Name = display, Directory = location, RegisteredVersion = version });
                }
            }

            // ERP and Sync are also probed in erpRoot and kept only when one of their executables
            // exists there; these entries have no registered version.
            foreach (string slug in new[] { Erp, Sync })
            {
                var product = Create(slug, erpRoot.TrimEnd(Path.DirectorySeparatorChar), null);
                if (product.Executable != null) products.Add(product);
            }

            // Entries with the same slug (or name) and folder, compared case-insensitively,
            // collapse to the first one seen. Registry entries therefore win over the erpRoot
            // probes, the machine hive over the user hive, and the 32-bit view over the 64-bit
            // one.
            products = products
                .GroupBy(p => (p.Slug ?? p.Name) + "|" + p.Directory, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First()).ToList();
            // A Suite is flagged when a standalone Gourmet shares its folder or a standalone Mini
            // owns its POS Mini subfolder; a flagged Suite gets no KDS or Mini components below.
            foreach (var suite in products.Where(p => p.Slug == Suite))
                if (products.Any(p => p.Slug == Gourmet && SamePath(p.Directory, suite.Directory))
                    || products.Any(p => p.Slug == Mini && SamePath(p.Directory, Path.Combine(suite.Directory, "POS Mini"))))
                    suite.Conflict = "Partilha a pasta com um POS autónomo";
            // Components are collected separately and appended after the loop, and the parents
            // come from a snapshot, because products cannot be modified while it is being
            // enumerated.
            var components = new List<InstalledProduct>();
            foreach (var parent in products.Where(p => p.Executable != null).ToArray())
            {
                if (parent.Slug == Erp)
                {
                    // The Administrador in the ERP folder becomes a component only when no
                    // registered Administrador product already points at that file; DbUpdater is
                    // checked against every product.
                    AddComponent(components, parent, AdminExe, "Zenvitor Administrador", products.Where(p => p.Slug == Admin));
                    AddComponent(components, parent, "Zenvitor.DbUpdater.exe", "Zenvitor DbUpdater", products);
                }
                if ((parent.Slug == Gourmet || parent.Slug == Suite) && parent.Conflict == null)
                    AddComponent(components, parent, KdsExe, "Zenvitor KDS", products);
                if (parent.Slug == Suite && parent.Conflict == null)
                    AddComponent(components, parent, @"POS Mini\" + MiniExe, "Zenvitor POS Mini", products);
            }
            products.AddRange(components);
            return products.OrderBy(p => p.Name).ThenBy(p => p.Directory).ToList();
        }

        /// <summary>
        /// Adds a slug-less entry for an executable bundled in the parent's folder, recording the
        /// parent's name in IncludedIn; nothing is added when the file is absent or is already some
        /// product's executable.
        /// </summary>
        private static void AddComponent(List<InstalledProduct> list, InstalledProduct parent, string file, string name, IEnumerable<InstalledProduct> registered)
        {
            var component = Path.Combine(parent.Directory, file);
            if (File.Exists(component) && !registered.Any(p => SamePath(p.Executable, component)))
                list.Add(new InstalledProduct
                {
                    Name = name,
                    Directory = Path.GetDirectoryName(component),
                    Executable = component,
                    IncludedIn = parent.Name
                });
        }

        /// <summary>
        /// Plain case-insensitive comparison with no path normalization, which is why Detect trims
        /// trailing separators first; null equals only null.
        /// </summary>
        private static bool SamePath(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The 1 MiB limit matches the response buffer cap in FetchAsync; longer input makes
        /// Deserialize throw.
        /// </summary>
        private static JavaScriptSerializer Json() =>
            new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

        /// <summary>
        /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of
        /// fetching from another location; no-cache asks caches along the way for a fresh response.
        /// </summary>
        private static HttpClient Http(TimeSpan timeout)
        {
            var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = timeout,
                DefaultRequestHeaders = { CacheControl = new CacheControlHeaderValue { NoCache = true } } };
            return http;
        }

        /// <summary>
        /// The whole catalog is rejected when schema is not 1, when an entry with a known slug
        /// fails ValidatePackage, or when a known slug appears twice. Null entries and unknown
        /// slugs are skipped, so extra products in the catalog do not cause a failure.
        /// </summary>
        internal static Dictionary<string, ProductPackage> ParseCatalog(string json)
        {
            var catalog = Json().Deserialize<ProductCatalog>(json);
            if (catalog?.schema != 1 || catalog.packages == null)
                throw new InvalidDataException("Catálogo de atualizações inválido.");
            var packages = new Dictionary<string, ProductPackage>(StringComparer.Ordinal);
            foreach (var package in catalog.packages)
            {
                if (!Definitions.ContainsKey(package?.slug ?? "")) continue;
                ValidatePackage(package);
                if (packages.ContainsKey(package.slug))
                    throw new InvalidDataException("Produto repetido no catálogo: " + package.slug);
                packages.Add(package.slug, package);
            }
            return packages;
        }

        /// <summary>
        /// Requires a filename of 1 to 175 letters, digits, dots, underscores or hyphens ending in
        /// .exe, so it has no path separators. The sha256 must be exactly 64 hex digits, the size
        /// must be from 1 byte to 4 GiB inclusive, and the channel one of the two names. It runs
        /// again before download and install because packages also arrive from a deserialized plan.
        /// </summary>
        private static void ValidatePackage(ProductPackage package)
        {
            if (package == null || !Definitions.ContainsKey(package.slug ?? "")
                || ParseVersion(package.slug, package.version) == null
                || !System.Text.RegularExpressions.Regex.IsMatch(package.filename ?? "", @"\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,174}\.exe\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || !System.Text.RegularExpressions.Regex.IsMatch(package.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z")
                || package.size <= 0 || package.size > 4L * 1024 * 1024 * 1024
                || (package.channel != "stable" && package.channel != "homologacao"))
                throw new InvalidDataException("Metadados inválidos para o pacote " + package?.slug + ".");
        }

        /// <summary>
        /// The 30-second timeout and the 1 MiB buffer cap bound how long the catalog request may
        /// take and how large it may be; an HTTP error status throws before parsing.
        /// </summary>
        internal static async Task<Dictionary<string, ProductPackage>> FetchAsync(CancellationToken token)
        {
            using (var http = Http(TimeSpan.FromSeconds(30)))
            {
                http.MaxResponseContentBufferSize = 1024 * 1024;
                using (var response = await http.GetAsync(BaseUrl + "updates.json", token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return ParseCatalog(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
        }

        /// <summary>
        /// Per-user cache under local application data that holds the downloads, the batch folders,
        /// the helper copies and the logs; InstallBatchFromFile accepts only plans inside it.
        /// </summary>
        internal static string CacheDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "Atualizacoes");

        /// <summary>
        /// The name includes the first 16 hex digits of the hash, so a republished installer with
        /// different content gets a new file, while identical content reuses the cached one.
        /// </summary>
        private static string PackagePath(string directory, ProductPackage package) =>
            Path.Combine(directory, package.slug + "-" + package.sha256.Substring(0, 16).ToLowerInvariant() + ".exe");

        internal static async Task DownloadAsync(ProductPackage package, IProgress<string> progress, CancellationToken token)
        {
            ValidatePackage(package);
            Directory.CreateDirectory(CacheDirectory);
            string target = PackagePath(CacheDirectory, package);
            // A cached file that still verifies ends the call with no download, since the returned
            // stream is disposed at once; a file that fails the check is deleted and fetched
            // again.
            if (File.Exists(target))
            {
                try { using (OpenVerified(target, package)) return; }
                catch (InvalidDataException) { File.Delete(target); }
            }
            // A unique .part name keeps concurrent downloads of the same package apart and means a
            // half-written file never carries the final name.
            string temporary = target + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                using (var http = Http(TimeSpan.FromMinutes(3)))
                using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // With ResponseHeadersRead, the 3-minute client timeout covers getting the
                    // headers, while this linked token caps the whole transfer at 40 minutes and
                    // still follows the caller's cancellation.
                    cancellation.CancelAfter(TimeSpan.FromMinutes(40));
                    using (var response = await http.GetAsync(BaseUrl + package.slug + "/" + package.filename,
                            HttpCompletionOption.ResponseHeadersRead, cancellation.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        // A Content-Length that differs from the catalog size is refused before
                        // any body bytes are read; when the header is missing, the running count
                        // below enforces the limit.
                        if (response.Content.Headers.ContentLength is long expected && expected != package.size)
                            throw new InvalidDataException("O tamanho anunciado do instalador diverge.");
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
                        {
                            var buffer = new byte[128 * 1024];
                            long total = 0;
                            var timer = Stopwatch.StartNew();
                            int count;
                            while ((count = await input.ReadAsync(buffer, 0, buffer.Length, cancellation.Token).ConfigureAwait(false)) > 0)
                            {
                                total += count;
                                // The total is checked before each write, so at most the published
                                // size reaches disk; a body that is too short is caught later by
                                // the exact length check in OpenVerified.
                                if (total > package.size) throw new InvalidDataException("O instalador recebido excede o tamanho publicado.");
                                await output.WriteAsync(buffer, 0, count, cancellation.Token).ConfigureAwait(false);
                                // Progress is reported about every 300 ms at most; the percentage
                                // is total * 100 / size in integer math, so 30 MiB of a 120 MiB
                                // installer reports 25%.
                                if (timer.ElapsedMilliseconds >= 300)
                                {
                                    progress?.Report("A descarregar " + package.slug + " · " + (total * 100 / package.size) + "%");
                                    timer.Restart();
                                }
                            }
                        }
                    }
                }
                // The temporary file is verified before it gets the final name, so the cache only
                // ever holds files that passed the hash check.
                using (OpenVerified(temporary, package)) { }
                // If another download has already moved the same package into place, the move
                // fails; that existing file is verified instead, and the finally block removes the
                // temporary copy.
                try { File.Move(temporary, target); }
                catch (IOException) when (File.Exists(target))
                {
                    using (OpenVerified(target, package)) { }
                }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Checks the exact size, the MZ executable header and the SHA-256 against the catalog,
        /// then returns the stream rewound to 0 for the caller to dispose. FileShare.Read lets
        /// other processes only read the file while it is open, and on any failure the stream is
        /// closed before the exception propagates.
        /// </summary>
        private static FileStream OpenVerified(string path, ProductPackage package)
        {
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (stream.Length != package.size || stream.ReadByte() != 0x4d || stream.ReadByte() != 0x5a)
                    throw new InvalidDataException("Formato ou tamanho inesperado no instalador.");
                stream.Position = 0;
                using (var sha = SHA256.Create())
                    if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), package.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("O SHA-256 do instalador difere do catálogo.");
                stream.Position = 0;
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }

        /// <summary>
        /// Plan written by StartBatch and read back by the helper; the parent id and its UTC start
        /// ticks identify the process to wait for, and Products carries each installation with its
        /// package.
        /// </summary>
        public sealed class InstallBatch
        {
            public int Parent { get; set; }
            public long ParentStarted { get; set; }
            public List<InstalledProduct> Products { get; set; }
        }

        /// <summary>
        /// Copies the running executable into a fresh lote-&lt;guid&gt; folder, so the helper does
        /// not run from the installed file that an installer may replace; the call returns once the
        /// helper has started.
        /// </summary>
        internal static void StartBatch(IEnumerable<InstalledProduct> products, string applicationPath)
        {
            string folder = Path.Combine(CacheDirectory, "lote-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string helper = Path.Combine(folder, AdminExe);
            File.Copy(applicationPath, helper);
            string plan = Path.Combine(folder, "plano.json");
            using (var current = Process.GetCurrentProcess())
                File.WriteAllText(plan, Json().Serialize(new InstallBatch
                {
                    Parent = current.Id,
                    ParentStarted = current.StartTime.ToUniversalTime().Ticks,
                    Products = products.OrderBy(p => p.Slug == Admin ? 2 : p.Slug == Erp ? 0 : 1).ToList()
                }), System.Text.Encoding.UTF8);
            Process.Start(new ProcessStartInfo(helper, "--install-product-updates \"" + plan + "\"") { UseShellExecute = false });
        }

        /// <summary>
        /// The path is normalized before the prefix check, so a plan reached through ".." segments
        /// or lying outside the cache, or a file with any other name, is refused.
        /// </summary>
        internal static int InstallBatchFromFile(string plan)
        {
            plan = Path.GetFullPath(plan);
            if (!plan.StartsWith(CacheDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(plan) != "plano.json")
                throw new InvalidDataException("Plano de atualização inválido.");
            bool created;
            // A Global named mutex allows one batch per machine, across user sessions. When the
            // mutex already exists this process does not own it, which is why the throw comes
            // before the try that releases it.
            using (var mutex = new Mutex(true, @"Global\ZenvitorAtualizacaoProdutos", out created))
            {
                if (!created) throw new InvalidOperationException("Já existe um lote de atualizações em execução.");
                try { return ExecuteBatch(plan); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        private static int ExecuteBatch(string plan)
        {
            var batch = Json().Deserialize<InstallBatch>(File.ReadAllText(plan));
            string folder = Path.GetDirectoryName(plan);
            var messages = new List<string>();
            bool failed = false;
            try
            {
                // Waits up to 30 seconds for the launching process to exit. A vanished process id
                // throws ArgumentException, which is ignored, and a matching id with a different
                // start time belongs to another process, so no wait happens.
                using (var parent = Process.GetProcessById(batch.Parent))
                    if (parent.StartTime.ToUniversalTime().Ticks == batch.ParentStarted && !parent.WaitForExit(30000))
                        throw new InvalidOperationException("O Administrador continua aberto. Volte a iniciar a instalação.");
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException ex) { ShowResults(folder, new[] { ex.Message }); return 1; }

            // Every product is attempted even after an earlier failure; resultado.txt is rewritten
            // after each product, so partial results remain if the helper stops midway.
            foreach (var product in batch.Products)
            {
                string result;
                try { result = Install(product, folder); }
                catch (Exception ex) { result = ex.Message; failed = true; }
                messages.Add(product.Name + " · " + result);
                File.WriteAllLines(Path.Combine(folder, "resultado.txt"), messages);
            }
            ShowResults(folder, messages);
            return failed ? 1 : 0;
        }

        /// <summary>
        /// The product must still match its package and exist on disk. An up-to-date state returns
        /// without installing, and any state other than available becomes the error text.
        /// </summary>
        private static string Install(InstalledProduct product, string folder)
        {
            var package = product.Package;
            ValidatePackage(package);
            if ((product.Slug != package.slug) || !Directory.Exists(product.Directory) || !File.Exists(product.Executable))
                throw new InvalidDataException("A instalação selecionada deixou de estar disponível.");
            string state = product.Availability(true);
            if (state == "Atualizado") return "Já atualizado";
            if (state != "Disponível") throw new InvalidOperationException(state);

            string log = Path.Combine(folder, package.slug + "-" + Guid.NewGuid().ToString("N") + ".log");
            // The installer must already be in the cache from DownloadAsync; OpenVerified fails
            // here if the file is missing or altered.
            string installer = PackagePath(CacheDirectory, package);
            // Inno Setup switches: install into the detected folder, suppress restarts and write a
            // log for each run into the batch folder; /COMPONENTS repeats the parts that Create
            // found.
            string args = "/NORESTART /DIR=\"" + product.Directory + "\" /LOG=\"" + log + "\"";
            if (!string.IsNullOrWhiteSpace(product.Components)) args += " /COMPONENTS=\"" + product.Components + "\"";
            // The verified stream stays open while the installer runs, so other processes cannot
            // write to the file between the hash check and the installer's exit.
            using (OpenVerified(installer, package))
            {
                // The runas verb requests elevation and needs UseShellExecute; if the prompt is
                // declined, Process.Start throws, and ExecuteBatch records that as a failure.
                var start = new ProcessStartInfo(installer, args)
                {
                    Verb = "runas", UseShellExecute = true
                };
                using (Process process = Process.Start(start))
                {
                    if (process == null) throw new InvalidOperationException("Não foi possível iniciar o instalador.");
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException("Instalador terminou com código "
                            + process.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
                }
            }
            // After a zero exit code the product is detected again; for ERP and Sync the folder is
            // passed as erpRoot so their file probe runs there, and the entry is matched by slug
            // and folder.
            var refreshed = Detect(product.Slug == Sync || product.Slug == Erp
                ? product.Directory : Path.GetDirectoryName(product.Executable))
                .FirstOrDefault(p => p.Slug == product.Slug && SamePath(p.Directory, product.Directory));
            if (refreshed == null || ParseVersion(product.Slug, refreshed.VersionText) == null)
                throw new InvalidOperationException("Não foi possível confirmar a versão instalada.");
            // A detected version below the package version counts as a failure; an equal or higher
            // version is reported with the detected version text.
            if (ParseVersion(product.Slug, refreshed.VersionText) < ParseVersion(product.Slug, package.version))
                throw new InvalidOperationException("A versão esperada ainda não foi confirmada na pasta instalada. Consulte o log do setup.");
            return "Instalado · " + refreshed.VersionText;
        }

        /// <summary>
        /// Blocks until the user closes the box; the text ends with the batch folder, which holds
        /// the logs and resultado.txt.
        /// </summary>
        private static void ShowResults(string folder, IEnumerable<string> messages)
        {
            MessageBox.Show(string.Join(Environment.NewLine, messages) + Environment.NewLine + Environment.NewLine
                + "Registos: " + folder, "Zenvitor | Atualização de produtos");
        }

        /// <summary>
        /// Per slug, index 0 is the Inno Setup AppId matched against uninstall keys with "_is1"
        /// appended, index 1 is the display name, and the later entries are executables relative to
        /// the install folder, tried in order by Create.
        /// </summary>
        private static readonly Dictionary<string, string[]> Definitions = new Dictionary<string, string[]>
        {
            [Erp] = new[] { "{4C3A93B0-7ACA-40F2-816C-12C050BD35D7}", "Zenvitor ERP", "Zenvitor.exe" },
            [Suite] = new[] { "{7E263D78-A46F-4E7C-89AE-D3F0F7DA2389}", "Zenvitor POS Suite", "Zenvitor POS Gourmet.exe", @"KDS\Zenvitor KDS.exe", @"POS Mini\Zenvitor POS Mini.exe" },
            [Gourmet] = new[] { "{7BE4C18C-4269-4205-8C60-EFD1EB170A9D}", "Zenvitor POS Gourmet", "Zenvitor POS Gourmet.exe", @"KDS\Zenvitor KDS.exe" },
            [Mini] = new[] { "{F7147092-DB3D-44EA-9969-A31CA926C083}", "Zenvitor POS Mini", "Zenvitor POS Mini.exe" },
            [Pharmacy] = new[] { "{84B7B8EA-5061-4A69-AE22-FF164A8D9116}", "Zenvitor POS Farmácia", "Zenvitor POS Farmacia.exe" },
            [Admin] = new[] { "{B8504B25-2652-44C8-8103-434F21054838}", "Zenvitor Administrador", "Zenvitor.SystemAdmin.exe" },
            [Sync] = new[] { "{9A76A76F-6A2F-4A8F-8B5E-7D941AEB1E15}", "Zenvitor ERP WEB Sync", @"Sync\Zenvitor.SyncAgent.exe" }
        };
    }
}
