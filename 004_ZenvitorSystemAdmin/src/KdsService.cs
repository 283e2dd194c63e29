/*
 * Provisions the company's KDS database, zenvitordb_kds_<catalog ID>.mdb beside the main database:
 * a new file is copied from the shipped KDS model and gets the company ID in KDS_CONFIG; an
 * existing one is never replaced, only checked to belong to the same company.
 */
using System;
using System.Data.OleDb;
using System.IO;

namespace Zenvitor.SystemAdmin
{
    internal static class KdsService
    {
        internal static string DatabasePath(Company company)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(company.Database)), "zenvitordb_kds_" + company.Id + ".mdb");
        }

        /// <summary>The model under the application root, else the one installed beside the program.</summary>
        internal static string ModelPath(string appRoot)
        {
            foreach (string root in new[] { appRoot, AppDomain.CurrentDomain.BaseDirectory })
            {
                string candidate = Path.Combine(root, "DB", "Modelos", "Inicializacao", "zenvitordb_kds.mdb");
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException("O pacote não contém o modelo KDS zenvitordb_kds.mdb.");
        }

        internal static KdsProvisionResult Provision(AdminSession session, string appRoot)
        {
            AdminService.Require(session);
            string path = DatabasePath(session.Company);
            if (File.Exists(path))
            {
                using (OleDbConnection c = AdminService.Open(path, "", false))
                using (OleDbCommand q = new OleDbCommand("SELECT CompanyID FROM KDS_CONFIG", c))
                    if (Convert.ToInt32(q.ExecuteScalar()) != session.Company.Id)
                        throw new InvalidOperationException("A base KDS existente pertence a outra empresa: " + path);
                return new KdsProvisionResult { Path = path, Status = "Base KDS existente validada." };
            }
            File.Copy(ModelPath(appRoot), path, false);
            try
            {
                using (OleDbConnection c = AdminService.Open(path, "", true))
                {
                    using (OleDbCommand delete = new OleDbCommand("DELETE FROM KDS_CONFIG", c)) delete.ExecuteNonQuery();
                    using (OleDbCommand insert = new OleDbCommand("INSERT INTO KDS_CONFIG (CompanyID) VALUES (?)", c))
                    {
                        insert.Parameters.AddWithValue("company", session.Company.Id);
                        insert.ExecuteNonQuery();
                    }
                }
            }
            catch { File.Delete(path); throw; }
            AdminService.Audit(session, "kds-criado", path);
            return new KdsProvisionResult { Path = path, Status = "Base KDS criada." };
        }
    }
}
