/*
 * Makes sure a profile holds navigator permissions for at least one warehouse the given level may
 * see, inserting any missing keys inside the caller's transaction. It picks the preferred
 * warehouse if it is available, else one the profile already has keys for, else the first listed.
 * It reports the chosen warehouse and the keys it added.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;

namespace Zenvitor.SystemAdmin {
    /// <summary>
    /// Holds the chosen warehouse and the keys inserted in this call; an empty AddedKeys means the
    /// profile already had all of them.
    /// </summary>
    internal sealed class WarehousePermissionGrant {
        internal int WarehouseId;
        internal string WarehouseName;
        internal readonly List<string> AddedKeys = new List<string>();
    }
    internal static class WarehousePermissionService {
        internal static WarehousePermissionGrant EnsureAtLeastOne(OleDbConnection connection, OleDbTransaction transaction, int profileId, long preferredWarehouseId, int maximumLevel, bool includeDelete) {
            if (connection == null) throw new ArgumentNullException("connection");
            if (profileId == 0) throw new InvalidOperationException("O perfil do utilizador não pode ser zero.");
            // A null authorisation level counts as open to every level.
            DataTable warehouses = Read(connection, transaction, "SELECT ID,NOME FROM SUB_UNIDADES WHERE NivelAutorizacao IS NULL OR NivelAutorizacao<=? ORDER BY NOME,ID", maximumLevel);
            if (warehouses.Rows.Count == 0) throw new InvalidOperationException("Não existe qualquer armazém disponível. Crie pelo menos um armazém antes de criar o utilizador.");
            Dictionary<int, string> availableWarehouses = warehouses.Rows.Cast<DataRow>().ToDictionary(row => Convert.ToInt32(row["ID"], CultureInfo.InvariantCulture), row => Convert.ToString(row["NOME"], CultureInfo.CurrentCulture));
            HashSet<string> existing = new HashSet<string>(Read(connection, transaction, "SELECT CHAVE FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=?", profileId).Rows.Cast<DataRow>().Select(row => Convert.ToString(row["CHAVE"], CultureInfo.InvariantCulture)), StringComparer.OrdinalIgnoreCase);
            // FirstOrDefault yields 0 when no available warehouse has a key for the profile, which
            // triggers the fallback on the next line.
            int warehouseId = preferredWarehouseId != 0 && availableWarehouses.ContainsKey(checked((int)preferredWarehouseId))
                ? checked((int)preferredWarehouseId)
                : availableWarehouses.Keys.FirstOrDefault(id => existing.Any(key => IsWarehouseKey(key, id)));
            if (warehouseId == 0) warehouseId = availableWarehouses.Keys.First();
            string prefix = "Armazem;" + warehouseId.ToString(CultureInfo.InvariantCulture);
            // For warehouse 5 the keys are 'Armazem;5', 'Armazem;5;view' and 'Armazem;5;edit',
            // plus 'Armazem;5;del' with includeDelete.
            List<string> required = new List<string> { prefix, prefix + ";view", prefix + ";edit" };
            if (includeDelete) required.Add(prefix + ";del");

            WarehousePermissionGrant result = new WarehousePermissionGrant { WarehouseId = warehouseId, WarehouseName = availableWarehouses[warehouseId] };
            object maximum = Read(connection, transaction, "SELECT MAX(ID) AS MaxId FROM NAVEGADOR_PERMISSOES").Rows[0][0];
            // New IDs continue from MAX(ID), starting at 1 on an empty table, and rise by one for
            // each inserted key.
            int id = maximum == DBNull.Value ? 0 : Math.Max(0, Convert.ToInt32(maximum, CultureInfo.InvariantCulture));
            // Only missing keys are inserted, compared ignoring case.
            foreach (string key in required.Where(key => !existing.Contains(key))) {
                CompanyBootstrap.Insert(connection, transaction, "NAVEGADOR_PERMISSOES", new Dictionary<string, object> {
                    { "ID", id = checked(id + 1) }, { "UTILIZADOR_PERFIL", profileId }, { "CHAVE", key }, { "MODULO", "Artigos" }, { "PERMITE", true }
                });
                existing.Add(key);
                result.AddedKeys.Add(key);
            }
            return result;
        }

        /// <summary>
        /// Requires an exact match or a following ';', so warehouse 1 does not match
        /// 'Armazem;12;view'.
        /// </summary>
        private static bool IsWarehouseKey(string key, int warehouseId) {
            string prefix = "Armazem;" + warehouseId.ToString(CultureInfo.InvariantCulture);
            return string.Equals(key, prefix, StringComparison.OrdinalIgnoreCase) || (key ?? string.Empty).StartsWith(prefix + ";", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Positional '?' parameters are bound in the order of the values.
        /// </summary>
        private static DataTable Read(OleDbConnection connection, OleDbTransaction transaction, string sql, params object[] values) {
            using (OleDbCommand command = new OleDbCommand(sql, connection, transaction)) {
                foreach (object value in values) command.Parameters.AddWithValue("p", value);
                DataTable table = new DataTable();
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(command)) adapter.Fill(table);
                return table;
            }
        }
    }
}
