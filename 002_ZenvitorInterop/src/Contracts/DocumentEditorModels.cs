/*
 * Plain data models for a document editor and for user administration. Lookup items carry an id,
 * code, name and detail and can render one display string; product and document-type items extend
 * them. A draft document holds the chosen lookups, its dates and an ordered list of editor lines,
 * and it totals those lines by adding each line's own rounded total. The user registration and
 * directory records only carry values. None of these types check their input or talk to storage.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.Interop.Contracts
{
    /// <summary>
    /// Base record for any pick-list entry. The constructor sets the three strings to empty, so
    /// DisplayText and searches can use them without a null check unless a caller assigns null
    /// later.
    /// </summary>
    internal class DocumentLookupItem
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }

        public DocumentLookupItem()
        {
            Code = string.Empty;
            Name = string.Empty;
            Detail = string.Empty;
        }

        /// <summary>
        /// Joins the parts, skipping a blank code and a blank detail. For example, Code " A1 ",
        /// Name "Bolt" and Detail "M6" give "A1  ·  Bolt  —  M6". A null Name adds nothing, because
        /// string concatenation treats null as empty.
        /// </summary>
        public string DisplayText
        {
            get
            {
                return (string.IsNullOrWhiteSpace(Code) ? string.Empty : Code.Trim() + "  ·  ") + Name +
                       (string.IsNullOrWhiteSpace(Detail) ? string.Empty : "  —  " + Detail);
            }
        }
    }

    internal sealed class DocumentTypeItem : DocumentLookupItem
    {
        public int FinancialTypeId { get; set; }
        public string SourceDocuments { get; set; }

        public DocumentTypeItem()
        {
            SourceDocuments = string.Empty;
        }

        /// <summary>
        /// True only when SourceDocuments equals "Purchase", ignoring case. A null or any other
        /// value gives false.
        /// </summary>
        public bool IsPurchase
        {
            get { return string.Equals(SourceDocuments, "Purchase", StringComparison.OrdinalIgnoreCase); }
        }
    }

    internal sealed class ProductItem : DocumentLookupItem
    {
        public decimal Price { get; set; }
        public long TaxId { get; set; }
        public bool MovesStock { get; set; }

        public ProductItem() { }
    }

    /// <summary>
    /// One product row of the draft. Quantity starts at 1 so that a new line has a non-zero total
    /// as soon as a price is set.
    /// </summary>
    internal sealed class DocumentEditorLine
    {
        public int Sequence { get; set; }
        public ProductItem Product { get; set; }
        public string ProductCode { get; set; }
        public string Description { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Discount { get; set; }
        public string Notes { get; set; }

        public DocumentEditorLine()
        {
            ProductCode = string.Empty;
            Description = string.Empty;
            Notes = string.Empty;
            Quantity = 1;
        }

        /// <summary>
        /// The discount is read as a percentage and clamped to 0..100, so an out-of-range value
        /// never raises the amount or makes it negative. For example, quantity 3 at 2.50 with 10
        /// gives 7.50 × 0.9 = 6.75, and a discount of 150 gives 0. Halves round away from zero, so
        /// 0.125 becomes 0.13.
        /// </summary>
        public decimal Total
        {
            get
            {
                decimal discount = Math.Max(0, Math.Min(100, Discount));
                return Math.Round(Quantity * UnitPrice * (1 - (discount / 100)), 2, MidpointRounding.AwayFromZero);
            }
        }
    }

    internal sealed class DocumentEditorDraft
    {
        public DocumentEditorDraft()
        {
            DocumentDate = DateTime.Today;
            DueDate = DateTime.Today;
            Lines = new List<DocumentEditorLine>();
        }

        public DocumentTypeItem DocumentType { get; set; }
        public DocumentLookupItem Warehouse { get; set; }
        public DocumentLookupItem BillingEntity { get; set; }
        public DocumentLookupItem CommercialEntity { get; set; }
        public DocumentLookupItem Seller { get; set; }
        public DocumentLookupItem Vehicle { get; set; }
        public DocumentLookupItem Project { get; set; }
        public DocumentLookupItem PaymentType { get; set; }
        public DateTime DocumentDate { get; set; }
        public DateTime DueDate { get; set; }
        public string Reference { get; set; }
        public string Notes { get; set; }
        public List<DocumentEditorLine> Lines { get; private set; }

        /// <summary>
        /// Adds the line totals after each one has already been rounded to two decimals, so the sum
        /// can differ slightly from rounding the unrounded sum once. An empty Lines list gives 0.
        /// </summary>
        public decimal Total
        {
            get
            {
                decimal total = 0;
                foreach (DocumentEditorLine line in Lines) total += line.Total;
                return total;
            }
        }
    }

    internal sealed class UserRegistrationData
    {
        public long UserId { get; set; }
        public long ProfileId { get; set; }
        public int LevelId { get; set; }
        public int AccessMode { get; set; }
        public bool UsesPos { get; set; }
        public bool EndSessionAtPosExit { get; set; }
        public bool CanOpenDrawer { get; set; }
        public double MaxDiscount { get; set; }
        public long WarehouseId { get; set; }
        public long TillTypeId { get; set; }
        public long CommissionAccountId { get; set; }
        public bool OAuthActive { get; set; }
        public bool ConnectOAuthAfterSave { get; set; }
        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every field here is a value type or a string, and
        /// strings are immutable, so editing the copy leaves the source unchanged.
        /// </summary>
        public UserRegistrationData Clone() { return (UserRegistrationData)MemberwiseClone(); }
        public string FullName { get; set; } = string.Empty;
        public string LoginName { get; set; } = string.Empty;
        public string InitialPassword { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string SupervisorCode { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string EmailProvider { get; set; } = "GOOGLE";
    }

    internal sealed class UserDirectoryItem
    {
        public long Id { get; set; } public long ProfileId { get; set; }
        public int LevelId { get; set; } public bool Blocked { get; set; }
        public bool UsesPos { get; set; } public long WarehouseId { get; set; }
        public bool CanChangeAccess { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string LoginName { get; set; } = string.Empty;
        public string ProfileName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
    }
}
