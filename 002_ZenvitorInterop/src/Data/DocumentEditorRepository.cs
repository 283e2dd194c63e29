/*
 * Reads lookup lists and products for a document editor from an OLE DB database and writes a new
 * draft document with its lines. Each read method opens its own connection, runs a fixed query and
 * maps rows through the GetX helpers, which turn database nulls into 0, false or an empty string.
 * SaveDraft validates the draft, then inserts the header, inserts one row per line and rewrites
 * the header totals inside one serializable transaction, so a failure at any step leaves nothing
 * saved. Parameters are positional '?' placeholders, so values must be supplied in the order they
 * appear in the SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using Zenvitor.Interop.Contracts;

namespace Zenvitor.Interop.Data
{
    /// <summary>
    /// Holds only the normalized connection string; no connection stays open between calls, and
    /// each method opens and disposes its own.
    /// </summary>
    internal sealed class DocumentEditorRepository
    {
        private readonly string connectionString;

        /// <summary>
        /// Rejects a null, empty or blank string before normalizing, so every later OpenConnection
        /// has some text to use.
        /// </summary>
        public DocumentEditorRepository(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("A ligação à empresa não foi recebida.", "connectionString");
            }

            this.connectionString = NormalizeConnectionString(connectionString);
        }

        public List<DocumentTypeItem> LoadDocumentTypes(long userLevel)
        {
            // Types with no authorization level are visible to everyone; others only when their
            // level does not exceed userLevel, e.g. a type at level 3 is listed for userLevel 3 or
            // 5 but not for 2.
            const string sql = @"SELECT ID, TIPO, DESCRICAO, FINANCEIRO_TIPO_ID, SAFTSourceDocuments
FROM FACTURAS_TIPO
WHERE (NivelAutorizacao Is Null OR NivelAutorizacao<=?)
ORDER BY SAFTSourceDocuments, TIPO";

            List<DocumentTypeItem> results = new List<DocumentTypeItem>();
            using (OleDbConnection connection = OpenConnection())
            using (OleDbCommand command = CreateCommand(connection, null, sql, userLevel))
            using (OleDbDataReader reader = command.ExecuteReader())
            {
                while (reader != null && reader.Read())
                {
                    // Name falls back to the TIPO code when DESCRICAO is blank; Detail and
                    // SourceDocuments both carry the SAFTSourceDocuments text, and a null
                    // FINANCEIRO_TIPO_ID becomes 0.
                    results.Add(new DocumentTypeItem
                    {
                        Id = GetInt64(reader, "ID"),
                        Code = GetString(reader, "TIPO"),
                        Name = FirstText(reader, "DESCRICAO", "TIPO"),
                        Detail = GetString(reader, "SAFTSourceDocuments"),
                        FinancialTypeId = (int)GetInt64(reader, "FINANCEIRO_TIPO_ID"),
                        SourceDocuments = GetString(reader, "SAFTSourceDocuments")
                    });
                }
            }

            return results;
        }

        public List<DocumentLookupItem> LoadWarehouses()
        {
            // LoadLookup reads columns by name, so each lookup query aliases its columns to ID,
            // Nome, Codigo and Detalhe and supplies empty literals for those the table lacks.
            return LoadLookup("SELECT ID, Armazem AS Nome, '' AS Codigo, '' AS Detalhe FROM Armazens ORDER BY Armazem");
        }

        public List<DocumentLookupItem> LoadPaymentTypes()
        {
            return LoadLookup("SELECT ID, TIPO AS Nome, '' AS Codigo, '' AS Detalhe FROM Pagamentos_Tipo ORDER BY TIPO");
        }

        public List<DocumentLookupItem> LoadEntities(bool sellersOnly)
        {
            // With sellersOnly set, only entities whose RH_MOSTRANALISTAVENDEDORES value is
            // non-zero are returned; the NIF goes into Code and the phone into Detail.
            string sql = sellersOnly
                ? "SELECT ID, Nome, NIF AS Codigo, M_Telefone AS Detalhe FROM Clientes WHERE RH_MOSTRANALISTAVENDEDORES<>0 ORDER BY Nome"
                : "SELECT ID, Nome, NIF AS Codigo, M_Telefone AS Detalhe FROM Clientes ORDER BY Nome";
            return LoadLookup(sql);
        }

        public List<DocumentLookupItem> LoadVehicles()
        {
            return LoadLookup("SELECT ID, Nome, Matricula AS Codigo, Modelo AS Detalhe FROM Veiculos ORDER BY Nome, Matricula");
        }

        public List<DocumentLookupItem> LoadProjects()
        {
            // Projects have no single name column, so this reads its own rows and builds the name
            // instead of going through LoadLookup.
            const string sql = "SELECT ID, Codigo, Numero, Destino FROM Projectos ORDER BY Numero, Codigo";
            List<DocumentLookupItem> results = new List<DocumentLookupItem>();
            using (OleDbConnection connection = OpenConnection())
            using (OleDbCommand command = new OleDbCommand(sql, connection))
            using (OleDbDataReader reader = command.ExecuteReader())
            {
                while (reader != null && reader.Read())
                {
                    string numero = GetString(reader, "Numero");
                    string codigo = GetString(reader, "Codigo");
                    string destino = GetString(reader, "Destino");
                    // A blank Numero yields just 'Projeto'; Numero 12 yields 'Projeto 12'.
                    results.Add(new DocumentLookupItem
                    {
                        Id = GetInt64(reader, "ID"),
                        Name = string.IsNullOrWhiteSpace(numero) ? "Projeto" : "Projeto " + numero,
                        Code = codigo,
                        Detail = destino
                    });
                }
            }
            return results;
        }

        public List<ProductItem> LoadProducts(long warehouseId)
        {
            // Discontinued products are excluded; a null DESCONTINUADO counts as active.
            const string sql = @"SELECT ID, Codigo, Nome, Referencias, IMPOSTO_ID, MOVIMENTA_STOCK
FROM Produtos
WHERE (DESCONTINUADO Is Null OR DESCONTINUADO=0)
ORDER BY Nome, Codigo";
            List<ProductItem> results = new List<ProductItem>();
            using (OleDbConnection connection = OpenConnection())
            using (OleDbCommand command = new OleDbCommand(sql, connection))
            using (OleDbDataReader reader = command.ExecuteReader())
            {
                while (reader != null && reader.Read())
                {
                    // Price starts at 0 and is filled in afterwards from the price table; a null
                    // MOVIMENTA_STOCK reads as false and a null IMPOSTO_ID as 0.
                    results.Add(new ProductItem
                    {
                        Id = GetInt64(reader, "ID"),
                        Code = GetString(reader, "Codigo"),
                        Name = GetString(reader, "Nome"),
                        Detail = GetString(reader, "Referencias"),
                        Price = 0,
                        TaxId = GetInt64(reader, "IMPOSTO_ID"),
                        MovesStock = GetBoolean(reader, "MOVIMENTA_STOCK")
                    });
                }
            }

            // Prices come from a second query on a separate connection, opened after the product
            // reader has closed; products whose code has no price row keep 0. The lookup ignores
            // case, so code 'ab1' matches a price stored under 'AB1'.
            Dictionary<string, decimal> prices = LoadProductPrices(warehouseId);
            foreach (ProductItem product in results)
            {
                decimal price;
                if (prices.TryGetValue(product.Code, out price))
                {
                    product.Price = price;
                }
            }
            return results;
        }

        /// <summary>
        /// Expects the query to return columns named ID, Nome, Codigo and Detalhe; GetOrdinal
        /// throws for any missing name.
        /// </summary>
        private List<DocumentLookupItem> LoadLookup(string sql)
        {
            List<DocumentLookupItem> results = new List<DocumentLookupItem>();
            using (OleDbConnection connection = OpenConnection())
            using (OleDbCommand command = new OleDbCommand(sql, connection))
            using (OleDbDataReader reader = command.ExecuteReader())
            {
                while (reader != null && reader.Read())
                {
                    results.Add(new DocumentLookupItem
                    {
                        Id = GetInt64(reader, "ID"),
                        Name = GetString(reader, "Nome"),
                        Code = GetString(reader, "Codigo"),
                        Detail = GetString(reader, "Detalhe")
                    });
                }
            }
            return results;
        }

        private Dictionary<string, decimal> LoadProductPrices(long warehouseId)
        {
            // The warehouseId argument is matched against SUB_UNIDADE_ID.
            const string sql = "SELECT P_CODIGO, PVP FROM PRODUTOS_PRECOS WHERE SUB_UNIDADE_ID=?";
            Dictionary<string, decimal> prices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            using (OleDbConnection connection = OpenConnection())
            using (OleDbCommand command = CreateCommand(connection, null, sql, warehouseId))
            using (OleDbDataReader reader = command.ExecuteReader())
            {
                while (reader != null && reader.Read())
                {
                    string code = GetString(reader, "P_CODIGO");
                    // Rows with a blank code are skipped, so an empty product code never finds a
                    // price; when a code repeats, the last row read wins.
                    if (code.Length > 0)
                    {
                        prices[code] = GetDecimal(reader, "PVP");
                    }
                }
            }
            return prices;
        }

        /// <summary>
        /// Returns the identity of the new FACTURAS row. Validation runs before any connection is
        /// opened, so an invalid draft touches nothing in the database.
        /// </summary>
        public long SaveDraft(DocumentEditorDraft draft, long userId)
        {
            ValidateDraft(draft);
            using (OleDbConnection connection = OpenConnection())
            using (OleDbTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    // The order matters: lines need the header id, and the header totals are
                    // written only after all lines are in.
                    long documentId = InsertHeader(connection, transaction, draft, userId);
                    InsertLines(connection, transaction, documentId, draft);
                    UpdateHeaderTotals(connection, transaction, documentId, draft);
                    transaction.Commit();
                    return documentId;
                }
                catch
                {
                    // A failing rollback is swallowed so that the bare throw rethrows the original
                    // error with its stack trace.
                    try { transaction.Rollback(); }
                    catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Checks run in this order and the first failure throws with a user-facing message; a line
        /// without a saved product or with zero or negative quantity fails, while a zero price is
        /// allowed.
        /// </summary>
        private static void ValidateDraft(DocumentEditorDraft draft)
        {
            if (draft == null)
            {
                throw new InvalidOperationException("O documento não foi preparado.");
            }
            if (draft.DocumentType == null || draft.DocumentType.Id <= 0)
            {
                throw new InvalidOperationException("Escolha o tipo de documento.");
            }
            if (draft.Warehouse == null || draft.Warehouse.Id <= 0)
            {
                throw new InvalidOperationException("Escolha o armazém.");
            }
            if (draft.Lines.Count == 0)
            {
                throw new InvalidOperationException("Insira pelo menos uma linha.");
            }
            if (draft.Lines.Any(line => line.Product == null || line.Product.Id <= 0 || line.Quantity <= 0))
            {
                throw new InvalidOperationException("Existem linhas sem artigo ou com quantidade inválida.");
            }
        }

        private static long InsertHeader(OleDbConnection connection, OleDbTransaction transaction, DocumentEditorDraft draft, long userId)
        {
            // Numero, totals and line count start at zero and the state at 'rascunho';
            // UpdateHeaderTotals fills totals and count once the lines exist. There are fifteen
            // placeholders: ten before MOEDA_CODIGO, four for C_Nome through DATA_GRAVACAO and one
            // for DocExterno, matching the fifteen values passed below.
            const string sql = @"INSERT INTO FACTURAS
(Numero, TIPO_ID, DATA, LIMITE_DATA, UTILIZADOR_ID, FORNECEDOR_ID, CLIENTE_ID, idFuncionario, idVeiculo, idProjecto,
 PAGAMENTO_ID, MOEDA_CODIGO, CAMBIO, TOTAL, TOTAL_PAGO, Anulada, Lancada, DocNovo, Fechado, NrLinhas, C_Nome, OBS,
 DATA_CRIACAO, DATA_GRAVACAO, EstadoActual, DocExterno)
VALUES (0, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, 'AKZ', 1, 0, 0, 0, 0, -1, 0, 0, ?, ?, ?, ?, 'rascunho', ?)";

            // A purchase puts the billing entity in FORNECEDOR_ID and 0 in CLIENTE_ID, otherwise
            // the reverse; e.g. entity 42 on a type with FinancialTypeId 1 gives supplier 42 and
            // customer 0.
            bool purchase = draft.DocumentType.IsPurchase || draft.DocumentType.FinancialTypeId == 1;
            // With no billing entity both entity columns get 0 and C_Nome gets an empty string.
            long entityId = draft.BillingEntity == null ? 0 : draft.BillingEntity.Id;
            string entityName = draft.BillingEntity == null ? string.Empty : draft.BillingEntity.Name;
            using (OleDbCommand command = CreateCommand(connection, transaction, sql,
                draft.DocumentType.Id,
                draft.DocumentDate,
                draft.DueDate,
                userId,
                purchase ? entityId : 0,
                purchase ? 0 : entityId,
                draft.Seller == null ? 0 : draft.Seller.Id,
                draft.Vehicle == null ? 0 : draft.Vehicle.Id,
                draft.Project == null ? 0 : draft.Project.Id,
                draft.PaymentType == null ? 0 : draft.PaymentType.Id,
                entityName,
                NullIfEmpty(draft.Notes),
                DateTime.Now,
                DateTime.Now,
                NullIfEmpty(draft.Reference)))
            {
                command.ExecuteNonQuery();
            }

            // @@IDENTITY returns the last identity created on this connection, so it must run on
            // the same connection and transaction right after the insert.
            using (OleDbCommand identity = new OleDbCommand("SELECT @@IDENTITY", connection, transaction))
            {
                return Convert.ToInt64(identity.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        private static void InsertLines(OleDbConnection connection, OleDbTransaction transaction, long documentId, DocumentEditorDraft draft)
        {
            // Eighteen placeholders; docNumero and IDOriginal are fixed at 0 and ImprimirEmDoc at
            // -1.
            const string sql = @"INSERT INTO FACTURAS_ITENS
(FACTURA_ID, docNumero, docTipoID, ArmazemID, P_CODIGO, DESCRICAO, QUANT, PVP, DESCONTO, TOTAL_ITEM,
 TOTAL_ITEM_DESCONTO, LinhaNr, Vendedor_ID, EntID, IVA_ID, DataMov, DataInsercao, DataUltimaModificacao,
 linhaGUID, IDOriginal, ImprimirEmDoc)
VALUES (?, 0, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, 0, -1)";

            // One command is reused for every line; its parameters are cleared and re-added each
            // time in placeholder order, so adding or moving a column means moving the matching
            // Add call.
            using (OleDbCommand command = new OleDbCommand(sql, connection, transaction))
            {
                foreach (DocumentEditorLine line in draft.Lines)
                {
                    command.Parameters.Clear();
                    Add(command, documentId);
                    Add(command, draft.DocumentType.Id);
                    Add(command, draft.Warehouse.Id);
                    Add(command, line.Product.Code);
                    Add(command, line.Description);
                    Add(command, line.Quantity);
                    Add(command, line.UnitPrice);
                    Add(command, line.Discount);
                    Add(command, line.Total);
                    // Quantity times unit price rounded to two places away from zero, e.g. 3 ×
                    // 1.255 = 3.765 becomes 3.77.
                    Add(command, Math.Round(line.Quantity * line.UnitPrice, 2, MidpointRounding.AwayFromZero));
                    Add(command, line.Sequence);
                    Add(command, draft.Seller == null ? 0 : draft.Seller.Id);
                    // The billing entity goes into EntID whether the document is a purchase or a
                    // sale.
                    Add(command, draft.BillingEntity == null ? 0 : draft.BillingEntity.Id);
                    Add(command, line.Product.TaxId);
                    Add(command, draft.DocumentDate);
                    Add(command, DateTime.Now);
                    Add(command, DateTime.Now);
                    // Each line gets a fresh 32-character hex GUID without hyphens ('N' format).
                    Add(command, Guid.NewGuid().ToString("N"));
                    command.ExecuteNonQuery();
                }
            }
        }

        private static void UpdateHeaderTotals(OleDbConnection connection, OleDbTransaction transaction, long documentId, DocumentEditorDraft draft)
        {
            // TOTAL takes the draft's own total, while TOTAL_DESCONTOS is the sum over lines of
            // quantity times price minus the line total, each rounded to two places; e.g. 2 ×
            // 10.00 with a line Total of 18.00 adds 2.00.
            const string sql = "UPDATE FACTURAS SET TOTAL=?, TOTAL_DESCONTOS=?, NrLinhas=?, DATA_GRAVACAO=? WHERE ID=?";
            using (OleDbCommand command = CreateCommand(connection, transaction, sql,
                draft.Total,
                draft.Lines.Sum(line => Math.Round(line.Quantity * line.UnitPrice - line.Total, 2, MidpointRounding.AwayFromZero)),
                draft.Lines.Count,
                DateTime.Now,
                documentId))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each call opens a fresh connection, and every caller disposes it through a using block.
        /// </summary>
        private OleDbConnection OpenConnection()
        {
            OleDbConnection connection = new OleDbConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Values are bound in array order to the '?' placeholders; OLE DB ignores parameter names,
        /// so only the order matters. The transaction may be null for plain reads.
        /// </summary>
        private static OleDbCommand CreateCommand(
            OleDbConnection connection,
            OleDbTransaction transaction,
            string sql,
            params object[] values)
        {
            OleDbCommand command = new OleDbCommand(sql, connection, transaction);
            foreach (object value in values)
            {
                Add(command, value);
            }
            return command;
        }

        private static void Add(OleDbCommand command, object value)
        {
            // A null value becomes DBNull so the provider receives a database null.
            command.Parameters.AddWithValue("?", value == null ? DBNull.Value : value);
        }

        private static object NullIfEmpty(string value)
        {
            // Blank or whitespace-only text is stored as a database null; other text is trimmed,
            // e.g. '  ref ' becomes 'ref'.
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        private static string NormalizeConnectionString(string source)
        {
            string value = source.Trim();
            // A string with no Provider= entry gets the Jet 4.0 OLE DB provider prefixed, e.g.
            // 'Data Source=x.mdb' becomes 'Provider=Microsoft.Jet.OLEDB.4.0;Data Source=x.mdb';
            // one that already names a provider is only trimmed.
            if (value.IndexOf("Provider=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                value = "Provider=Microsoft.Jet.OLEDB.4.0;" + value;
            }
            return value;
        }

        /// <summary>
        /// A database null reads as 0; other values of any numeric type are converted with
        /// Convert.ToInt64.
        /// </summary>
        private static long GetInt64(IDataRecord reader, string name)
        {
            int ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? 0L : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        private static decimal GetDecimal(IDataRecord reader, string name)
        {
            int ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? 0 : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A database null reads as false; Convert.ToBoolean treats any non-zero number as true.
        /// </summary>
        private static bool GetBoolean(IDataRecord reader, string name)
        {
            int ordinal = reader.GetOrdinal(name);
            return !reader.IsDBNull(ordinal) && Convert.ToBoolean(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Never returns null: a database null gives an empty string, and other values are
        /// converted with the current culture and trimmed.
        /// </summary>
        private static string GetString(IDataRecord reader, string name)
        {
            int ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal)
                ? string.Empty
                : Convert.ToString(reader.GetValue(ordinal), CultureInfo.CurrentCulture).Trim();
        }

        /// <summary>
        /// Returns the first field whose text is not blank, in argument order, or an empty string
        /// if all are blank.
        /// </summary>
        private static string FirstText(IDataRecord reader, params string[] fields)
        {
            foreach (string field in fields)
            {
                string value = GetString(reader, field);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return string.Empty;
        }
    }
}
