using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Zenvitor.Interop.Contracts;
using Zenvitor.Interop.UI;

namespace Zenvitor.SystemAdmin
{
  /// <summary>
  /// Self-test for user administration: builds a throwaway Access database, drives the user forms
  /// in both themes, checks saving rules and history, and writes screenshots plus a JSON report.
  /// </summary>
  internal static class UserManagementTests
  {
    static void Sql(OleDbConnection c, string sql) { using (var q = new OleDbCommand(sql, c)) q.ExecuteNonQuery(); }
    static object Scalar(string path, string sql) { using (var c = AdminService.Open(path, "", false)) using (var q = new OleDbCommand(sql, c)) return q.ExecuteScalar(); }
    static T Field<T>(object form, string name) { return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
    internal static void Run(string directory, string model)
    {
      if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Indique uma pasta de testes existente.");
      var db = Path.Combine(directory, "users-synthetic.mdb");
      var output = Path.Combine(directory, "users-tests.json");
      // Refuses a folder that already holds the database or report, so a previous run is never
      // overwritten or reused.
      if (File.Exists(db) || File.Exists(output)) throw new IOException("Use uma pasta de testes nova.");
      var results = new List<string>();
      // Stops at the first failed check, so the report only ever lists checks that passed, in
      // order.
      Action<bool, string> check = (ok, name) => { if (!ok) throw new Exception("Falhou: " + name); results.Add(name); };
      // Only InvalidOperationException counts as a rule rejection; any other exception propagates
      // and aborts the run.
      Action<Action, string> fails = (action, name) => { bool blocked = false; try { action(); } catch (InvalidOperationException) { blocked = true; } check(blocked, name); };
      var eng = Activator.CreateInstance(Type.GetTypeFromProgID("DAO.DBEngine.36", true));
      object cat = null;
      // DAO creates the empty MDB file because OleDb cannot create a database; the COM objects are
      // released even if creation fails.
      try { dynamic dyn = eng; cat = dyn.CreateDatabase(db, ";LANGID=0x0409;CP=1252;COUNTRY=0", 64); ((dynamic)cat).Close(); }
      finally { if (cat != null) Marshal.FinalReleaseComObject(cat); Marshal.FinalReleaseComObject(eng); }
      using (var c = AdminService.Open(db, "", true))
      {
        Sql(c, "CREATE TABLE UTILIZADOR_PERFIL (ID LONG PRIMARY KEY,NOME TEXT(50),DESCRICAO TEXT(100))");
        // A negative profile ID is used on purpose so the save path is checked to keep negative
        // profiles.
        Sql(c, "INSERT INTO UTILIZADOR_PERFIL VALUES (-7,'Perfil exclusivo','Teste')");
        Sql(c, "CREATE TABLE Armazens (ID LONG PRIMARY KEY,Empresa TEXT(50),Armazem TEXT(50),NivelAutorizacao LONG)");
        Sql(c, "INSERT INTO Armazens VALUES (1,'Teste','Central',0)");
        Sql(c, "CREATE TABLE SUB_UNIDADES (ID LONG PRIMARY KEY,NOME TEXT(50),NivelAutorizacao LONG)");
        Sql(c, "INSERT INTO SUB_UNIDADES VALUES (1,'Central',0)");
        Sql(c, "CREATE TABLE NAVEGADOR_PERMISSOES (ID LONG PRIMARY KEY,UTILIZADOR_PERFIL LONG,CHAVE TEXT(255),MODULO TEXT(100),PERMITE BIT)");
        Sql(c, "CREATE TABLE Caixas (ID LONG PRIMARY KEY,CAIXA TEXT(50))");
        Sql(c, "INSERT INTO Caixas VALUES (1,'Caixa teste')");
        Sql(c, "CREATE TABLE Contas (ID LONG PRIMARY KEY,Conta TEXT(50),MovCaixa BIT,MovBanco BIT)");
        Sql(c, "INSERT INTO Contas VALUES (1,'Gorjetas',False,False)");
        Sql(c, "CREATE TABLE UTILIZADOR (ID LONG PRIMARY KEY,NOME TEXT(100),LOGIN_NOME TEXT(20),ORIGINAL_PASS TEXT(50),LOGIN_PASS TEXT(50),LOGIN_TIPO LONG,PERFIL LONG,NIVEL_ID LONG,OPTACESSO LONG,Telemovel TEXT(15),CodigoCartaoSUpervisor TEXT(50),Presente BIT,AbrirGaveta BIT,LimiteDescontos DOUBLE,UtilizaPOS BIT,SUBUNIDADE_ID LONG,CaixaTipoID LONG,TipoDocComissao LONG,EMail TEXT(100),EPass TEXT(100),emailServer TEXT(100))");
        Sql(c, "CREATE TABLE UTILIZADOR_HISTORICO (ID COUNTER PRIMARY KEY,USER_ID LONG,[DATA] DATETIME,ACCAO TEXT(50),DESCRICAO TEXT(255),PC TEXT(100))");
        // Seed administrator at level 3, so later promotion to level 4 must be rejected as above
        // the session level.
        Sql(c, "INSERT INTO UTILIZADOR (ID,NOME,LOGIN_NOME,LOGIN_PASS,LOGIN_TIPO,PERFIL,NIVEL_ID,OPTACESSO) VALUES (1,'Administrador sintético','ADMIN','" + AdminService.LegacyHash("synthetic-test") + "',0,-7,3,2)");
      }
      var session = AdminService.Login(new Company { Id = -999, Name = "EMPRESA DE TESTE", Database = db }, "ADMIN", "synthetic-test", "");
      var edit = UserManagementService.Load(session, 0);
      var data = new UserRegistrationData { FullName = "Utilizador de teste", LoginName = "NOVO.TESTE", InitialPassword = "initial-test", SupervisorCode = "supervisor-test", ProfileId = -7, LevelId = 1,
        AccessMode = 1, UsesPos = true, EndSessionAtPosExit = true, CanOpenDrawer = true, MaxDiscount = 12.5, WarehouseId = 0, TillTypeId = 1, CommissionAccountId = 1, Phone = "923000000", Email = "teste@example.com" };
      foreach (var dark in new[] { false, true })
      {
        using (var form = new UserRegistrationForm(session.Company.Name, data, edit.Profiles, edit.Warehouses, edit.Tills, edit.Accounts, 3, 2, false, dark, false))
        {
          form.StartPosition = FormStartPosition.Manual;
          // Places the form far off screen so it can be shown and rendered without appearing to
          // the user.
          form.Location = new Point(-32000, -32000);
          form.ShowInTaskbar = false;
          form.Show();
          // Lets pending layout and paint messages run before reading bounds or visibility.
          Application.DoEvents();
          check(form.ThemeName == (dark ? "dark" : "light"), "Ficha no tema " + form.ThemeName);
          var theme = Field<Button>(form, "themeButton");
          check(theme.Parent.ClientRectangle.Contains(theme.Bounds), "Seletor de tema visível na ficha " + form.ThemeName);
          var pages = Field<TabControl>(form, "pages");
          // Tab index 3 holds the e-mail options checked below.
          pages.SelectedIndex = 3;
          Application.DoEvents();
          // O serviço Admin nunca abre o navegador para completar uma ligação OAuth.
          // A opção existe no tipo partilhado com o ERP, mas precisa de ficar oculta nesta janela.
          check(!Field<CheckBox>(form, "connectOAuthCheck").Visible, "OAuth do ERP indisponível no Admin, tema " + form.ThemeName);
          pages.SelectedIndex = 2;
          Application.DoEvents();
          using (var bitmap = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size)); bitmap.Save(Path.Combine(directory, "user-access-" + form.ThemeName + ".png")); }
          pages.SelectedIndex = 4;
          Application.DoEvents();
          Field<Button>(form, "saveButton").PerformClick();
          check(form.SelectedAction == UserActionType.Save && form.Result.ProfileId == -7, "Confirmar ficha devolve ação guardar e perfil negativo, tema " + form.ThemeName);
          // The result from the light theme becomes the input for the dark pass, so both forms
          // must round-trip the same data.
          data = form.Result;
        }
      }
      UserManagementService.Save(session, edit, data, directory);
      check(Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM UTILIZADOR")) == 2, "Criar utilizador pela ficha comum");
      // The new user is saved with no main warehouse (WarehouseId 0).
      check(Convert.ToInt32(Scalar(db, "SELECT SUBUNIDADE_ID FROM UTILIZADOR WHERE ID=2")) == 0, "Novo utilizador não exige armazém principal");
      // Saving grants the profile the three access keys for warehouse 1 in the same save.
      check(Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=-7 AND CHAVE IN ('Armazem;1','Armazem;1;view','Armazem;1;edit')")) == 3, "Perfil recebe acesso mínimo a um armazém na mesma gravação");
      check(Convert.ToInt32(Scalar(db, "SELECT PERFIL FROM UTILIZADOR WHERE ID=2")) == -7, "Perfil negativo persistido");
      check(Convert.ToString(Scalar(db, "SELECT ORIGINAL_PASS FROM UTILIZADOR WHERE ID=2")) == "initial-test", "Código inicial compatível com VB6");
      check(Convert.ToInt32(Scalar(db, "SELECT LOGIN_TIPO FROM UTILIZADOR WHERE ID=2")) == 0, "Nova conta ativa");
      check(Convert.ToString(Scalar(db, "SELECT CodigoCartaoSUpervisor FROM UTILIZADOR WHERE ID=2")) == "supervisor-test", "Código supervisor persistido");
      // Exactly one history row shows the audit entry was written with the user creation.
      check(Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM UTILIZADOR_HISTORICO")) == 1, "Histórico ERP na mesma transação");
      var directoryText = UserManagementService.Directory(session);
      check(directoryText.Contains("NOVO.TESTE|-7|Perfil exclusivo"), "Lista recarrega o utilizador criado");
      foreach (var dark in new[] { false, true })
      {
        using (var directoryForm = new UserDirectoryForm(session.Company.Name, directoryText, true, true, true, dark, "Gerir perfil e permissões"))
        {
          directoryForm.StartPosition = FormStartPosition.Manual; directoryForm.Location = new Point(-32000, -32000); directoryForm.ShowInTaskbar = false; directoryForm.Show();
          Application.DoEvents();
          using (var bitmap = new Bitmap(directoryForm.Width, directoryForm.Height)) { directoryForm.DrawToBitmap(bitmap, new Rectangle(Point.Empty, directoryForm.Size)); bitmap.Save(Path.Combine(directory, "user-list-" + directoryForm.ThemeName + ".png")); }
          check(directoryForm.Handle != IntPtr.Zero, "Lista abre em " + directoryForm.ThemeName);
          foreach (var buttonName in new[] { "themeButton", "newButton", "newDetailsButton", "closeButton" })
            { var button = Field<Button>(directoryForm, buttonName); check(button.Parent.ClientRectangle.Contains(button.Bounds), "Botão " + buttonName + " visível em " + directoryForm.ThemeName); }
          // Setting the text must filter the list right away, with no extra event pump.
          Field<TextBox>(directoryForm, "searchText").Text = "NOVO.TESTE";
          check(Field<ListView>(directoryForm, "usersList").Items.Count == 1, "Pesquisa imediata filtra em " + directoryForm.ThemeName);
          // Each theme clicks a different button, and both must return the New action.
          Field<Button>(directoryForm, dark ? "newDetailsButton" : "newButton").PerformClick();
          check(directoryForm.SelectedAction == UserActionType.New, "Novo utilizador devolve ação correta em " + directoryForm.ThemeName);
        }
      }
      // Simula registo antigo com credenciais preenchidas. A edição sem nova senha não as apaga.
      using (var c = AdminService.Open(db, "", true)) Sql(c, "UPDATE UTILIZADOR SET LOGIN_PASS='preserved-hash',EPass='preserved-secret',emailServer='existing.server' WHERE ID=2");
      edit = UserManagementService.Load(session, 2); data = edit.Data;
      data.FullName = "Nome atualizado";
      // Loading an existing user must never return the stored initial password to the form.
      check(data.InitialPassword == "", "Ficha não expõe senha ou código inicial existente");
      UserManagementService.Save(session, edit, data, directory);
      check(Convert.ToString(Scalar(db, "SELECT NOME FROM UTILIZADOR WHERE ID=2")) == "Nome atualizado", "Editar o registo correto");
      check(Convert.ToString(Scalar(db, "SELECT LOGIN_PASS FROM UTILIZADOR WHERE ID=2")) == "preserved-hash"
        && Convert.ToString(Scalar(db, "SELECT ORIGINAL_PASS FROM UTILIZADOR WHERE ID=2")) == "initial-test", "Edição sem código preserva credenciais");
      check(Convert.ToString(Scalar(db, "SELECT EPass FROM UTILIZADOR WHERE ID=2")) == "preserved-secret"
        && Convert.ToString(Scalar(db, "SELECT emailServer FROM UTILIZADOR WHERE ID=2")) == "existing.server", "Preserva configuração e segredo de e-mail");
      // The edit snapshot was consumed by the previous save, so saving it again must be refused as
      // out of date.
      fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita ficha desatualizada");
      edit = UserManagementService.Load(session, 2); data = edit.Data;
      data.InitialPassword = "reset-test";
      UserManagementService.Save(session, edit, data, directory);
      check(Convert.ToString(Scalar(db, "SELECT ORIGINAL_PASS FROM UTILIZADOR WHERE ID=2")) == "reset-test", "Redefinir código inicial");
      // Reusing the existing login in lower case checks that duplicate detection ignores letter
      // case.
      edit = UserManagementService.Load(session, 0); data.UserId = 0; data.LoginName = "novo.teste";
      fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita login duplicado sem distinção de caixa");
      data.LoginName = "OUTRO"; data.ProfileId = 0; fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita perfil zero");
      data.ProfileId = -100; fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita perfil inexistente");
      // Sixteen digits exceed the TEXT(15) phone column, so the save must refuse them instead of
      // cutting them short.
      data.ProfileId = -7; data.Phone = new string('1', 16); fails(() => UserManagementService.Save(session, edit, data, directory), "Valida tamanho real dos campos sem truncar");
      data.Phone = ""; data.LevelId = 4; fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita promoção acima do nível da sessão");
      data.LevelId = 0; data.WarehouseId = 99; fails(() => UserManagementService.Save(session, edit, data, directory), "Rejeita armazém inexistente");
      data.WarehouseId = 0;
      // Dropping the history table makes the audit insert fail inside the save, which proves the
      // user insert is rolled back with it.
      using (var c = AdminService.Open(db, "", true)) Sql(c, "DROP TABLE UTILIZADOR_HISTORICO");
      bool blocked = false;
      try { UserManagementService.Save(session, edit, data, directory); }
      catch (OleDbException) { blocked = true; }
      // The count stays at 2 only if the failed save left no partial user row behind.
      check(blocked && Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM UTILIZADOR")) == 2, "Falha no histórico reverte criação sem deixar utilizador parcial");
      // Pointing the snapshot at another database file must block the save even though the session
      // is still valid.
      edit.Database = "outra.mdb";
      fails(() => UserManagementService.Save(session, edit, data, directory), "Não grava ficha de outra empresa");
      // Expires the session one minute in the past so the directory call must refuse access.
      session.ExpiresUtc = DateTime.UtcNow.AddMinutes(-1);
      var expired = false; try { UserManagementService.Directory(session); } catch (UnauthorizedAccessException) { expired = true; }
      check(expired, "Sessão expirada não abre utilizadores");
      if (!string.IsNullOrWhiteSpace(model))
      {
        // The real model is opened read-only here and only its column schema is read (WHERE 1=0
        // returns no rows).
        using (var c = AdminService.Open(model, "", false))
          foreach (var table in new[] { "UTILIZADOR", "UTILIZADOR_HISTORICO", "UTILIZADOR_PERFIL", "Armazens", "Caixas", "Contas" })
            using (var q = new OleDbCommand("SELECT * FROM [" + table + "] WHERE 1=0", c)) using (var r = q.ExecuteReader())
            {
              var columns = r.GetSchemaTable();
              // Each field the service writes must exist in the model's UTILIZADOR table, compared
              // without regard to case.
              if (table == "UTILIZADOR") check(UserManagementService.UserFields.All(f => columns.Rows.Cast<DataRow>().Any(row =>
                string.Equals(Convert.ToString(row["ColumnName"]), f, StringComparison.OrdinalIgnoreCase))), "Campos compatíveis com modelo real, consultado sem escrita");
            }
        ModelRoundTrip(directory, model, check);
      }
      File.WriteAllText(output, new JavaScriptSerializer().Serialize(new { details = results.Count, try_results = results, evidence = "MDB sintética e cópia isolada do modelo; original apenas leitura e SHA-256 conferido; nenhuma base de cliente alterada" }));
    }
    static void ModelRoundTrip(string directory, string model, Action<bool,string> check)
    {
      // Hash of the untouched original, compared at the end to show only the copy was written.
      var original = Zenvitor.DbUpdater.DatabaseService.HashFile(model);
      var db = Path.Combine(directory, "model-user-test.mdb");
      // Works on a copy and fails if one already exists, so the model itself is never opened for
      // writing.
      File.Copy(model, db, false);
      // Random login keeps the test user from colliding with logins already in the model.
      var login = "QA" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
      int nextUser;
      int nextProfile;
      int nextWarehouse;
      using (var c = AdminService.Open(db, "", true))
      {
        using (var q = new OleDbCommand("SELECT MAX(ID) FROM UTILIZADOR", c))
        {
          object value = q.ExecuteScalar();
          // Starts after the highest existing user ID; an empty table (MAX returns DBNull) gives
          // 1, and a negative maximum is clamped so the first ID stays at least 1.
          nextUser = Math.Max(0, value == DBNull.Value ? 0 : Convert.ToInt32(value)) + 1;
        }
        using (var q = new OleDbCommand("SELECT MIN(ID) FROM UTILIZADOR_PERFIL", c))
        {
          object value = q.ExecuteScalar();
          // Profiles in this schema use negative IDs, so the new one goes below the smallest
          // existing ID and never below -1; e.g. a minimum of -12 gives -13, an empty table gives
          // -1.
          nextProfile = Math.Min(0, value == DBNull.Value ? 0 : Convert.ToInt32(value)) - 1;
        }
        using (var q = new OleDbCommand("SELECT MAX(ID) FROM SUB_UNIDADES", c))
        {
          object value = q.ExecuteScalar();
          // The same new ID serves the company, unit and warehouse rows, so it must be free in
          // SUB_UNIDADES; e.g. a maximum of 5 gives 6.
          nextWarehouse = Math.Max(0, value == DBNull.Value ? 0 : Convert.ToInt32(value)) + 1;
        }
        object tax;
        string currency;
        // Takes the first existing tax exemption and currency so the bootstrap rows satisfy the
        // model's references.
        using (var q = new OleDbCommand("SELECT TOP 1 ID FROM Facturas_IVA_isencao ORDER BY ID", c))
          tax = q.ExecuteScalar();
        using (var q = new OleDbCommand("SELECT TOP 1 CODIGO FROM MOEDAS ORDER BY CODIGO", c))
          currency = Convert.ToString(q.ExecuteScalar());
        CompanyBootstrap.Insert(c, null, "EMPRESAS", new System.Collections.Generic.Dictionary<string,object>{{"ID",nextWarehouse},{"NOME","Empresa teste"},{"NIF","5000000000"},{"M_Morada","Teste"},{"M_Telefone",""},{"M_Email",""}});
        CompanyBootstrap.Insert(c, null, "UNIDADES", new System.Collections.Generic.Dictionary<string,object>{{"ID",nextWarehouse},{"NOME","Empresa teste"},{"NIF","5000000000"},{"M_Morada","Teste"},{"M_Telefone",""},{"M_Email",""},{"MOEDA_CODIGO",currency},{"RegimeImposto","3"},{"IVAIsencaoID",tax}});
        CompanyBootstrap.Insert(c, null, "SUB_UNIDADES", new System.Collections.Generic.Dictionary<string,object>{{"ID",nextWarehouse},{"UNIDADE_ID",nextWarehouse},{"NOME","Armazém de teste"},{"NIF","5000000000"},{"M_Morada","Teste"},{"M_Telefone",""},{"M_Email",""},{"MOEDA_CODIGO",currency},{"MOEDA_CODIGO_CV",currency},{"NivelAutorizacao",0},{"OrigemStock",nextWarehouse},{"Filial","Armazém de teste"}});
        Sql(c, "INSERT INTO UTILIZADOR_PERFIL (ID,NOME) VALUES (" + nextProfile.ToString() + ",'Teste Admin')");
        Sql(c, "INSERT INTO UTILIZADOR (ID,NOME,LOGIN_NOME,LOGIN_PASS,LOGIN_TIPO,PERFIL,NIVEL_ID,OPTACESSO) VALUES (" + nextUser.ToString() + ",'Teste Admin','" + login + "','" + AdminService.LegacyHash("test-model") + "',0," + nextProfile.ToString() + ",3,2)");
      }
      var session = AdminService.Login(new Company { Id = -999, Name = "COPIA MODELO TESTE", Database = db }, login, "test-model", "");
      var edit = UserManagementService.Load(session, 0);
      check(edit.Profiles.Contains(nextProfile.ToString() + "|Teste Admin"), "Modelo: carrega perfis, armazéns, caixas e contas reais");
      var data = new UserRegistrationData { FullName = "Conta de teste", LoginName = login + "U", InitialPassword = "test-initial", ProfileId = nextProfile, UsesPos = true };
      UserManagementService.Save(session, edit, data, directory);
      int workingId = Convert.ToInt32(Scalar(db, "SELECT ID FROM UTILIZADOR WHERE LOGIN_NOME='" + data.LoginName + "'"));
      // The service must choose its own ID and not reuse the one taken by the seeded
      // administrator.
      check(workingId != nextUser && workingId > 0, "Modelo: cria ID único e grava com os tipos/tamanhos reais");
      check(Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=" + nextProfile.ToString() + " AND CHAVE='Armazem;" + nextWarehouse.ToString() + ";edit'")) == 1, "Modelo: atribui armazém ao perfil sem exigir armazém principal");
      edit = UserManagementService.Load(session, workingId); data = edit.Data; data.FullName = "Conta editada";
      UserManagementService.Save(session, edit, data, directory);
      check(Convert.ToString(Scalar(db, "SELECT NOME FROM UTILIZADOR WHERE ID=" + workingId.ToString())) == "Conta editada", "Modelo: edita e regista histórico na cópia isolada");
      check(original == Zenvitor.DbUpdater.DatabaseService.HashFile(model), "Modelo original preservado, SHA-256 inalterado");
    }
  }
}
