/*
 * Holds the data for setting up a company from a license file: the license's header table and
 * modules, a preview summary for display, and the options gathered for the setup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QRCoder;
using Zenvitor.DbUpdater;
using Zenvitor.Interop;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
    internal sealed class BootstrapLicense
    {
        internal DataTable Header;
        internal string FileHash;
        /// <summary>
        /// Reads row 0 of Header, so Header must be set and hold at least one row; a DBNull cell
        /// becomes an empty string.
        /// </summary>
        internal string Name { get { return Convert.ToString(Header.Rows[0]["ClientName"]); } }
        internal string TaxId { get { return Convert.ToString(Header.Rows[0]["TaxPayer"]); } }
        internal List<Tuple<int, string>> Modules = new List<Tuple<int, string>>();
    }

    internal sealed class LicensePreview
    {
        internal string Name, TaxId, ClientId, LicenseId, Partner, Warning;
        /// <summary>
        /// Joins the fields into CRLF-separated lines and shows a dash for any null or whitespace
        /// value; Warning is not part of this text.
        /// </summary>
        internal string Details { get { return "Empresa: " + (String.IsNullOrWhiteSpace(Name) ? "—" : Name) + "\r\nNIF: " + (String.IsNullOrWhiteSpace(TaxId) ? "—" : TaxId)
                    + "\r\nCliente: " + (String.IsNullOrWhiteSpace(ClientId) ? "—" : ClientId) + " · Licença: " + (String.IsNullOrWhiteSpace(LicenseId) ? "—" : LicenseId)
                    + "\r\nParceiro: " + (String.IsNullOrWhiteSpace(Partner) ? "—" : Partner); } }
    }

    internal sealed class BootstrapOptions
    {
        /// <summary>
        /// Only Warehouse and Currency have defaults; the other strings start as null.
        /// </summary>
        internal string LicenseFile, Destination, Catalog, Address, Phone, Email, Login, Password, UserName, Business, Warehouse = "Principal", Currency = "AKZ", NewProfileName, NewProfileDescription;
        internal int Regime, TaxId, ProfileId;
        internal DataTable ArticleTypes, Families;
    }
}
