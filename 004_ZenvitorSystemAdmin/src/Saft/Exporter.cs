/*
 * Builds a SAF-T audit XML document from a Snapshot, writes it to disk after checking it against
 * an embedded XSD, and compares two such files. Build first runs Rules.Validate, then assembles
 * Header, MasterFiles and SourceDocuments, with one section per document kind in a fixed order.
 * Each document goes to Invoice, Payment or Purchase. MasterFiles has no source of its own:
 * parties, products and the tax table are all derived from the documents and their lines. Save
 * publishes the file only after Validate returns no errors, and Compare reports leaf values that
 * differ between two exports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Zenvitor.DbUpdater;

namespace Zenvitor.SystemAdmin.Saft {
 internal static class Exporter {
  /// <summary>
  /// Used for every element through Ns and as the target namespace when the XSD is added in
  /// Validate, so the two must agree.
  /// </summary>
  internal const string Namespace="urn:OECD:StandardAuditFile-Tax:AO_1.01_01";
  internal static readonly XNamespace Ns=Namespace;
  /// <summary>
  /// Every element is created here, so all of them share Ns. Each argument becomes a child node or
  /// text content, e.g. E("Period",3) gives a Period element containing 3.
  /// </summary>
  static XElement E(string name,params object[] value){return new XElement(Ns+name,value);}
  /// <summary>
  /// Keeps two fixed and up to eight more decimals: 12.5m gives "12.50" and 0.123456m gives
  /// "0.123456". It is used for quantities, prices and rates.
  /// </summary>
  static string M(decimal n){return n.ToString("0.00########",CultureInfo.InvariantCulture);}
  /// <summary>
  /// The amount passes through Rules.Money first and is then printed with exactly two decimals,
  /// e.g. 10m gives "10.00".
  /// </summary>
  static string Money(decimal n){return Rules.Money(n).ToString("0.00",CultureInfo.InvariantCulture);}
  /// <summary>
  /// Date is date-only. Stamp, on the next line, is precise to the second and carries no time-zone
  /// part.
  /// </summary>
  static string Date(DateTime d){return d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);}
  static string Stamp(DateTime d){return d.ToString("yyyy-MM-ddTHH:mm:ss",CultureInfo.InvariantCulture);}
  /// <summary>
  /// A null address throws, with the element name in the message. Only mandatory callers check
  /// Detail and City through Rules.Required; for everyone else, blanks become "Desconhecido".
  /// PostalCode is written only when it is non-blank.
  /// </summary>
  static XElement AddressNode(string name,Address a,bool mandatory=false){if(a==null)throw new InvalidOperationException("Morada em falta: "+name);if(mandatory){Rules.Required(a.Detail,"Morada da empresa");Rules.Required(a.City,"Cidade/província da empresa");}var node=E(name,E("AddressDetail",string.IsNullOrWhiteSpace(a.Detail)?"Desconhecido":a.Detail),E("City",string.IsNullOrWhiteSpace(a.City)?"Desconhecido":a.City));if(!string.IsNullOrWhiteSpace(a.Postal))node.Add(E("PostalCode",a.Postal));node.Add(E("Country",a.Country));return node;}
  /// <summary>
  /// FiscalYear is the year of Options.Start. DateCreated and HeaderComment are the two header
  /// values that Compare skips.
  /// </summary>
  static XElement Header(Snapshot data){return E("Header",
   E("AuditFileVersion","1.01_01"),E("CompanyID",data.Options.Registration),E("TaxRegistrationNumber",data.Company.TaxId),E("TaxAccountingBasis",data.Options.Mode),E("CompanyName",data.Company.Name),
   AddressNode("CompanyAddress",data.Company.Address,true),E("FiscalYear",data.Options.Start.Year),E("StartDate",Date(data.Options.Start)),E("EndDate",Date(data.Options.End)),E("CurrencyCode","AOA"),E("DateCreated",Date(data.Created)),E("TaxEntity",data.TaxEntity),
   E("ProductCompanyTaxID","5000000000"),E("SoftwareValidationNumber","61/AGT/2019"),E("ProductID","Zenvitor ERP/NORTHWIND SOFTWARE, LDA"),E("ProductVersion","8"),
   E("HeaderComment","Exportado pelo Zenvitor Administrador C# 0.2; dados e hashes originais do ERP, sem alteracao da base."));}
  /// <summary>
  /// Customers and suppliers share one shape, and the element names are prefixed by kind. For
  /// example, a supplier gives Supplier, SupplierID and SupplierTaxID. The billing address is not
  /// mandatory, so a blank detail or city becomes "Desconhecido".
  /// </summary>
  static XElement PartyNode(Party p,bool supplier){string kind=supplier?"Supplier":"Customer";return E(kind,E(kind+"ID",p.Id),E("AccountID","Desconhecido"),E(kind+"TaxID",p.TaxId),E("CompanyName",Rules.Required(p.Name,kind+" nome")),AddressNode("BillingAddress",p.Address),E("SelfBillingIndicator","0"));}
  static XElement TaxNode(Tax t){return E("Tax",E("TaxType",t.Type),E("TaxCountryRegion",t.Country),E("TaxCode",t.Code),E("TaxPercentage",M(t.Rate)));}
  /// <summary>
  /// Customers are the parties of every non-purchase document, and suppliers those of purchases.
  /// Duplicates by Id keep the last occurrence in Documents order, and the result is sorted
  /// ordinally, so an Id used on both sides appears in both lists.
  /// </summary>
  static XElement Masters(Snapshot data){var node=E("MasterFiles");
   var customers=data.Documents.Where(d=>d.Section!=Section.PurchaseInvoices).Select(d=>d.Party).GroupBy(p=>p.Id).Select(g=>g.Last()).OrderBy(p=>p.Id,StringComparer.Ordinal);
   foreach(var p in customers)node.Add(PartyNode(p,false));
   var suppliers=data.Documents.Where(d=>d.Section==Section.PurchaseInvoices).Select(d=>d.Party).GroupBy(p=>p.Id).Select(g=>g.Last()).OrderBy(p=>p.Id,StringComparer.Ordinal);
   foreach(var p in suppliers)node.Add(PartyNode(p,true));
   var lines=data.Documents.SelectMany(d=>d.Lines).ToList();
   // Products are grouped by line Code across all sections, purchases included. A code seen with
   // more than one ProductType throws. The last line supplies the description, and
   // ProductNumberCode repeats the code.
   foreach(var group in lines.GroupBy(l=>l.Code).OrderBy(g=>g.Key,StringComparer.Ordinal)){if(group.Select(l=>l.ProductType).Distinct().Count()!=1)throw new InvalidOperationException("Tipo SAF-T inconsistente para o artigo "+group.Key);var l=group.Last();node.Add(E("Product",E("ProductType",l.ProductType),E("ProductCode",l.Code),E("ProductDescription",l.Description),E("ProductNumberCode",l.Code)));}
   // Written only when some line exists. Entries are distinct by Key plus formatted rate, keeping
   // the first, and sorted by Key alone. A blank Reason falls back to type and rate, e.g. type
   // "IVA" at 14 gives "IVA 14.00%".
   if(lines.Count>0){var table=E("TaxTable");foreach(var t in lines.Select(l=>l.Tax).GroupBy(t=>t.Key+"|"+M(t.Rate)).Select(g=>g.First()).OrderBy(t=>t.Key,StringComparer.Ordinal))table.Add(E("TaxTableEntry",E("TaxType",t.Type),E("TaxCountryRegion",t.Country),E("TaxCode",t.Code),E("Description",string.IsNullOrWhiteSpace(t.Reason)?t.Type+" "+M(t.Rate)+"%":t.Reason),E("TaxPercentage",M(t.Rate))));node.Add(table);}
   return node;}
  /// <summary>
  /// Cancelled documents get "A" and all others "N". The prefix selects names such as InvoiceStatus
  /// or PaymentStatus, and the payment flag switches SourceBilling to SourcePayment.
  /// </summary>
  static XElement Status(Document d,string prefix,bool payment=false){return E("DocumentStatus",E(prefix+"Status",d.Cancelled?"A":"N"),E(prefix+"StatusDate",Stamp(d.StatusDate)),E("SourceID",d.Operator),E(payment?"SourcePayment":"SourceBilling",d.Source));}
  /// <summary>
  /// Totals come from the document's stored Vat, Net and Gross, not from its lines.
  /// </summary>
  static XElement Totals(Document d){return E("DocumentTotals",E("TaxPayable",Money(d.Vat)),E("NetTotal",Money(d.Net)),E("GrossTotal",Money(d.Gross)));}
  /// <summary>
  /// Only type "NC" is a debit. This chooses DebitAmount over CreditAmount in lines and feeds
  /// TotalDebit in Build; every other type counts as credit.
  /// </summary>
  static bool Debit(Document d){return d.Type=="NC";}
  static XElement Ref(Reference r,bool order){return order?E("OrderReferences",E("OriginatingON",r.Number),E("OrderDate",Date(r.Date))):E("References",E("Reference",r.Number),E("Reason","Retificacao da "+r.Number));}
  /// <summary>
  /// Adds up to two WithholdingTax blocks, one for IRT from WithholdingIncome and one for IVA from
  /// WithholdingIva. Each is added only when its amount is nonzero.
  /// </summary>
  static void Withholding(XElement doc,Document d){if(d.WithholdingIncome!=0)doc.Add(E("WithholdingTax",E("WithholdingTaxType","IRT"),E("WithholdingTaxAmount",Money(d.WithholdingIncome))));if(d.WithholdingIva!=0)doc.Add(E("WithholdingTax",E("WithholdingTaxType","IVA"),E("WithholdingTaxAmount",Money(d.WithholdingIva))));}
  /// <summary>
  /// The line's own Origin wins over the document's for OrderReferences. For "NC" documents,
  /// References sits before Description for invoices and after it for working documents. Stock
  /// movements get no tax point, tax, exemption or settlement. Exemption fields appear only at a
  /// zero rate, and SettlementAmount only for a nonzero discount.
  /// </summary>
  static XElement Item(Document d,Line l,int index){bool stock=d.Section==Section.MovementOfGoods,work=d.Section==Section.WorkingDocuments;var node=E("Line",E("LineNumber",index));if(l.Origin!=null)node.Add(Ref(l.Origin,true));else if(d.Origin!=null)node.Add(Ref(d.Origin,true));node.Add(E("ProductCode",l.Code),E("ProductDescription",l.Description),E("Quantity",M(l.Quantity)),E("UnitOfMeasure",l.Unit),E("UnitPrice",M(l.UnitPrice)));if(!stock)node.Add(E("TaxPointDate",Date(d.Date)));if(!stock&&!work&&d.Type=="NC")node.Add(Ref(d.Origin,false));node.Add(E("Description",l.Description));if(work&&d.Type=="NC")node.Add(Ref(d.Origin,false));if(!string.IsNullOrWhiteSpace(l.Serial))node.Add(E("ProductSerialNumber",E("SerialNumber",l.Serial)));node.Add(E(Debit(d)?"DebitAmount":"CreditAmount",Money(l.Amount)));if(!stock){node.Add(TaxNode(l.Tax));if(l.Tax.Rate==0)node.Add(E("TaxExemptionReason",l.Tax.Reason),E("TaxExemptionCode",l.Tax.Exemption));if(l.Discount!=0)node.Add(E("SettlementAmount",Money(l.Discount)));}return node;}
  /// <summary>
  /// Element names come from the section, e.g. WorkDocument and WorkDate, StockMovement and
  /// MovementDate, or Invoice and InvoiceNo. SourceID precedes SystemEntryDate except in stock
  /// movements, where it follows CustomerID. ShipFrom goes through AddressNode, so a null ShipFrom
  /// throws for invoices and movements. Withholding applies to invoices only.
  /// </summary>
  static XElement Invoice(Document d){bool work=d.Section==Section.WorkingDocuments,stock=d.Section==Section.MovementOfGoods;var doc=E(work?"WorkDocument":stock?"StockMovement":"Invoice",E(work||stock?"DocumentNumber":"InvoiceNo",d.Number),Status(d,work?"Work":stock?"Movement":"Invoice"),E("Hash",d.Hash),E("HashControl","1"),E("Period",d.Date.Month),E(work?"WorkDate":stock?"MovementDate":"InvoiceDate",Date(d.Date)),E(work?"WorkType":stock?"MovementType":"InvoiceType",d.Type));if(!work&&!stock)doc.Add(E("SpecialRegimes",E("SelfBillingIndicator","0"),E("CashVATSchemeIndicator","0"),E("ThirdPartiesBillingIndicator","0")));if(!stock)doc.Add(E("SourceID",d.Operator));doc.Add(E("SystemEntryDate",Stamp(d.EntryDate)),E("CustomerID",d.Party.Id));if(stock)doc.Add(E("SourceID",d.Operator));if(!work){doc.Add(E("ShipTo",AddressNode("Address",d.Party.Address)),E("ShipFrom",AddressNode("Address",d.ShipFrom)));if(stock)doc.Add(E("MovementStartTime",Stamp(d.MovementStart)));}for(int i=0;i<d.Lines.Count;i++)doc.Add(Item(d,d.Lines[i],i+1));doc.Add(Totals(d));if(!work&&!stock)Withholding(doc,d);return doc;}
  static XElement Payment(Document d){
   var doc=E("Payment",E("PaymentRefNo",d.Number),E("Period",d.Date.Month),E("TransactionDate",Date(d.Date)),E("PaymentType",d.Type),Status(d,"Payment",true));
   // One PaymentMethod is written per entry in Methods, in list order.
   foreach(var method in d.Methods)doc.Add(E("PaymentMethod",E("PaymentMechanism",method.Code),E("PaymentAmount",Money(method.Amount)),E("PaymentDate",Date(method.Date))));
   doc.Add(E("SourceID",d.Operator),E("SystemEntryDate",Stamp(d.EntryDate)),E("CustomerID",d.Party.Id));
   // A receipt with no originating references stops the whole export instead of getting a made-up
   // line.
   if(d.Payments.Count==0) throw new InvalidOperationException("Recibo "+d.Number+": sem referências originais. Não é criada uma referência artificial.");
   // Lines are numbered from 1. The side comes from each reference's Debit flag, not from the
   // document type.
   for(int i=0;i<d.Payments.Count;i++){var reference=d.Payments[i];doc.Add(E("Line",E("LineNumber",i+1),E("SourceDocumentID",E("OriginatingON",reference.Number),E("InvoiceDate",Date(reference.Date))),E(reference.Debit?"DebitAmount":"CreditAmount",Money(reference.Amount))));}
   doc.Add(Totals(d));Withholding(doc,d);return doc;}
  static XElement Purchase(Document d){
   // The number is the supplier's ExternalNumber. The Hash below is cut to its first four
   // characters, or becomes "0" when it is empty.
   var doc=E("Invoice",E("InvoiceNo",d.ExternalNumber));
   if(d.Origin!=null)doc.Add(E("References",E("Reference",d.Origin.Number),E("InvoiceDate",Date(d.Origin.Date))));
   doc.Add(E("Hash",string.IsNullOrEmpty(d.Hash)?"0":d.Hash.Substring(0,Math.Min(4,d.Hash.Length))),E("SourceID",d.Operator),E("Period",d.Date.Month),E("InvoiceDate",Date(d.Date)),E("PurchaseType",d.Type),E("SupplierID",d.Party.Id));
   var totals=Totals(d);
   // Zero-tax groups are skipped before Rules.Required, so lines without a deductible type pass
   // only if their tax sums to zero. For example, two lines of type X with amounts 100 and 50 and
   // tax 14 and 7 give TaxBase 150.00 and DeductibleAmount 21.00. The document's
   // DeductiblePercentage is used for every group.
   foreach(var group in d.Lines.GroupBy(l=>l.DeductibleType)){
    if(group.Sum(l=>l.TaxAmount)==0)continue;
    Rules.Required(group.Key,"SAFTDeductibleTaxType da compra "+d.Id);
    totals.Add(E("Deductible",E("TaxBase",Money(group.Sum(l=>l.Amount))),E("DeductibleAmount",Money(group.Sum(l=>l.TaxAmount))),E("DeductiblePercentage",M(d.DeductiblePercentage)),E("DeductibleTaxType",group.Key)));
   }
   doc.Add(totals);Withholding(doc,d);return doc;
  }
  /// <summary>
  /// Sections without documents are omitted. Movement line counts include cancelled documents, but
  /// quantities exclude them. NumberOfEntries counts every row, and purchases get no totals. For
  /// example, a non-NC invoice with net 100, an NC with net 30 and a cancelled invoice with net 50
  /// give 3 entries, TotalDebit 30.00 and TotalCredit 100.00. Section element names come from the
  /// enum member names.
  /// </summary>
  internal static XDocument Build(Snapshot data){Rules.Validate(data);var source=E("SourceDocuments");foreach(Section section in new[]{Section.SalesInvoices,Section.MovementOfGoods,Section.WorkingDocuments,Section.Payments,Section.PurchaseInvoices}){var rows=data.Documents.Where(d=>d.Section==section).ToList();if(rows.Count==0)continue;var node=E(section.ToString());if(section==Section.MovementOfGoods)node.Add(E("NumberOfMovementLines",rows.Sum(d=>d.Lines.Count)),E("TotalQuantityIssued",M(rows.Where(d=>!d.Cancelled).Sum(d=>d.Lines.Sum(l=>l.Quantity)))));else{node.Add(E("NumberOfEntries",rows.Count));if(section!=Section.PurchaseInvoices){decimal debit=0,credit=0;foreach(var d in rows.Where(d=>!d.Cancelled)){if(section==Section.Payments){debit+=d.Payments.Where(r=>r.Debit).Sum(r=>r.Amount);credit+=d.Payments.Where(r=>!r.Debit).Sum(r=>r.Amount);}else if(Debit(d))debit+=d.Net;else credit+=d.Net;}node.Add(E("TotalDebit",Money(debit)),E("TotalCredit",Money(credit)));}}foreach(var d in rows)node.Add(section==Section.Payments?Payment(d):section==Section.PurchaseInvoices?Purchase(d):Invoice(d));source.Add(node);}return new XDocument(new XDeclaration("1.0","utf-8",null),E("AuditFile",Header(data),Masters(data),source));}
  /// <summary>
  /// A new settings object is returned on each call, with DTDs prohibited, no resolver and a cap of
  /// 200,000,000 characters. It is used for the schema and for both files in Compare.
  /// </summary>
  static XmlReaderSettings SafeSettings(){return new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=200000000L};}
  /// <summary>
  /// The schema is read with its own non-validating settings. Warnings are collected too, and the
  /// handler stops adding entries at 100.
  /// </summary>
  internal static List<string> Validate(string path){var errors=new List<string>();var settings=SafeSettings();settings.ValidationType=ValidationType.Schema;using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("SAFTAO1.01_01.xsd"))using(var reader=XmlReader.Create(stream,SafeSettings()))settings.Schemas.Add(Namespace,reader);settings.Schemas.XmlResolver=null;settings.ValidationFlags|=XmlSchemaValidationFlags.ReportValidationWarnings|XmlSchemaValidationFlags.ProcessIdentityConstraints;settings.ValidationEventHandler+=(s,e)=>{if(errors.Count<100)errors.Add("Linha "+e.Exception.LineNumber+": "+e.Message);};
   // A well-formedness error ends the read and adds one more entry, even past the cap. An empty
   // list means the file passed.
   try{using(var reader=XmlReader.Create(path,settings))while(reader.Read()){}}catch(XmlException ex){errors.Add("Linha "+ex.LineNumber+": "+ex.Message);}return errors;}
  /// <summary>
  /// Build runs before any file is created, so a snapshot rejected by Rules leaves nothing on disk.
  /// </summary>
  internal static string Save(Snapshot snapshot,string output){
   if(!string.Equals(System.IO.Path.GetExtension(output),".xml",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("O destino tem de ser um novo ficheiro .xml.");
   if(System.IO.File.Exists(output))throw new System.IO.IOException("O ficheiro já existe. Escolha outro nome; não será sobrescrito.");
   // The random GUID gives a unique partial name, and CreateNew refuses any existing file.
   string partial=output+"."+Guid.NewGuid().ToString("N")+".partial";var document=Build(snapshot);
   using(var file=new System.IO.FileStream(partial,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)){
   // CloseOutput is false so the stream stays open for Flush(true) before validation reads the
   // file back. The output is UTF-8 without a BOM.
   using(var writer=XmlWriter.Create(file,new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=true,CloseOutput=false}))document.Save(writer);file.Flush(true);}
   // A rejected file is kept under an ".invalid" name, and the message lists its first eight
   // errors.
   var errors=Validate(partial);if(errors.Count>0){string bad=partial+".invalid";System.IO.File.Move(partial,bad);throw new InvalidOperationException("XML não aprovado pelo XSD. Não foi publicado o ficheiro final. Diagnóstico preservado em "+bad+"\r\n"+string.Join("\r\n",errors.Take(8)));}
   // The file reaches the requested name only after passing the XSD, and the hash of that final
   // file is returned.
   System.IO.File.Move(partial,output);return DatabaseService.HashFile(output);}
  /// <summary>
  /// The first file is labelled ERP and the second C# in each difference.
  /// </summary>
  internal static List<string> Compare(string original,string candidate){
   XDocument a,b;using(var ra=XmlReader.Create(original,SafeSettings()))a=XDocument.Load(ra);using(var rb=XmlReader.Create(candidate,SafeSettings()))b=XDocument.Load(rb);
   // Builds a path-to-value map of leaf elements; repeated siblings are keyed by their document
   // number, product code or party ID when present, otherwise by 1-based position, so reordering
   // documents does not produce false differences; a key that repeats among siblings (two lines
   // of one article) gets its occurrence, "P1#2". DateCreated and HeaderComment under Header are
   // skipped because they always differ between runs.
   Func<XDocument,Dictionary<string,string>> extract=doc=>{var values=new Dictionary<string,string>();Action<XElement,string> visit=null;visit=(node,path)=>{if(node.Parent?.Name.LocalName=="Header"&&new[]{"DateCreated","HeaderComment"}.Contains(node.Name.LocalName))return;if(!node.HasElements){values[path]=node.Value;return;}var counters=new Dictionary<XName,int>();var keyed=new Dictionary<string,int>();foreach(var child in node.Elements()){int n;counters.TryGetValue(child.Name,out n);counters[child.Name]=++n;string key=new[]{"InvoiceNo","DocumentNumber","PaymentRefNo","ProductCode","CustomerID","SupplierID"}.Select(x=>child.Element(Ns+x)?.Value).FirstOrDefault(v=>v!=null);if(key!=null){int k;keyed.TryGetValue(child.Name+"["+key,out k);keyed[child.Name+"["+key]=++k;if(k>1)key+="#"+k.ToString(CultureInfo.InvariantCulture);}visit(child,path+"/"+child.Name.LocalName+"["+(key??n.ToString(CultureInfo.InvariantCulture))+"]");}};visit(doc.Root,"/"+doc.Root.Name);return values;};
   // Every key found in either file is checked in ordinal order. A value missing on one side is
   // shown as "<ausente>".
   var ea=extract(a);var eb=extract(b);var diffs=new List<string>();foreach(var k in ea.Keys.Union(eb.Keys).OrderBy(k=>k,StringComparer.Ordinal)){string x,y;ea.TryGetValue(k,out x);eb.TryGetValue(k,out y);if(x!=y)diffs.Add(k+" | ERP: "+(x??"<ausente>")+" | C#: "+(y??"<ausente>"));}return diffs;}
 }}
