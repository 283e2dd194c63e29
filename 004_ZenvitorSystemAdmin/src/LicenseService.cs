/*
 * Reads and writes the licence tables POSTOS_LIC and POSTOS_LIC_MODULOS of a company database over
 * OLE DB. The read paths (Identity, Load, Modules, LatestLicenseId) first ask the schema which
 * columns exist and query only those, so a database lacking some columns still loads. An import
 * checks the package with ReadPackageFiles and takes a backup. Then, in one transaction, it runs
 * StoreLicense on each file, re-checks the files' hashes, writes a history row and commits; any
 * failure rolls back all of it. Load also tags each row with a recomputed legacy hash check and a
 * date status against today.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Zenvitor.DbUpdater;

using Zenvitor.Licensing;
namespace Zenvitor.SystemAdmin
{
    internal static class LicenseService
    {
        /// <summary>
        /// Holds the licence fields picked by Identity; Description shows a dash for each blank
        /// field and, while Found is false, a fallback message instead of the fields.
        /// </summary>
        internal sealed class LicenseIdentity
        {
            internal string CompanyName;
            internal string TaxId;
            internal string ClientId;
            internal string LicenseId;
            internal bool Found;
            internal string Description
            {
                get
                {
                    return Found
                        ? "Empresa na licença: " + (String.IsNullOrWhiteSpace(CompanyName) ? "—" : CompanyName)
                          + "\r\nNIF na licença: " + (String.IsNullOrWhiteSpace(TaxId) ? "—" : TaxId)
                          + "\r\nCliente: " + (String.IsNullOrWhiteSpace(ClientId) ? "—" : ClientId)
                          + " · Licença: " + (String.IsNullOrWhiteSpace(LicenseId) ? "—" : LicenseId)
                        : "Não foram encontrados dados legíveis da licença; serão usados os dados do catálogo.";
                }
            }
        }

        internal const string Portal = "https://my.licensing-portal.example";

        /// <summary>
        /// Columns Load asks for, in this order; ReadAvailable drops those absent from the table,
        /// so the returned schema varies by database.
        /// </summary>
        static readonly string[] LicenseColumns = {
            "hash", "IdSol", "ClientId", "ClientName", "TaxPayer", "Parceiro",
            "LicenseStartDate", "LicenseEndDate", "NumberOfUsers", "NumberOfMolules"
        };

        /// <summary>
        /// Joins start date, IdSol, ClientId, NumberOfUsers, NumberOfMolules, TaxPayer and end date
        /// with commas, with dates as yyyy-MM-dd. It hashes the UTF-8 bytes with SHA-256 and
        /// compares the hex text with the stored hash, ignoring case. A missing column, a null date
        /// or a failed conversion is caught and gives false.
        /// </summary>
        internal static bool LegacyIntegrity(DataRow row)
        {
            try
            {
                string material = Convert.ToDateTime(row["LicenseStartDate"]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    + "," + Convert.ToString(row["IdSol"], CultureInfo.InvariantCulture)
                    + "," + Convert.ToString(row["ClientId"], CultureInfo.InvariantCulture)
                    + "," + Convert.ToString(row["NumberOfUsers"], CultureInfo.InvariantCulture)
                    + "," + Convert.ToString(row["NumberOfMolules"], CultureInfo.InvariantCulture)
                    + "," + Convert.ToString(row["TaxPayer"])
                    + "," + Convert.ToDateTime(row["LicenseEndDate"]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // BitConverter writes dash-separated hex pairs; removing the dashes leaves the
                // 64-character form for the comparison.
                using (var sha = SHA256.Create())
                    return String.Equals(Convert.ToString(row["hash"]),
                        BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", ""),
                        StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Fills a case-insensitive set from the schema rows whose table restriction matches; when
        /// there are no rows or no schema table, the set is empty and callers treat every column as
        /// absent.
        /// </summary>
        static HashSet<string> Columns(OleDbConnection connection, string table)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (DataTable schema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, table, null }))
                if (schema != null) foreach (DataRow column in schema.Rows) result.Add(Convert.ToString(column["COLUMN_NAME"]));
            return result;
        }

        /// <summary>
        /// Keeps the requested names that exist, in the requested order, and brackets each one,
        /// doubling any closing bracket. Rows come with the latest LicenseEndDate first, else the
        /// highest IdSol first, else unordered. When no name matches, it returns a table with no
        /// columns and no rows.
        /// </summary>
        static DataTable ReadAvailable(OleDbConnection connection, string table, IEnumerable<string> requested)
        {
            HashSet<string> available = Columns(connection, table);
            string[] names = requested.Where(available.Contains).ToArray();
            var result = new DataTable();
            if (names.Length == 0) return result;
            string order = available.Contains("LicenseEndDate") ? " ORDER BY [LicenseEndDate] DESC"
                : available.Contains("IdSol") ? " ORDER BY [IdSol] DESC" : "";
            using (var adapter = new OleDbDataAdapter("SELECT " + String.Join(",", names.Select(name => "[" + name.Replace("]", "]]") + "]")) + " FROM [" + table + "]" + order, connection))
                adapter.Fill(result);
            return result;
        }

        /// <summary>
        /// Gives an empty string for a missing column or DBNull, so callers can test any field with
        /// IsNullOrWhiteSpace.
        /// </summary>
        static string Value(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value ? Convert.ToString(row[name]) : "";
        }

        /// <summary>
        /// Returns an identity with Found false when the company is null, its database file is
        /// missing, the table has no usable rows, or any exception is thrown while opening or
        /// reading. It picks the first row in ReadAvailable order with a client name or tax id,
        /// else the first row. Found becomes true even if all four fields are blank.
        /// </summary>
        internal static LicenseIdentity Identity(Company company, string databasePassword)
        {
            var result = new LicenseIdentity();
            if (company == null || !File.Exists(company.Database)) return result;
            try
            {
                using (var connection = AdminService.Open(company.Database, databasePassword, false))
                {
                    DataTable licenses = ReadAvailable(connection, "POSTOS_LIC", new[] { "ClientName", "TaxPayer", "ClientId", "IdSol" });
                    if (licenses.Rows.Count == 0) return result;
                    DataRow row = licenses.Rows.Cast<DataRow>()
                        .FirstOrDefault(candidate => !String.IsNullOrWhiteSpace(Value(candidate, "ClientName"))
                            || !String.IsNullOrWhiteSpace(Value(candidate, "TaxPayer"))) ?? licenses.Rows[0];
                    result.CompanyName = Value(row, "ClientName");
                    result.TaxId = Value(row, "TaxPayer");
                    result.ClientId = Value(row, "ClientId");
                    result.LicenseId = Value(row, "IdSol");
                    result.Found = true;
                }
            }
            catch (Exception) { }
            return result;
        }

        internal static DataTable Load(AdminSession session)
        {
            AdminService.Require(session);
            DataTable result;
            using (var connection = AdminService.Open(session.Company.Database, session.DatabasePassword, false))
                result = ReadAvailable(connection, "POSTOS_LIC", LicenseColumns);
            // Two text columns added after the fill; they are filled per row below and are not
            // part of the database.
            result.Columns.Add("Integridade local");
            result.Columns.Add("Prazo");
            foreach (DataRow row in result.Rows)
            {
                row["Integridade local"] = LegacyIntegrity(row) ? "Hash legado confere (não é validação web)" : "Inconsistente / dados incompletos";
                // Either date column missing from the table or null in the row gives "Sem datas"
                // before any date conversion is tried.
                if (!result.Columns.Contains("LicenseStartDate") || !result.Columns.Contains("LicenseEndDate")
                    || row["LicenseStartDate"] == DBNull.Value || row["LicenseEndDate"] == DBNull.Value) row["Prazo"] = "Sem datas";
                else
                {
                    try
                    {
                        // Only the date parts are compared, so both ends count as inside. For
                        // example, when today equals LicenseEndDate, the row is "Dentro do prazo";
                        // on the next day it is "Caducada".
                        DateTime today = DateTime.Today;
                        row["Prazo"] = today < Convert.ToDateTime(row["LicenseStartDate"]).Date ? "Futura"
                            : today > Convert.ToDateTime(row["LicenseEndDate"]).Date ? "Caducada" : "Dentro do prazo";
                    }
                    catch (Exception) { row["Prazo"] = "Datas inválidas"; }
                }
            }
            // Written after the rows are built, so the logged count matches the returned table.
            AdminService.Audit(session, "licencas-consulta", "Registos=" + result.Rows.Count);
            return result;
        }

        /// <summary>
        /// Returns an empty table when none of the listed columns exist or the table has no hash
        /// column. Otherwise it selects the rows for one licence hash, ordered by modulo_id when
        /// present. A null hash is bound as an empty string. The query is logged in every case.
        /// </summary>
        internal static DataTable Modules(AdminSession session, string hash)
        {
            AdminService.Require(session);
            var result = new DataTable();
            using (var connection = AdminService.Open(session.Company.Database, session.DatabasePassword, false))
            {
                HashSet<string> available = Columns(connection, "POSTOS_LIC_MODULOS");
                string[] names = new[] { "id", "modulo_id", "modulo", "descricao", "LicenseStartDate", "LicenseEndDate" }
                    .Where(available.Contains).ToArray();
                if (names.Length != 0 && available.Contains("hash"))
                {
                    string order = available.Contains("modulo_id") ? " ORDER BY [modulo_id]" : "";
                    using (var command = new OleDbCommand("SELECT " + String.Join(",", names.Select(x => "[" + x + "]")) + " FROM [POSTOS_LIC_MODULOS] WHERE [hash]=?" + order, connection))
                    {
                        command.Parameters.Add("hash", OleDbType.VarWChar, 255).Value = hash ?? "";
                        using (var adapter = new OleDbDataAdapter(command)) adapter.Fill(result);
                    }
                }
            }
            AdminService.Audit(session, "licencas-modulos-consulta", "Registos=" + result.Rows.Count);
            return result;
        }

        /// <summary>
        /// Returns an empty string when POSTOS_LIC has no IdSol column, has no rows, or the top
        /// value is null. Otherwise it returns the IdSol of the row with the latest LicenseEndDate,
        /// or the highest IdSol when that column is absent.
        /// </summary>
        internal static string LatestLicenseId(AdminSession session)
        {
            AdminService.Require(session);
            using (var connection = AdminService.Open(session.Company.Database, session.DatabasePassword, false))
            {
                HashSet<string> available = Columns(connection, "POSTOS_LIC");
                if (!available.Contains("IdSol")) return "";
                string order = available.Contains("LicenseEndDate") ? " ORDER BY [LicenseEndDate] DESC" : " ORDER BY [IdSol] DESC";
                using (var command = new OleDbCommand("SELECT TOP 1 [IdSol] FROM [POSTOS_LIC]" + order, connection))
                {
                    object value = command.ExecuteScalar();
                    return value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Turns the paths into full paths and drops repeats, ignoring case, then reads each file
        /// with CompanyBootstrap.License. Null or empty input throws. The expected tax id is the
        /// one given, or the first file's when none is given, and every file must normalise to it;
        /// one mismatch rejects the whole package. Files sharing a header hash keep only the first.
        /// For example, three paths where two carry the same hash return two entries.
        /// </summary>
        internal static List<LicenseFile> ReadPackageFiles(IEnumerable<string> paths, string expectedTaxId)
        {
            var values = (paths ?? Enumerable.Empty<string>()).Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(path => new LicenseFile { Path = path, License = CompanyBootstrap.License(path) }).ToList();
            if (values.Count == 0) throw new InvalidOperationException("Selecione pelo menos uma licença.");
            string expected = LicensePairingService.NormalizeTaxId(String.IsNullOrWhiteSpace(expectedTaxId) ? values[0].License.TaxId : expectedTaxId);
            if (values.Any(file => LicensePairingService.NormalizeTaxId(file.License.TaxId) != expected))
                throw new InvalidOperationException("O pacote contém uma licença de outra empresa. Nenhuma licença foi importada.");
            return values.GroupBy(file => Convert.ToString(file.License.Header.Rows[0]["hash"]), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First()).ToList();
        }

        /// <summary>
        /// Recomputes each file's hash and compares it with the FileHash captured at read time,
        /// throwing at the first difference. ImportBatch calls it after storing but before commit,
        /// so a file changed mid-import rolls back the transaction.
        /// </summary>
        internal static void VerifyPackageFiles(IEnumerable<LicenseFile> files)
        {
            foreach (LicenseFile file in files)
                if (DatabaseService.HashFile(file.Path) != file.License.FileHash)
                    throw new InvalidOperationException("Um ficheiro de licença mudou. Carregue novamente o pacote.");
        }

        /// <summary>
        /// Imports a single file through the batch path, with the default backup folder.
        /// </summary>
        internal static string Import(AdminSession session, string path)
        {
            return ImportBatch(session, new[] { path });
        }

        /// <summary>
        /// The order matters: the session and the company tax id are checked, and the package is
        /// read and matched to that tax id, before any backup or write. So a package from another
        /// company throws with nothing changed. The returned message separates licences written
        /// from those already complete.
        /// </summary>
        internal static string ImportBatch(AdminSession session, IEnumerable<string> paths, string backupDirectory = null)
        {
            AdminService.Require(session);
            if (String.IsNullOrWhiteSpace(session.Company.TaxId))
                throw new InvalidOperationException("Confirme o NIF da empresa no catálogo antes de importar licenças.");
            List<LicenseFile> packaged = ReadPackageFiles(paths, session.Company.TaxId);
            // With no folder given, backups go under the user's local application data folder.
            backupDirectory = backupDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenvitor", "SystemAdmin", "Backups", "Licencas");
            Directory.CreateDirectory(backupDirectory);
            // The backup is taken before the writable connection is opened, and its path goes into
            // every later message so it can be used for recovery.
            string backup = AdminService.Backup(session, backupDirectory);
            int complete = 0;
            using (var connection = AdminService.Open(session.Company.Database, session.DatabasePassword, true))
            {
                AdminService.RequireOnConnection(session, connection);
                using (OleDbTransaction tx = connection.BeginTransaction())
                {
                    try
                    {
                        // StoreLicense returns true only for licences already fully present, so
                        // complete counts skips, not writes.
                        foreach (LicenseFile file in packaged)
                            if (StoreLicense(connection, tx, file.License)) complete++;
                        VerifyPackageFiles(packaged);
                        CompanyBootstrap.Insert(connection, tx, "UTILIZADOR_HISTORICO", new Dictionary<string, object>{
                            { "USER_ID", session.UserId }, { "DATA", DateTime.Now }, { "ACCAO", "Licenças" },
                            { "DESCRICAO", "Admin: pacote de " + packaged.Count + " licença(s); " + complete + " já completas"},
                            { "PC", Environment.MachineName }});
                        tx.Commit();
                    }
                    catch (Exception failure)
                    {
                        // If the rollback itself fails, both exceptions are kept in an
                        // AggregateException and the message points to the backup.
                        try { tx.Rollback(); }
                        catch (Exception rollbackFailure) { throw new InvalidOperationException("Não foi possível confirmar a reversão. Backup: " + backup, new AggregateException(failure, rollbackFailure)); }
                        throw new InvalidOperationException("Pacote revertido; nenhuma licença foi alterada. " + failure.Message + " Backup: " + backup, failure);
                    }
                }
            }
            // Imported is total minus complete. For example, 3 licences with 1 already complete
            // gives "2 importada(s), 1 já completas".
            string result = "Pacote de " + packaged.Count + " licença(s): "
                + (packaged.Count - complete) + " importada(s), " + complete + " já completas. Backup: " + backup;
            // The audit runs after commit; if it fails, the import stays in place and only a note
            // is appended to the result.
            try
            {
                AdminService.Audit(session, "licencas-pacote-importado", "licencas=" + packaged.Count + "; completas=" + complete + "; backup=" + backup);
            }
            catch (Exception)
            {
                result += " Não foi possível escrever o log final; conserve o backup.";
            }
            return result;
        }

        /// <summary>
        /// Returns true and writes nothing when exactly one POSTOS_LIC row has the hash and its
        /// modules match the file. Otherwise it deletes that hash's module rows, then its header
        /// rows, and inserts both afresh, returning false. It reads only the first header row of
        /// the licence and runs every command on the caller's transaction.
        /// </summary>
        internal static bool StoreLicense(OleDbConnection connection, OleDbTransaction transaction, BootstrapLicense license)
        {
            string hash = Convert.ToString(license.Header.Rows[0]["hash"]);
            bool complete = Scalar(connection, transaction, "SELECT COUNT(*) FROM [POSTOS_LIC] WHERE [hash]=?", hash) == 1
                && ExistingModulesMatch(connection, transaction, hash, license);
            if (complete) return true;
            // Module rows are deleted before header rows for the same hash.
            Execute(connection, transaction, "DELETE FROM [POSTOS_LIC_MODULOS] WHERE [hash]=?", hash);
            Execute(connection, transaction, "DELETE FROM [POSTOS_LIC] WHERE [hash]=?", hash);
            Dictionary<string, object> header = license.Header.Columns.Cast<DataColumn>()
                .ToDictionary(column => column.ColumnName, column => license.Header.Rows[0][column]);
            HashSet<string> headerColumns = Columns(connection, "POSTOS_LIC");
            // Timestamps are set to now, overriding any value carried in the file, but only where
            // the table has those columns.
            if (headerColumns.Contains("Created_at")) header["Created_at"] = DateTime.Now;
            if (headerColumns.Contains("Updated_at")) header["Updated_at"] = DateTime.Now;
            // Header values whose names are not columns of POSTOS_LIC are dropped before the
            // insert.
            CompanyBootstrap.Insert(connection, transaction, "POSTOS_LIC", header.Where(item => headerColumns.Contains(item.Key))
                .ToDictionary(item => item.Key, item => item.Value));
            // New module ids continue from the table's current maximum, or from 0 when the table
            // is empty. For example, a maximum id of 41 and two modules give ids 42 and 43.
            int nextModuleId = Scalar(connection, transaction, "SELECT COUNT(*) FROM [POSTOS_LIC_MODULOS]", null) == 0
                ? 0 : Scalar(connection, transaction, "SELECT MAX([id]) FROM [POSTOS_LIC_MODULOS]", null);
            HashSet<string> moduleColumns = Columns(connection, "POSTOS_LIC_MODULOS");
            foreach (var module in license.Modules)
            {
                string code;
                // When the module number has no entry in ModuleCodes, its invariant-culture text
                // is used as both code and description.
                if (!CompanyBootstrap.ModuleCodes.TryGetValue(module.Item1, out code)) code = module.Item1.ToString(CultureInfo.InvariantCulture);
                var values = new Dictionary<string, object> {
                    { "id", ++nextModuleId }, { "hash", hash }, { "modulo_id", module.Item1 }, { "modulo", code },
                    { "descricao", code }, { "hashModulo", module.Item2 }, { "tipo", 0 },
                    { "LicenseStartDate", license.Header.Rows[0]["LicenseStartDate"] },
                    { "LicenseEndDate", license.Header.Rows[0]["LicenseEndDate"] },
                    { "Created_at", DateTime.Now }, { "Updated_at", DateTime.Now }};
                // As with the header, only keys that are columns of POSTOS_LIC_MODULOS are
                // inserted, so optional fields such as Created_at are skipped where absent.
                CompanyBootstrap.Insert(connection, transaction, "POSTOS_LIC_MODULOS", values.Where(item => moduleColumns.Contains(item.Key))
                    .ToDictionary(item => item.Key, item => item.Value));
            }
            return complete;
        }

        /// <summary>
        /// Returns false if the hash, modulo_id or hashModulo column is missing, or if any module
        /// id repeats. Otherwise the stored set must equal the file's set in size, and every module
        /// id must carry the same hashModulo, ignoring case. For example, a file with modules 1 and
        /// 2 against stored 1, 2 and 3 fails on count.
        /// </summary>
        static bool ExistingModulesMatch(OleDbConnection connection, OleDbTransaction transaction, string hash, BootstrapLicense license)
        {
            HashSet<string> columns = Columns(connection, "POSTOS_LIC_MODULOS");
            if (!columns.Contains("hash") || !columns.Contains("modulo_id") || !columns.Contains("hashModulo")) return false;
            var existing = new Dictionary<int, string>();
            using (var command = new OleDbCommand("SELECT [modulo_id],[hashModulo] FROM [POSTOS_LIC_MODULOS] WHERE [hash]=?", connection, transaction))
            {
                command.Parameters.Add("hash", OleDbType.VarWChar, 255).Value = hash;
                using (OleDbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        int module = Convert.ToInt32(reader["modulo_id"], CultureInfo.InvariantCulture);
                        if (existing.ContainsKey(module)) return false;   // duplicate child row is incomplete
                        existing.Add(module, Convert.ToString(reader["hashModulo"]));
                    }
            }
            return existing.Count == license.Modules.Count && license.Modules.All(module => existing.ContainsKey(module.Item1)
                && String.Equals(existing[module.Item1], module.Item2, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Binds the value as the single parameter only when the SQL has a placeholder, and reads
        /// null or DBNull as 0. This lets MAX on an empty table give 0.
        /// </summary>
        static int Scalar(OleDbConnection connection, OleDbTransaction transaction, string sql, string value)
        {
            using (var command = new OleDbCommand(sql, connection, transaction))
            {
                if (sql.Contains("?")) command.Parameters.Add("hash", OleDbType.VarWChar, 255).Value = value;
                object result = command.ExecuteScalar();
                return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Always binds one parameter, so the SQL must contain exactly one placeholder.
        /// </summary>
        static void Execute(OleDbConnection connection, OleDbTransaction transaction, string sql, string value)
        {
            using (var command = new OleDbCommand(sql, connection, transaction))
            {
                command.Parameters.Add("hash", OleDbType.VarWChar, 255).Value = value;
                command.ExecuteNonQuery();
            }
        }
    }
}
