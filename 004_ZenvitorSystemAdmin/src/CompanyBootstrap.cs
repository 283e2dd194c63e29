/*
 * Prepares and uses the clean template databases from which new companies are created. Prepare
 * copies a source model and empties every table outside ReferenceTables in one transaction. It
 * then compacts the result with the DAO engine, builds an empty catalogue the same way and records
 * what it removed in limpeza.json. Create checks a model against the accepted hashes and fully
 * validates one or more licence files through License. It fills a uniquely named working copy with
 * the company, first user, licences and initial product families in one transaction, then
 * registers it in the Empresas catalogue and moves the file into place. Insert checks each value
 * against the table's schema before writing, and Q brackets every table name built into SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace Zenvitor.SystemAdmin {
 internal static class CompanyBootstrap {
  /// <summary>
  /// Prepare requires the source model to hash to exactly this value; CheckModel, used by
  /// ReadReference and Create, accepts either this or PreviousCleanHash.
  /// </summary>
  internal const string CurrentCleanHash="72CB05727054394106261C094ED35A43C027E7F81FDF82AC9D4A6997E11F8FA1";
  const string PreviousCleanHash="BBB04B35CED04B881632A1F6A249A005C7529442CDE4C80A8D1F428ED1DEC26C";
  /// <summary>
  /// Tables whose rows Prepare keeps; every other user table is emptied. Lookup ignores case, so a
  /// schema name differing only in case still matches. The effective list is this one as adjusted
  /// by the static constructor.
  /// </summary>
  internal static readonly HashSet<string> ReferenceTables=new HashSet<string>("Bancos,Cambios,Cargos,CentrosCustoTipo,CID_CAPITULOS,CID_CATEGORIAS,CID_GRUPOS,CID_SUBCATEGORIAS,CLIENTES_GRUPOS,CLIENTES_TIPO,CLIENTES_TITULO,ClientesHistoricoTipo,Conta_Tipos,CONTAS_GRUPOS,CONTAS_MOVIMENTOS_TIPO,CONTAS_TIPO,CONTINENTES,CORES,COUNTRIES,Diarios,DIAS_DA_SEMANA,DIAS_MESES,DOCUMENTOS,ESPECIALIDADES,ESTADO_CIVIL,facturas_itens_pedidos_motivos,Facturas_IVA_isencao,FACTURAS_TIPO,FINANCEIRO_ESTADO,FINANCEIRO_TIPO,Formulas,GCRelatorios,GCRelatoriosCampos,Habilitacoes,HTDespesasTipo,HTQuartosEstado,HtQuartosTipo,HTRelatorios,HTRelatoriosCampos,HTReservasEstado,HTTiposCama,IMOVEL_FUNCAO,IMOVEL_TIPO,IMPOSTOS,LAB_ANALISES_ESTADO,LivroRegistosEstados,LivroRegistosPrioridades,LOCALIDADES,MEDIDAS_TIPO,MOEDAS,Moedas_Notas,NAVEGADOR,NAVEGADOR_PERMISSOES,OrigemCodigoBarras,PAGAMENTOS_MODO,PAGAMENTOS_TIPO,PAISES,PORTS,PRODUTOS_COMPONENTES_ESTADOS,PRODUTOS_TIPO,PROFISSOES,PROJECTOS_ESTADOS,PROJECTOS_TIPO,PROVINCIAS,RECIBOS_TIPO,RELATORIOS,RELATORIOS_TIPO,RH_MOTIVOSFIMCONTRATO,RH_RUBRICAS,rhCategorias,rhCategoriasGrupos,rhContratos,rhFeriados,rhFuncoes,SEXOS,SOFTWARE,tabelas,TABELAS_TIPO,Tamanhos,TAXAS_IRT,UTILIZADOR_PERFIL,UTILIZADOR_TIPO,VEICULOS_CAIXA,VEICULOS_COMBUSTIVEL,VEICULOS_ESTADOS,VEICULOS_MARCAS,VEICULOS_TIPO".Split(','),StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Short module codes Create writes into POSTOS_LIC_MODULOS for a licensed module id, e.g. 20
  /// gives GRH; an id not listed is written as its decimal text, so 777 gives "777".
  /// </summary>
  internal static readonly Dictionary<int,string> ModuleCodes=new Dictionary<int,string>{{10,"GC"},{11,"G"},{12,"Q"},{13,"P"},{20,"GRH"},{30,"GH"},{40,"GB"},{50,"INS"},{101,"V"},{102,"C"},{103,"T"},{201,"RH"},{301,"H"},{900,"SMS"},{901,"SMG"},{902,"MOB"},{903,"WS"},{904,"CMP"}};
  /// <summary>
  /// Runs once before the class is first used, so Prepare and the limpeza.json list treat Cambios
  /// and SOFTWARE as data tables to clear and the eight added tables as kept.
  /// </summary>
  static CompanyBootstrap(){ReferenceTables.Remove("Cambios");ReferenceTables.Remove("SOFTWARE");foreach(string x in new[]{"MOVIMENTOS_STOCK","BancosMovimentos","CartoesMovimentos","SUB_UNIDADES_CAIXAS_TIPO","SUB_UNIDADES_CAIXAS_PAG_TIPO","PRODUTOS_EMBALAGEM","HTEpocas","VEICULOS_SERVICOS"})ReferenceTables.Add(x);}
  /// <summary>
  /// Brackets an identifier for Jet SQL and doubles any closing bracket inside it, so a]b becomes
  /// [a]]b] and cannot end the quoted name early.
  /// </summary>
  static string Q(string name){return "["+name.Replace("]","]]")+"]";}
  static void Sql(OleDbConnection c,OleDbTransaction tx,string sql){using(var k=new OleDbCommand(sql,c,tx))k.ExecuteNonQuery();}
  /// <summary>
  /// Lists user tables only, via the OLE DB schema filtered on type TABLE, and drops the MSys
  /// system tables regardless of case.
  /// </summary>
  static List<string> Tables(OleDbConnection c){return c.GetOleDbSchemaTable(OleDbSchemaGuid.Tables,new object[]{null,null,null,"TABLE"}).Rows.Cast<DataRow>().Select(r=>Convert.ToString(r["TABLE_NAME"])).Where(n=>!n.StartsWith("MSys",StringComparison.OrdinalIgnoreCase)).ToList();}
  /// <summary>
  /// Builds a clean company template and an empty catalogue in directory. Nothing is overwritten:
  /// both target names must be absent, and working copies use File.Copy without overwrite, so a
  /// leftover .working.mdb from an earlier failed run makes it throw.
  /// </summary>
  internal static void Prepare(string model,string catalogModel,string directory){
   if(Zenvitor.DbUpdater.DatabaseService.HashFile(model)!=CurrentCleanHash)throw new InvalidOperationException("Modelo de origem não reconhecido.");
   if(!Directory.Exists(directory))throw new DirectoryNotFoundException(directory);
   var company=Path.Combine(directory,"zenvitordb_nova_empresa.mdb");var catalog=Path.Combine(directory,"Empresas.mdb");
   if(File.Exists(company)||File.Exists(catalog))throw new IOException("Use uma pasta nova; não são sobrepostos modelos.");
   // Hashes of the originals are taken before any copying and compared again once both outputs are
   // built, to detect a source that changed meanwhile.
   string beforeModel=Zenvitor.DbUpdater.DatabaseService.HashFile(model),beforeCatalog=Zenvitor.DbUpdater.DatabaseService.HashFile(catalogModel);
   string workingCompany=company+".working.mdb";File.Copy(model,workingCompany,false);var messages=new List<object>();
   using(var c=AdminService.Open(workingCompany,"",true)){using(var tx=c.BeginTransaction()){
    // Row counts of kept tables, read inside the transaction before any delete, are the baseline
    // the check after cleaning compares against.
    var expectedCounts=Tables(c).Where(ReferenceTables.Contains).ToDictionary(n=>n,n=>Convert.ToInt32(PermissionService.Read(c,"SELECT COUNT(*) FROM "+Q(n),tx).Rows[0][0]));
    var pending=Tables(c).Where(n=>!ReferenceTables.Contains(n)).ToList();
    // Empties every non-reference table in repeated passes. A DELETE that raises OleDbException is
    // skipped and retried on the next pass, so a table that can only be emptied after another gets
    // its turn; e.g. with A blocked by B, pass one empties B and pass two empties A. A pass that
    // empties nothing throws with the tables left. The count read before each delete is recorded
    // only for tables that had rows and were emptied.
    while(pending.Count>0){bool progress=false;foreach(string table in pending.ToArray()){int count=Convert.ToInt32(PermissionService.Read(c,"SELECT COUNT(*) FROM "+Q(table),tx).Rows[0][0]);try{Sql(c,tx,"DELETE FROM "+Q(table));pending.Remove(table);progress=true;if(count>0)messages.Add(new{Table=table,Rows=count});}catch(OleDbException){}}if(!progress)throw new InvalidOperationException("Não foi possível limpar, sem alterar relações: "+string.Join(",",pending));}
     // Deleting data tables may also change kept tables through the database's relations; any kept
     // table whose count differs from the baseline throws before the commit, and the
     // undisposed-uncommitted transaction is rolled back.
     foreach(var expected in expectedCounts)if(Convert.ToInt32(PermissionService.Read(c,"SELECT COUNT(*) FROM "+Q(expected.Key),tx).Rows[0][0])!=expected.Value)throw new InvalidOperationException("A limpeza afetou configurações de referência: "+expected.Key+". Reveja as relações antes de preparar o modelo.");
    // Kept FACTURAS_TIPO rows lose their API connection settings and printer names, so the
    // template carries no endpoint, token or printer from the source model.
    Sql(c,tx,"UPDATE FACTURAS_TIPO SET API_on=False,API_endpoint=Null,API_query=Null,API_metodo=Null,API_header=Null,API_body=Null,API_token=Null,IMPRESSORA=Null,IMPRESSORA1=Null,IMPRESSORA2=Null,IMPRESSORA3=Null,ImpressoraRecibo=Null");
    // All exchange rates and their date and author are cleared, then AKZ alone gets 1 for every
    // rate; the commit follows only once these statements and the count checks succeed.
    Sql(c,tx,"UPDATE MOEDAS SET CambioCompra=0,CambioVenda=0,CambioInterno=0,CambioMedio=0,DATA=Null,AlteradoPor=Null");Sql(c,tx,"UPDATE MOEDAS SET CambioCompra=1,CambioVenda=1,CambioInterno=1,CambioMedio=1 WHERE CODIGO='AKZ'");tx.Commit();}}
   // The DAO engine compacts the working copy into the final file name; the COM object is released
   // even if compaction throws, and the working copy is deleted only after success.
   dynamic engine=Activator.CreateInstance(JetEngine.TypeFromProgID("DAO.DBEngine.36",true));try{engine.CompactDatabase(workingCompany,company);}finally{JetEngine.Release(engine);}File.Delete(workingCompany);
   string workingCatalog=catalog+".working.mdb";File.Copy(catalogModel,workingCatalog,false);
   // Every table of the catalogue copy is emptied without a transaction or count check, since none
   // of its rows are kept.
   using(var c=AdminService.Open(workingCatalog,"",true))foreach(string table in Tables(c))Sql(c,null,"DELETE FROM "+Q(table));
   engine=Activator.CreateInstance(JetEngine.TypeFromProgID("DAO.DBEngine.36",true));try{engine.CompactDatabase(workingCatalog,catalog);}finally{JetEngine.Release(engine);}File.Delete(workingCatalog);
   // Runs after both outputs exist, so a source changed during preparation throws with the
   // prepared files already written.
   if(beforeModel!=Zenvitor.DbUpdater.DatabaseService.HashFile(model)||beforeCatalog!=Zenvitor.DbUpdater.DatabaseService.HashFile(catalogModel))throw new InvalidOperationException("O original mudou durante a preparação.");
   // Reopens the compacted company file and requires zero rows in every non-reference table.
   using(var c=AdminService.Open(company,"",false))foreach(string t in Tables(c).Where(n=>!ReferenceTables.Contains(n))){if(Convert.ToInt32(PermissionService.Read(c,"SELECT COUNT(*) FROM "+Q(t)).Rows[0][0])!=0)throw new InvalidOperationException("Dados residuais: "+t);}
   // limpeza.json records the source hash, the hashes of both prepared files, the removed row
   // counts per table and the sorted list of kept tables.
   File.WriteAllText(Path.Combine(directory,"limpeza.json"),new JavaScriptSerializer().Serialize(new{initialModelHash=beforeModel,preparedCompanyHash=Zenvitor.DbUpdater.DatabaseService.HashFile(company),preparedCatalogHash=Zenvitor.DbUpdater.DatabaseService.HashFile(catalog),removedRows=messages,keptReferenceTables=ReferenceTables.OrderBy(x=>x).ToArray()}));
  }
  /// <summary>
  /// Parses and fully validates a licence into a one-row header table and a list of (module id,
  /// module hash) pairs. Keys match ignoring case, the first value of a header key wins and UserId
  /// lines are dropped. Every line after the first [Module- marker belongs to a module section, so
  /// header keys must come before it. Numbers use int.Parse with the invariant culture, so a
  /// non-numeric value raises FormatException rather than the messages below.
  /// </summary>
  internal static BootstrapLicense License(string path){
   // Files over 1 MiB (1048576 bytes) are refused before reading.
   if(new FileInfo(path).Length>1048576)throw new InvalidOperationException("Licença demasiado grande.");
   var header=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var modules=new List<List<string>>();List<string> current=null;
   // Each line is trimmed and a leading byte-order mark removed; lines with no key before a colon
   // are skipped, and lines inside a module section are kept whole for the second pass below.
   foreach(string raw in File.ReadAllLines(path)){string line=raw.Trim().TrimStart('\uFEFF');if(line.Length==0)continue;if(line.StartsWith("[Module-",StringComparison.OrdinalIgnoreCase)){current=new List<string>();modules.Add(current);continue;}int p=line.IndexOf(':');if(p<1)continue;string k=line.Substring(0,p).Trim();if(k.Equals("UserId",StringComparison.OrdinalIgnoreCase))continue;if(current!=null)current.Add(line);else if(!header.ContainsKey(k))header.Add(k,line.Substring(p+1).Trim());}
   // A licence naming the client only under cliente_nome still supplies ClientName; an explicit
   // ClientName takes precedence.
   if(!header.ContainsKey("ClientName")&&header.TryGetValue("cliente_nome",out string legacyClient))header.Add("ClientName",legacyClient);
   // R fetches a required header value and throws naming the key when it is missing or blank.
   Func<string,string> R=key=>{string value;if(!header.TryGetValue(key,out value)||string.IsNullOrWhiteSpace(value))throw new InvalidOperationException("Campo em falta na licença: "+key);return value;};
   // These columns shape the POSTOS_LIC row Create inserts: names ending in Date are DateTime, the
   // five listed counters and ids are int, the rest strings. Some header keys map to other column
   // names, e.g. Hash to hash and SolicitacaoId to IdSol.
   var t=new DataTable();foreach(string c in new[]{"hash","IdSol","ClientId","ClientName","TaxPayer","NumberOfUsers","NumberOfMolules","LicenseStartDate","LicenseEndDate","ClientAddress","ClientCity","ClientCountry","Parceiro","PaternId"})t.Columns.Add(c,c.EndsWith("Date")?typeof(DateTime):(new[]{"IdSol","ClientId","NumberOfUsers","NumberOfMolules","PaternId"}.Contains(c)?typeof(int):typeof(string)));var r=t.NewRow();t.Rows.Add(r);
   r["hash"]=R("Hash");r["IdSol"]=int.Parse(R("SolicitacaoId"),CultureInfo.InvariantCulture);r["ClientId"]=int.Parse(R("ClientId"),CultureInfo.InvariantCulture);r["ClientName"]=R("ClientName");r["TaxPayer"]=R("TaxPayer");
   foreach(string c in new[]{"NumberOfUsers","NumberOfMolules"})r[c]=int.Parse(R(c),CultureInfo.InvariantCulture);
   // Both dates must match one of four fixed formats exactly; e.g. 2024-01-31 and 31/01/2024
   // parse, 2024/01/31 does not.
   foreach(string c in new[]{"LicenseStartDate","LicenseEndDate"}){DateTime d;if(!DateTime.TryParseExact(R(c),new[]{"yyyy-MM-dd","yyyy-MM-dd HH:mm:ss","dd/MM/yyyy","dd-MM-yyyy"},CultureInfo.InvariantCulture,DateTimeStyles.None,out d))throw new InvalidOperationException("Data de licença não reconhecida: "+c);r[c]=d;}
   // Address, city, country and partner are optional and become empty strings when absent.
   foreach(var m in new[]{Tuple.Create("ClientAddress","Address"),Tuple.Create("ClientCity","City"),Tuple.Create("ClientCountry","Country"),Tuple.Create("Parceiro","Parceiro")}){string v;r[m.Item1]=header.TryGetValue(m.Item2,out v)?v:"";}
   // PaternId defaults to 0 when absent.
   string pid;r["PaternId"]=header.TryGetValue("PaternId",out pid)?int.Parse(pid,CultureInfo.InvariantCulture):0;
   // The completed row must pass LicenseService.LegacyIntegrity, and today must lie between the
   // start and end dates by calendar day, both ends included.
   if(!LicenseService.LegacyIntegrity(r)||DateTime.Today<((DateTime)r["LicenseStartDate"]).Date||DateTime.Today>((DateTime)r["LicenseEndDate"]).Date)throw new InvalidOperationException("Licença inconsistente ou fora de prazo.");
   var result=new BootstrapLicense{Header=t,FileHash=Zenvitor.DbUpdater.DatabaseService.HashFile(path)};
   // Each module section is reparsed into its own case-insensitive map, first value per key
   // winning; the module hash comes from ModuleHash, else Hash, else stays empty and is rejected
   // below.
   foreach(var section in modules){var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(string line in section){int p=line.IndexOf(':');if(p>=1&&!values.ContainsKey(line.Substring(0,p).Trim()))values.Add(line.Substring(0,p).Trim(),line.Substring(p+1).Trim());}string h=values.ContainsKey("ModuleHash")?values["ModuleHash"]:values.ContainsKey("Hash")?values["Hash"]:"",moduleText;int id;
    // An explicit ModuleId must be an integer; without it, the sixth kept line of the section is
    // split at its colon and its value read as the id, so such sections need at least six lines.
    if(values.TryGetValue("ModuleId",out moduleText)){if(!int.TryParse(moduleText,NumberStyles.Integer,CultureInfo.InvariantCulture,out id))throw new InvalidOperationException("ModuleId inválido na licença.");}
    else{if(section.Count<6)throw new InvalidOperationException("Secção de módulo incompleta.");int p=section[5].IndexOf(':');if(p<1||!int.TryParse(section[5].Substring(p+1).Trim(),NumberStyles.Integer,CultureInfo.InvariantCulture,out id))throw new InvalidOperationException("ID de módulo inválido na licença.");}
    // Module ids must be unique within one file.
    if(string.IsNullOrEmpty(h)||result.Modules.Any(x=>x.Item1==id))throw new InvalidOperationException("Módulo sem hash ou repetido.");result.Modules.Add(Tuple.Create(id,h));}
   // The number of module sections must equal NumberOfMolules, and NumberOfUsers must be at least
   // 1.
   if(result.Modules.Count!=Convert.ToInt32(r["NumberOfMolules"])||Convert.ToInt32(r["NumberOfUsers"])<1)throw new InvalidOperationException("Contagem de módulos/postos inconsistente.");
   return result;}
  /// <summary>
  /// Reads identity fields for display without validation. Every line starting with [ is skipped,
  /// so module-section keys share one map with the header; the first value per key wins, and later
  /// duplicates and lines with no key before a colon are counted as ignored. UserId lines are
  /// dropped uncounted, and missing fields show as empty strings.
  /// </summary>
  internal static LicensePreview PreviewLicense(string path){
   if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))throw new FileNotFoundException("Ficheiro de licença não encontrado.",path);
   if(new FileInfo(path).Length>1048576)throw new InvalidOperationException("Licença demasiado grande.");
   var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);int ignored=0;
   foreach(string raw in File.ReadLines(path)){string line=(raw??"").Trim().TrimStart('\uFEFF');if(line.Length==0||line.StartsWith("[",StringComparison.Ordinal))continue;int p=line.IndexOf(':');if(p<1){ignored++;continue;}string key=line.Substring(0,p).Trim();if(key.Equals("UserId",StringComparison.OrdinalIgnoreCase))continue;if(!values.ContainsKey(key))values.Add(key,line.Substring(p+1).Trim());else ignored++;}
   Func<string,string> v=key=>{string s;return values.TryGetValue(key,out s)?s:"";};
   var result=new LicensePreview{Name=v("ClientName"),TaxId=v("TaxPayer"),ClientId=v("ClientId"),LicenseId=v("SolicitacaoId"),Partner=v("Parceiro")};
   // A licence naming the client only under cliente_nome still shows a name.
   if(string.IsNullOrWhiteSpace(result.Name))result.Name=v("cliente_nome");
   result.Warning=(ignored>0?ignored+" linha(s) legada(s) ignorada(s). ":"")+"Esta pré-visualização não valida a assinatura, datas ou módulos; a criação só é permitida depois da validação completa.";
   return result;
  }
  /// <summary>
  /// Runs a query against the template only after CheckModel accepts its hash.
  /// </summary>
  internal static DataTable ReadReference(string cleanModel,string sql){CheckModel(cleanModel);using(var c=AdminService.Open(cleanModel,"",false))return PermissionService.Read(c,sql);}
  /// <summary>
  /// The model must exist and hash to CurrentCleanHash or PreviousCleanHash.
  /// </summary>
  static void CheckModel(string path){if(!File.Exists(path))throw new FileNotFoundException("Falta a base modelo de inicialização. Reinstale o pacote do Administrador.",path);string h=Zenvitor.DbUpdater.DatabaseService.HashFile(path);if(h!=CurrentCleanHash&&h!=PreviousCleanHash)throw new InvalidOperationException("Modelo de inicialização não reconhecido. Instale o pacote atualizado.");}
  /// <summary>
  /// Adds a profile with the trimmed new name to the working company, copies every
  /// NAVEGADOR_PERMISSOES row of options.ProfileId to it and returns the new profile id.
  /// </summary>
  static int CreateProfileFromTemplate(OleDbConnection db,OleDbTransaction tx,BootstrapOptions options){
   var name=options.NewProfileName.Trim();
   if(PermissionService.Read(db,"SELECT ID FROM UTILIZADOR_PERFIL WHERE NOME=?",tx,name).Rows.Count>0)throw new InvalidOperationException("Já existe um perfil com este nome no modelo.");
   // New profile ids are negative and below every existing id: MIN(ID) = -3 gives -4, MIN(ID) = 5
   // gives -1. The checked block turns an overflow at the bottom of the int range into an
   // exception.
   int id=checked(Math.Min(0,Convert.ToInt32(PermissionService.Read(db,"SELECT MIN(ID) FROM UTILIZADOR_PERFIL",tx).Rows[0][0]))-1);
   Insert(db,tx,"UTILIZADOR_PERFIL",new Dictionary<string,object>{{"ID",id},{"NOME",name},{"DESCRICAO",(options.NewProfileDescription??"").Trim()}});
   var sourceRows=PermissionService.Read(db,"SELECT CHAVE,MODULO,PERMITE FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=?",tx,options.ProfileId);
   // Permission ids continue from MAX(ID), taken as 0 when the table is empty or the maximum is
   // negative; e.g. MAX 120 and three source rows give 121, 122 and 123.
   object maxRaw=PermissionService.Read(db,"SELECT MAX(ID) FROM NAVEGADOR_PERMISSOES",tx).Rows[0][0];int permissionId=maxRaw==DBNull.Value?0:Math.Max(0,Convert.ToInt32(maxRaw));
   // One parameterised command is reused for every copied row; the profile parameter stays fixed
   // to the new id while the others change per row.
   using(var c=new OleDbCommand("INSERT INTO NAVEGADOR_PERMISSOES (ID,UTILIZADOR_PERFIL,CHAVE,MODULO,PERMITE) VALUES (?,?,?,?,?)",db,tx)){
    var idP=c.Parameters.Add("id",OleDbType.Integer);c.Parameters.Add("perfil",OleDbType.Integer).Value=id;var keyP=c.Parameters.Add("chave",OleDbType.VarWChar,150);var moduleP=c.Parameters.Add("modulo",OleDbType.VarWChar,50);var allowP=c.Parameters.Add("permite",OleDbType.Boolean);
    foreach(DataRow r in sourceRows.Rows){idP.Value=permissionId=checked(permissionId+1);keyP.Value=r["CHAVE"];moduleP.Value=r["MODULO"];allowP.Value=r["PERMITE"];c.ExecuteNonQuery();}}
   return id;
  }
  /// <summary>
  /// Replaces the template's product classification with the chosen article types and families,
  /// inside the caller's transaction.
  /// </summary>
  static void ConfigureBusiness(OleDbConnection db,OleDbTransaction tx,BootstrapOptions options){
   // Types, groups and categories not referenced by any product are removed. The IS NOT NULL
   // filters matter: a NULL in a NOT IN list makes the condition unknown for every row, and
   // nothing would be deleted.
   Sql(db,tx,"DELETE FROM PRODUTOS_TIPO WHERE ID NOT IN (SELECT TIPO_ID FROM PRODUTOS WHERE TIPO_ID IS NOT NULL)");
   Sql(db,tx,"DELETE FROM PRODUTOS_GRUPOS WHERE ID NOT IN (SELECT GRUPO_ID FROM PRODUTOS WHERE GRUPO_ID IS NOT NULL)");
   Sql(db,tx,"DELETE FROM PRODUTOS_CATEGORIAS WHERE ID NOT IN (SELECT CATEGORIA_ID FROM PRODUTOS WHERE CATEGORIA_ID IS NOT NULL)");
   // Article types are keyed by trimmed name ignoring case; ToDictionary throws on a repeated
   // name, which Create rules out beforehand. A type already present by name is left unchanged;
   // each new one gets the next id above the largest and the chosen IVA id.
   int typeId=LargestId(db,tx,"PRODUTOS_TIPO");var types=options.ArticleTypes.Rows.Cast<DataRow>().ToDictionary(row=>Convert.ToString(row["TIPO"]).Trim(),row=>Convert.ToString(row["SAFTProductType"]).Trim(),StringComparer.OrdinalIgnoreCase);
   foreach(var type in types)if(PermissionService.Read(db,"SELECT ID FROM PRODUTOS_TIPO WHERE TIPO=?",tx,type.Key).Rows.Count==0)Insert(db,tx,"PRODUTOS_TIPO",new Dictionary<string,object>{{"ID",typeId=checked(typeId+1)},{"TIPO",type.Key},{"SAFTProductType",type.Value},{"IVA_ID",options.TaxId}});
   // Each family uses one id in both PRODUTOS_GRUPOS and PRODUTOS_CATEGORIAS, so ids start above
   // the larger of the two maxima; e.g. maxima 4 and 7 give the first family 8 in both. The id
   // advances for every family, even one whose name already exists.
   int familyId=Math.Max(LargestId(db,tx,"PRODUTOS_GRUPOS"),LargestId(db,tx,"PRODUTOS_CATEGORIAS"));
   foreach(DataRow family in options.Families.Rows){string name=Convert.ToString(family["NOME"]).Trim(),description=options.Families.Columns.Contains("DESCRICAO")?Convert.ToString(family["DESCRICAO"]).Trim():"",articleType=Convert.ToString(family["TIPO_ARTIGO"]).Trim();familyId=checked(familyId+1);
    if(PermissionService.Read(db,"SELECT ID FROM PRODUTOS_GRUPOS WHERE NOME=?",tx,name).Rows.Count==0)Insert(db,tx,"PRODUTOS_GRUPOS",new Dictionary<string,object>{{"ID",familyId},{"NOME",name},{"DESCRICAO",string.IsNullOrWhiteSpace(description)?"Família inicial - "+options.Business:description}});
    // A category affects stock only when its family's article type is classified P; the lookup
    // uses the options' types, so the family's type must be listed there.
    if(PermissionService.Read(db,"SELECT ID FROM PRODUTOS_CATEGORIAS WHERE NOME=?",tx,name).Rows.Count==0)Insert(db,tx,"PRODUTOS_CATEGORIAS",new Dictionary<string,object>{{"ID",familyId},{"NOME",name},{"DESCRICAO",string.IsNullOrWhiteSpace(description)?"Categoria inicial - "+options.Business:description},{"AFECTA_STOCK",types[articleType]=="P"},{"API_on",false}});
   }
  }
  /// <summary>
  /// Returns MAX(ID) of a table, or 0 when it is empty or negative.
  /// </summary>
  static int LargestId(OleDbConnection db,OleDbTransaction tx,string table){object value=PermissionService.Read(db,"SELECT MAX(ID) FROM "+Q(table),tx).Rows[0][0];return value==DBNull.Value?0:Math.Max(0,Convert.ToInt32(value));}
  /// <summary>
  /// Inserts one row after checking each value against the table's own schema. Column names match
  /// ignoring case; an unknown column, a string longer than the column size or a string containing
  /// a NUL character throws before anything is written. Each parameter takes the provider type the
  /// schema reports, and null becomes DBNull.
  /// </summary>
  internal static void Insert(OleDbConnection c,OleDbTransaction tx,string table,Dictionary<string,object> values){
   var columns=new Dictionary<string,DataRow>(StringComparer.OrdinalIgnoreCase);
   // A query that matches no rows still yields the column schema, read here without touching data.
   using(var s=new OleDbCommand("SELECT * FROM "+Q(table)+" WHERE 1=0",c,tx))using(var r=s.ExecuteReader())foreach(DataRow row in r.GetSchemaTable().Rows)columns.Add(Convert.ToString(row["ColumnName"]),row);
   // OLE DB parameters are positional, so the placeholders and the parameters are both produced by
   // enumerating the same dictionary in the same order.
   using(var k=new OleDbCommand("INSERT INTO "+Q(table)+" ("+string.Join(",",values.Keys.Select(Q))+") VALUES ("+string.Join(",",values.Select(x=>"?"))+")",c,tx)){
    foreach(var kv in values){DataRow schema;if(!columns.TryGetValue(kv.Key,out schema))throw new InvalidOperationException("Campo inexistente: "+table+"."+kv.Key);string text=kv.Value as string;if(text!=null&&(text.Length>Convert.ToInt32(schema["ColumnSize"])||text.Contains("\0")))throw new InvalidOperationException("Texto demasiado longo: "+table+"."+kv.Key);k.Parameters.Add("p",(OleDbType)Convert.ToInt32(schema["ProviderType"])).Value=kv.Value??DBNull.Value;}
    k.ExecuteNonQuery();}
  }
  /// <summary>
  /// Resolves the catalogue: an existing file path is used directly; otherwise the value is taken
  /// as an ODBC data source name and its DBQ path is read from the 32-bit registry view, current
  /// user first, then local machine. A missing key or a DBQ naming no file falls through to the
  /// next hive and finally to the error.
  /// </summary>
  internal static string CatalogPath(string value){
   if(File.Exists(value))return Path.GetFullPath(value);
   foreach(var hive in new[]{Microsoft.Win32.RegistryHive.CurrentUser,Microsoft.Win32.RegistryHive.LocalMachine})
    using(var b=Microsoft.Win32.RegistryKey.OpenBaseKey(hive,Microsoft.Win32.RegistryView.Registry32))using(var k=b.OpenSubKey("Software\\ODBC\\ODBC.INI\\"+value)){string db=k==null?null:k.GetValue("DBQ") as string;if(File.Exists(db))return Path.GetFullPath(db);}
   throw new InvalidOperationException("Selecione um catálogo Empresas.mdb existente.");
  }
  /// <summary>
  /// Creates a company database from the template and registers it in the catalogue, returning a
  /// message for the operator. All input checks run before any file is touched. The company is
  /// built in a uniquely named copy in one transaction; the catalogue row is written in a second
  /// transaction around the move to the destination name.
  /// </summary>
  internal static string Create(string model,BootstrapOptions o,AdminSession session){
   CheckModel(model);BootstrapLicense license=License(o.LicenseFile);var catalog=CatalogPath(o.Catalog);
   // LicenseFiles adds the company's other licences; LicenseFile stays first and gives the identity.
   var licenseFiles=new[]{o.LicenseFile}.Concat(o.LicenseFiles??new string[0]).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();var licenses=licenseFiles.Select(f=>f==licenseFiles[0]?license:License(f)).ToList();
   // checkpoint writes progress to the audit log and swallows any failure, so auditing never stops
   // a creation.
   string destination=Path.GetFullPath(o.Destination);Action<string> checkpoint=step=>{try{AdminService.Audit(session,"empresa-criacao",step+"; destino="+destination+"; nif="+license.TaxId);}catch{}};
   // The destination must be a new .mdb file in an existing folder; an existing company file is
   // never replaced.
   if(!destination.EndsWith(".mdb",StringComparison.OrdinalIgnoreCase)||File.Exists(destination)||!Directory.Exists(Path.GetDirectoryName(destination)))throw new InvalidOperationException("Escolha um novo ficheiro MDB numa pasta existente. Nunca se substituem empresas.");
   if(Path.GetFileNameWithoutExtension(destination).Contains("."))throw new InvalidOperationException("Use um nome sem pontos adicionais antes de .mdb, para compatibilidade com o catálogo VB6.");
   // The login is 1 to 20 letters, digits, dots, underscores or hyphens; the password needs at
   // least 8 characters.
   if(string.IsNullOrWhiteSpace(o.UserName)||!Regex.IsMatch(o.Login??"","^[A-Za-z0-9._-]{1,20}$")||(o.Password??"").Length<8)throw new InvalidOperationException("Indique nome, login até 20 caracteres e palavra-passe com pelo menos 8 caracteres.");
   // Regime must be 1 to 6, and each article type needs a name and a SAFTProductType of exactly P,
   // S, O, E or I, compared without trimming or case folding.
   if(o.ProfileId==0||o.Regime<1||o.Regime>6||o.ArticleTypes==null||o.ArticleTypes.Rows.Count==0||o.ArticleTypes.Rows.Cast<DataRow>().Any(r=>string.IsNullOrWhiteSpace(Convert.ToString(r["TIPO"]))||!new[]{"P","S","O","E","I"}.Contains(Convert.ToString(r["SAFTProductType"]))))throw new InvalidOperationException("Confirme perfil, regime, IVA e classificação dos tipos de artigo.");
   if(o.Families==null||o.Families.Rows.Count==0||!o.Families.Columns.Contains("NOME")||!o.Families.Columns.Contains("TIPO_ARTIGO")||o.Families.Rows.Cast<DataRow>().Any(r=>string.IsNullOrWhiteSpace(Convert.ToString(r["NOME"]))||string.IsNullOrWhiteSpace(Convert.ToString(r["TIPO_ARTIGO"]))))throw new InvalidOperationException("Indique pelo menos uma família inicial com tipo de artigo.");
   if(string.IsNullOrWhiteSpace(o.Warehouse)||o.Warehouse.Length>25)throw new InvalidOperationException("Indique um armazém até 25 caracteres.");
   // Article type and family names must be unique after trimming and ignoring case, matching the
   // keys ConfigureBusiness builds.
   if(o.ArticleTypes.Rows.Cast<DataRow>().Select(r=>Convert.ToString(r["TIPO"]).Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=o.ArticleTypes.Rows.Count)throw new InvalidOperationException("Existem tipos de artigo repetidos.");
   if(o.Families.Rows.Cast<DataRow>().Select(r=>Convert.ToString(r["NOME"]).Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=o.Families.Rows.Count)throw new InvalidOperationException("Existem famílias repetidas.");
   var articleTypeNames=new HashSet<string>(o.ArticleTypes.Rows.Cast<DataRow>().Select(r=>Convert.ToString(r["TIPO"]).Trim()),StringComparer.OrdinalIgnoreCase);
   if(o.Families.Rows.Cast<DataRow>().Any(r=>!articleTypeNames.Contains(Convert.ToString(r["TIPO_ARTIGO"]).Trim())))throw new InvalidOperationException("Cada família deve indicar um tipo de artigo existente.");
   // A null NewProfileName keeps the existing ProfileId; a blank one is rejected.
   if(o.NewProfileName!=null&&string.IsNullOrWhiteSpace(o.NewProfileName))throw new InvalidOperationException("Indique o nome do novo perfil.");
   // SpaceFor receives the destination folder and the model's size before the first audit
   // checkpoint.
   AdminService.SpaceFor(Path.GetDirectoryName(destination),new FileInfo(model).Length);checkpoint("inicio");
   using(var c=AdminService.Open(catalog,"",true)){
    // The licence's tax number must not already be in the catalogue.
    using(var q=new OleDbCommand("SELECT COUNT(*) FROM Empresas WHERE NIF=?",c)){q.Parameters.AddWithValue("nif",license.TaxId);if(Convert.ToInt32(q.ExecuteScalar())>0)throw new InvalidOperationException("Este NIF já existe no catálogo. Use a empresa existente.");}
    // The connection is closed while the catalogue is copied to a verified backup, then reopened,
    // and the tax number is checked again since another registration may have happened in between.
    c.Close();string backup=AdminService.CopyVerified(catalog,Path.GetDirectoryName(catalog));checkpoint("catalogo-backup-verificado");c.Open();
    using(var q=new OleDbCommand("SELECT COUNT(*) FROM Empresas WHERE NIF=?",c)){q.Parameters.AddWithValue("nif",license.TaxId);if(Convert.ToInt32(q.ExecuteScalar())>0)throw new InvalidOperationException("O NIF foi registado entretanto.");}
    // A GUID in the working file name keeps repeated runs apart; File.Copy without overwrite still
    // refuses an existing name. published records whether the file has been moved into place.
    string workingCompany=destination+".inicializacao-"+Guid.NewGuid().ToString("N")+".mdb";File.Copy(model,workingCompany,false);checkpoint("base-em-preparacao");bool published=false;
    // A failure from here on is audited, ignoring audit errors, and rethrown wrapped: after the
    // move it warns not to repeat or delete files and gives the backup path; before it, it says
    // nothing was published and names the working copy, which stays on disk.
    try{
     using(var n=AdminService.Open(workingCompany,"",true))using(var tx=n.BeginTransaction()){
      // Profile and IVA exemption ids must each match exactly one row of the working copy.
      foreach(var check in new[]{Tuple.Create("UTILIZADOR_PERFIL",o.ProfileId),Tuple.Create("Facturas_IVA_isencao",o.TaxId)})
       using(var q=new OleDbCommand("SELECT COUNT(*) FROM "+Q(check.Item1)+" WHERE ID=?",n,tx)){q.Parameters.AddWithValue("id",check.Item2);if(Convert.ToInt32(q.ExecuteScalar())!=1)throw new InvalidOperationException("Referência inválida: "+check.Item1);}
      using(var q=new OleDbCommand("SELECT COUNT(*) FROM MOEDAS WHERE CODIGO=?",n,tx)){q.Parameters.AddWithValue("currency",o.Currency);if(Convert.ToInt32(q.ExecuteScalar())!=1)throw new InvalidOperationException("Moeda desconhecida.");}
      // All rates are zeroed, then the chosen currency, checked above to exist exactly once, gets
      // 1 for every rate.
      Sql(n,tx,"UPDATE MOEDAS SET CambioCompra=0,CambioVenda=0,CambioInterno=0,CambioMedio=0");
      using(var q=new OleDbCommand("UPDATE MOEDAS SET CambioCompra=1,CambioVenda=1,CambioInterno=1,CambioMedio=1 WHERE CODIGO=?",n,tx)){q.Parameters.AddWithValue("currency",o.Currency);q.ExecuteNonQuery();}
      // Company, unit and warehouse each get ID 1, with name and tax number taken from the licence
      // rather than the options.
      Insert(n,tx,"EMPRESAS",new Dictionary<string,object>{{"ID",1},{"NOME",license.Name},{"NIF",license.TaxId},{"M_Morada",o.Address},{"M_Telefone",o.Phone},{"M_Email",o.Email}});
      Insert(n,tx,"UNIDADES",new Dictionary<string,object>{{"ID",1},{"NOME",license.Name},{"NIF",license.TaxId},{"M_Morada",o.Address},{"M_Telefone",o.Phone},{"M_Email",o.Email},{"MOEDA_CODIGO",o.Currency},{"RegimeImposto",o.Regime.ToString(CultureInfo.InvariantCulture)},{"IVAIsencaoID",o.TaxId}});
      Insert(n,tx,"SUB_UNIDADES",new Dictionary<string,object>{{"ID",1},{"UNIDADE_ID",1},{"NOME",o.Warehouse},{"NIF",license.TaxId},{"M_Morada",o.Address},{"M_Telefone",o.Phone},{"M_Email",o.Email},{"MOEDA_CODIGO",o.Currency},{"MOEDA_CODIGO_CV",o.Currency},{"NivelAutorizacao",0},{"OrigemStock",1},{"Filial",o.Warehouse}});
      // Either the chosen profile or a fresh copy of it; the first user and the warehouse
      // permission are bound to this id.
      int profile=o.NewProfileName==null?o.ProfileId:CreateProfileFromTemplate(n,tx,o);
      // The first user is ID 1, with an upper-cased login and the password stored through
      // AdminService.LegacyHash; the check after publication looks the login up in this same
      // upper-cased form.
      Insert(n,tx,"UTILIZADOR",new Dictionary<string,object>{{"ID",1},{"NOME",o.UserName},{"LOGIN_NOME",o.Login.ToUpperInvariant()},{"LOGIN_PASS",AdminService.LegacyHash(o.Password)},{"ORIGINAL_PASS",""},{"LOGIN_TIPO",0},{"NIVEL_ID",3},{"OPTACESSO",2},{"PERFIL",profile},{"SUBUNIDADE_ID",1},{"MOEDA_CODIGO",o.Currency},{"UtilizaPOS",false},{"LOGON",false}});
      WarehousePermissionService.EnsureAtLeastOne(n,tx,profile,1,3,true);
      // Each licence yields one POSTOS_LIC row copied column by column from its header table, with
      // creation and update times set to now; moduleRow counts across all licences, so module row
      // ids run 1, 2, 3 and so on over every file.
      int moduleRow=0;foreach(var held in licenses){var postValues=held.Header.Columns.Cast<DataColumn>().ToDictionary(x=>x.ColumnName,x=>held.Header.Rows[0][x]);postValues["Created_at"]=postValues["Updated_at"]=DateTime.Now;
      // Each module row repeats its licence's hash and dates; e.g. module 10 is written with code
      // and description GC.
      Insert(n,tx,"POSTOS_LIC",postValues);foreach(var m in held.Modules){string module;int moduleId=m.Item1;if(!ModuleCodes.TryGetValue(m.Item1,out module))module=moduleId.ToString(CultureInfo.InvariantCulture);Insert(n,tx,"POSTOS_LIC_MODULOS",new Dictionary<string,object>{{"id",++moduleRow},{"hash",postValues["hash"]},{"modulo_id",moduleId},{"modulo",module},{"descricao",module},{"hashModulo",m.Item2},{"tipo",0},{"LicenseStartDate",postValues["LicenseStartDate"]},{"LicenseEndDate",postValues["LicenseEndDate"]},{"Created_at",DateTime.Now},{"Updated_at",DateTime.Now}});}}
      ConfigureBusiness(n,tx,o);
      string profileNote=o.NewProfileName==null?"":"; perfil="+profile+" copiado de "+o.ProfileId;
      // The history row notes the business model and, when a profile was copied, the new and
      // source ids; this commit completes the working copy.
      Insert(n,tx,"UTILIZADOR_HISTORICO",new Dictionary<string,object>{{"USER_ID",1},{"DATA",DateTime.Now},{"ACCAO","Inicialização"},{"DESCRICAO","Admin: nova empresa; modelo="+o.Business+"; nome/NIF da licença; sem postos ativados"+profileNote},{"PC",Environment.MachineName}});tx.Commit();}
    // The licence files are hashed again; a change since License() read one aborts before anything
    // reaches the catalogue.
    if(licenseFiles.Where((f,i)=>Zenvitor.DbUpdater.DatabaseService.HashFile(f)!=licenses[i].FileHash).Any())throw new InvalidOperationException("A licença mudou durante a criação.");
    // The new catalogue id is MAX(ID)+1, or 1 for an empty table, with a negative maximum treated
    // as 0.
    using(var tx=c.BeginTransaction()){object max=PermissionService.Read(c,"SELECT MAX(ID) FROM Empresas",tx).Rows[0][0];int id=max==DBNull.Value?1:checked(Math.Max(0,Convert.ToInt32(max))+1);
      // The catalogue stores the folder and the file name without .mdb in separate columns.
      Insert(c,tx,"Empresas",new Dictionary<string,object>{{"ID",id},{"Empresa",license.Name},{"NIF",license.TaxId},{"BaseDadosCaminho",Path.GetDirectoryName(destination)},{"BaseDadosNome",Path.GetFileNameWithoutExtension(destination)}});
      // The file is moved before the catalogue commit: if the move throws, the transaction is
      // disposed uncommitted and published stays false; once it succeeds, published is set so a
      // later failure is reported as a possibly incomplete registration.
      File.Move(workingCompany,destination);published=true;tx.Commit();}
    // After publication the file must exist and hold exactly one user with ID 1 and the
    // upper-cased login.
    if(!File.Exists(destination))throw new InvalidOperationException("A MDB não ficou disponível depois da publicação.");
    using(var n=AdminService.Open(destination,"",false))using(var q=new OleDbCommand("SELECT COUNT(*) FROM UTILIZADOR WHERE ID=1 AND LOGIN_NOME=?",n)){q.Parameters.AddWithValue("login",o.Login.ToUpperInvariant());if(Convert.ToInt32(q.ExecuteScalar())!=1)throw new InvalidOperationException("A primeira conta não foi confirmada na MDB publicada.");}
    checkpoint("catalogo-mdb-e-primeira-conta-confirmados");
    try{AdminService.Audit(session,"empresa-criada","ficheiro="+destination+"; modelo="+o.Business+"; licença="+license.FileHash);}catch{}
    return "Empresa criada e registada. Nome/NIF vêm da licença. Abra o ERP para ativar o posto e configurar caixa/séries antes de emitir documentos. Backup do catálogo: "+backup;
    }catch(Exception ex){try{AdminService.Audit(session,"empresa-criacao-falhou","destino="+destination+"; preparacao="+workingCompany+"; erro="+ex.GetType().Name+"; mensagem="+ex.Message);}catch{}if(published)throw new InvalidOperationException("A base foi criada mas o registo no catálogo pode não estar concluído. Não repita nem elimine ficheiros. Verifique "+destination+"; backup: "+backup,ex);throw new InvalidOperationException("Criação não concluída; não foi publicada empresa. Diagnóstico: "+workingCompany+". "+ex.Message,ex);}
   }}
 }
}
