/*
 * Loads, builds, filters and saves the navigator permission keys granted to a user profile in an
 * OleDb database. Load reads the profile, the session user's level and warehouse, document types,
 * warehouses and bank accounts, and hands them to BuildCatalog, which builds a tree of
 * PermissionItem entries keyed case-insensitively. Keys already stored but unknown to the catalog
 * are appended under a catch-all module, and Filter narrows the loaded items for display. Save
 * checks that the profile's name, description and stored key set still match what Load saw. It
 * then writes only the toggled keys inside one transaction, audits before, during and after, and
 * on commit makes the edited state the new baseline.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
namespace Zenvitor.SystemAdmin
{
 internal static class PermissionService
 {
  /// <summary>
  /// Parameters are positional: each value fills the next "?" in order, which is why every
  /// parameter can share the name "p"; a null value is sent as DBNull.
  /// </summary>
  internal static DataTable Read(OleDbConnection c,string sql,OleDbTransaction tx=null,params object[] values)
  {
   using(var cmd=new OleDbCommand(sql,c,tx))
   {
    foreach(var v in values)cmd.Parameters.AddWithValue("p",v??DBNull.Value);
    using(var da=new OleDbDataAdapter(cmd)){var table=new DataTable();da.Fill(table);return table;}
   }
  }
  /// <summary>
  /// Returns "" both when the column is absent and when the value is DBNull, so callers can probe
  /// columns that only some schemas have.
  /// </summary>
  internal static string S(DataRow row,string field)
  {
   return row.Table.Columns.Contains(field)?Convert.ToString(row[field]):"";
  }
  /// <summary>
  /// Absent, null or empty values count as 0; any other text goes through Convert.ToInt32 and
  /// throws if it is not numeric.
  /// </summary>
  static int N(DataRow row,string field)
  {
   return String.IsNullOrEmpty(S(row,field))?0:Convert.ToInt32(row[field]);
  }
  /// <summary>
  /// Profile ID 0 is left out here, just as Load and Save refuse to edit it.
  /// </summary>
  internal static DataTable Profiles(AdminSession session)
  {
   AdminService.Require(session);
   using(var c=AdminService.Open(session.Company.Database,session.DatabasePassword,false))
    return Read(c,"SELECT ID,NOME,DESCRICAO FROM UTILIZADOR_PERFIL WHERE ID<>0 ORDER BY NOME,ID");
  }
  /// <summary>
  /// Duplicate or case-variant CHAVE values collapse into one entry.
  /// </summary>
  static HashSet<string> Keys(DataTable table)
  {
   return new HashSet<string>(table.Rows.Cast<DataRow>().Select(r=>S(r,"CHAVE")),StringComparer.OrdinalIgnoreCase);
  }
  internal static PermissionEdit Load(AdminSession session,int profileId,bool isNew=false)
  {
   AdminService.Require(session);
   using(var c=AdminService.Open(session.Company.Database,session.DatabasePassword,false))
   {
    // For an existing profile, ID 0 or anything other than exactly one row is refused; a new
    // profile skips this check, and Save later requires that the ID is still unused.
    var profile=Read(c,"SELECT NOME,DESCRICAO FROM UTILIZADOR_PERFIL WHERE ID=?",null,profileId);if(!isNew && (profileId==0 || profile.Rows.Count!=1))throw new InvalidOperationException("Perfil inexistente ou ID duplicado.");
    // Rows[0] throws if the session user has no UTILIZADOR row.
    var user=Read(c,"SELECT NIVEL_ID,SUBUNIDADE_ID FROM UTILIZADOR WHERE ID=?",null,session.UserId).Rows[0];
    int warehouse=N(user,"SUBUNIDADE_ID");
    var allWarehouses=Read(c,"SELECT ID,NOME,UNIDADE_ID FROM SUB_UNIDADES ORDER BY NOME,ID");
    // Only warehouses that share UNIDADE_ID with the user's own warehouse are kept; Clone copies
    // the schema without rows, so if the user's warehouse is not found the list stays empty.
    var currentWarehouse=allWarehouses.Rows.Cast<DataRow>().FirstOrDefault(r=>N(r,"ID")==warehouse);
    var warehouses=allWarehouses.Clone();
    if(currentWarehouse!=null)foreach(var r in allWarehouses.Rows.Cast<DataRow>().Where(r=>N(r,"UNIDADE_ID")==N(currentWarehouse,"UNIDADE_ID")))warehouses.ImportRow(r);
    // Document types are limited to those whose NivelAutorizacao does not exceed the user's
    // NIVEL_ID.
    var items=BuildCatalog(Read(c,"SELECT * FROM NAVEGADOR"),Read(c,"SELECT * FROM FACTURAS_TIPO WHERE NivelAutorizacao<=? ORDER BY PROFORMA,ENCOMENDA,STOCK,FINANCEIRO,DESCRICAO,ID",null,N(user,"NIVEL_ID")),warehouses,Read(c,"SELECT CONTAS.ID,Bancos.Nome AS Banco,CONTAS.CONTA FROM Bancos INNER JOIN CONTAS ON Bancos.ID=CONTAS.BANCO_ID WHERE CONTAS.ID<>0 ORDER BY Bancos.Nome,CONTAS.CONTA"),warehouse);
    // A new profile starts with no granted keys.
    var original=isNew?new HashSet<string>(StringComparer.OrdinalIgnoreCase):Keys(Read(c,"SELECT CHAVE FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=?",null,profileId));
    var known=new HashSet<string>(items.Select(x=>x.Key),StringComparer.OrdinalIgnoreCase);
    // Stored keys that the catalog does not produce still get an item, so they stay visible and
    // can be revoked; their ancestor set holds only the key itself.
    foreach(var key in original.Where(k=>!known.Contains(k)))
    {
     var item=new PermissionItem{Key=key,Name=key,Module="Outras permissões existentes",Path="Outras permissões existentes > "+key};item.Ancestors.Add(key);items.Add(item);
    }
    // Active and Original start equal, so nothing counts as changed until the user toggles an
    // item.
    foreach(var item in items){item.Active=item.Original=original.Contains(item.Key);item.Search=(item.Name+" "+item.Path+" "+item.Key).ToUpperInvariant();}
    string name=isNew?"Novo perfil":S(profile.Rows[0],"NOME"),description=isNew?"":S(profile.Rows[0],"DESCRICAO");
    return new PermissionEdit{Database=session.Company.Database,ProfileId=profileId,IsNew=isNew,Name=name,Description=description,OriginalName=name,OriginalDescription=description,Warehouse=warehouse,Items=items,OriginalKeys=original};
   }
  }
  /// <summary>
  /// add is idempotent: the first call for a key creates the item and later calls return it
  /// unchanged, ignoring their name and parent. Items keep insertion order.
  /// </summary>
  internal static List<PermissionItem> BuildCatalog(DataTable nav,DataTable docs,DataTable warehouses,DataTable accounts,int warehouse)
  {
   var items=new List<PermissionItem>();
   var byKey=new Dictionary<string,PermissionItem>(StringComparer.OrdinalIgnoreCase);
   Func<string,string,string,string,PermissionItem> add=delegate(string key,string name,string parent,string code)
   {
    PermissionItem item;if(byKey.TryGetValue(key,out item))return item;
    item=new PermissionItem{Key=key,Name=String.IsNullOrWhiteSpace(name)?key:name,Parent=parent,Code=code};items.Add(item);byKey.Add(key,item);return item;
   };
   // The navigator columns are read shifted when no CODIGO is longer than one character but some
   // CHAVE is: then CHAVE is the code, NOME the key, DESCRICAO the name and MODULO the parent.
   bool reorganized=!nav.Rows.Cast<DataRow>().Any(r=>S(r,"CODIGO").Length>1)&&nav.Rows.Cast<DataRow>().Any(r=>S(r,"CHAVE").Length>1);
   foreach(DataRow row in nav.Rows.Cast<DataRow>().OrderBy(r=>S(r,reorganized?"CHAVE":"CODIGO"),StringComparer.OrdinalIgnoreCase))
   {
    // Rows whose code is empty or longer than six characters, or whose key is blank, are skipped.
    string code=S(row,reorganized?"CHAVE":"CODIGO"),key=S(row,reorganized?"NOME":"CHAVE");if(code.Length<1||code.Length>6||String.IsNullOrWhiteSpace(key))continue;
    // Unlike later add calls, which silently reuse an item, a repeated navigator key is an error.
    if(byKey.ContainsKey(key))throw new InvalidOperationException("Chave duplicada no navegador: "+key+". Corrija o catálogo no ERP.");
    add(key,S(row,reorganized?"DESCRICAO":"NOME"),S(row,reorganized?"MODULO":"PAI"),code);
   }
   // Creates a document module under the named parent when that exists, with the parent's code
   // plus "D" as its code, or at top level with code "HUB". It then adds one node per document
   // type and its action keys. Example: module DocVendas under a parent coded "3" gets code "3D",
   // type FT gets key "DocVendasFT3D", and its view action is "DocTipo;FT;view;DocVendas".
   Action<string,string,string,Func<DataRow,bool>,bool> docsModule=delegate(string key,string title,string parent,Func<DataRow,bool> include,bool treasury)
   {
    bool exists=byKey.TryGetValue(parent,out var parentItem);
    var module=add(key,title,exists?parent:"",exists?parentItem.Code+"D":"HUB");
    var usedTypes=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var rows=docs.Rows.Cast<DataRow>().Where(include);
    // Treasury types are sorted by description then ID; other modules keep the query's order.
    if(treasury)rows=rows.OrderBy(r=>S(r,"DESCRICAO")).ThenBy(r=>N(r,"ID"));
    foreach(var tipo in rows)
    {
     string type=S(tipo,"TIPO");if(String.IsNullOrEmpty(type))continue;
     // The first row of a TIPO gets no suffix; later rows with the same TIPO get
     // ";DOCID=<id>;ARM=<warehouse>", e.g. "DocTipo;FT;view;DocVendas;DOCID=12;ARM=3", so their
     // keys stay distinct.
     string repeatedType=usedTypes.Add(type)?"":";DOCID="+N(tipo,"ID")+";ARM="+warehouse;
     string suffix=repeatedType,prefix=key+suffix,typeKey=key+type+module.Code+suffix;
     add(typeKey,S(tipo,"DESCRICAO")+" [" + type + "]",key,"");
     AddActions(add,typeKey,"DocTipo;"+type+";",";"+prefix,"view|Visualizar,add|Novo,edit|Alterar,del|Anular,print|Imprimir,reprint|Reimprimir,email|Enviar por E-mail,transformar|Transformar Documento,ZenvitorAT|Processar - Zenvitor AT,exportar|Exportar Documento,data|Alterar Data,Cambio|Alterar Taxa de Câmbio,Entregas|Gestão de Entregas,Parcelas|Gestão de Parcelas,devolucao|Gestão de Devolução,SemStock|Ignorar Existências,exigirEntidade|Exigir Entidade");
     foreach(var x in new[]{"Linhas|Linhas|designacao|Alterar Designação Artigo,quantidade|Alterar Quantidade,unidades|Alterar Unidades,preco|Alterar Preço Unitário,desconto|Alterar Desconto Unitário,imposto|Alterar Imposto,validade|Alterar Validade,RemoverLinhas|Remover Linhas,QuantNegativa|Quantidade Negativa","POS|Posto de Vendas|TrocarMesa|Trocar Mesas,DividirConta|Dividir Conta,JuntarContas|Juntar Contas,TransferirItens|Transferir Itens,PassarACredito|Passar para crédito,conversao|Disponível para conversão,ImprimirGuardar|Restringir Guardar s/ Imprimir,ImprimirA4|Restringir Imprimir Alternativo/A4,ImprimirPOS|Restringir Imprimir Talão POS,POSDescontos|Restringir Desconto Entidade no POS,RestringirSemStock|Restringir em falta de Stock,RestringirEntidadeManual|Restringir Entidade Manual","Cartoes|Cartões de Consumo|LimparSaldo|Limpar Saldo,TransferirSaldo|Transferir Saldo,EntradaLivre|Entrada Livre","Veiculo|Veículos|VeiculoIdentificar|Identificar o Veículo no Doc,VeiculoQuilometragem|Alterar Quilometragem,VeiculoEstado|Alterar Estado","pontos|Pontos|pontosAcumular|Acumular,pontosDescontar|Descontar"})
     {
      // Splitting into at most three parts keeps the comma-separated action list whole in p[2].
      // Veiculo and pontos group keys begin with "DocTipo;"; the others begin with the group name,
      // e.g. "Linhas;FT;DocVendas".
      string[] p=x.Split(new char[]{'|'},3);string parentKey=(p[0]=="Veiculo"||p[0]=="pontos")?("DocTipo;"+type+";"+p[0]+";"+prefix):(p[0]+";"+type+";"+prefix);
      add(parentKey,p[1],typeKey,"");AddActions(add,parentKey,"DocTipo;"+type+";",";"+prefix,p[2]);
     }
    }
   };
   // The row filters may overlap, so one document type can appear in several modules, each time
   // under different keys.
   docsModule("DocArtigosStock","Documentos de Stock","Artigos",r=>N(r,"Stock")!=0&&N(r,"contacorrente")==0&&N(r,"Devolucao")==0,false);
   docsModule("DocCompras","Documentos de Compra","Compras",r=>N(r,"FINANCEIRO_TIPO_ID")>0&&N(r,"contacorrente")==0&&N(r,"Devolucao")==0&&N(r,"Stock")==0,false);
   docsModule("DocComprasStock","Documentos de Stock","Compras",r=>N(r,"Stock")!=0,false);
   docsModule("DevCompras","Devoluções","Compras",r=>N(r,"FINANCEIRO_TIPO_ID")<0&&N(r,"Devolucao")!=0,false);
   docsModule("DocTesouraria","Documentos de Tesouraria","Tesouraria",r=>new[]{1,4,5}.Contains(N(r,"COD_Permissao")),true);
   docsModule("DevTesouraria","Devoluções","Tesouraria",r=>N(r,"contacorrente")!=0&&N(r,"Devolucao")!=0,false);
   docsModule("DocVendas","Documentos de Venda","Vendas",r=>new[]{"SalesInvoices","WorkingDocuments"}.Contains(S(r,"SAFTSourceDocuments"),StringComparer.OrdinalIgnoreCase),false);
   docsModule("DocVendas_2","Documentos Internos","Vendas",r=>S(r,"SAFTSourceDocuments").Equals("InternalDocuments",StringComparison.OrdinalIgnoreCase),false);
   docsModule("DocVendas_fe","Documentos FE","Vendas",r=>S(r,"SAFTSourceDocuments").Equals("FE",StringComparison.OrdinalIgnoreCase),false);
   docsModule("DocVendasStock","Documentos de Stock","Vendas",r=>N(r,"Stock")!=0&&N(r,"contacorrente")==0&&N(r,"Devolucao")==0,false);
   docsModule("DevVendas","Devoluções","Vendas",r=>N(r,"FINANCEIRO_TIPO_ID")>0&&N(r,"Devolucao")!=0,false);
   // These entries get standard actions only when present in the navigator and not at top level;
   // action keys look like "Artigo;<code>;view".
   foreach(var key in "Funcionario,RHProcessarTodos,RHProcessarManual,RHRubricas,instSecServicos,instAtecnicaServicos,instASocialServicos,FichaProjecto,TBLImobilizado,TBL_Docs,Veiculos,EntAvencas,TesourariaDespesas,LivroRegistos,CBLLigacoes,Artigo".Split(','))
   {
    PermissionItem parent;if(!byKey.TryGetValue(key,out parent)||String.IsNullOrEmpty(parent.Parent))continue;
    AddActions(add,key,key+";"+parent.Code+";","","view|Visualizar,add|Novo,edit|Alterar,del|Eliminar/Anular,print|Imprimir");
    if(key=="Artigo")AddActions(add,key,key+";"+parent.Code+";","","stock|Stock,PCU|Preço custo último,PCM|Preço custo médio,PVP|Preço de venda,rappel|Rappel/descontos,lotes|Gestão de lotes,assemblagem|Assemblagem,recalculo|Recalcular,extrato|Extrato,acertos|Acertos na ficha,pontos|Gestão de Pontos");
    // Adds two child groups with keys such as "TesourariaDespesas-Rubricas" and action keys such
    // as "TesourariaDespesas-Rubricas;;view".
    if(key=="TesourariaDespesas")foreach(var sub in "Rubricas,CCustos".Split(','))
    {string x=key+"-"+sub;add(x,sub=="CCustos"?"Centros de Custo":sub,key,"");AddActions(add,x,x+";;","","view|Visualizar,add|Novo,edit|Alterar,del|Eliminar/Anular,print|Imprimir");}
   }
   // Uses the warehouse list already narrowed to the user's unit; warehouse 7 gives key
   // "Armazem;7" and actions like "Armazem;7;view".
   if(byKey.ContainsKey("Armazem")) foreach(DataRow row in warehouses.Rows){int id=N(row,"ID");string key="Armazem;"+id;add(key,S(row,"NOME"),"Armazem","");AddActions(add,key,key+";","","view|Visualizar,edit|Movimentar,del|Eliminar");}
   // Accounts are keyed by CONTA text, not ID, so two accounts with the same CONTA share one item.
   if(byKey.ContainsKey("TesourariaBancosContas")) foreach(DataRow row in accounts.Rows){string key="Contas;"+S(row,"CONTA");add(key,S(row,"Banco")+" - "+S(row,"CONTA"),"TesourariaBancosContas","");AddActions(add,key,key+";","","view|Visualizar,edit|Movimentar,del|Eliminar");}
   foreach(var item in items)
   {
    // Walks up through Parent until a parent key is not in the catalog; the item itself is added
    // first. A key seen twice in one walk means a cycle and aborts the build.
    var path=new List<PermissionItem>();for(var x=item;x!=null;x=byKey.TryGetValue(x.Parent,out var p)?p:null)
    {if(!item.Ancestors.Add(x.Key))throw new InvalidOperationException("Ciclo no navegador: "+item.Key);path.Add(x);}
    // Path runs from root to item; Module is the second level's name, e.g. "Vendas > Documentos de
    // Venda > Fatura [FT]" gives "Documentos de Venda", and a root item gets "Navegador".
    path.Reverse();item.Path=String.Join(" > ",path.Select(x=>x.Name));item.Module=path.Count>1?path[1].Name:"Navegador";item.Search=(item.Name+" "+item.Path+" "+item.Key).ToUpperInvariant();
   }
   return items;
  }
  /// <summary>
  /// Each "name|label" entry becomes a child keyed prefix+name+suffix.
  /// </summary>
  static void AddActions(Func<string,string,string,string,PermissionItem> add,string parent,string prefix,string suffix,string actions)
  {foreach(var action in actions.Split(',')){var p=action.Split('|');add(prefix+p[0]+suffix,p[1],parent,"");}}
  /// <summary>
  /// Empty module, group or search filters are ignored. Group matches any item whose ancestor set
  /// contains that key, the item itself included, and search is a case-insensitive substring test
  /// on the uppercased text.
  /// </summary>
  internal static List<PermissionItem> Filter(PermissionEdit edit,string module,string group,string search,bool active)
  {
   string query=(search??"").Trim().ToUpperInvariant();
   return edit.Items.Where(x=>x.Active==active && (String.IsNullOrEmpty(module)||x.Module==module) && (String.IsNullOrEmpty(group)||x.Ancestors.Contains(group)) && (query.Length==0||x.Search.Contains(query))).ToList();
  }
  static void Execute(OleDbConnection c,OleDbTransaction tx,string sql,params object[] values)
  {
   using(var cmd=new OleDbCommand(sql,c,tx))
   {
    // DateTime values get an explicit OleDbType.Date parameter; everything else goes through
    // AddWithValue.
    foreach(var v in values)
    if(v is DateTime time)cmd.Parameters.Add("p",OleDbType.Date).Value=time;else cmd.Parameters.AddWithValue("p",v??DBNull.Value);
    cmd.ExecuteNonQuery();
   }
  }
  /// <summary>
  /// WHERE 1=0 returns no rows but still exposes the column schema, from which ColumnSize gives the
  /// text length limit.
  /// </summary>
  static int TextLimit(OleDbConnection c,OleDbTransaction tx,string table,string field)
  {
   using(var cmd=new OleDbCommand("SELECT ["+field+"] FROM ["+table+"] WHERE 1=0",c,tx))
   using(var r=cmd.ExecuteReader())
    return Convert.ToInt32(r.GetSchemaTable().Rows[0]["ColumnSize"]);
  }
  static void CheckText(string field,string value,int max)
  {
   // Null counts as empty; text longer than max or containing a NUL character is rejected.
   if((value??"").Length>max || (value??"").Contains("\0"))throw new InvalidOperationException(field+": texto inválido ou superior a "+max+" caracteres.");
  }
  internal static string Save(AdminSession session,PermissionEdit edit,string backupDirectory)
  {
   if(!String.Equals(edit.Database,session.Company.Database,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("O perfil pertence a outra base.");
   if(edit.ProfileId==0 || String.IsNullOrWhiteSpace(edit.Name))throw new InvalidOperationException("Indique um ID diferente de zero e um nome para o perfil.");
   AdminService.Require(session);
   // Returns before any backup or audit when there is nothing to save.
   if(!edit.Changed)return "Sem alterações.";
   // The backup is taken before any write, and the op identifier links every audit entry of this
   // save.
   string backup=AdminService.Backup(session,backupDirectory),op=Guid.NewGuid().ToString("N");
   // Captured once and used for the writes, the audit record and the result message.
   var changed=edit.Items.Where(x=>x.Active!=x.Original).ToList();
   AdminService.Audit(session,"permissoes-inicio",op+"; perfil="+edit.ProfileId+"; backup="+backup);
   using(var c=AdminService.Open(session.Company.Database,session.DatabasePassword,true))
   {
    AdminService.RequireOnConnection(session,c);
    using(var tx=c.BeginTransaction())
    {
     try
     {
      var current=Read(c,"SELECT NOME,DESCRICAO FROM UTILIZADOR_PERFIL WHERE ID=?",tx,edit.ProfileId);
      // For a new profile the ID must still be free; otherwise the row must still hold the name
      // and description seen at load time.
      if(edit.IsNew?current.Rows.Count!=0:(current.Rows.Count!=1||S(current.Rows[0],"NOME")!=edit.OriginalName||S(current.Rows[0],"DESCRICAO")!=edit.OriginalDescription))throw new InvalidOperationException("O perfil foi alterado ou o ID já existe. Recarregue antes de guardar.");
      // Refuses to save if another session changed this profile's keys since loading.
      if(!edit.OriginalKeys.SetEquals(Keys(Read(c,"SELECT CHAVE FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=?",tx,edit.ProfileId))))throw new InvalidOperationException("As permissões foram alteradas entretanto. Recarregue o perfil.");
      CheckText("NOME",edit.Name,TextLimit(c,tx,"UTILIZADOR_PERFIL","NOME"));
      CheckText("DESCRICAO",edit.Description,TextLimit(c,tx,"UTILIZADOR_PERFIL","DESCRICAO"));
      // Column limits are read before any write so oversized text fails before anything changes.
      int keySize=TextLimit(c,tx,"NAVEGADOR_PERMISSOES","CHAVE"),moduleSize=TextLimit(c,tx,"NAVEGADOR_PERMISSOES","MODULO");
      if(edit.IsNew)Execute(c,tx,"INSERT INTO UTILIZADOR_PERFIL (ID,NOME,DESCRICAO) VALUES (?,?,?)",edit.ProfileId,edit.Name,edit.Description);
      else Execute(c,tx,"UPDATE UTILIZADOR_PERFIL SET NOME=?,DESCRICAO=? WHERE ID=?",edit.Name,edit.Description,edit.ProfileId);
      // New rows take IDs after the current maximum: MAX 120 gives 121, 122 and so on, and a null
      // or negative maximum starts at 1. checked makes an overflow throw and roll back.
      object max=Read(c,"SELECT MAX(ID) AS MaxId FROM NAVEGADOR_PERMISSOES",tx).Rows[0][0];int next=max==DBNull.Value?0:Math.Max(0,Convert.ToInt32(max));
      foreach(var item in changed)
      {
       if(item.Active)
       {
        CheckText("CHAVE",item.Key,keySize);CheckText("MODULO",item.Module,moduleSize);
        Execute(c,tx,"INSERT INTO NAVEGADOR_PERMISSOES (ID,UTILIZADOR_PERFIL,CHAVE,MODULO,PERMITE) VALUES (?,?,?,?,?)",checked(++next),edit.ProfileId,item.Key,item.Module,true);
       }
       else Execute(c,tx,"DELETE FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=? AND CHAVE=?",edit.ProfileId,item.Key);
      }
      // The JSON record of all planned changes is audited before commit, so a failed commit still
      // leaves a trace of what was attempted.
      var audit=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{op=op,profile=edit.ProfileId,create=edit.IsNew,oldName=edit.OriginalName,name=edit.Name,oldDescription=edit.OriginalDescription,description=edit.Description,changes=changed.Select(x=>new{key=x.Key,module=x.Module,oldActive=x.Original,active=x.Active}).ToArray()});
      AdminService.Audit(session,"permissoes-preparadas",audit);
      // The history row is written in the same transaction, so it commits or rolls back with the
      // changes.
      Execute(c,tx,"INSERT INTO UTILIZADOR_HISTORICO (USER_ID,[DATA],ACCAO,DESCRICAO,PC) VALUES (?,?,?,?,?)",session.UserId,DateTime.Now,"Perfil","Admin: perfil "+edit.ProfileId+"; alterações="+changed.Count+"; operação="+op,Environment.MachineName);
      tx.Commit();
     }
     catch(Exception ex)
     {
      // A failed rollback is reported with the backup path and op id; otherwise the original error
      // is rethrown after a best-effort audit entry.
      try{tx.Rollback();}
      catch(Exception rollbackEx){throw new InvalidOperationException("Não foi possível confirmar a reversão. Verifique a base antes de repetir. Backup: "+backup+"; operação="+op+". "+rollbackEx.Message,ex);}
      try{AdminService.Audit(session,"permissoes-revertidas",op);}catch{}
      throw;
     }
    }
   }
   // After commit the edited state becomes the new baseline for later concurrency checks.
   edit.IsNew=false;edit.OriginalName=edit.Name;edit.OriginalDescription=edit.Description;foreach(var item in edit.Items)item.Original=item.Active;
   edit.OriginalKeys=new HashSet<string>(edit.Items.Where(x=>x.Active).Select(x=>x.Key),StringComparer.OrdinalIgnoreCase);
   // The data is already committed here, so a failure to write the closing audit entry only
   // changes the returned message.
   try{AdminService.Audit(session,"permissoes-concluidas",op);}
   catch{return "Guardado; não foi possível fechar o log. Conserve a operação "+op+". Backup: "+backup;}
   return "Perfil guardado: "+changed.Count+" permissões alteradas. Backup: "+backup;
  }
 }
}
