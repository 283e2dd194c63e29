/*
 * Serves an administration tool for Access company databases. It reads the company list from a
 * catalog, either as a database file or as an ODBC DSN name. It signs an administrator in against
 * the ERP user table and issues a 15-minute session. Every later action re-checks that session
 * against the live account before it runs: reading fixed views or making a SHA-256-verified backup
 * copy. Refused logins and admin actions are appended as JSON lines to a per-day file under local
 * app data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Zenvitor.DbUpdater;
namespace Zenvitor.SystemAdmin
{
    internal static class AdminService
    {
        /// <summary>
        /// The provider is chosen by file extension: ".accdb" uses ACE 12 and every other extension
        /// uses Jet 4.0. The connection opens read-only unless exclusive is requested. An "OLE DB
        /// Services" value of -2 enables all services except pooling.
        /// </summary>
        internal static OleDbConnection Open(string path, string password, bool exclusive=false)
        {
            if(!File.Exists(path)) throw new FileNotFoundException("A base de dados não existe.",path);
            var b=new OleDbConnectionStringBuilder{Provider=Path.GetExtension(path).Equals(".accdb",StringComparison.OrdinalIgnoreCase)?"Microsoft.ACE.OLEDB.12.0":"Microsoft.Jet.OLEDB.4.0",DataSource=Path.GetFullPath(path)};
            b["Mode"]=exclusive?"Share Exclusive":"Read";b["OLE DB Services"]=-2;b["Persist Security Info"]=false;
            // Callers that pass "" get no database password.
            if(!string.IsNullOrEmpty(password))b["Jet OLEDB:Database Password"]=password;
            // On success the caller owns and must dispose the open connection; on failure it is
            // disposed here before the exception is rethrown.
            var c=new OleDbConnection(b.ConnectionString);try{c.Open();return c;}catch{c.Dispose();throw;}
        }
        /// <summary>
        /// If catalog names an existing file it is opened as Access; otherwise it is taken as an
        /// ODBC DSN. Rows come back ordered by EMPRESA and then ID.
        /// </summary>
        internal static List<Company> Companies(string catalog,string root)
        {
            var t=new DataTable();
            if(File.Exists(catalog))
            {
                using(var c=Open(catalog,"",false))
                using(var a=new OleDbDataAdapter("SELECT ID,EMPRESA,NIF,BaseDadosCaminho,BaseDadosNome FROM Empresas ORDER BY EMPRESA,ID",c))a.Fill(t);
            }
            else
            {
                var b=new OdbcConnectionStringBuilder();b["DSN"]=catalog;
                using(var c=new OdbcConnection(b.ConnectionString))
                using(var a=new OdbcDataAdapter("SELECT ID,EMPRESA,NIF,BaseDadosCaminho,BaseDadosNome FROM Empresas ORDER BY EMPRESA,ID",c))a.Fill(t);
            }
            var result=new List<Company>();
            foreach(DataRow r in t.Rows)
            {
                // Clone copies only the schema, so each call to TargetsFromRows sees exactly this
                // one row; Single throws unless it yields exactly one target.
                var one=t.Clone();one.ImportRow(r);
                var target=DatabaseService.TargetsFromRows(one,root).Single();
                result.Add(new Company{Id=Convert.ToInt32(r["ID"]),Name=Convert.ToString(r["EMPRESA"]),TaxId=Convert.ToString(r["NIF"]),Database=target.Path});
            }
            return result;
        }
        /// <summary>
        /// Returns the uppercase hex of the MD5 digest of the UTF-8 bytes. BitConverter gives 16
        /// bytes as 47 characters, for example "0A-1B-...", and removing the dashes leaves the 32
        /// characters that EqualHash requires.
        /// </summary>
        internal static string LegacyHash(string password)
        {
            using(var md=MD5.Create())return BitConverter.ToString(md.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-","");
        }
        internal static bool EqualHash(string a,string b)
        {
            if(a==null||b==null||a.Length!=32||b.Length!=32)return false;
            // XOR differences are ORed over all 32 positions with no early exit. Comparing
            // upper-cased characters lets a lowercase stored hash match.
            int diff=0;for(int i=0;i<32;i++)diff |= char.ToUpperInvariant(a[i]) ^ char.ToUpperInvariant(b[i]);
            return diff==0;
        }
        /// <summary>
        /// A row passes only as LOGIN_TIPO 0, NIVEL_ID 3, OPTACESSO other than -1, non-zero PERFIL,
        /// empty ORIGINAL_PASS and a matching hash. Each DBNull check comes first, so a null column
        /// fails instead of throwing in Convert.
        /// </summary>
        internal static bool Eligible(DataRow row,string hash)
        {
            return row["LOGIN_TIPO"]!=DBNull.Value && Convert.ToInt32(row["LOGIN_TIPO"])==0
             && row["NIVEL_ID"]!=DBNull.Value && Convert.ToInt32(row["NIVEL_ID"])==3
             && row["OPTACESSO"]!=DBNull.Value && Convert.ToInt32(row["OPTACESSO"])!=-1
             && row["PERFIL"]!=DBNull.Value && Convert.ToInt32(row["PERFIL"])!=0
             && string.IsNullOrEmpty(Convert.ToString(row["ORIGINAL_PASS"]))
             && EqualHash(Convert.ToString(row["LOGIN_PASS"]),hash);
        }
        /// <summary>
        /// The inner join drops users whose PERFIL has no row in UTILIZADOR_PERFIL. The positional
        /// "?" parameter is limited to 20 characters, the same limit Login enforces.
        /// </summary>
        private static DataTable Account(OleDbConnection c,string login)
        {
            using(var q=new OleDbCommand("SELECT U.ID,U.NOME,U.LOGIN_NOME,U.LOGIN_TIPO,U.NIVEL_ID,U.OPTACESSO,U.PERFIL,U.ORIGINAL_PASS,U.LOGIN_PASS FROM UTILIZADOR U INNER JOIN UTILIZADOR_PERFIL P ON U.PERFIL=P.ID WHERE U.LOGIN_NOME=?",c))
            {q.Parameters.Add("login",OleDbType.VarWChar,20).Value=login;var t=new DataTable();using(var a=new OleDbDataAdapter(q))a.Fill(t);return t;}
        }
        /// <summary>
        /// Exactly one matching row is required, so an unknown login and a login name held by
        /// several users are both refused. A refusal is audited with a null session, which logs
        /// null company and user and puts the company id only in the detail.
        /// </summary>
        internal static AdminSession Login(Company company,string login,string password,string dbPassword)
        {
            if(string.IsNullOrWhiteSpace(login)||login.Length>20||string.IsNullOrEmpty(password))throw new InvalidOperationException("Indique a conta administrativa e a palavra-passe do ERP.");
            string hash=LegacyHash(password);
            using(var c=Open(company.Database,dbPassword,false))
            {
                var rows=Account(c,login);
                if(rows.Rows.Count!=1 || !Eligible(rows.Rows[0],hash))
                {Audit(null,"login-recusado","empresa="+company.Id);throw new UnauthorizedAccessException("Acesso recusado. É necessária uma conta ativa de nível Administrador, com perfil e palavra-passe definitiva. Contas antigas que exigem redefinição devem ser regularizadas no ERP.");}
                // The hash and database password are kept so that Require can re-verify the
                // account and reopen the database later. The expiry is fixed at login and is never
                // extended.
                var r=rows.Rows[0];var s=new AdminSession{Company=company,UserId=Convert.ToInt32(r["ID"]),UserName=Convert.ToString(r["LOGIN_NOME"]),PasswordHash=hash,DatabasePassword=dbPassword,ExpiresUtc=DateTime.UtcNow.AddMinutes(15)};
                Audit(s,"login","permitido");return s;
            }
        }
        /// <summary>
        /// Runs without a session and lists every non-blank login with surrounding spaces trimmed,
        /// for example to fill a login picker.
        /// </summary>
        internal static List<LoginAccount> LoginAccounts(Company company,string dbPassword)
        {
            if(company==null)throw new ArgumentNullException("company");
            using(var c=Open(company.Database,dbPassword,false))
            using(var q=new OleDbCommand("SELECT LOGIN_NOME,NOME FROM UTILIZADOR WHERE LOGIN_NOME Is Not Null AND Trim(LOGIN_NOME)<>'' ORDER BY NOME,LOGIN_NOME",c))
            using(var reader=q.ExecuteReader())
            {
                var result=new List<LoginAccount>();
                while(reader.Read())result.Add(new LoginAccount{Login=Convert.ToString(reader["LOGIN_NOME"]).Trim(),Name=Convert.ToString(reader["NOME"]).Trim()});
                return result;
            }
        }
        /// <summary>
        /// Beyond the expiry check, this reopens the database and re-applies the login rules. A
        /// profile, level or password change made in the ERP therefore ends access before the 15
        /// minutes are up.
        /// </summary>
        internal static void Require(AdminSession session)
        {
            if(session==null || DateTime.UtcNow>=session.ExpiresUtc) throw new UnauthorizedAccessException("A sessão expirou. Volte a autenticar-se na empresa.");
            using(var c=Open(session.Company.Database,session.DatabasePassword,false)) RequireOnConnection(session,c);
        }
        /// <summary>
        /// Performs the same account re-check on a connection the caller already holds.
        /// </summary>
        internal static void RequireOnConnection(AdminSession session,OleDbConnection c)
        {
            if(session==null || DateTime.UtcNow>=session.ExpiresUtc) throw new UnauthorizedAccessException("A sessão expirou.");
            var rows=Account(c,session.UserName);
            if(rows.Rows.Count!=1 || !Eligible(rows.Rows[0],session.PasswordHash) || Convert.ToInt32(rows.Rows[0]["ID"])!=session.UserId)
                throw new UnauthorizedAccessException("A conta deixou de ter acesso administrativo. Volte a autenticar-se.");
        }
        /// <summary>
        /// Only SQL stored in Views can run. An unknown name throws KeyNotFoundException from the
        /// indexer after the session check has passed. The audit is written only after the fill
        /// succeeds.
        /// </summary>
        internal static DataTable ReadView(AdminSession session,string name)
        {
            Require(session);
            using(var c=Open(session.Company.Database,session.DatabasePassword,false))
            using(var q=new OleDbCommand(Views[name],c))
            {q.CommandTimeout=30;var t=new DataTable();using(var a=new OleDbDataAdapter(q))a.Fill(t);Audit(session,"consulta",name);return t;}
        }
        /// <summary>
        /// Keys are the labels callers pass to ReadView. Values are fixed read-only SELECTs.
        /// </summary>
        internal static readonly Dictionary<string,string> Views=new Dictionary<string,string>
        {
            {"Tipos de artigo","SELECT ID,TIPO,SAFTProductType,IVA_ID FROM PRODUTOS_TIPO ORDER BY TIPO,ID"},
            {"Tipos de documento","SELECT ID,TIPO,DESCRICAO,SAFTSourceDocuments,SAFTInvoiceType FROM FACTURAS_TIPO ORDER BY TIPO,ID"},
            {"Perfis","SELECT ID,NOME,DESCRICAO FROM UTILIZADOR_PERFIL ORDER BY NOME,ID"},
            {"Utilizadores","SELECT ID,NOME,LOGIN_NOME,PERFIL,NIVEL_ID,LOGIN_TIPO,OPTACESSO FROM UTILIZADOR ORDER BY NOME,ID"},
            {"IVA e isenções","SELECT ID,Codigo,Taxa,TaxType,TaxCountryRegion,Motivo FROM Facturas_IVA_isencao ORDER BY Codigo,ID"},
            {"Permissões","SELECT UTILIZADOR_PERFIL,CHAVE,MODULO FROM NAVEGADOR_PERMISSOES ORDER BY UTILIZADOR_PERFIL,CHAVE"}
        };
        /// <summary>
        /// Logs are per Windows user because the folder is under LocalApplicationData.
        /// </summary>
        internal static string LogDirectory
        {get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zenvitor","SystemAdmin","Logs");}}
        internal static void Audit(AdminSession session,string operation,string detail)
        {
            Directory.CreateDirectory(LogDirectory);
            // With a null session, company and user serialize as null.
            var data=new{utc=DateTime.UtcNow.ToString("o"),machine=Environment.MachineName,company=session==null?(int?)null:session.Company.Id,user=session==null?(int?)null:session.UserId,operation,detail};
            // The file is named by UTC date, for example 20240101.jsonl, and receives one JSON
            // object per line. Any IO exception reaches the caller.
            File.AppendAllText(Path.Combine(LogDirectory,DateTime.UtcNow.ToString("yyyyMMdd")+".jsonl"),new JavaScriptSerializer().Serialize(data)+Environment.NewLine,Encoding.UTF8);
        }
        internal static void SpaceFor(string destinationDirectory,long bytes)
        {
            if(bytes<0)throw new ArgumentOutOfRangeException("bytes");
            if(!Directory.Exists(destinationDirectory))throw new DirectoryNotFoundException("Escolha uma pasta de destino existente.");
            // The space check works on the root of the full path, and a UNC root starting with two
            // backslashes is rejected before DriveInfo is used.
            string root=Path.GetPathRoot(Path.GetFullPath(destinationDirectory));
            if(root.StartsWith(@"\\",StringComparison.Ordinal))throw new IOException("Nesta versão, escolha um disco local para a cópia verificada; a validação de espaço em partilhas ainda não está disponível.");
            var drive=new DriveInfo(root);
            // 128 MiB is 134,217,728 bytes, so a 500,000,000-byte database needs 634,217,728 bytes
            // free. A drive that is not ready also fails.
            const long margin=128L*1024*1024;
            if(!drive.IsReady || drive.AvailableFreeSpace<bytes+margin)
                throw new IOException("Espaço insuficiente no destino. É necessário o tamanho da base mais 128 MB de margem. Escolha outro disco.");
        }
        internal static string CopyVerified(string source,string directory)
        {
            SpaceFor(directory,new FileInfo(source).Length);
            // The name is the source base name plus a UTC timestamp to milliseconds, a dashless
            // GUID and the original extension. CreateNew throws rather than overwrite if that name
            // already exists.
            string destination=Path.Combine(directory,Path.GetFileNameWithoutExtension(source)+"_"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff")+"_"+Guid.NewGuid().ToString("N")+Path.GetExtension(source));
            // FileShare.None makes the open fail while another process holds the file, and blocks
            // other writers while the hash and copy run.
            using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.None))
            {
                string originalHash;using(var sha=SHA256.Create())originalHash=BitConverter.ToString(sha.ComputeHash(input));
                // Hashing left the stream at its end, so it is rewound before copying. Flush(true)
                // pushes the data to disk before it is read back.
                input.Position=0;using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {input.CopyTo(output);output.Flush(true);}
                // The verification re-reads the written file. A mismatched copy is left in place
                // and its path is included in the exception message.
                using(var verification=File.OpenRead(destination))using(var sha=SHA256.Create())
                {if(originalHash!=BitConverter.ToString(sha.ComputeHash(verification)))throw new IOException("A cópia não passou a verificação SHA-256. Foi preservada para diagnóstico: "+destination);}
            }
            return destination;
        }
        internal static string Backup(AdminSession session,string directory)
        {
            Require(session);
            // The start entry is written before copying, so a failed copy still leaves a trace of
            // the attempt.
            Audit(session,"backup-inicio",directory);
            string copy=CopyVerified(session.Company.Database,directory);
            // A failure to write the final log entry does not discard a verified copy. The path is
            // returned with a warning on a new line.
            try{Audit(session,"backup-verificado",copy);}catch{return copy+"\r\nAVISO: cópia verificada, mas não foi possível concluir o log local.";}
            return copy;
        }
        /// <summary>
        /// The model must pass ApprovedModel. Any non-zero row count in the six tables marks that
        /// table as blocking creation.
        /// </summary>
        internal static DataTable ModelReadiness(string model)
        {
            if(!DatabaseService.ApprovedModel(model))throw new InvalidOperationException("O modelo não corresponde ao modelo oficial validado.");
            var t=new DataTable();t.Columns.Add("Tabela");t.Columns.Add("Registos",typeof(int));t.Columns.Add("Estado");
            using(var c=Open(model,"",false))
            {
                foreach(string name in new[]{"FACTURAS","FACTURAS_ITENS","SUB_UNIDADES_CAIXAS","CONTAS","UTILIZADOR","UTILIZADOR_HISTORICO"})
                using(var q=new OleDbCommand("SELECT COUNT(*) FROM ["+name+"]",c))
                {int count=Convert.ToInt32(q.ExecuteScalar());t.Rows.Add(name,count,count==0?"Sem registos":"Requer preparação do modelo; criação bloqueada");}
            }
            return t;
        }
        internal static string Diagnostics(string database)
        {
            var sb=new StringBuilder();
            sb.AppendLine("Computador: "+Environment.MachineName);
            sb.AppendLine("Processo: "+(Environment.Is64BitProcess?"64":"32")+" bits");
            sb.AppendLine("TEMP: "+Path.GetTempPath());
            // Only ready fixed drives are listed. Free space is divided by 2^30, so 53,687,091,200
            // bytes shows as 50.00 GB.
            foreach(var drive in DriveInfo.GetDrives().Where(d=>d.IsReady&&d.DriveType==DriveType.Fixed))sb.AppendLine(drive.Name+" livre: "+(drive.AvailableFreeSpace/1073741824.0).ToString("N2")+" GB");
            // The database size line appears only when the file exists, and nothing on the machine
            // is changed.
            if(File.Exists(database))sb.AppendLine("Base selecionada: "+new FileInfo(database).Length.ToString("N0")+" bytes");
            sb.AppendLine("Diagnóstico apenas desta máquina; não altera TEMP, registo do Windows ou MaxLocksPerFile.");
            return sb.ToString();
        }
    }
}
