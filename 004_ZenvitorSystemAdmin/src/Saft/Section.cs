/*
 * Document sections, with Excluded as the zero default value.
 */
namespace Zenvitor.SystemAdmin.Saft{
internal enum Section{
 Excluded=0,
 SalesInvoices=1,
 MovementOfGoods=2,
 WorkingDocuments=3,
 Payments=4,
 PurchaseInvoices=5,
}}
