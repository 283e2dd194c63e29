using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Zenvitor.SystemAdmin
{
    /// <summary>
    /// Reads, checks and imports the licence rows in POSTOS_LIC and their modules in
    /// POSTOS_LIC_MODULOS.
    /// </summary>
    internal static class LicenseService
    {
        internal const string Portal="https://my.licensing-portal.example";
        /// <summary>
        /// Column names are kept as the database spells them, including NumberOfMolules.
        /// </summary>
        private static readonly string[] LicenseColumns=new[]{
            "hash","IdSol","ClientId","ClientName","TaxPayer","Parceiro","LicenseStartDate",
            "LicenseEndDate","NumberOfUsers","NumberOfMolules"};

        internal sealed class LicenseIdentity
        {
            internal string CompanyName;internal string TaxId;internal string ClientId;
            internal string LicenseId;internal bool Found;
            internal string Description{get{return Found
                ?"Empresa na licença: "+(string.IsNullOrWhiteSpace(CompanyName)?"—":CompanyName)+
                "\r\nNIF na licença: "+(string.IsNullOrWhiteSpace(TaxId)?"—":TaxId)+
                "\r\nCliente: "+(string.IsNullOrWhiteSpace(ClientId)?"—":ClientId)+
                " · Licença: "+(string.IsNullOrWhiteSpace(LicenseId)?"—":LicenseId)
                :"Não foram encontrados dados legíveis da licença; serão usados os dados do catálogo.";}}
        }

        /// <summary>
        /// Recomputes the stored SHA-256 from seven fields joined by commas, dates as yyyy-MM-dd,
        /// and compares it as uppercase hex ignoring case. Any missing column or bad value returns
        /// false rather than throwing.
        /// </summary>
        internal static bool LegacyIntegrity(DataRow row)
        {
            try{
                string text=
                    Convert.ToDateTime(row["LicenseStartDate"]).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+","+
                    Convert.ToString(row["IdSol"],CultureInfo.InvariantCulture)+","+
                    Convert.ToString(row["ClientId"],CultureInfo.InvariantCulture)+","+
                    Convert.ToString(row["NumberOfUsers"],CultureInfo.InvariantCulture)+","+
                    Convert.ToString(row["NumberOfMolules"],CultureInfo.InvariantCulture)+","+
                    Convert.ToString(row["TaxPayer"])+","+
                    Convert.ToDateTime(row["LicenseEndDate"]).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
                using (var sha=SHA256.Create())
                {
                    string calculated=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","");
                    return string.Equals(Convert.ToString(row["hash"]),calculated,StringComparison.OrdinalIgnoreCase);
                }
            }catch(Exception){return false;}
        }

        /// <summary>
        /// Column names are matched ignoring case, so later checks accept any casing of a column.
        /// </summary>
        private static HashSet<string> Columns(OleDbConnection connection,string table)
        {
            var columns=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (DataTable schema=connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns,new object[]{null,null,table,null}))
                if(schema!=null)foreach(DataRow row in schema.Rows)columns.Add(Convert.ToString(row["COLUMN_NAME"]));
            return columns;
        }

        /// <summary>
        /// Selects only the requested columns that exist, so older schemas still load; with none
        /// present the result is an empty table with no columns.
        /// </summary>
        private static DataTable ReadAvailable(OleDbConnection connection,string table,IEnumerable<string> requested)
        {
            HashSet<string> available=Columns(connection,table);
            string[] selected=requested.Where(available.Contains).ToArray();
            var result=new DataTable();
            if(selected.Length==0)return result;
            // Newest licence first when an end date exists, otherwise by IdSol; with neither the
            // row order is unspecified.
            string order=available.Contains("LicenseEndDate")?" ORDER BY [LicenseEndDate] DESC"
                :available.Contains("IdSol")?" ORDER BY [IdSol] DESC":"";
            using (var adapter=new OleDbDataAdapter("SELECT "+string.Join(",",
                selected.Select(c=>"["+c.Replace("]","]]")+"]"))+" FROM ["+table+"]"+order,connection))
                adapter.Fill(result);
            return result;
        }

        private static string Value(DataRow row,string name)
        {
            return row.Table.Columns.Contains(name) && row[name]!=DBNull.Value
                ?Convert.ToString(row[name]):"";
        }

        /// <summary>
        /// Never throws: a missing file, a missing table or any read error gives an identity with
        /// Found false.
        /// </summary>
        internal static LicenseIdentity Identity(Company company,string databasePassword)
        {
            var result=new LicenseIdentity();
            if(company==null || !File.Exists(company.Database))return result;
            try{
                using (OleDbConnection connection=AdminService.Open(company.Database,databasePassword,false))
                {
                    DataTable table=ReadAvailable(connection,"POSTOS_LIC",new[]{
                        "ClientName","TaxPayer","ClientId","IdSol"});
                    if(table.Rows.Count==0)return result;
                    // Prefers the first row carrying a name or tax ID, falling back to the newest
                    // row.
                    DataRow row=table.Rows.Cast<DataRow>().FirstOrDefault(r=>
                        !string.IsNullOrWhiteSpace(Value(r,"ClientName")) ||
                        !string.IsNullOrWhiteSpace(Value(r,"TaxPayer"))) ?? table.Rows[0];
                    result.CompanyName=Value(row,"ClientName");result.TaxId=Value(row,"TaxPayer");
                    result.ClientId=Value(row,"ClientId");result.LicenseId=Value(row,"IdSol");
                    result.Found=true;
                }
            }catch(Exception){}
            return result;
        }

        internal static DataTable Load(AdminSession session)
        {
            AdminService.Require(session);
            DataTable result;
            using (var connection=AdminService.Open(session.Company.Database,session.DatabasePassword,false))
                result=ReadAvailable(connection,"POSTOS_LIC",LicenseColumns);
            // Two computed columns added after the read; every row gets a text value in both.
            result.Columns.Add("Integridade local");result.Columns.Add("Prazo");
            foreach(DataRow row in result.Rows)
            {
                row["Integridade local"]=LegacyIntegrity(row)
                    ?"Hash legado confere (não é validação web)":"Inconsistente / dados incompletos";
                if(!result.Columns.Contains("LicenseStartDate") || !result.Columns.Contains("LicenseEndDate") ||
                    row["LicenseStartDate"]==DBNull.Value || row["LicenseEndDate"]==DBNull.Value)
                    row["Prazo"]="Sem datas";
                else try{
                    DateTime today=DateTime.Today;
                    // Dates compare by day only, so a licence is still in term for the whole of
                    // its end date.
                    row["Prazo"]=today<Convert.ToDateTime(row["LicenseStartDate"]).Date?"Futura"
                        :today>Convert.ToDateTime(row["LicenseEndDate"]).Date?"Caducada":"Dentro do prazo";
                }catch(Exception){row["Prazo"]="Datas inválidas";}
            }
            AdminService.Audit(session,"licencas-consulta","Registos="+result.Rows.Count);
            return result;
        }

        /// <summary>
        /// Returns an empty table when the module table has no hash column or none of the wanted
        /// columns; a null hash is sent as an empty string.
        /// </summary>
        internal static DataTable Modules(AdminSession session,string hash)
        {
            AdminService.Require(session);
            var result=new DataTable();
            using (var connection=AdminService.Open(session.Company.Database,session.DatabasePassword,false))
            {
                HashSet<string> available=Columns(connection,"POSTOS_LIC_MODULOS");
                string[] selected=new[]{"id","modulo_id","modulo","descricao","LicenseStartDate","LicenseEndDate"}
                    .Where(available.Contains).ToArray();
                if(selected.Length>0 && available.Contains("hash"))
                using (var command=new OleDbCommand("SELECT "+string.Join(",",selected.Select(x=>"["+x+"]"))+
                    " FROM [POSTOS_LIC_MODULOS] WHERE [hash]=?"+(available.Contains("modulo_id")?" ORDER BY [modulo_id]":""),connection))
                {
                    command.Parameters.Add("hash",OleDbType.VarWChar,255).Value=hash??"";
                    using (var adapter=new OleDbDataAdapter(command))adapter.Fill(result);
                }
            }
            AdminService.Audit(session,"licencas-modulos-consulta","Registos="+result.Rows.Count);
            return result;
        }

        /// <summary>Latest licence identifier visible in POSTOS_LIC, or an empty string.</summary>
        internal static string LatestLicenseId(AdminSession session)
        {
            AdminService.Require(session);
            using (var connection=AdminService.Open(session.Company.Database,session.DatabasePassword,false))
            {
                HashSet<string> available=Columns(connection,"POSTOS_LIC");
                if(!available.Contains("IdSol"))return "";
                string order=available.Contains("LicenseEndDate")?" ORDER BY [LicenseEndDate] DESC"
                    :" ORDER BY [IdSol] DESC";
                using (var command=new OleDbCommand("SELECT TOP 1 [IdSol] FROM [POSTOS_LIC]"+order,connection)){
                    object value=command.ExecuteScalar();
                    return value==null || value==DBNull.Value?"":Convert.ToString(value,CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Refuses a licence whose normalised tax ID differs from the company's, before any backup
        /// or write.
        /// </summary>
        internal static string Import(AdminSession session,string path)
        {
            AdminService.Require(session);
            BootstrapLicense license=CompanyBootstrap.License(path);
            if(!string.Equals(LicensePairingService.NormalizeTaxId(session.Company.TaxId),
                LicensePairingService.NormalizeTaxId(license.TaxId),StringComparison.Ordinal))
                throw new InvalidOperationException("A licença pertence ao NIF "+license.TaxId+", diferente da empresa selecionada.");
            string internalFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenvitor","SystemAdmin","Backups","Licencas");
            Directory.CreateDirectory(internalFolder);
            // A verified copy is taken before the write connection opens, so every import attempt
            // leaves a backup even when nothing changes.
            string backup=AdminService.CopyVerified(session.Company.Database,internalFolder);
            string hash=Convert.ToString(license.Header.Rows[0]["hash"]);bool complete;
            using (var connection=AdminService.Open(session.Company.Database,session.DatabasePassword,true))
            {
                AdminService.RequireOnConnection(session,connection);
                using (var transaction=connection.BeginTransaction())
                {
                    // Counts as already installed only with exactly one header row for this hash
                    // and module rows that match the file one for one.
                    complete=Scalar(connection,transaction,"SELECT COUNT(*) FROM [POSTOS_LIC] WHERE [hash]=?",hash)==1 &&
                        ExistingModulesMatch(connection,transaction,hash,license);
                    if(!complete)
                    {
                        // Otherwise the licence is replaced whole: modules first, then the header,
                        // all inside the same transaction.
                        Execute(connection,transaction,"DELETE FROM [POSTOS_LIC_MODULOS] WHERE [hash]=?",hash);
                        Execute(connection,transaction,"DELETE FROM [POSTOS_LIC] WHERE [hash]=?",hash);
                        Dictionary<string,object> header=license.Header.Columns.Cast<DataColumn>()
                            .ToDictionary(column=>column.ColumnName,column=>license.Header.Rows[0][column]);
                        HashSet<string> headerColumns=Columns(connection,"POSTOS_LIC");
                        if(headerColumns.Contains("Created_at"))header["Created_at"]=DateTime.Now;
                        if(headerColumns.Contains("Updated_at"))header["Updated_at"]=DateTime.Now;
                        // Only keys that exist as columns are inserted, so extra fields in the
                        // file or missing timestamp columns are ignored.
                        CompanyBootstrap.Insert(connection,transaction,"POSTOS_LIC",
                            header.Where(item=>headerColumns.Contains(item.Key))
                                .ToDictionary(item=>item.Key,item=>item.Value));
                        // New ids continue from the current maximum, e.g. max 41 and three modules
                        // give 42, 43, 44; an empty table starts at 1.
                        int nextId=Scalar(connection,transaction,"SELECT COUNT(*) FROM [POSTOS_LIC_MODULOS]","")==0?
                            0:Scalar(connection,transaction,"SELECT MAX([id]) FROM [POSTOS_LIC_MODULOS]","");
                        HashSet<string> moduleColumns=Columns(connection,"POSTOS_LIC_MODULOS");
                        foreach(Tuple<int,string> module in license.Modules)
                        {
                            // Unknown module numbers fall back to the number itself as the code.
                            string code;if(!CompanyBootstrap.ModuleCodes.TryGetValue(module.Item1,out code))
                                code=module.Item1.ToString(CultureInfo.InvariantCulture);
                            var row=new Dictionary<string,object>{{"id",++nextId},{"hash",hash},
                                {"modulo_id",module.Item1},{"modulo",code},{"descricao",code},
                                {"hashModulo",module.Item2},{"tipo",0},
                                {"LicenseStartDate",license.Header.Rows[0]["LicenseStartDate"]},
                                {"LicenseEndDate",license.Header.Rows[0]["LicenseEndDate"]},
                                {"Created_at",DateTime.Now},{"Updated_at",DateTime.Now}};
                            CompanyBootstrap.Insert(connection,transaction,"POSTOS_LIC_MODULOS",
                                row.Where(item=>moduleColumns.Contains(item.Key))
                                    .ToDictionary(item=>item.Key,item=>item.Value));
                        }
                    }
                    transaction.Commit();
                }
            }
            AdminService.Audit(session,"licenca-importada","hash="+hash+"; completa="+complete+"; backup="+backup);
            return complete?"A licença já estava completa nesta empresa.":
                "Licença importada com "+license.Modules.Count+" módulo(s). Cópia anterior: "+backup;
        }

        /// <summary>
        /// Any duplicate module id, a missing key column or a hash mismatch means the stored
        /// modules are treated as incomplete.
        /// </summary>
        private static bool ExistingModulesMatch(OleDbConnection connection,OleDbTransaction transaction,
            string hash,BootstrapLicense license)
        {
            HashSet<string> columns=Columns(connection,"POSTOS_LIC_MODULOS");
            if(!columns.Contains("hash") || !columns.Contains("modulo_id") || !columns.Contains("hashModulo"))return false;
            var existing=new Dictionary<int,string>();
            using (var command=new OleDbCommand("SELECT [modulo_id],[hashModulo] FROM [POSTOS_LIC_MODULOS] WHERE [hash]=?",connection,transaction))
            {
                command.Parameters.Add("hash",OleDbType.VarWChar,255).Value=hash;
                using (OleDbDataReader reader=command.ExecuteReader())
                    while(reader.Read())
                    {
                        int moduleId=Convert.ToInt32(reader["modulo_id"],CultureInfo.InvariantCulture);
                        if(existing.ContainsKey(moduleId))return false;
                        existing.Add(moduleId,Convert.ToString(reader["hashModulo"]));
                    }
            }
            return existing.Count==license.Modules.Count && license.Modules.All(module=>
                existing.ContainsKey(module.Item1) && string.Equals(existing[module.Item1],module.Item2,StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Binds the single parameter only when the SQL has a placeholder; a null or DBNull result
        /// reads as 0.
        /// </summary>
        private static int Scalar(OleDbConnection connection,OleDbTransaction transaction,string sql,string value)
        {
            using (var command=new OleDbCommand(sql,connection,transaction))
            {
                if(sql.Contains("?"))command.Parameters.Add("hash",OleDbType.VarWChar,255).Value=value;
                object result=command.ExecuteScalar();
                return result==null || result==DBNull.Value?0:Convert.ToInt32(result,CultureInfo.InvariantCulture);
            }
        }
        private static void Execute(OleDbConnection connection,OleDbTransaction transaction,string sql,string value)
        {
            using (var command=new OleDbCommand(sql,connection,transaction))
            {
                command.Parameters.Add("hash",OleDbType.VarWChar,255).Value=value;command.ExecuteNonQuery();
            }
        }
    }
}
