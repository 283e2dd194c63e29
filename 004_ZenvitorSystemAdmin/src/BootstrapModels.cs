/*
 * Data holders for license setup: a loaded license with its header table, file hash and module
 * list, a preview formatted for display, and the options gathered before creating a company.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Zenvitor.SystemAdmin
{
    internal sealed class BootstrapLicense
    {
        internal DataTable Header;
        internal string FileHash;
        /// <summary>
        /// Name and TaxId read the first header row, so Header must be set and hold at least one
        /// row or the getters throw.
        /// </summary>
        internal string Name { get { return Convert.ToString(Header.Rows[0]["ClientName"]); } }
        internal string TaxId { get { return Convert.ToString(Header.Rows[0]["TaxPayer"]); } }
        /// <summary>
        /// Each module is stored as a number paired with a text.
        /// </summary>
        internal List<Tuple<int, string>> Modules = new List<Tuple<int, string>>();
    }
    internal sealed class LicensePreview
    {
        internal string Name, TaxId, ClientId, LicenseId, Partner, Warning;
        /// <summary>
        /// Four lines joined with CRLF; any blank or whitespace field is shown as a dash, e.g. an
        /// empty Partner yields "Parceiro: —".
        /// </summary>
        internal string Details { get { return "Empresa: " + (string.IsNullOrWhiteSpace(Name) ? "—" : Name) + "\r\nNIF: " + (string.IsNullOrWhiteSpace(TaxId) ? "—" : TaxId) + "\r\nCliente: " + (string.IsNullOrWhiteSpace(ClientId) ? "—" : ClientId) + " · Licença: " + (string.IsNullOrWhiteSpace(LicenseId) ? "—" : LicenseId) + "\r\nParceiro: " + (string.IsNullOrWhiteSpace(Partner) ? "—" : Partner); } }
    }
    internal sealed class BootstrapOptions
    {
        /// <summary>
        /// Only Warehouse and Currency have default values; every other string starts as null.
        /// </summary>
        internal string LicenseFile, Destination, Catalog, Warehouse = "Principal", Currency = "AKZ", Address, Phone, Email, Login, Password, UserName, Business;
        internal string[] LicenseFiles;
        internal int Regime, TaxId, ProfileId; internal string NewProfileName, NewProfileDescription;
        internal DataTable ArticleTypes, Families;
    }
}
