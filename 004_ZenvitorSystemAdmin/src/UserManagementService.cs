/*
 * Lists, loads, validates and saves accounts in the UTILIZADOR table over OLE DB, and blocks or
 * unblocks them. Each entry point checks the session and rereads the acting account, whose
 * NIVEL_ID and OPTACESSO cap what it may see or change. Lists are returned as CRLF-separated lines
 * of pipe-separated cells. Load keeps the row it read as UserEdit.Original. Save validates, takes
 * a backup, then validates again inside a transaction, including a check against Original. It then
 * writes the row, a history entry and, for new accounts, warehouse permissions for the profile.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Zenvitor.Interop.Contracts;

namespace Zenvitor.SystemAdmin
{
    internal static class UserManagementService
    {
        /// <summary>
        /// Prepare compares these columns, plus LOGIN_TIPO and LOGIN_PASS, between Original and the
        /// current row to detect changes made since Load.
        /// </summary>
        internal static readonly string[] UserFields = {"NOME","LOGIN_NOME","ORIGINAL_PASS","PERFIL","NIVEL_ID","OPTACESSO","Telemovel","CodigoCartaoSUpervisor","Presente","AbrirGaveta","LimiteDescontos","UtilizaPOS","SUBUNIDADE_ID","CaixaTipoID","TipoDocComissao","EMail"};
        static string S(DataRow r,string f){return Convert.ToString(r[f],CultureInfo.InvariantCulture);}
        static int I(DataRow r,string f){return r[f]==DBNull.Value?0:Convert.ToInt32(r[f]);}
        static bool B(DataRow r,string f){return r[f]!=DBNull.Value&&Convert.ToBoolean(r[f]);}
        /// <summary>
        /// A pipe, CR or LF in a value would otherwise split a cell or a line in the list format.
        /// </summary>
        internal static string Cell(object value){return Convert.ToString(value,CultureInfo.InvariantCulture).Replace('|',' ').Replace('\r',' ').Replace('\n',' ');}
        /// <summary>
        /// OLE DB binds '?' placeholders by position, so the name "p" does not matter and values
        /// must follow the order of the placeholders.
        /// </summary>
        static DataTable Read(OleDbConnection c, OleDbTransaction tx, string sql, params object[] values)
        { using (var cmd=new OleDbCommand(sql,c,tx)){foreach(var v in values)cmd.Parameters.AddWithValue("p",v);var t=new DataTable();using(var a=new OleDbDataAdapter(cmd))a.Fill(t);return t;}}
        /// <summary>
        /// Exactly one row is required, so a deleted account or a duplicated ID stops the caller;
        /// the checked cast throws for IDs beyond int range.
        /// </summary>
        static DataRow Account(OleDbConnection c, OleDbTransaction tx, long id)
        {var t=Read(c,tx,"SELECT * FROM UTILIZADOR WHERE ID=?",checked((int)id));if(t.Rows.Count!=1)throw new InvalidOperationException("O utilizador já não existe ou o ID está duplicado. Volte a abrir a lista.");return t.Rows[0];}
        static string Choices(OleDbConnection c,string sql){return string.Join("\r\n",Read(c,null,sql).Rows.Cast<DataRow>().Select(r=>Cell(r[0])+"|"+Cell(r[1])));}
        /// <summary>
        /// Each line holds ID, name, login, profile ID and name, level, blocked (LOGIN_TIPO
        /// non-zero), POS, e-mail, phone, warehouse and editable. Editable is 0 for the session's
        /// own account and for rows CanEdit rejects, and rows with OPTACESSO -1 are omitted.
        /// </summary>
        internal static string Directory(AdminSession session)
        {AdminService.Require(session);using(var c=AdminService.Open(session.Company.Database,session.DatabasePassword,false)){var actor=Account(c,null,session.UserId);var maxLevel=I(actor,"NIVEL_ID");var maxAccess=I(actor,"OPTACESSO");var t=Read(c,null,"SELECT U.*,P.NOME AS ProfileName FROM UTILIZADOR U LEFT JOIN UTILIZADOR_PERFIL P ON U.PERFIL=P.ID WHERE U.OPTACESSO IS NULL OR U.OPTACESSO<>-1 ORDER BY U.NOME,U.ID");return string.Join("\r\n",t.Rows.Cast<DataRow>().Select(r=>{var row=new object[]{r["ID"],r["NOME"],r["LOGIN_NOME"],r["PERFIL"],r["ProfileName"],r["NIVEL_ID"],I(r,"LOGIN_TIPO")==0?0:1,B(r,"UtilizaPOS")?1:0,r["EMail"],r["Telemovel"],r["SUBUNIDADE_ID"],I(r,"ID")==session.UserId||!CanEdit(r,maxLevel,maxAccess)?0:1};return string.Join("|",row.Select(Cell));}));}}
        internal static UserEdit Load(AdminSession session,long id)
        {AdminService.Require(session);using(var c=AdminService.Open(session.Company.Database,session.DatabasePassword,false)){var actor=Account(c,null,session.UserId);var edit=new UserEdit{Database=session.Company.Database,UserId=id,MaxLevel=I(actor,"NIVEL_ID"),MaxAccess=I(actor,"OPTACESSO")};
            // The warehouse and account filters match those Validate applies through Reference;
            // the actor's level is an integer concatenated into the SQL.
            edit.Profiles=Choices(c,"SELECT ID,NOME FROM UTILIZADOR_PERFIL WHERE ID<>0 ORDER BY NOME,ID");edit.Warehouses=Choices(c,"SELECT ID,Empresa & ' ' & Armazem FROM Armazens WHERE NivelAutorizacao<="+edit.MaxLevel+" ORDER BY Armazem,ID");edit.Tills=Choices(c,"SELECT ID,CAIXA FROM Caixas ORDER BY CAIXA,ID");edit.Accounts=Choices(c,"SELECT ID,Conta FROM Contas WHERE NOT MovCaixa AND NOT MovBanco ORDER BY Conta,ID");
            // For id 0 a blank record with UsesPos set is returned; otherwise the target must pass
            // EnsureEditable, and its row is kept as Original for Prepare.
            edit.Data=new UserRegistrationData{UsesPos=true};if(id==0)return edit;var row=Account(c,null,id);EnsureEditable(row,edit.MaxLevel,edit.MaxAccess);edit.Original=row;edit.Data=new UserRegistrationData{UserId=id,FullName=S(row,"NOME"),LoginName=S(row,"LOGIN_NOME"),Phone=S(row,"Telemovel"),SupervisorCode=S(row,"CodigoCartaoSUpervisor"),ProfileId=I(row,"PERFIL"),LevelId=I(row,"NIVEL_ID"),AccessMode=I(row,"OPTACESSO"),UsesPos=B(row,"UtilizaPOS"),EndSessionAtPosExit=B(row,"Presente"),CanOpenDrawer=B(row,"AbrirGaveta"),MaxDiscount=row["LimiteDescontos"]==DBNull.Value?0:Convert.ToDouble(row["LimiteDescontos"]),WarehouseId=I(row,"SUBUNIDADE_ID"),TillTypeId=I(row,"CaixaTipoID"),CommissionAccountId=I(row,"TipoDocComissao"),Email=S(row,"EMail")};
            // A stored ID missing from a list gets a placeholder entry; on save, Validate still
            // rejects it if Reference fails.
            edit.Profiles=KeepSelection(edit.Profiles,edit.Data.ProfileId);
edit.Warehouses=KeepSelection(edit.Warehouses,edit.Data.WarehouseId);
edit.Tills=KeepSelection(edit.Tills,edit.Data.TillTypeId);
edit.Accounts=KeepSelection(edit.Accounts,edit.Data.CommissionAccountId);
return edit;}}
        /// <summary>
        /// Example: id 7 with lines '3|A' and '5|B' gains a line '7|Indisponível (ID 7) - selecione
        /// outro'. The '|' in the prefix keeps 7 from matching a line for 70.
        /// </summary>
        static string KeepSelection(string choices,long id)
        {var prefix=id.ToString(CultureInfo.InvariantCulture)+"|";
            return id==0||choices.Split('\n').Any(line=>line.TrimStart('\r').StartsWith(prefix,StringComparison.Ordinal))?choices
                :choices+"\r\n"+prefix+"Indisponível (ID "+id+") - selecione outro";}
        static void EnsureEditable(DataRow row,int level,int access)
        {if(!CanEdit(row,level,access))throw new InvalidOperationException("Esta conta tem um âmbito superior ao da sessão ou está excluída. Use uma conta com o âmbito adequado.");}
        /// <summary>
        /// A row is editable when its OPTACESSO runs from 0 up to the actor's access (null reads as
        /// 0, -1 always fails) and its NIVEL_ID is at most the actor's level. Example: an actor
        /// with level 3 and access 2 may edit an account with level 2 and access 1, but not one
        /// with level 4.
        /// </summary>
        static bool CanEdit(DataRow row,int level,int access){var own=I(row,"OPTACESSO");return own>=0&&own<=access&&I(row,"NIVEL_ID")<=level;}
        /// <summary>
        /// LOGIN_TIPO 1 blocks and 0 unblocks; the session's own account is refused before
        /// connecting.
        /// </summary>
        internal static void ChangeAccess(AdminSession session,long userId,bool blocked)
        {AdminService.Require(session);if(userId==session.UserId)throw new InvalidOperationException("Não pode alterar o acesso da conta com que iniciou sessão.");
            using(var c=AdminService.Open(session.Company.Database,session.DatabasePassword,true)){AdminService.RequireOnConnection(session,c);using(var tx=c.BeginTransaction()){var actor=Account(c,tx,session.UserId);var target=Account(c,tx,userId);
                EnsureEditable(target,I(actor,"NIVEL_ID"),I(actor,"OPTACESSO"));
                // Nothing is written, not even history, when the state already matches; the update
                // and its history row commit together in one transaction.
                if((I(target,"LOGIN_TIPO")!=0)!=blocked){using(var u=new OleDbCommand("UPDATE UTILIZADOR SET LOGIN_TIPO=? WHERE ID=?",c,tx)){u.Parameters.Add("status",OleDbType.Integer).Value=blocked?1:0;u.Parameters.Add("id",OleDbType.Integer).Value=checked((int)userId);if(u.ExecuteNonQuery()!=1)throw new InvalidOperationException("Não foi possível atualizar o acesso.");}InsertHistory(c,tx,session.UserId,blocked?"Bloqueio de utilizador":"Desbloqueio de utilizador","Utilizador ID: "+userId);}
                tx.Commit();}}
        }
        /// <summary>
        /// Parameters appends values in the dictionary's enumeration order, which must line up with
        /// the column list here; types and lengths come from the table schema.
        /// </summary>
        static void InsertHistory(OleDbConnection c,OleDbTransaction tx,int actorId,string action,string description)
        {var values=new Dictionary<string,object>{{"USER_ID",actorId},{"DATA",DateTime.Now},{"ACCAO",action},{"DESCRICAO",description},{"PC",Environment.MachineName}};using(var insert=new OleDbCommand("INSERT INTO UTILIZADOR_HISTORICO (USER_ID,[DATA],ACCAO,DESCRICAO,PC) VALUES (?,?,?,?,?)",c,tx)){Parameters(insert,values,Schema(c,tx,"UTILIZADOR_HISTORICO"));insert.ExecuteNonQuery();}}
        /// <summary>
        /// ORIGINAL_PASS, LOGIN_TIPO and ID are added later, only where needed.
        /// </summary>
        static Dictionary<string,object> Values(UserRegistrationData d)=>new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase){{"NOME",d.FullName},{"LOGIN_NOME",d.LoginName},{"PERFIL",checked((int)d.ProfileId)},{"NIVEL_ID",d.LevelId},{"OPTACESSO",d.AccessMode},{"Telemovel",d.Phone},{"CodigoCartaoSUpervisor",d.SupervisorCode},{"Presente",d.EndSessionAtPosExit},{"AbrirGaveta",d.CanOpenDrawer},{"LimiteDescontos",d.MaxDiscount},{"UtilizaPOS",d.UsesPos},{"SUBUNIDADE_ID",checked((int)d.WarehouseId)},{"CaixaTipoID",checked((int)d.TillTypeId)},{"TipoDocComissao",checked((int)d.CommissionAccountId)},{"EMail",d.Email}};
        /// <summary>
        /// The login pattern allows only uppercase letters, digits, dot, underscore and hyphen;
        /// Save uppercases the login before calling.
        /// </summary>
        static void Validate(OleDbConnection c,OleDbTransaction tx,UserRegistrationData d,int maxLevel,int maxAccess)
        {if(string.IsNullOrWhiteSpace(d.FullName)||string.IsNullOrWhiteSpace(d.LoginName)||!Regex.IsMatch(d.LoginName,"^[A-Z0-9._-]+$"))throw new InvalidOperationException("Preencha o nome e um login válido (letras, números, ponto, hífen ou sublinhado).");
            if(d.UserId==0&&string.IsNullOrEmpty(d.InitialPassword))throw new InvalidOperationException("Indique o código de acesso inicial.");
            if(d.LevelId<0||d.LevelId>maxLevel||d.AccessMode<0||d.AccessMode>maxAccess)throw new InvalidOperationException("O nível e o âmbito não podem exceder os da sessão administrativa.");
            // NaN fails both range comparisons, so it needs its own test.
            if(double.IsNaN(d.MaxDiscount)||double.IsInfinity(d.MaxDiscount)||d.MaxDiscount<0||d.MaxDiscount>100)throw new InvalidOperationException("O desconto deve ficar entre 0 e 100.");
            if(d.ProfileId==0)throw new InvalidOperationException("Selecione um perfil, incluindo perfis com ID negativo.");
            Reference(c,tx,"UTILIZADOR_PERFIL",d.ProfileId,"");
            if(d.WarehouseId!=0)Reference(c,tx,"Armazens",d.WarehouseId," AND NivelAutorizacao<="+maxLevel);
            if(d.TillTypeId!=0)Reference(c,tx,"Caixas",d.TillTypeId,"");
            if(d.CommissionAccountId!=0)Reference(c,tx,"Contas",d.CommissionAccountId," AND NOT MovCaixa AND NOT MovBanco");
            // Stored logins are trimmed and uppercased before comparing, and the record being
            // edited is excluded.
            if(Read(c,tx,"SELECT ID FROM UTILIZADOR WHERE UCase(Trim(LOGIN_NOME))=? AND ID<>?",d.LoginName.ToUpperInvariant(),checked((int)d.UserId)).Rows.Count!=0)throw new InvalidOperationException("Já existe um utilizador com este login. Escolha outro.");
            // MailAddress also accepts forms with a display name; requiring Address to equal the
            // input leaves only a bare address.
            if(!string.IsNullOrEmpty(d.Email)){try{var a=new MailAddress(d.Email);if(a.Address!=d.Email)throw new FormatException();}catch(FormatException){throw new InvalidOperationException("Indique um endereço de e-mail válido.");}}}
        /// <summary>
        /// The table name and condition go into the SQL as text; exactly one matching row is
        /// required.
        /// </summary>
        static void Reference(OleDbConnection c,OleDbTransaction tx,string table,long id,string condition="")
        {if(Read(c,tx,"SELECT ID FROM ["+table+"] WHERE ID=?"+condition,checked((int)id)).Rows.Count!=1)throw new InvalidOperationException("A seleção em "+table+" já não existe ou não está disponível. Reabra a ficha.");}
        /// <summary>
        /// WHERE 1=0 with SchemaOnly returns column metadata without any rows.
        /// </summary>
        static Dictionary<string,DataRow> Schema(OleDbConnection c,OleDbTransaction tx,string table)
        {using(var cmd=new OleDbCommand("SELECT * FROM ["+table+"] WHERE 1=0",c,tx)){using(var r=cmd.ExecuteReader(CommandBehavior.SchemaOnly))return r.GetSchemaTable().Rows.Cast<DataRow>().ToDictionary(row=>(string)row["ColumnName"],StringComparer.OrdinalIgnoreCase);}}
        /// <summary>
        /// Rejects a key with no column, and strings that contain NUL or are longer than ColumnSize
        /// (a 51-character name fails for a 50-character column). The type comes from ProviderType
        /// and null becomes DBNull.
        /// </summary>
        static void Parameters(OleDbCommand cmd,Dictionary<string,object> values,Dictionary<string,DataRow> schema)
        {foreach(var v in values){DataRow column;if(!schema.TryGetValue(v.Key,out column))throw new InvalidOperationException("Campo em falta: "+v.Key+". Compare a base com o modelo antes de gravar.");var text=v.Value as string;if(text!=null&&(text.IndexOf('\0')>=0||text.Length>Convert.ToInt32(column["ColumnSize"])))throw new InvalidOperationException(v.Key+": máximo "+column["ColumnSize"]+" caracteres nesta base.");
            cmd.Parameters.Add("p"+cmd.Parameters.Count,(OleDbType)Convert.ToInt32(column["ProviderType"])).Value=v.Value??DBNull.Value;}}
        /// <summary>
        /// For an existing account, scope is rechecked; a missing Original or any changed column
        /// aborts.
        /// </summary>
        static Dictionary<string,object> Prepare(OleDbConnection c,OleDbTransaction tx,AdminSession session,UserEdit edit,UserRegistrationData data)
        {var actor=Account(c,tx,session.UserId);var maxLevel=I(actor,"NIVEL_ID");var maxAccess=I(actor,"OPTACESSO");Validate(c,tx,data,maxLevel,maxAccess);if(data.UserId!=0){var current=Account(c,tx,data.UserId);EnsureEditable(current,maxLevel,maxAccess);if(edit.Original==null||UserFields.Concat(new[]{"LOGIN_TIPO","LOGIN_PASS"}).Any(f=>!Equals(current[f],edit.Original[f])))throw new InvalidOperationException("O utilizador foi alterado desde a abertura da ficha. Feche e volte a abrir para carregar os dados atuais.");}
 // An empty password on edit leaves ORIGINAL_PASS untouched. Command p is never executed; it only
 // runs the column and length checks in Parameters.
 var values=Values(data);if(data.UserId==0||!string.IsNullOrEmpty(data.InitialPassword))values.Add("ORIGINAL_PASS",data.InitialPassword);using(var p=new OleDbCommand()){Parameters(p,values,Schema(c,tx,"UTILIZADOR"));}return values;}
        /// <summary>
        /// Works on a clone, so normalising the login leaves the caller's object unchanged; an edit
        /// opened for another company or user is rejected.
        /// </summary>
        internal static string Save(AdminSession session,UserEdit edit,UserRegistrationData data,string backupDirectory)
        {if(edit==null||data==null||session==null)throw new UnauthorizedAccessException("Abra a ficha numa sessão ativa.");if(!string.Equals(edit.Database,session.Company.Database,StringComparison.OrdinalIgnoreCase)||data.UserId!=edit.UserId)throw new InvalidOperationException("A empresa ou o utilizador mudou. Reabra a ficha.");AdminService.Require(session);data=data.Clone();data.LoginName=(data.LoginName??"").Trim().ToUpperInvariant();
            // Validating before the backup lets bad input fail without a backup or an audit entry.
            using (var c=AdminService.Open(session.Company.Database,session.DatabasePassword,false)){Prepare(c,null,session,edit,data);}
            var path=AdminService.Backup(session,backupDirectory);var opId=Guid.NewGuid().ToString("N");AdminService.Audit(session,"utilizador-inicio",opId+"; id="+data.UserId+"; backup="+path);int id;
            WarehousePermissionGrant accessGrant=null;
            // Prepare runs again inside the transaction so its checks see the rows being written.
            // A new account gets LOGIN_TIPO 0. Without auto-increment its ID is MAX(ID)+1 (1 on an
            // empty table); otherwise it is read back with @@IDENTITY. The profile then gets
            // warehouse permissions, including delete when level is at least 3 and access at least
            // 2. Updates bind ID after the SET values. On failure the transaction is rolled back;
            // a failed rollback is reported with the backup path, and auditing the reversal is
            // best effort.
            using(var c=AdminService.Open(session.Company.Database,session.DatabasePassword,true)){AdminService.RequireOnConnection(session,c);using(var tx=c.BeginTransaction()){try{var values=Prepare(c,tx,session,edit,data);var schema=Schema(c,tx,"UTILIZADOR");id=checked((int)data.UserId);if(id==0){values.Add("LOGIN_TIPO",0);bool auto=Convert.ToBoolean(schema["ID"]["IsAutoIncrement"]);if(!auto){object last=Read(c,tx,"SELECT MAX(ID) AS LastId FROM UTILIZADOR").Rows[0][0];id=checked(Math.Max(0,last==DBNull.Value?0:Convert.ToInt32(last))+1);values.Add("ID",id);}using(var u=new OleDbCommand("INSERT INTO UTILIZADOR ("+string.Join(",",values.Keys.Select(f=>"["+f+"]"))+") VALUES ("+string.Join(",",values.Select(v=>"?"))+")",c,tx)){Parameters(u,values,schema);if(u.ExecuteNonQuery()!=1)throw new InvalidOperationException("Não foi possível criar o utilizador.");}if(auto)id=Convert.ToInt32(Read(c,tx,"SELECT @@IDENTITY").Rows[0][0]);accessGrant=WarehousePermissionService.EnsureAtLeastOne(
                                    c,tx,checked((int)data.ProfileId),data.WarehouseId,data.LevelId,data.LevelId>=3&&data.AccessMode>=2);}else{using(var u=new OleDbCommand("UPDATE UTILIZADOR SET "+string.Join(",",values.Keys.Select(f=>"["+f+"]=?"))+" WHERE ID=?",c,tx)){Parameters(u,values,schema);u.Parameters.Add("id",OleDbType.Integer).Value=id;if(u.ExecuteNonQuery()!=1)throw new InvalidOperationException("Não foi possível atualizar o utilizador.");}}InsertHistory(c,tx,session.UserId,data.UserId==0?"Criacao utilizador Admin":"Alteracao utilizador Admin","Utilizador ID: "+id+"; Perfil: "+data.ProfileId+"; Nivel: "+data.LevelId
                                    +(accessGrant==null?"":"; Armazem permitido: "+accessGrant.WarehouseId)+"; Operacao: "+opId);AdminService.Audit(session,"utilizador-preparado",opId+"; id="+id+"; campos="+string.Join(",",values.Keys));tx.Commit();}catch(Exception setup){try{tx.Rollback();}catch(Exception rollback){throw new InvalidOperationException("Não foi possível confirmar a reversão. Verifique a base antes de repetir. Backup: "+path+". "+rollback.Message,setup);}try{AdminService.Audit(session,"utilizador-revertido",opId);}catch{}throw;}}}
            // The transaction is already committed, so a failed final audit only adds opId to the
            // message.
            string result="Utilizador "+id+" guardado. Backup: "+path;if(accessGrant!=null)result+="\r\nAcesso ao armazém "+accessGrant.WarehouseName+" garantido pelo perfil"
                        +(accessGrant.AddedKeys.Count==0?".":" ("+accessGrant.AddedKeys.Count+" permissões acrescentadas).");try{AdminService.Audit(session,"utilizador-concluido",opId+"; id="+id);}catch{result+="\r\nNão foi possível concluir o log local. Operação: "+opId;}return result;
        }
    }
}
