using System;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// Signed-in administrator of one company, created by AdminService.Login and checked by
    /// AdminService.Require until ExpiresUtc.
    /// </summary>
    internal sealed class AdminSession
    {
        internal Company Company { get; set; }
        internal int UserId { get; set; }
        internal string UserName { get; set; }
        internal string PasswordHash { get; set; }
        internal string DatabasePassword { get; set; }
        internal DateTime ExpiresUtc { get; set; }
    }

    /// <summary>
    /// One row of the Empresas catalog; Database is the full path of the company's MDB.
    /// </summary>
    internal sealed class Company
    {
        internal int Id { get; set; }
        internal string Name { get; set; }
        internal string TaxId { get; set; }
        internal string Database { get; set; }
        public override string ToString() { return Id + " · " + Name; }
    }

    /// <summary>
    /// Account offered by the login dialog; the combo shows it by ToString.
    /// </summary>
    internal sealed class LoginAccount
    {
        internal string Login { get; set; }
        internal string Name { get; set; }
        public override string ToString() { return string.IsNullOrEmpty(Name) ? Login : Login + " · " + Name; }
    }
}
