/*
 * Compares a company database with the validated model and applies the approved migrations
 * (widened text columns and added Long / Yes-No columns) through ResilientTableMigration, after a
 * verified backup. Differences that are not approved are only reported for review.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Zenvitor.DbUpdater
{
    /// <summary>
    /// Compare reads the model and a company database through ReadSchema and turns each model table
    /// or column that differs into a Difference whose Action is WidenText, AddLong, AddBoolean or
    /// Rever. Companies loads the Empresas catalog, builds targets with TargetsFromRows and
    /// summarizes a comparison for each existing file. Apply repeats the comparison, keeps the
    /// non-Rever differences as a Migration, turns them into ALTER TABLE text with CommandFor,
    /// hands them to ResilientTableMigration and compares again. The only instance state is the
    /// model path, and Summarize and Apply update each DatabaseTarget in place.
    /// </summary>
    public sealed class DatabaseService
    {
        /// <summary>SHA-256 of the validated company model (the same pin as the company bootstrap).</summary>
        private const string ApprovedModelHash = "72CB05727054394106261C094ED35A43C027E7F81FDF82AC9D4A6997E11F8FA1";
        private const string ModelVersion = "20261015.01";
        /// <summary>
        /// Compared with the DATA_TYPE values that ReadSchema takes from the Columns rowset; only
        /// TextType columns are ever widened, and only LongType and BooleanType columns are ever
        /// added.
        /// </summary>
        internal const int TextType = 130, LongType = 3, BooleanType = 11;
        /// <summary>
        /// Path of the model database; ReadSchema opens it with an empty password and uses it as
        /// the expected schema.
        /// </summary>
        private readonly string model;

        public DatabaseService(string model) { this.model = model; }

        public static string DefaultModel(string appRoot) { return Path.Combine(appRoot, "Modelos", "Inicializacao", "zenvitordb_nova_empresa.mdb"); }

        /// <summary>
        /// A missing file returns false before any hashing; otherwise the uppercase hex digest must
        /// equal the pinned constant exactly.
        /// </summary>
        public static bool ApprovedModel(string model) { return File.Exists(model) && HashFile(model) == ApprovedModelHash; }

        public static string HashFile(string path)
        {
            // FileShare.ReadWrite lets the hash run while another process has the file open; the
            // result is 64 uppercase hex characters once the dashes from BitConverter are removed.
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        public static string ConnectionString(string path, string password, bool exclusive)
        {
            var builder = new OleDbConnectionStringBuilder { Provider = "Microsoft.Jet.OLEDB.4.0", DataSource = path };
            // Share Exclusive keeps every other process out for the life of the connection; Share
            // Deny None lets other processes open the file at the same time.
            builder["Mode"] = exclusive ? "Share Exclusive" : "Share Deny None";
            if (!String.IsNullOrEmpty(password)) builder["Jet OLEDB:Database Password"] = password;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Sets MaxLocksPerFile of the Jet 4.0 engine; throws InvalidOperationException when the
        /// registry refuses the write, so the caller can retry elevated.
        /// </summary>
        public static void EnsureJetMaxLocksPerFile(int value)
        {
            const string key = @"SOFTWARE\Microsoft\Jet\4.0\Engines\Jet 4.0";
            try
            {
                // CreateSubKey opens the key or creates it when it is absent; under LocalMachine
                // this needs rights the caller may lack, and that lack surfaces as one of the
                // caught exceptions.
                using (var engine = Registry.LocalMachine.CreateSubKey(key))
                {
                    if (engine == null) throw new InvalidOperationException("Não foi possível abrir " + key + ".");
                    // A missing value reads as 0. The value is only ever raised, so a larger
                    // existing setting is left as it is.
                    if (Convert.ToInt32(engine.GetValue("MaxLocksPerFile", 0), CultureInfo.InvariantCulture) < value) engine.SetValue("MaxLocksPerFile", value, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
            { throw new InvalidOperationException("Sem permissão para configurar MaxLocksPerFile.", ex); }
        }

        public static List<DatabaseTarget> TargetsFromRows(DataTable rows, string root)
        {
            var result = new List<DatabaseTarget>();
            foreach (DataRow row in rows.Rows)
            {
                var folder = Convert.ToString(row["BaseDadosCaminho"], CultureInfo.InvariantCulture);
                var name = Convert.ToString(row["BaseDadosNome"], CultureInfo.InvariantCulture);
                // The catalog keeps the name without extension for the ERP, and may keep a folder
                // relative to the application.
                if (String.IsNullOrEmpty(Path.GetExtension(name))) name += ".mdb";
                // Example: folder Dados, name EMP1 and root C:\App give C:\App\Dados\EMP1.mdb; a
                // rooted folder ignores root.
                var path = Path.Combine(Path.IsPathRooted(folder) ? folder : Path.Combine(root, folder), name);
                result.Add(new DatabaseTarget { Company = Convert.ToString(row["EMPRESA"], CultureInfo.InvariantCulture), Path = path, Status = File.Exists(path) ? "Por comparar" : "Base não encontrada" });
            }
            return result;
        }

        /// <summary>Reads the catalog from a .mdb file or, when it is not a file, from an ODBC DSN, and compares each company.</summary>
        public List<DatabaseTarget> Companies(string dsn, string appRoot, string password)
        {
            var table = new DataTable();
            const string sql = "SELECT ID,EMPRESA,NIF,BaseDadosCaminho,BaseDadosNome FROM Empresas ORDER BY EMPRESA,ID";
            // An existing file path is opened as a Jet database with no password; any other text
            // is treated as an ODBC data source name.
            if (File.Exists(dsn))
                using (var connection = new OleDbConnection(ConnectionString(dsn, "", false)))
                using (var adapter = new OleDbDataAdapter(sql, connection)) adapter.Fill(table);
            else
            {
                var builder = new OdbcConnectionStringBuilder(); builder["DSN"] = dsn;
                using (var connection = new OdbcConnection(builder.ConnectionString))
                using (var adapter = new OdbcDataAdapter(sql, connection)) adapter.Fill(table);
            }
            var targets = TargetsFromRows(table, appRoot);
            foreach (var target in targets.Where(t => File.Exists(t.Path)))
            {
                // A failure on one company goes into its status and does not stop the others.
                try { Summarize(target, Compare(target.Path, password)); }
                catch (Exception ex) { target.Status = "Erro: " + ex.Message; }
            }
            return targets;
        }

        public List<Difference> Compare(string path, string password)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Base de dados não encontrada.", path);
            var expected = ReadSchema(model, "");
            var current = ReadSchema(path, password);
            var result = new List<Difference>();
            // Missing tables are only reported. Their columns are not listed separately, because
            // the column loop keeps only tables present in the database.
            foreach (var table in expected.Tables.Where(t => !current.Tables.Contains(t)).OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
                result.Add(new Difference { Table = table, Current = "(em falta)", Model = "Tabela", Action = "Rever", Detail = "Tabela em falta; criação exige revisão." });
            // Columns that exist only in the database are never reported; ordering by table and
            // then by name keeps the result in the same order from run to run.
            foreach (var field in expected.Fields.Values.Where(f => current.Tables.Contains(f.Table)).OrderBy(f => f.Table, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                // For a present column, a different DATA_TYPE goes to review, a shorter text
                // column becomes WidenText, and an equal or wider one gives no difference.
                FieldInfo found;
                if (!current.Fields.TryGetValue(field.Table + "." + field.Name, out found))
                {
                    // Only a missing Long or Yes-No column can be added automatically; a missing
                    // column of any other type goes to review.
                    var approved = field.Type == LongType || field.Type == BooleanType;
                    result.Add(new Difference { Table = field.Table, Column = field.Name, Current = "(em falta)", Model = field.Description, Action = approved ? (field.Type == LongType ? "AddLong" : "AddBoolean") : "Rever", Detail = approved ? "Campo novo aprovado." : "Campo em falta de tipo não aprovado." });
                }
                else if (found.Type != field.Type)
                    result.Add(new Difference { Table = field.Table, Column = field.Name, Current = found.Description, Model = field.Description, Action = "Rever", Detail = "Tipo diferente do modelo." });
                else if (field.Type == TextType && found.Size < field.Size)
                    result.Add(new Difference { Table = field.Table, Column = field.Name, Current = found.Description, Model = field.Description, Action = "WidenText", Detail = "Alargar texto de " + found.Size + " para " + field.Size + "." });
            }
            return result;
        }

        /// <summary>
        /// Backs the database up beside it, then applies the approved differences on a replica that
        /// replaces the database only when everything succeeded. With dryRun, only compares.
        /// </summary>
        public DatabaseTarget Apply(DatabaseTarget target, string password, bool dryRun)
        {
            // The comparison is redone here, so the operations match the database as it is now
            // rather than a result already stored on the target.
            var differences = Compare(target.Path, password);
            Summarize(target, differences);
            // Only WidenText, AddLong and AddBoolean pass the filter; Size is filled only for
            // widening, and the other kinds keep 0.
            var migration = new Migration { Version = ModelVersion, Operations = differences.Where(d => d.Action != "Rever").Select(d => new Operation { Kind = d.Action, Table = d.Table, Column = d.Column, Size = d.Action == "WidenText" ? expectedSize(d) : 0, Reason = d.Detail }).ToList() };
            // A dry run, or a run with nothing approved, returns before any backup or write.
            // Example: two widenings and one review in a dry run give Simulação: 2 migrações.
            if (dryRun || migration.Operations.Count == 0) { target.Status = migration.Operations.Count == 0 ? "Sem migrações aprovadas pendentes" : "Simulação: " + migration.Operations.Count + " migrações"; return target; }
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var directory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target.Path)), "Backups_DbUpdater");
            Directory.CreateDirectory(directory);
            // Eight hex characters from a new GUID keep backups made in the same second apart.
            // Example: EMP1.mdb becomes EMP1_<stamp>_<8 hex>.mdb in Backups_DbUpdater beside it.
            target.Backup = Path.Combine(directory, Path.GetFileNameWithoutExtension(target.Path) + "_" + stamp + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(target.Path));
            // With overwrite set to false, the copy throws instead of replacing an existing file.
            File.Copy(target.Path, target.Backup, false);
            // The backup must match the database byte for byte before anything changes; a mismatch
            // stops Apply with an IOException.
            if (HashFile(target.Backup) != HashFile(target.Path)) throw new IOException("A cópia de segurança não corresponde à base.");
            target.Log = Path.Combine(directory, Path.GetFileNameWithoutExtension(target.Path) + "_" + stamp + ".json");
            var commands = migration.Operations.Select(CommandFor).ToList();
            var manifest = new JavaScriptSerializer().Serialize(migration);
            string manifestHash;
            // The manifest hash covers the serialized migration exactly as written, as UTF-8 bytes
            // in uppercase hex; it goes to ResilientTableMigration together with the assembly
            // version.
            using (var sha = SHA256.Create()) manifestHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(manifest))).Replace("-", "");
            var result = ResilientTableMigration.Apply(target.Path, target.Backup, password, commands, migration.Operations, migration.Version, manifestHash, typeof(DatabaseService).Assembly.GetName().Version.ToString(), Path.Combine(directory, Path.GetFileNameWithoutExtension(target.Path) + "_" + stamp + "_rejeitados.json"));
            File.WriteAllText(target.Log, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { Migration = migration, Commands = commands, Result = result }));
            // Comparing after the migration leaves Differences, Pending and Review describing the
            // updated database.
            Summarize(target, Compare(target.Path, password));
            target.Status = "Atualizada (" + result.Mode + ")" + (result.RejectedRows > 0 ? ", " + result.RejectedRows + " registos rejeitados" : "") + (target.Review > 0 ? ", " + target.Review + " diferenças para rever" : "");
            return target;

            // Takes the text between the first '(' and the next ')' of the model description.
            // Example: 130 (255) splits into "130 ", "255" and an empty part, giving 255.
            int expectedSize(Difference d) => int.Parse(d.Model.Split('(', ')')[1], CultureInfo.InvariantCulture);
        }

        private static string CommandFor(Operation operation)
        {
            var head = "ALTER TABLE [" + operation.Table + "] ";
            // Example: FACTURAS, OBS and 255 give ALTER TABLE [FACTURAS] ALTER COLUMN [OBS]
            // TEXT(255).
            if (operation.Kind == "WidenText") return head + "ALTER COLUMN [" + operation.Column + "] TEXT(" + operation.Size + ")";
            return head + "ADD COLUMN [" + operation.Column + "] " + (operation.Kind == "AddLong" ? "LONG" : "BIT");
        }

        private static void Summarize(DatabaseTarget target, List<Difference> differences)
        {
            target.Differences = differences;
            target.Review = differences.Count(d => d.Action == "Rever");
            // Pending counts every difference not sent to review, which is the set of operations
            // Apply would run.
            target.Pending = differences.Count - target.Review;
            target.Status = target.Pending == 0 && target.Review == 0 ? "Atualizada" : target.Pending + " aprovadas, " + target.Review + " para rever";
        }

        private static Schema ReadSchema(string path, string password)
        {
            var schema = new Schema();
            using (var connection = new OleDbConnection(ConnectionString(path, password, false)))
            {
                connection.Open();
                // The TABLE restriction on the table type leaves out system tables and views, so
                // the check below drops their columns.
                foreach (DataRow row in connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" }).Rows)
                    schema.Tables.Add(Convert.ToString(row["TABLE_NAME"], CultureInfo.InvariantCulture));
                foreach (DataRow row in connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, null).Rows)
                {
                    var field = new FieldInfo { Table = Convert.ToString(row["TABLE_NAME"], CultureInfo.InvariantCulture), Name = Convert.ToString(row["COLUMN_NAME"], CultureInfo.InvariantCulture), Type = Convert.ToInt32(row["DATA_TYPE"], CultureInfo.InvariantCulture), Size = row["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value ? 0 : Convert.ToInt32(row["CHARACTER_MAXIMUM_LENGTH"], CultureInfo.InvariantCulture), Nullable = Convert.ToBoolean(row["IS_NULLABLE"], CultureInfo.InvariantCulture) };
                    // The Columns rowset is read without restriction. Only columns of the tables
                    // kept above are stored, and a repeated key overwrites the earlier entry.
                    if (schema.Tables.Contains(field.Table)) schema.Fields[field.Table + "." + field.Name] = field;
                }
            }
            return schema;
        }
    }
}
