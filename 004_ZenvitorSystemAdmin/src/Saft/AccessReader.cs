/*
 * Builds an in-memory snapshot of fiscal documents from an Access database for one unit and date
 * range, ready for SAF-T export. Load holds the database file open for shared reading and then
 * calls LoadLocked. LoadLocked reads lookup tables into ID-keyed dictionaries, selects the
 * period's documents and their lines with the same filter, and turns each in-scope row into a
 * Document with lines, references and payments. Rows that break a data rule stop the whole load
 * with an exception. Documents skipped for scope or numbering are counted into notices, and the
 * result is sorted and passed to Rules.Validate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Zenvitor.SystemAdmin.Saft
{
    internal static class AccessReader
    {
        /// <summary>
        /// Returns the fallback when the row is null, the column is missing or the value is DBNull,
        /// so lookups that missed (a null row) can be passed straight in; other values are
        /// converted invariantly and trimmed.
        /// </summary>
        internal static string S(DataRow r, string field, string fallback = "") { return r==null || !r.Table.Columns.Contains(field) || r.IsNull(field) ? fallback : Convert.ToString(r[field], CultureInfo.InvariantCulture).Trim(); }
        internal static decimal N(DataRow r,string field,decimal fallback=0){return r==null || !r.Table.Columns.Contains(field) || r.IsNull(field)?fallback:Convert.ToDecimal(r[field],CultureInfo.InvariantCulture);}
        private static int I(DataRow r,string f){return (int)N(r,f,0m);} private static bool B(DataRow r,string f){return N(r,f,0m)!=0m;}
        /// <summary>
        /// With no fallback, a missing or null date is treated as mandatory and throws.
        /// </summary>
        private static DateTime D(DataRow r,string f,DateTime? fallback=null){return r==null || !r.Table.Columns.Contains(f) || r.IsNull(f)?(fallback ?? throw new InvalidOperationException("Data obrigatória em falta: "+f)):Convert.ToDateTime(r[f],CultureInfo.InvariantCulture);}

        /// <summary>
        /// Parameters are positional: OLE DB binds them to each "?" in order, so every one can be
        /// named "p" but the array order must match the SQL.
        /// </summary>
        internal static DataTable Read(OleDbConnection c,string sql,params object[] parameters)
        {
            using(var cmd=new OleDbCommand(sql,c)){cmd.CommandTimeout=120;foreach(var p in parameters)cmd.Parameters.AddWithValue("p",p);
            // The row count is checked before each add, so up to 200000 rows load and the 200001st
            // throws.
            using(var rd=cmd.ExecuteReader()){var t=new DataTable();for(int i=0;i<rd.FieldCount;i++)t.Columns.Add(rd.GetName(i),rd.GetFieldType(i));while(rd.Read()){if(t.Rows.Count>=200000) throw new InvalidOperationException("Mais de 200 000 registos numa leitura. Escolha um período menor para este processo x86.");var values=new object[rd.FieldCount];rd.GetValues(values);t.Rows.Add(values);}return t;}}
        }
        /// <summary>
        /// Keys rows by their ID column; ToDictionary throws on a duplicate ID.
        /// </summary>
        private static Dictionary<int,DataRow> Index(DataTable t){return t.Rows.Cast<DataRow>().ToDictionary(r=>I(r,"ID"));}
        private static DataRow Find(Dictionary<int,DataRow> rows,int id,string name){DataRow r;if(!rows.TryGetValue(id,out r))throw new InvalidOperationException(name+" não encontrado: "+id);return r;}
        /// <summary>
        /// Lists units by name, then ID, after checking the session.
        /// </summary>
        internal static DataTable Units(AdminSession session){AdminService.Require(session);using(var c=AdminService.Open(session.Company.Database,session.DatabasePassword,false))return Read(c,"SELECT ID,NOME,NIF FROM UNIDADES ORDER BY NOME,ID");}

        internal static Snapshot Load(AdminSession session,Options options)
        {
            options.Validate();AdminService.Require(session);
            // The stream is held until loading ends, so no other process can open the file for
            // writing meanwhile; opening fails if another process already has it open for writing.
            using(new FileStream(session.Company.Database,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var c=AdminService.Open(session.Company.Database,session.DatabasePassword,false))
                return LoadLocked(c,options);
        }

        internal static Snapshot LoadLocked(OleDbConnection c,Options options)
        {
            var unit=Find(Index(Read(c,"SELECT * FROM UNIDADES")),options.UnitId,"Empresa/UNIDADE");
            var warehouses=Index(Read(c,"SELECT * FROM SUB_UNIDADES"));
            var types=Index(Read(c,"SELECT * FROM FACTURAS_TIPO"));
            var users=Index(Read(c,"SELECT ID,LOGIN_NOME FROM UTILIZADOR"));
            var products=Index(Read(c,"SELECT ID,SAFTProductType,SAFTDeductibleTaxType FROM PRODUTOS_TIPO"));
            var taxes=Index(Read(c,"SELECT * FROM Facturas_IVA_isencao"));
            var provinces=Index(Read(c,"SELECT ID,PROVINCIA FROM PROVINCIAS"));
            var countries=Index(Read(c,"SELECT ID,CODIGO FROM PAISES"));
            // A province or country ID that is not found leaves a null row, giving an empty city
            // and country "AO"; the M_Morada address falls back to MORADA.
            Func<DataRow,Address> addr=r=>{DataRow prov;DataRow country;provinces.TryGetValue(I(r,"M_Provincia_ID"),out prov);countries.TryGetValue(I(r,"M_Pais_ID"),out country);return new Address{Detail=S(r,"M_Morada",S(r,"MORADA")),City=S(prov,"PROVINCIA"),Postal=S(r,"M_CP"),Country=S(country,"CODIGO","AO")};};
            var company=new Party{Id=S(unit,"ID"),TaxId=S(unit,"NIF"),Name=S(unit,"NOME"),Address=addr(unit)};
            if(company.Address.Country!="AO") throw new InvalidOperationException("Este exportador é SAF-T Angola. A empresa selecionada não está configurada para AO.");
            var snap=new Snapshot{Options=options,Company=company};
            // The upper bound is midnight after End, so any End time includes that whole day, and
            // the range is half-open.
            string where="f.[DATA]>=? AND f.[DATA]<? AND s.UNIDADE_ID=?";var ps=new List<object>{options.Start.Date,options.End.Date.AddDays(1),options.UnitId};
            // A selected warehouse must belong to the unit; its Filial, or else its ID, becomes
            // the tax entity and narrows the filter.
            if(options.WarehouseId.HasValue){var wh=Find(warehouses,options.WarehouseId.Value,"Armazém");if(I(wh,"UNIDADE_ID")!=options.UnitId) throw new InvalidOperationException("O armazém não pertence à unidade selecionada.");snap.TaxEntity=S(wh,"Filial",S(wh,"ID"));where+=" AND f.SUB_UNIDADE_ID=?";ps.Add(options.WarehouseId.Value);}            
            var docs=Read(c,"SELECT f.* FROM FACTURAS f INNER JOIN SUB_UNIDADES s ON f.SUB_UNIDADE_ID=s.ID WHERE "+where+" ORDER BY f.[DATA],f.ID",ps.ToArray());
            var docsById=Index(docs);
            // Referenced documents outside the period are fetched one by one and cached in
            // docsById, so repeated references query once.
            Func<int,DataRow> refRow=id=>{DataRow r;if(docsById.TryGetValue(id,out r))return r;var t=Read(c,"SELECT * FROM FACTURAS WHERE ID=?",id);if(t.Rows.Count!=1)throw new InvalidOperationException("Documento de origem/liquidado não encontrado: "+id);r=t.Rows[0];docsById.Add(id,r);return r;};
            Func<DataRow,string> number=r=>{var dt=Find(types,I(r,"TIPO_ID"),"Tipo de documento");return Rules.Number(S(dt,"SAFTInvoiceType"),S(dt,"TIPO"),I(r,"SUB_UNIDADE_ID"),D(r,"DATA"),S(r,"NUMERO"));};
            // References are allowed only to documents whose warehouse belongs to the selected
            // unit.
            Func<int,Reference> reference=id=>{var o=refRow(id);if(I(Find(warehouses,I(o,"SUB_UNIDADE_ID"),"Armazém da origem"),"UNIDADE_ID")!=options.UnitId)throw new InvalidOperationException("Referência a documento de outra empresa/unidade: "+id);return new Reference{Number=number(o),Date=D(o,"DATA")};};
            // Uses the same filter and parameters as the document query, so only lines of the
            // selected documents load; a document with no lines gets an empty group.
            var lines=Read(c,"SELECT l.* FROM (FACTURAS_ITENS l INNER JOIN FACTURAS f ON l.FACTURA_ID=f.ID) INNER JOIN SUB_UNIDADES s ON f.SUB_UNIDADE_ID=s.ID WHERE "+where+" ORDER BY l.FACTURA_ID,l.ID",ps.ToArray()).Rows.Cast<DataRow>().ToLookup(r=>I(r,"FACTURA_ID"));
            var articlesRows=Read(c,"SELECT CODIGO,NOME,TIPO_ID FROM PRODUTOS").Rows.Cast<DataRow>();
            var articles=articlesRows.ToLookup(r=>S(r,"CODIGO"),StringComparer.OrdinalIgnoreCase);
            var methods=Index(Read(c,"SELECT ID,Rubrica FROM PAGAMENTOS_MODO"));
            int noScope=0,noNumber=0;
            foreach(DataRow r in docs.Rows)
            {
                var dt=Find(types,I(r,"TIPO_ID"),"Tipo de documento");var sec=Rules.Classify(S(dt,"SAFTSourceDocuments"),S(dt,"SAFTInvoiceType"));
                // Excluded types, and purchases unless Mode is "Q", are counted as out of scope
                // rather than failing.
                if(sec==Section.Excluded || (sec==Section.PurchaseInvoices && options.Mode!="Q")){noScope++;continue;}
                // NUMERO must parse as a positive integer; "", "0" or text is skipped and counted.
                long no;if(!long.TryParse(S(r,"NUMERO"),out no) || no<=0){noNumber++;continue;}
                if(string.IsNullOrEmpty(S(dt,"SAFTSourceBilling"))) throw new InvalidOperationException("Documento "+I(r,"ID")+": SourceBilling não configurado.");
                var exported=N(r,"IDRegistoExportacao")!=0m;
                // The Exported option filters on whether IDRegistoExportacao is nonzero; any other
                // value keeps both.
                if(options.Exported=="Exportados" && !exported) continue;
                if(options.Exported=="Não exportados" && exported) continue;
                // An empty warehouse NIF is accepted; a different one stops the load.
                var wh=Find(warehouses,I(r,"SUB_UNIDADE_ID"),"Armazém");var whNif=S(wh,"NIF");if(whNif.Length>0 && whNif!=company.TaxId) throw new InvalidOperationException("Documento "+I(r,"ID")+": NIF do armazém diferente da empresa; não é permitido misturar contribuintes no XML.");
                // No NIF or a CLIENTE_ID of 0 means the generic final-consumer party, which
                // purchases may not use.
                var customerTax=S(r,"C_NIF");bool recessed=string.IsNullOrEmpty(customerTax) || I(r,"CLIENTE_ID")==0;
                if(sec==Section.PurchaseInvoices && recessed) throw new InvalidOperationException("Compra "+I(r,"ID")+": fornecedor/NIF não configurado.");
                var customer=new Party{Id=recessed?"999999999":customerTax,TaxId=recessed?"999999999":customerTax,Name=recessed?"Consumidor Final":S(r,"C_Nome"),Address=addr(r)};
                // Missing currency and AKZ both become AOA; anything else stops the load.
                var de=S(r,"MOEDA_CODIGO","AOA").ToUpperInvariant();if(de=="AKZ" || de=="")de="AOA";
                if(de!="AOA") throw new InvalidOperationException("Documento "+I(r,"ID")+": moeda "+de+". É necessária comparação com o SAF-T aceite para confirmar a base dos montantes/câmbio antes de ativar este caso.");
                // Totals are made positive and Net is derived: TOTAL -1140 and total_IVA -140 give
                // Gross 1140, Vat 140, Net 1000. A DocOrigem pointing at the document itself is
                // ignored.
                var d=new Document{Id=I(r,"ID"),Section=sec,Number=number(r),ExternalNumber=S(r,"DocExterno"),Type=S(dt,"SAFTInvoiceType"),Date=D(r,"DATA"),EntryDate=D(r,"HORA"),StatusDate=D(r,"UltimaUtilizacao",D(r,"DATA")),MovementStart=D(r,"DATAInicio",D(r,"DATA")),Hash=S(r,"HASH"),Operator=S(Find(users,I(r,"UTILIZADOR_ID"),"Utilizador emissor"),"LOGIN_NOME"),Source=S(dt,"SAFTSourceBilling"),Cancelled=B(r,"Anulada"),Gross=Math.Abs(N(r,"TOTAL")),Vat=Math.Abs(N(r,"total_IVA")),Currency=de,WithholdingIncome=Math.Abs(N(r,"ValorSujeitoRetencao")),WithholdingIva=Math.Abs(N(r,"IVA_cat_valor")),DeductiblePercentage=N(r,"IVA_cat_perc"),Party=customer,ShipFrom=addr(wh)};d.Net=d.Gross-d.Vat;if(I(r,"DocOrigem")!=0 && I(r,"DocOrigem")!=d.Id)d.Origin=reference(I(r,"DocOrigem"));
                foreach(DataRow l in lines[d.Id])
                {
                    if(B(l,"linhaRemovida")) continue;if(sec==Section.SalesInvoices && !B(l,"ImprimirEmDoc")) continue;
                    // For sales, quantity is multiplied by the box size: QUANT 3 with QuantCaixa
                    // 12 gives 36; other sections use QUANT alone.
                    decimal qty=N(l,"QUANT")*(sec==Section.SalesInvoices?N(l,"QuantCaixa",1m):1m);
                    // Zero-quantity lines are dropped, which also keeps the later division by qty
                    // safe, unless they carry a value.
                    if(qty==0m){if(N(l,"TOTAL_ITEM")!=0m)throw new InvalidOperationException("Documento "+d.Id+": linha com valor e quantidade zero.");continue;}
                    var code=S(l,"P_CODIGO");var art=articles[code].ToArray();
                    // Article codes match case-insensitively and must resolve to exactly one
                    // product.
                    if(art.Length!=1) throw new InvalidOperationException("Artigo inexistente ou duplicado: "+code+" no documento "+d.Id);
                    var typ=Find(products,I(art[0],"TIPO_ID"),"Tipo do artigo "+code);var tax=Find(taxes,I(l,"IVA_ID"),"Imposto da linha "+code);
                    decimal discount=N(l,"TOTAL_ITEM_DESCONTO")+N(l,"DescontoFinanceiroLinha");
                    // Discount is spread over the units: PUN 100, discount 30, qty 3 gives unit
                    // price 90 and, for sales, Rules.Down(270); other sections take TOTAL_ITEM.
                    decimal up=N(l,"PUN")-(discount/qty);decimal amount=sec==Section.SalesInvoices?Rules.Down(up*qty):N(l,"TOTAL_ITEM");
                    if(amount<0 || qty<0) throw new InvalidOperationException("Documento "+d.Id+": linha negativa/ajuste requer conferência específica; não será omitida nem convertida silenciosamente.");
                    d.Lines.Add(new Line{Code=code,Description=S(l,"DESCRICAO",S(art[0],"NOME")),Unit=S(l,"UN","UN"),ProductType=S(typ,"SAFTProductType"),DeductibleType=S(typ,"SAFTDeductibleTaxType"),Quantity=qty,UnitPrice=up,Amount=amount,TaxAmount=N(l,"IVA_Valor"),Discount=discount,Serial=S(l,"ArtigoSN"),Tax=new Tax{Code=S(tax,"Texto"),Reason=S(tax,"Motivo"),Exemption=S(tax,"Codigo"),Rate=N(tax,"Taxa")}});
                }
                if(sec==Section.Payments)
                {
                    foreach(DataRow r2 in Read(c,"SELECT * FROM RECIBOS WHERE ReciboID=? ORDER BY ID",d.Id).Rows)
                    {
                        // Amounts are converted with TAXA_CONVERSAO, default 1; cancelled receipt
                        // rows are skipped.
                        if(B(r2,"ANULADO")) continue;decimal pay=N(r2,"VALOR")*N(r2,"TAXA_CONVERSAO",1m);
                        // A receipt row pointing at the payment itself is skipped; a negative
                        // amount is stored as positive with Debit set.
                        if(pay==0m || I(r2,"FACTURA_ID")==d.Id)continue;var rr=reference(I(r2,"FACTURA_ID"));rr.Amount=Math.Abs(pay);rr.Debit=pay<0;d.Payments.Add(rr);
                        d.Methods.Add(new Method{Code=S(Find(methods,I(r2,"PAGAMENTO_ID"),"Meio de pagamento"),"Rubrica"),Amount=pay,Date=D(r2,"DATA")});
                    }
                    // Payment documents keep only their references and methods, not item lines.
                    d.Lines.Clear();
                }
                snap.Documents.Add(d);
            }
            snap.Notices.Add(noScope+" documentos fora do âmbito (FE/internos/RH/compras em modo F).");
            snap.Notices.Add(noNumber+" documentos sem numeração fiscal, não incluídos.");
            snap.Notices.Add("Leitura sem alterações à MDB; IDRegistoExportacao não é modificado. A auditoria fica no administrador.");
            // Sorts by the Section enum value, then ordinal number, then ID, so order is stable
            // across runs.
            snap.Documents=snap.Documents.OrderBy(d=>d.Section).ThenBy(d=>d.Number,StringComparer.Ordinal).ThenBy(d=>d.Id).ToList();
            Rules.Validate(snap);
            return snap;
        }
    }
}
