/*
 * Declares a result holder that pairs a path with a status text.
 */
using System.Data.OleDb;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

using Zenvitor.DbUpdater;

namespace Zenvitor.SystemAdmin
{
    sealed class KdsProvisionResult
    {
        internal string Path;
        internal string Status;
    }
}
