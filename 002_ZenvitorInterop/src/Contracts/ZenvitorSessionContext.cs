/*
 * Session data exchanged as a data contract with fixed member names and order: the company, user,
 * workstation, till, service year, database connection, language, theme and permission list. The
 * explicit names keep the serialized keys stable even if a property is renamed. ComVisible(false)
 * keeps the type out of COM even though it is public.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Zenvitor.Interop.Contracts
{
    [ComVisible(false)]
    [DataContract]
    public sealed class ZenvitorSessionContext
    {
        /// <summary>
        /// These defaults apply only when code creates the object. DataContractSerializer does not
        /// run constructors when it deserializes, so any member missing from incoming data stays
        /// null or 0 rather than taking these values.
        /// </summary>
        public ZenvitorSessionContext()
        {
            SchemaVersion = 1;
            EmpresaNif = string.Empty;
            EmpresaNome = string.Empty;
            UtilizadorNome = string.Empty;
            PostoNome = string.Empty;
            DatabaseType = string.Empty;
            ConnectionString = string.Empty;
            Language = "pt-PT";
            Theme = "default";
            Permissions = new string[0];
        }

        /// <summary>
        /// IsRequired makes deserialization fail when "schemaVersion" is absent, which gives
        /// readers a field they can always branch on.
        /// </summary>
        [DataMember(Name = "schemaVersion", Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "empresaId", Order = 2)]
        public int EmpresaId { get; set; }

        [DataMember(Name = "empresaNif", Order = 3)]
        public string EmpresaNif { get; set; }

        [DataMember(Name = "empresaNome", Order = 4)]
        public string EmpresaNome { get; set; }

        [DataMember(Name = "utilizadorId", Order = 5)]
        public int UtilizadorId { get; set; }

        [DataMember(Name = "utilizadorNome", Order = 6)]
        public string UtilizadorNome { get; set; }

        [DataMember(Name = "perfilId", Order = 7)]
        public int PerfilId { get; set; }

        [DataMember(Name = "postoId", Order = 8)]
        public int PostoId { get; set; }

        [DataMember(Name = "postoNome", Order = 9)]
        public string PostoNome { get; set; }

        [DataMember(Name = "caixaId", Order = 10)]
        public int CaixaId { get; set; }

        [DataMember(Name = "anoServico", Order = 11)]
        public int AnoServico { get; set; }

        [DataMember(Name = "databaseType", Order = 12)]
        public string DatabaseType { get; set; }

        /// <summary>
        /// The serialized key is "connection", not the property name. Writers and readers outside
        /// .NET must use that key.
        /// </summary>
        [DataMember(Name = "connection", Order = 13)]
        public string ConnectionString { get; set; }

        [DataMember(Name = "language", Order = 14)]
        public string Language { get; set; }

        [DataMember(Name = "theme", Order = 15)]
        public string Theme { get; set; }

        [DataMember(Name = "permissoes", Order = 16)]
        public string[] Permissions { get; set; }
    }
}
