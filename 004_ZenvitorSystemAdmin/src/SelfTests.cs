/*
 * Runs the administration tool's checks in a caller-supplied empty folder and writes a JSON report
 * listing the names of the checks that passed. Every assertion goes through the check delegate,
 * which throws on the first failure, so the report is written only when all earlier checks passed.
 * Run starts with in-memory checks: hashing, account eligibility and session expiry. It then runs
 * backup copies of synthetic bytes, Startup against a copied catalog model when one is given,
 * Integration on a freshly created Jet database, and ModelFirstAdministrator on a copied company
 * model when one is given. Files the tests create go into the folder with create-new or
 * no-overwrite modes, so a reused folder makes the run fail rather than overwrite.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Web.Script.Serialization;
using Zenvitor.DbUpdater;

namespace Zenvitor.SystemAdmin;

internal static class SelfTests {
    internal static void Run(string directory, string catalogModel, string companyModel) {
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Indique uma pasta isolada existente para os testes.");
        var report = Path.Combine(directory, "systemadmin-tests.json");
        // Checked up front, so a reused folder fails before any test creates files.
        if (File.Exists(report)) throw new IOException("O relatório já existe; use uma pasta nova.");
        var results = new List<string>();
        // Throws with the failing name on the first false condition; passing names accumulate in
        // run order for the report.
        Action<bool, string> check = (condition, name) => { if (!condition) throw new Exception("Falhou: " + name); results.Add(name); };
        var hash = AdminService.LegacyHash("test-only");
        // A fixed expected hash for "abc" pins the exact output, including uppercase hex.
        check(AdminService.LegacyHash("abc") == "900150983CD24FB0D6963F7D28E17F72", "MD5 UTF-8 compatível");
        // EqualHash ignores case but compares whole strings, so a hash with a prefix added must
        // not match.
        check(AdminService.EqualHash(hash.ToLowerInvariant(), hash), "Hash completo sem distinção de caixa");
        check(!AdminService.EqualHash("prefix" + hash, hash), "Rejeita substring legada");
        check(!AdminService.EqualHash(AdminService.LegacyHash("outro"), hash), "Rejeita senha diferente");
        // A table with just the columns Eligible reads; the first row is an eligible administrator
        // (LOGIN_TIPO 0, NIVEL_ID 3, OPTACESSO 1, PERFIL -99, empty ORIGINAL_PASS, LOGIN_PASS
        // equal to the hash).
        var table = new DataTable();
        foreach (var name in new[] { "LOGIN_TIPO", "NIVEL_ID", "OPTACESSO", "PERFIL" }) table.Columns.Add(name, typeof(int));
        table.Columns.Add("ORIGINAL_PASS");
        table.Columns.Add("LOGIN_PASS");
        var row = table.Rows.Add(0, 3, 1, -99, "", hash);
        check(AdminService.Eligible(row, hash), "Administrador com perfil negativo permitido");
        // Each step changes one column away from the eligible values, expects rejection, and
        // restores it in the next step; for example NIVEL_ID 2 is rejected, then set back to 3
        // while LOGIN_TIPO becomes 1.
        row["NIVEL_ID"] = 2;
        check(!AdminService.Eligible(row, hash), "Não promove gerente a administrador");
        row["NIVEL_ID"] = 3; row["LOGIN_TIPO"] = 1;
        check(!AdminService.Eligible(row, hash), "Conta bloqueada recusada");
        row["LOGIN_TIPO"] = 0; row["OPTACESSO"] = -1;
        check(!AdminService.Eligible(row, hash), "Conta excluída recusada");
        row["OPTACESSO"] = 1; row["PERFIL"] = 0;
        check(!AdminService.Eligible(row, hash), "Perfil zero recusado");
        row["PERFIL"] = -99; row["ORIGINAL_PASS"] = "initial";
        check(!AdminService.Eligible(row, hash), "Código inicial exige redefinição no ERP");
        row["ORIGINAL_PASS"] = ""; row["LOGIN_TIPO"] = DBNull.Value;
        check(!AdminService.Eligible(row, hash), "Estado nulo recusado");
        var rejected = false;
        try { AdminService.Require(null); } catch (UnauthorizedAccessException) { rejected = true; }
        check(rejected, "Operação sem sessão recusada");
        rejected = false;
        // Only ExpiresUtc is set, one minute in the past, so Require must reject on expiry alone.
        try { AdminService.Require(new AdminSession { ExpiresUtc = DateTime.UtcNow.AddMinutes(-1) }); } catch (UnauthorizedAccessException) { rejected = true; }
        check(rejected, "Sessão expirada recusada antes de abrir DB");
        var source = Path.Combine(directory, "synthetic-backup.bin");
        // 4096 bytes from a fixed seed give reproducible content; CreateNew refuses an existing
        // file.
        using (var stream = new FileStream(source, FileMode.CreateNew)) {
            var data = new byte[4096];
            new Random(1234).NextBytes(data);
            stream.Write(data, 0, data.Length);
        }
        var originalHash = DatabaseService.HashFile(source);
        // Two copies of the same source into the same folder must land at distinct paths, with the
        // source hash unchanged.
        var first = AdminService.CopyVerified(source, directory);
        var second = AdminService.CopyVerified(source, directory);
        check(first != second && File.Exists(first) && File.Exists(second), "Backups únicos sem sobrescrever");
        check(originalHash == DatabaseService.HashFile(first) && originalHash == DatabaseService.HashFile(source), "Backup idêntico; origem preservada");
        rejected = false;
        // The source is held open with FileShare.None only for the try, so CopyVerified must throw
        // IOException; the stream is disposed right after.
        using (new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.None)) try { AdminService.CopyVerified(source, directory); } catch (IOException) { rejected = true; }
        check(rejected, "Base aberta exclusivamente bloqueia cópia");
        // The permissions view's query text must not mention PERMITE at all.
        check(AdminService.Views["Permissões"].IndexOf("PERMITE", StringComparison.OrdinalIgnoreCase) < 0, "Permissões por existência; não usa PERMITE");
        var license = new DataTable(); license.Columns.Add("ClientName"); license.Rows.Add("Licença legada incompleta");
        // The row has only ClientName, so every other license field is missing.
        check(!LicenseService.LegacyIntegrity(license.Rows[0]), "Licença incompleta não interrompe a validação local");
        // The KDS file name is built from the catalog Id, including the minus sign; -321 gives
        // zenvitordb_kds_-321.mdb.
        check(KdsService.DatabasePath(new Company { Id = -321, Database = source }).EndsWith("zenvitordb_kds_-321.mdb", StringComparison.OrdinalIgnoreCase), "Nome KDS segue o ID do catálogo, incluindo IDs negativos");
        check(AdminService.Diagnostics(source).Contains(Environment.MachineName), "Diagnóstico identifica a máquina real");
        // The model-based checks run only when a model path is given; Integration always runs.
        if (!string.IsNullOrWhiteSpace(catalogModel)) Startup(directory, catalogModel, check);
        Integration(directory, check);
        if (!string.IsNullOrWhiteSpace(companyModel)) ModelFirstAdministrator(directory, companyModel, check);
        // CreateNew again, so the report is written only once and only after every check passed.
        using var output = new StreamWriter(new FileStream(report, FileMode.CreateNew));
        output.Write(new JavaScriptSerializer().Serialize(new { Count = results.Count, Tests = results, Scope = "Testes sintéticos e integração Jet em MDB criada só para os testes; nenhuma base de cliente alterada. Migração usa o motor já existente, sem novo ensaio em cliente." }));
    }

    private static void ModelFirstAdministrator(string directory, string companyModel, Action<bool, string> check) {
        if (!File.Exists(companyModel)) throw new FileNotFoundException("Modelo de empresa para teste não encontrado.", companyModel);
        var path = Path.Combine(directory, "first-admin-model.mdb");
        // Copied without overwrite, so the model file itself is never opened for writing.
        File.Copy(companyModel, path, false);
        var company = new Company { Id = -98766, Name = "MODELO LIMPO DE TESTE", Database = path };
        check(FirstAdministratorService.UserCount(company, "") == 0, "Modelo limpo começa sem utilizadores");
        int profileId;
        AdminSession session;
        using (var connection = AdminService.Open(path, "", true)) {
            // Reference values come from the model itself, so the seeded rows point at an existing
            // profile, VAT exemption and currency.
            using (var command = new OleDbCommand("SELECT TOP 1 ID FROM UTILIZADOR_PERFIL WHERE ID<>0 ORDER BY ID", connection)) profileId = Convert.ToInt32(command.ExecuteScalar());
            object vat;
            using (var command = new OleDbCommand("SELECT TOP 1 ID FROM Facturas_IVA_isencao ORDER BY ID", connection)) vat = command.ExecuteScalar();
            string currency;
            using (var command = new OleDbCommand("SELECT TOP 1 CODIGO FROM MOEDAS ORDER BY CODIGO", connection)) currency = Convert.ToString(command.ExecuteScalar())!;
            // Seeds one EMPRESAS, UNIDADES and SUB_UNIDADES row, each with ID 1, before the first
            // administrator is created.
            CompanyBootstrap.Insert(connection, null, "EMPRESAS", new Dictionary<string, object> { { "ID", 1 }, { "NOME", "Empresa teste" }, { "NIF", "5000000000" }, { "M_Morada", "Teste" }, { "M_Telefone", "" }, { "M_Email", "" } });
            CompanyBootstrap.Insert(connection, null, "UNIDADES", new Dictionary<string, object> { { "ID", 1 }, { "NOME", "Empresa teste" }, { "NIF", "5000000000" }, { "M_Morada", "Teste" }, { "M_Telefone", "" }, { "M_Email", "" }, { "MOEDA_CODIGO", currency }, { "RegimeImposto", "3" }, { "IVAIsencaoID", vat } });
            CompanyBootstrap.Insert(connection, null, "SUB_UNIDADES", new Dictionary<string, object> { { "ID", 1 }, { "UNIDADE_ID", 1 }, { "NOME", "Principal" }, { "NIF", "5000000000" }, { "M_Morada", "Teste" }, { "M_Telefone", "" }, { "M_Email", "" }, { "MOEDA_CODIGO", currency }, { "MOEDA_CODIGO_CV", currency }, { "NivelAutorizacao", 0 }, { "OrigemStock", 1 }, { "Filial", "Principal" } });
        }
        session = FirstAdministratorService.Create(company, "", new FirstAdministratorOptions { Name = "Zenvitor ADM", Login = "ZENVITOR.ADM", Password = "test-model-2026", ProfileId = profileId });
        // The distributed model must accept the new account as user 1 and then report exactly one
        // user.
        check(session.UserId == 1 && FirstAdministratorService.UserCount(company, "") == 1, "Primeiro administrador é compatível com o modelo distribuído");
    }

    private static void Startup(string directory, string catalogModel, Action<bool, string> check) {
        if (!File.Exists(catalogModel)) throw new FileNotFoundException("Modelo de catálogo para teste não encontrado.", catalogModel);
        // Rebuilds the DB\Modelos\Inicializacao layout under a private root so startup finds the
        // model copy there.
        var root = Path.Combine(directory, "first-run-root");
        var source = Path.Combine(root, "DB", "Modelos", "Inicializacao");
        Directory.CreateDirectory(source);
        var sourcePath = Path.Combine(source, "Empresas.mdb");
        File.Copy(catalogModel, sourcePath, false);
        // The model copy under root, the one startup reads, is hashed before startup runs so any
        // change to it by EnsureCatalog is detected.
        var sourceHash = DatabaseService.HashFile(sourcePath);
        // A catalog name that does not exist must make startup create a new, empty catalog under
        // root.
        var first = StartupService.EnsureCatalog("DSN_INEXISTENTE_TESTE", root);
        check(first.Created && File.Exists(first.Path) && AdminService.Companies(first.Path, root).Count == 0, "Máquina vazia cria catálogo sem exigir login");
        // Passing the created path back must reuse it (Created false, same path) instead of
        // replacing it.
        var second = StartupService.EnsureCatalog(first.Path, root);
        check(!second.Created && string.Equals(first.Path, second.Path, StringComparison.OrdinalIgnoreCase), "Segundo arranque reutiliza catálogo sem o substituir");
        check(sourceHash == DatabaseService.HashFile(sourcePath), "Modelo de catálogo permanece intacto");
    }

    private static void Integration(string directory, Action<bool, string> check) {
        var path = Path.Combine(directory, "synthetic-company.mdb");
        if (File.Exists(path)) throw new IOException("A base sintética já existe.");
        // ADOX creates an empty Jet 4.0 file; the COM objects are released in finally whether or
        // not Create succeeds, the connection before the catalog.
        dynamic dynamicCatalog = Activator.CreateInstance(JetEngine.TypeFromProgID("ADOX.Catalog", true))!;
        object? dynamicConnection = null;
        try {
            dynamicCatalog.Create("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path);
            dynamicConnection = dynamicCatalog.ActiveConnection;
        }
        finally {
            if (dynamicConnection != null) JetEngine.Release(dynamicConnection);
            JetEngine.Release(dynamicCatalog);
        }
        // A minimal schema with one sub-unit (ID 1) and one profile with a negative ID (-99), with
        // no users.
        using (var connection = AdminService.Open(path, "", true)) {
            Execute(connection, "CREATE TABLE UTILIZADOR_PERFIL (ID LONG PRIMARY KEY,NOME TEXT(50))");
            Execute(connection, "CREATE TABLE UTILIZADOR (ID LONG PRIMARY KEY,NOME TEXT(100),LOGIN_NOME TEXT(20),LOGIN_TIPO LONG,NIVEL_ID LONG,OPTACESSO LONG,PERFIL LONG,ORIGINAL_PASS TEXT(50),LOGIN_PASS TEXT(50))");
            Execute(connection, "CREATE TABLE UTILIZADOR_HISTORICO (ID COUNTER PRIMARY KEY,USER_ID LONG,[DATA] DATETIME,ACCAO TEXT(50),DESCRICAO TEXT(255),PC TEXT(100))");
            Execute(connection, "CREATE TABLE SUB_UNIDADES (ID LONG PRIMARY KEY,NOME TEXT(50),NivelAutorizacao LONG)");
            Execute(connection, "INSERT INTO SUB_UNIDADES (ID,NOME,NivelAutorizacao) VALUES (1,'Central',0)");
            Execute(connection, "CREATE TABLE NAVEGADOR_PERMISSOES (ID LONG PRIMARY KEY,UTILIZADOR_PERFIL LONG,CHAVE TEXT(255),MODULO TEXT(100),PERMITE BIT)");
            Execute(connection, "INSERT INTO UTILIZADOR_PERFIL (ID,NOME) VALUES (-99,'Perfil privado de teste')");
        }
        var company = new Company { Id = -98765, Name = "TESTE SINTÉTICO", Database = path };
        check(FirstAdministratorService.UserCount(company, "") == 0, "Deteta base sem utilizadores");
        // Uses profile -99 to prove negative profile IDs are accepted.
        var session = FirstAdministratorService.Create(company, "", new FirstAdministratorOptions { Name = "Zenvitor ADM", Login = "SYNTHETIC", Password = "test-only", ProfileId = -99 });
        check(session.UserId == 1 && session.UserName == "SYNTHETIC", "Cria e autentica primeiro administrador com perfil negativo");
        // Expects all four permission keys for Armazem 1 on profile -99.
        using (var connection = AdminService.Open(path, "", false))
        using (var command = new OleDbCommand("SELECT COUNT(*) FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=-99 AND CHAVE IN ('Armazem;1','Armazem;1;view','Armazem;1;edit','Armazem;1;del')", connection))
            check(Convert.ToInt32(command.ExecuteScalar()) == 4, "Primeiro administrador recebe acesso completo a um armazém");
        var reused = false;
        // A second Create must fail with UnauthorizedAccessException once a user exists.
        try { FirstAdministratorService.Create(company, "", new FirstAdministratorOptions { Name = "Outro", Login = "OUTRO", Password = "test-only", ProfileId = -99 }); }
        catch (UnauthorizedAccessException) { reused = true; }
        check(reused, "Modo aberto encerra após o primeiro administrador");
        var accounts = AdminService.LoginAccounts(company, "");
        check(accounts.Count == 1 && accounts[0].Login == "SYNTHETIC", "Lista contas do ERP para o combo de entrada");
        check(AdminService.ReadView(session, "Utilizadores").Rows.Count == 1, "Consulta por sessão autenticada");
        var blocked = false;
        // The quote-laden login must be refused, not matched.
        try { AdminService.Login(company, "SYNTHETIC' OR '1'='1", "test-only", ""); } catch (UnauthorizedAccessException) { blocked = true; }
        check(blocked, "Login parametrizado rejeita injeção SQL");
        blocked = false;
        try { AdminService.Login(company, "SYNTHETIC", "incorreta", ""); } catch (UnauthorizedAccessException) { blocked = true; }
        check(blocked, "Login Jet rejeita senha errada");
        var backup = AdminService.Backup(session, directory);
        check(DatabaseService.HashFile(backup) == DatabaseService.HashFile(path), "Backup de MDB sintética verificado");
        // The account is blocked directly in the database; the still-valid session must then be
        // refused on its next use.
        using (var connection = AdminService.Open(path, "", true)) Execute(connection, "UPDATE UTILIZADOR SET LOGIN_TIPO=1 WHERE ID=1");
        blocked = false;
        try { AdminService.Require(session); } catch (UnauthorizedAccessException) { blocked = true; }
        check(blocked, "Bloqueio da conta revoga a sessão na operação seguinte");
        // The account is unblocked but pointed at profile -100, which is absent from
        // UTILIZADOR_PERFIL, so login must fail.
        using (var connection = AdminService.Open(path, "", true)) Execute(connection, "UPDATE UTILIZADOR SET LOGIN_TIPO=0,PERFIL=-100 WHERE ID=1");
        blocked = false;
        try { AdminService.Login(company, "SYNTHETIC", "test-only", ""); } catch (UnauthorizedAccessException) { blocked = true; }
        check(blocked, "Perfil inexistente não concede acesso");
    }

    /// <summary>
    /// Runs one statement with no parameters; used only for the test-owned schema and updates.
    /// </summary>
    private static void Execute(OleDbConnection connection, string sql) { using var command = new OleDbCommand(sql, connection); command.ExecuteNonQuery(); }
}
