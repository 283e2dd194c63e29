using System.Runtime.CompilerServices;

// SystemAdmin and DbUpdater use the library's internal forms, contracts and palette by name.
[assembly: InternalsVisibleTo("Zenvitor.SystemAdmin")]
[assembly: InternalsVisibleTo("Zenvitor.DbUpdater")]
