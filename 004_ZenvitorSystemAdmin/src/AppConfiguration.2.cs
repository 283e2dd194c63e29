using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Zenvitor.SystemAdmin;

internal sealed class AppConfiguration {
    /// <summary>
    /// A missing file yields defaults; a file that exists but is empty or lacks AppRoot or
    /// Companies throws rather than falling back.
    /// </summary>
    public static AppConfiguration Read() {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zenvitor.SystemAdmin.json");
        if (!File.Exists(path)) return new AppConfiguration();
        var configuration = new JavaScriptSerializer().Deserialize<AppConfiguration>(File.ReadAllText(path));
        if (configuration == null || string.IsNullOrWhiteSpace(configuration.AppRoot) || string.IsNullOrWhiteSpace(configuration.Companies)) throw new InvalidOperationException("Configuração do administrador inválida: " + path);
        return configuration;
    }
    public string AppRoot { get; set; } = @"C:\Zenvitor erp";
    /// <summary>
    /// Companies has the catalog default, which startup may treat as a DSN name.
    /// </summary>
    public string Companies { get; set; } = "ZenvitorEmpresas";
}

internal sealed class StartupCatalog { internal string Path; internal bool Created; }
