/*
 * Entry point for a database updater that either runs headless and writes a JSON report of a
 * compare, apply or company inventory, or opens MainForm as a window, optionally drawing it
 * off-screen to an image file. Arg reads "--name value" pairs for every option Main uses. The
 * classes below carry the data: DatabaseTarget holds per-database status and a list of Difference
 * rows, and Schema keeps tables and fields in case-insensitive collections.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Zenvitor.DbUpdater
{
    internal static class Program
    {
        /// <summary>
        /// Returns the token after the first exact, case-sensitive match of name. If name is absent
        /// or is the last argument, it returns fallback, so ["--theme","dark"] gives "dark" but
        /// ["--theme"] gives fallback.
        /// </summary>
        public static string Arg(string[] args, string name, string fallback = "")
        {
            var i = System.Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        [System.STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var appRoot = Arg(args, "--app-root", System.AppDomain.CurrentDomain.BaseDirectory);
            var model = Arg(args, "--model", DatabaseService.DefaultModel(appRoot));
            // Any of these three flags selects headless mode. The checks below give
            // --inventory-companies priority over --apply, and --apply priority over --compare.
            var jsonMode = args.Contains("--compare") || args.Contains("--apply") || args.Contains("--inventory-companies");
            var report = Arg(args, "--report", "");
            // The report path counts only when its extension is .json in any letter case, so
            // "out.JSON" qualifies and "out.txt" does not.
            var reportIsJson = !string.IsNullOrWhiteSpace(report) && string.Equals(Path.GetExtension(report), ".json", System.StringComparison.OrdinalIgnoreCase);
            try
            {
                if (jsonMode)
                {
                    // Headless runs refuse to start without a .json report path, so the result is
                    // never written over another file such as the database.
                    if (!reportIsJson)
                        throw new System.ArgumentException("Indique --report com extensao .json para guardar o resultado sem substituir uma base de dados.");
                    var service = new DatabaseService(model);
                    object result;
                    if (args.Contains("--inventory-companies"))
                        result = service.Companies(Arg(args, "--companies", "ZenvitorEmpresas"), appRoot, "");
                    else if (args.Contains("--apply"))
                        result = service.Apply(new DatabaseTarget { Path = Arg(args, "--database", "") }, "", false);
                    else
                        result = service.Compare(Arg(args, "--database", ""), "");
                    // MaxJsonLength is raised to int.MaxValue so that large results serialize
                    // instead of exceeding the serializer's default limit.
                    File.WriteAllText(report, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(result));
                    return 0;
                }

                var isDarkTheme = Arg(args, "--theme", "") == "dark";
                using (var form = new MainForm(appRoot, model, Arg(args, "--companies", "ZenvitorEmpresas"), Arg(args, "--database", ""), isDarkTheme))
                {
                    if (args.Contains("--render"))
                    {
                        // Render mode shows the form far off-screen and hidden from the taskbar.
                        // It lets layout and preview data settle through DoEvents, then saves a
                        // capture to the path given by --render. The height is fixed at 860 and
                        // the width defaults to 1280; a non-numeric --width makes int.Parse throw,
                        // which reaches the catch and returns 1.
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-32000, -32000);
                        form.ShowInTaskbar = false;
                        form.Size = new Size(int.Parse(Arg(args, "--width", "1280")), 860);
                        form.Show();
                        form.PerformLayout();
                        Application.DoEvents();
                        form.AddPreviewData();
                        Application.DoEvents();
                        using (var bitmap = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                            bitmap.Save(Arg(args, "--render", ""));
                        }
                    }
                    else Application.Run(form);
                }
                return 0;
            }
            catch (System.Exception exception)
            {
                // An {"error": message} report is written whenever a .json report path was given,
                // even in window mode. A failure while writing it is swallowed, so the exit code
                // stays 1.
                if (reportIsJson)
                    try { File.WriteAllText(report, new JavaScriptSerializer().Serialize(new { error = exception.Message })); }
                    catch { }
                // The message box appears only in interactive window mode, so headless and render
                // runs never block on a dialog.
                if (!jsonMode && !args.Contains("--render"))
                    MessageBox.Show(exception.Message, "Zenvitor | Atualizacao", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    public sealed class Operation { public string Kind { get; set; } public string Table { get; set; } public string Column { get; set; } public int Size { get; set; } public string Reason { get; set; } }
    public sealed class Migration { public string Version { get; set; } public List<Operation> Operations { get; set; } }
    public sealed class Difference { public string Table { get; set; } public string Column { get; set; } public string Current { get; set; } public string Model { get; set; } public string Action { get; set; } public string Detail { get; set; } }
    public sealed class DatabaseTarget
    {
        public bool Selected { get; set; }
        public string Company { get; set; }
        public string Path { get; set; }
        public string Status { get; set; }
        public int Pending { get; set; }
        public int Review { get; set; }
        public string Log { get; set; }
        public string Backup { get; set; }
        /// <summary>
        /// Differences starts as an empty list rather than null.
        /// </summary>
        public List<Difference> Differences { get; set; } = new List<Difference>();
    }
    /// <summary>
    /// Description is the numeric type, followed by the size in parentheses when the size is
    /// positive. For example, Type 37 with Size 40 gives "37 (40)", and Size 0 gives "37".
    /// </summary>
    internal sealed class FieldInfo { public string Table, Name; public int Type, Size; public bool Nullable; public string Description => Type + (Size > 0 ? " (" + Size + ")" : ""); }
    internal sealed class Schema { public HashSet<string> Tables = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase); public Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>(System.StringComparer.OrdinalIgnoreCase); }
}
