/*
 * Loads administrator settings from a JSON file beside the executable, or returns the built-in
 * defaults when that file is absent.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Zenvitor.SystemAdmin
{
    internal sealed class AppConfiguration
    {
        public string AppRoot { get; set; } = @"C:\Zenvitor erp";
        public string Companies { get; set; } = "ZenvitorEmpresas";
        /// <summary>Base address of the licence pairing portal.</summary>
        public string LicenseServer { get; set; } = "http://localhost:5087/";
        /// <summary>Base address of the product update catalog and installers.</summary>
        public string ProductUpdates { get; set; } = "http://localhost:5088/downloads/produtos/";

        public static AppConfiguration Read()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zenvitor.SystemAdmin.json");
            if (!File.Exists(path)) return new AppConfiguration();
            AppConfiguration value = new JavaScriptSerializer().Deserialize<AppConfiguration>(File.ReadAllText(path));
            // Keys missing from the JSON keep the initializer defaults, because the serializer
            // constructs the object first; only explicit blank values or a null result reach this
            // rejection.
            if (value == null || string.IsNullOrWhiteSpace(value.AppRoot) || string.IsNullOrWhiteSpace(value.Companies))
                throw new InvalidOperationException("Configuração do administrador inválida: " + path);
            return value;
        }
    }
}
