/*
 * Holds an in-memory SAF-T snapshot (options, company, documents with lines, taxes, references and
 * payment methods) and the rules applied to it before export. Rules.Classify maps the ERP's source
 * and type codes to a Section, and Number builds the fiscal document number. Money and Down round
 * monetary values. Validate checks a whole Snapshot and throws InvalidOperationException at the
 * first problem, never adjusting values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zenvitor.SystemAdmin.Saft
{
    /// <summary>
    /// Export filters. Validate must pass before a snapshot is accepted, and Rules.Validate calls
    /// it first.
    /// </summary>
    internal sealed class Options
    {
        public DateTime Start, End;
        public int UnitId;
        public int? WarehouseId;
        public string Registration;
        public string Mode = "F", Exported = "Todos";
        public void Validate()
        {
            // Only dates are compared, so times are ignored. Both ends must fall in the same
            // calendar year.
            if (Start.Date > End.Date || Start.Year != End.Year)
                throw new InvalidOperationException("Escolha um período dentro do mesmo ano fiscal, com início anterior ao fim.");
            if (string.IsNullOrWhiteSpace(Registration))
                throw new InvalidOperationException("Indique o registo da empresa (CompanyID) usado no SAF-T do ERP.");
            // Only modes "F" and "Q" are accepted, and the default is "F".
            if (Mode != "F" && Mode != "Q")
                throw new InvalidOperationException("Esta migração abrange faturação (F) e aquisições (Q), como o exportador ERP existente, não contabilidade ou inventário.");
        }
    }

    internal sealed class Address
    {
        public string Detail, City, Postal;
        public string Country = "AO";
    }

    internal sealed class Party
    {
        public string Id, TaxId, Name;
        public Address Address;
    }

    internal sealed class Tax
    {
        public string Code, Reason, Exemption;
        public string Type = "IVA", Country = "AO";
        public decimal Rate;
        /// <summary>
        /// Builds a composite key from Type, Country and Code, for example "IVA|AO|" followed by
        /// the code.
        /// </summary>
        public string Key { get { return Type + "|" + Country + "|" + Code; } }
    }

    internal sealed class Line
    {
        public string Code, Description, Unit, ProductType, DeductibleType, Serial;
        public decimal Quantity, UnitPrice, Amount, TaxAmount, Discount;
        public Tax Tax;
        public Reference Origin;
    }

    internal sealed class Reference
    {
        public string Number;
        public DateTime Date;
        public decimal Amount;
        /// <summary>
        /// When true, Rules.Validate subtracts this reference's Amount from a receipt's settlement
        /// total instead of adding it.
        /// </summary>
        public bool Debit;
    }

    internal sealed class Method
    {
        public string Code;
        public decimal Amount;
        public DateTime Date;
    }

    internal sealed class Document
    {
        public int Id;
        public Section Section;
        public string Number, ExternalNumber, Type, Currency = "AOA", Hash, Source, Operator;
        public DateTime Date, EntryDate, StatusDate, MovementStart;
        public bool Cancelled;
        public decimal Net, Vat, Gross, ExchangeRate = 1m;
        public decimal WithholdingIva, WithholdingIncome, DeductiblePercentage;
        public Party Party;
        public Address ShipFrom;
        public Reference Origin;
        public List<Line> Lines = new List<Line>();
        public List<Reference> Payments = new List<Reference>();
        public List<Method> Methods = new List<Method>();
    }

    internal sealed class Snapshot
    {
        public Options Options;
        public Party Company;
        public string TaxEntity = "Global";
        public DateTime Created = DateTime.Today;
        public List<Document> Documents = new List<Document>();
        public List<string> Notices = new List<string>();
    }

    internal static class Rules
    {
        internal static Section Classify(string source, string type)
        {
            // A type of "RC" (trimmed, case-insensitive) is classed as Payments whatever the
            // source says.
            if (string.Equals(type?.Trim(), "RC", StringComparison.OrdinalIgnoreCase))
                return Section.Payments;
            switch ((source ?? "").Trim().ToUpperInvariant())
            {
                case "SALESINVOICES": return Section.SalesInvoices;
                case "MOVEMENTOFGOODS": return Section.MovementOfGoods;
                case "WORKINGDOCUMENTS": return Section.WorkingDocuments;
                case "PAYMENTS": return Section.Payments;
                case "PURCHASEINVOICES": return Section.PurchaseInvoices;
                // A null or blank source ends up here and is excluded rather than rejected. Any
                // code not listed throws.
                case "":
                case "FE":
                case "RH":
                case "INTERNALDOCUMENTS": return Section.Excluded;
                default: throw new InvalidOperationException("SAFTSourceDocuments não reconhecido: " + source);
            }
        }
        internal static string Number(string type, string series, int warehouse, DateTime date, string number)
        {
            long parsed;
            // NumberStyles.None accepts digits only, with no sign, spaces or separators, and zero
            // is rejected.
            if (!long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed <= 0)
                throw new InvalidOperationException("Número fiscal em falta ou inválido: " + number);
            // The number is appended as written. For example, type "FT", series "A", warehouse 3
            // and number "007" give "FT A3", then the four-digit year, then "/007", keeping the
            // leading zeros.
            return Required(type, "Tipo SAF-T") + " " + Required(series, "Série") +
                warehouse.ToString(CultureInfo.InvariantCulture) + date.Year.ToString(CultureInfo.InvariantCulture)
                + "/" + number;
        }
        internal static string Required(string value, string field)
        {
            if (String.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Campo obrigatório em falta: " + field);
            return value.Trim();
        }
        /// <summary>
        /// Rounds half away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
        /// </summary>
        internal static decimal Money(decimal value) { return Decimal.Round(value, 2, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Truncates toward zero: 2.349 gives 2.34 and -2.349 gives -2.34.
        /// </summary>
        internal static decimal Down(decimal value) { return Decimal.Truncate(value * 100m) / 100m; }
        /// <summary>
        /// Checks run in a fixed order, and the first failure throws with a prefix naming the
        /// document's Id and Number. An empty document list is an error, so no file is produced.
        /// </summary>
        internal static void Validate(Snapshot data)
        {
            data.Options.Validate();
            Required(data.Company.TaxId, "NIF da empresa");
            Required(data.Company.Name, "Nome da empresa");
            if (data.Documents.Count == 0)
                throw new InvalidOperationException("Não existem documentos fiscais elegíveis neste período/estabelecimento. Nenhum XML foi criado.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var doc in data.Documents)
            {
                var prefix = "Documento " + doc.Id + " / " + doc.Number + ": ";
                // Numbers must be unique within a section, ignoring case. The same number in two
                // different sections is allowed.
                if (!seen.Add(doc.Section + "|" + doc.Number))
                    throw new InvalidOperationException(prefix + "número fiscal duplicado. Não serão inventadas chaves ou séries no XML.");
                if (doc.Date.Date < data.Options.Start.Date || doc.Date.Date > data.Options.End.Date)
                    throw new InvalidOperationException(prefix + "data fora do período.");
                // Totals may not be negative, and Net plus Vat may differ from Gross by at most
                // 0.02. For example, 100.00 + 14.01 against 114.00 passes, while a difference of
                // 0.03 fails.
                if (doc.Gross < 0 || doc.Net < 0 || doc.Vat < 0 || Math.Abs(doc.Net + doc.Vat - doc.Gross) > 0.02m)
                    throw new InvalidOperationException(prefix + "totais incoerentes.");
                Required(doc.Operator, prefix + "utilizador emissor");
                Required(doc.Source, prefix + "SourceBilling");
                // Purchase invoices and receipts need no hash, but purchase invoices must carry
                // the supplier's external number instead.
                if (doc.Section != Section.PurchaseInvoices && doc.Section != Section.Payments) Required(doc.Hash, prefix + "Hash original");
                if (doc.Section == Section.PurchaseInvoices) Required(doc.ExternalNumber, prefix + "número externo da fatura de compra");
                // Only type "NC" is checked for an origin reference, and the match is
                // case-sensitive.
                if (doc.Type == "NC" && doc.Origin == null)
                    throw new InvalidOperationException(prefix + "nota de crédito sem documento de origem.");
                if (doc.Lines.Count == 0 && doc.Section != Section.Payments && doc.Section != Section.PurchaseInvoices)
                    throw new InvalidOperationException(prefix + "sem linhas fiscais. Não será criada uma linha artificial a zero.");
                foreach (var line in doc.Lines)
                {
                    Required(line.Code, prefix + "código do artigo");
                    Required(line.Description, prefix + "descrição do artigo");
                    if (!new[] { "P", "S", "O", "E", "I" }.Contains(line.ProductType))
                        throw new InvalidOperationException(prefix + "configure o tipo SAF-T do artigo " + line.Code + ".");
                    if (line.Quantity <= 0 || line.UnitPrice < 0 || line.Amount < 0)
                        throw new InvalidOperationException(prefix + "quantidade/valor inválido no artigo " + line.Code + ".");
                    if (line.Tax == null) throw new InvalidOperationException(prefix + "imposto não configurado no artigo " + line.Code + ".");
                    Required(line.Tax.Code, prefix + "código de imposto");
                    // A zero rate needs an exemption reason and code, except on goods movements.
                    if (line.Tax.Rate == 0 && doc.Section != Section.MovementOfGoods)
                    {
                        Required(line.Tax.Reason, prefix + "motivo de isenção");
                        Required(line.Tax.Exemption, prefix + "código de isenção");
                    }
                }
                if (doc.Section == Section.SalesInvoices || doc.Section == Section.WorkingDocuments || doc.Section == Section.MovementOfGoods)
                {
                    // Applies only to sections whose lines carry the totals. Line amounts and line
                    // tax must each match the stored Net and Vat within 0.02.
                    if (Math.Abs(doc.Lines.Sum(l => l.Amount) - doc.Net) > 0.02m || Math.Abs(doc.Lines.Sum(l => l.TaxAmount) - doc.Vat) > 0.02m)
                        throw new InvalidOperationException(prefix + "as linhas não reconciliam com os totais gravados. Corrija/análise no ERP; o exportador não altera valores.");
                }
                if (doc.Section == Section.Payments)
                {
                    // A cancelled receipt with zero gross skips the settlement and payment-method
                    // checks.
                    if (doc.Cancelled && doc.Gross == 0) continue;
                    if (doc.Payments.Count == 0)
                        throw new InvalidOperationException(prefix + "recibo sem documentos liquidados; não será inventada uma referência ao próprio recibo.");
                    // Debit references count negative. For example, credits of 100 and 50 with a
                    // debit of 20 give 130, which must match Gross within 0.02.
                    if (Math.Abs(doc.Payments.Sum(p => p.Debit ? -p.Amount : p.Amount) - doc.Gross) > 0.02m)
                        throw new InvalidOperationException(prefix + "as liquidações não reconciliam com o total do recibo.");
                    // Payment methods are optional, but when present their sum must also match
                    // Gross.
                    if (doc.Methods.Count > 0 && Math.Abs(doc.Methods.Sum(m => m.Amount) - doc.Gross) > 0.02m)
                        throw new InvalidOperationException(prefix + "os meios de pagamento não reconciliam.");
                }
            }
        }
    }
}
