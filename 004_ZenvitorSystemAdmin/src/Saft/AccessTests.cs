/*
 * Builds a fresh copy of the template MDB, seeds it with synthetic records, then checks that
 * reading, exporting and validating it leaves both files unchanged. The seeding connection is
 * disposed before the baseline hash is taken, so the hash comparisons only measure what the login,
 * load and export did. Options restrict the load to sub-unit 9000, and the count checks rely on
 * invoices 9010 and 9011 not being loaded. The configuration tests then reuse the same session,
 * and a JSON summary is written last.
 */
using System.Collections.Generic;using System.Data.OleDb;using System.IO;using System.Linq;using Zenvitor.DbUpdater;
namespace Zenvitor.SystemAdmin.Saft{
internal static class AccessTests{
 internal static void Run(string directory,string model){
  if(!Directory.Exists(directory)) throw new DirectoryNotFoundException(directory);
  // The template must match the clean hash before copying. The same check is repeated at the end
  // to prove the template was never opened for writing.
  if(Zenvitor.DbUpdater.DatabaseService.HashFile(model)!=CompanyBootstrap.CurrentCleanHash) throw new System.InvalidOperationException("Modelo não validado.");
  // Overwrite is false, so a leftover MDB from an earlier run in the same directory makes this
  // throw.
  string path=Path.Combine(directory,"synthetic-saft.mdb");File.Copy(model,path,false);
  // Each lookup takes Rows[0], so the template must already hold a province, the country with code
  // AO and a receipt type. A clean template holds no clients, so one is seeded with the rest.
  int i,dp,cliId,recTipo;using(var c=AdminService.Open(path,"",true)){i=System.Convert.ToInt32(AccessReader.Read(c,"SELECT TOP 1 ID FROM PROVINCIAS WHERE PROVINCIA IS NOT NULL AND PROVINCIA<>'' ORDER BY ID").Rows[0][0]);dp=System.Convert.ToInt32(AccessReader.Read(c,"SELECT TOP 1 ID FROM PAISES WHERE CODIGO='AO' ORDER BY ID").Rows[0][0]);cliId=9000;Insert(c,"Clientes","ID",cliId,"Nome","Entidade sintética","NIF","5000000001");recTipo=System.Convert.ToInt32(AccessReader.Read(c,"SELECT TOP 1 ID FROM RECIBOS_TIPO ORDER BY ID").Rows[0][0]);
   // The login name and the password hashed here must match the credentials passed to
   // AdminService.Login below.
   Insert(c,"UTILIZADOR_PERFIL","ID",-9000,"NOME","Teste isolado SAF-T");Insert(c,"UTILIZADOR","ID",9000,"NOME","Administrador de teste","LOGIN_NOME","SAFT-TEST","LOGIN_PASS",AdminService.LegacyHash("test-only"),"LOGIN_TIPO",0,"NIVEL_ID",3,"OPTACESSO",1,"PERFIL",-9000);
   Insert(c,"UNIDADES","ID",9000,"NOME","Empresa sintética","NIF","5000000000","M_Morada","Rua de teste","M_Provincia_ID",i,"M_Pais_ID",dp.ToString(),"MOEDA_CODIGO","AKZ");
   Insert(c,"SUB_UNIDADES","ID",9000,"UNIDADE_ID",9000,"NOME","Armazém de teste","NIF","5000000000","M_Morada","Rua de teste","M_Provincia_ID",i,"M_Pais_ID",dp.ToString(),"Filial","TESTE");
   Insert(c,"Facturas_IVA_isencao","ID",9000,"Codigo","NOR","Texto","NOR","Motivo","Taxa normal","Taxa",14,"TaxType","IVA","TaxCountryRegion","AO");
   Insert(c,"PRODUTOS_TIPO","ID",9000,"TIPO","Teste","SAFTProductType","P","SAFTDeductibleTaxType","INV");Insert(c,"PRODUTOS","ID",9000,"CODIGO","QA-SAFT-9000","NOME","Produto sintético","TIPO_ID",9000);Insert(c,"PAGAMENTOS_MODO","ID",9000,"TIPO","Teste","Rubrica","NU");
   // Fixture documents map to table IDs 9000+Id, so document 1 becomes 9001. Line IDs are
   // pre-incremented from 9000, so the first line gets 9001.
   var s=Tests.Fixture();int lid=9000;foreach(var d in s.Documents){int tid=9000+d.Id;
    // Payment-section documents are tagged FE and all others use the enum name. NC gets financial
    // type -1, and every other type gets 1.
    Insert(c,"FACTURAS_TIPO","ID",tid,"TIPO","QA"+d.Id,"SAFTInvoiceType",d.Type,"SAFTSourceDocuments",d.Section==Section.Payments?"FE":d.Section.ToString(),"SAFTSourceBilling","P","FINANCEIRO_TIPO_ID",d.Type=="NC"?-1:1);
    // A credit note points its origin at 9001, the row of fixture document 1.
    Insert(c,"FACTURAS","ID",tid,"DATA",d.Date,"HORA",d.EntryDate,"UltimaUtilizacao",d.StatusDate,"DATAInicio",d.MovementStart,"NUMERO",d.Id.ToString(),"TIPO_ID",tid,"SUB_UNIDADE_ID",9000,"UTILIZADOR_ID",9000,"TOTAL",d.Gross,"total_IVA",d.Vat,"C_NIF","5000000001","C_Nome","Entidade sintética","CLIENTE_ID",cliId,"MOEDA_CODIGO","AKZ","HASH","0","DocExterno","FT FORN/1","DocOrigem",d.Type=="NC"?9001:0,"M_Morada","Rua de teste","M_Provincia_ID",i,"M_Pais_ID",dp.ToString(),"IVA_cat_perc",100,"Fechado",true);
    // Every line has the same figures: 2 × 50 = 100, with VAT 14 at the 14% rate of exemption row
    // 9000.
    foreach(var l in d.Lines)Insert(c,"FACTURAS_ITENS","ID",++lid,"FACTURA_ID",tid,"P_CODIGO","QA-SAFT-9000","DESCRICAO",l.Description,"UN","UN","QUANT",2,"QuantCaixa",1,"PUN",50,"TOTAL_ITEM",100,"IVA_Valor",14,"IVA_ID",9000,"ImprimirEmDoc",true);
   }
   // The receipt pays invoice 9001 with 114, which is one line's 100 plus its 14 VAT.
   Insert(c,"RECIBOS","ID",9000,"ReciboID",9005,"FACTURA_ID",9001,"PAGAMENTO_ID",9000,"TIPO_ID",recTipo,"VALOR",114,"TAXA_CONVERSAO",1,"DATA",new System.DateTime(2026,1,15));
   // This type is mapped to FE but has no financial type, unlike the per-document types above.
   Insert(c,"FACTURAS_TIPO","ID",9010,"TIPO","QAFE","SAFTInvoiceType","FT","SAFTSourceDocuments","FE","SAFTSourceBilling","P");
   Insert(c,"FACTURAS","ID",9010,"DATA",new System.DateTime(2026,1,15),"TIPO_ID",9010,"SUB_UNIDADE_ID",9000,"NUMERO","10");
   // Pertence a outra unidade.
   Insert(c,"FACTURAS","ID",9011,"DATA",new System.DateTime(2026,1,15),"TIPO_ID",9001,"SUB_UNIDADE_ID",1,"NUMERO","11");
  }
  // The Options bound the load to sub-unit 9000 and a one-month window.
  string before=DatabaseService.HashFile(path);var session=AdminService.Login(new Company{Id=9000,Name="Teste local",Database=path},"SAFT-TEST","test-only","");var o=new Options{UnitId=9000,Start=new System.DateTime(2026,1,1),End=new System.DateTime(2026,1,31),Mode="Q",Registration="REG-TESTE"};var snp=AccessReader.Load(session,o);
  if(snp.Documents.Count!=6)throw new System.Exception("Esperados seis documentos sintéticos de uma unidade; obtidos "+snp.Documents.Count);
  if(snp.Documents.Count(d=>d.Section==Section.Payments)!=1)throw new System.Exception("RC de FE não foi mapeado para Payments.");
  // Validate returns a collection of problems, and any entry at all fails the test.
  string xml=Path.Combine(directory,"synthetic-access.xml");Exporter.Save(snp,xml);if(Exporter.Validate(xml).Count!=0)throw new System.Exception("XML do adaptador Access inválido.");
  if(DatabaseService.HashFile(path)!=before)throw new System.Exception("A exportação alterou a MDB.");
  if(DatabaseService.HashFile(model)!=CompanyBootstrap.CurrentCleanHash)throw new System.Exception("O modelo foi alterado.");
  ConfigurationTests.Run(session,directory);
  // CreateNew throws if the summary file already exists. pass matches the six check names listed.
  using(var w=new StreamWriter(new FileStream(Path.Combine(directory,"saft-access-tests.json"),FileMode.CreateNew)))w.Write(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{pass=6,checks=new[]{"Leitura Jet real do esquema do modelo","Cinco secções do Access para XML/XSD","FE excluído e RC classificado como pagamento","Isolamento entre unidades da mesma DB","SHA-256 da MDB idêntico antes/depois","Modelo original preservado"},note="Registos sintéticos numa cópia nova do modelo; teste técnico sem dados fiscais de clientes."}));
 }
 /// <summary>
 /// The fields alternate name, value, name, value. Even indexes become bracketed column names.
 /// </summary>
 static void Insert(OleDbConnection c,string table,params object[] fields){var names=new List<string>();for(int i=0;i<fields.Length;i+=2)names.Add("["+fields[i]+"]");
  // OleDb binds "?" placeholders by position, so the repeated parameter name "p" does no harm. Any
  // failure is rethrown with the table name attached.
  using(var cmd=new OleDbCommand("INSERT INTO ["+table+"] ("+string.Join(",",names)+") VALUES ("+string.Join(",",names.Select(n=>"?"))+")",c)){for(int i=1;i<fields.Length;i+=2)cmd.Parameters.AddWithValue("p",fields[i]);try{cmd.ExecuteNonQuery();}catch(System.Exception ex){throw new System.InvalidOperationException("Fixture "+table+": "+ex.Message,ex);}}
 }
}}
