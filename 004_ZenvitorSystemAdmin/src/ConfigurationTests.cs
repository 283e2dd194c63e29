/*
 * Checks the configuration editor on the session's synthetic copy: an edited profile name is
 * saved, a protected column is refused, and a rate outside 0 to 100 rolls back with nothing written.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// Run edits DataTables read with AdminService.ReadView and saves them through
    /// ConfigurationEditor.Save into the backups folder. It then rereads each view, so every check
    /// judges what was stored rather than the edited table. A failed check throws a plain Exception
    /// carrying its message.
    /// </summary>
    internal static class ConfigurationTests
    {
        internal static void Run(AdminSession session, string directory)
        {
            string backups = Path.Combine(directory, "configuration-backups");
            Directory.CreateDirectory(backups);
            DataTable profiles = AdminService.ReadView(session, "Perfis");
            // Single requires exactly one row with ID -9000 in the copy; finding none or several
            // stops the test.
            DataRow profile = profiles.Rows.Cast<DataRow>().Single(r => Convert.ToInt32(r["ID"]) == -9000);
            profile["NOME"] = "Perfil renomeado";
            // Success is read from the start of Save's message, which must report one record.
            if (!ConfigurationEditor.Save(session, "Perfis", profiles, backups).StartsWith("1 registo"))
                throw new Exception("Perfil editado não foi gravado.");
            if (AdminService.ReadView(session, "Perfis").Rows.Cast<DataRow>().Single(r => Convert.ToInt32(r["ID"]) == -9000)["NOME"].ToString() != "Perfil renomeado")
                throw new Exception("Nome do perfil não foi relido.");
            DataTable types = AdminService.ReadView(session, "Tipos de documento");
            types.Rows[0]["TIPO"] = "ALTERADO";
            Refused(() => ConfigurationEditor.Save(session, "Tipos de documento", types, backups), "Campo protegido aceite.");
            DataTable taxes = AdminService.ReadView(session, "IVA e isenções");
            DataRow tax = taxes.Rows.Cast<DataRow>().Single(r => Convert.ToInt32(r["ID"]) == 9000);
            // Motivo changes as well, so the reread below shows whether any part of the refused
            // row was written.
            tax["Taxa"] = 140;
            tax["Motivo"] = "Fora do intervalo";
            Refused(() => ConfigurationEditor.Save(session, "IVA e isenções", taxes, backups), "Taxa acima de 100 aceite.");
            if (AdminService.ReadView(session, "IVA e isenções").Rows.Cast<DataRow>().Single(r => Convert.ToInt32(r["ID"]) == 9000)["Motivo"].ToString() != "Taxa normal")
                throw new Exception("Gravação recusada deixou alterações.");
        }

        private static void Refused(Action action, string message)
        {
            // Only InvalidOperationException counts as a refusal; any other exception escapes, and
            // a normal return throws the message.
            try { action(); }
            catch (InvalidOperationException) { return; }
            throw new Exception(message);
        }
    }
}
