/*
 * Holds one user edit as plain fields: target database, user ID, original row, registration data,
 * string lists and numeric limits.
 */
using System.Data;
using Zenvitor.Interop.Contracts;

namespace Zenvitor.SystemAdmin
{
    internal sealed class UserEdit { internal string Database; internal long UserId; internal DataRow Original; internal UserRegistrationData Data; internal string Profiles, Warehouses, Tills, Accounts; internal int MaxLevel, MaxAccess; }
}
