/*
 * Describes the columns each invoice view is expected to expose and the report objects produced by
 * a view check. The three row classes define those columns through their public properties, one
 * per column. AccountingViewExpectations maps a kind byte to a view name, title and row class. It
 * derives each expected column by reflection: its name, a coarse kind, and whether it is required.
 * A CheckViewsResult is ok only when every report shows an existing, readable view with no finding
 * of severity 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorriTec.AccountingSync.Contracts
{
    public sealed class CheckViewsPayload
    {
        public List<byte> kinds { get; set; } = new List<byte>();
        /// <summary>
        /// Defaults to 500 when not set; kinds starts empty.
        /// </summary>
        public int sampleRows { get; set; } = 500;
    }

    /// <summary>
    /// One problem found in a view; only severity 1 is counted as must-fix by ViewCheckReport.
    /// </summary>
    public sealed class ViewCheckFinding
    {
        public byte severity { get; set; }
        public string column { get; set; }
        public string title { get; set; }
        public string detail { get; set; }
    }

    public sealed class ViewCheckReport
    {
        public byte kind { get; set; }
        public string kindTitle { get; set; }
        public string viewName { get; set; }
        public bool exists { get; set; }
        public bool readable { get; set; }
        public int columnCount { get; set; }
        public long sampledRows { get; set; }
        public List<ViewCheckFinding> findings { get; set; } = new List<ViewCheckFinding>();
        /// <summary>
        /// Computed on each read by counting findings with severity 1, and other severities do not
        /// count. A null findings list makes Count throw.
        /// </summary>
        public int MustFixCount { get { return findings.Count(x => x.severity == 1); } }
    }

    public sealed class CheckViewsResult
    {
        public DateTime checkedAtUtc { get; set; }
        public List<ViewCheckReport> views { get; set; } = new List<ViewCheckReport>();
        /// <summary>
        /// Computed on each read. All is true for an empty views list, so a result with no reports
        /// is ok. One missing, unreadable or must-fix view makes it false.
        /// </summary>
        public bool ok { get { return views.All(x => x.exists && x.readable && x.MustFixCount == 0); } }
    }

    /// <summary>
    /// kind is one of text, date, decimal or integer, as chosen by KindOf.
    /// </summary>
    public sealed class ExpectedViewColumn
    {
        public string name { get; set; }
        public string kind { get; set; }
        public bool required { get; set; }
    }

    public static class AccountingViewExpectations
    {
        /// <summary>
        /// Kind 2 is the return view, 3 the export view, and any other value, 0 and 1 included, the
        /// sale view. The three names are the entries of AccountingScriptTools.AllowedViewNames.
        /// </summary>
        public static string ViewName(byte kind) { return kind == 2 ? "TorriTecInvoiceViewReturn" : kind == 3 ? "TorriTecInvoiceViewExport" : "TorriTecInvoiceView"; }
        /// <summary>
        /// Display title with the same kind mapping as ViewName.
        /// </summary>
        public static string KindTitle(byte kind) { return kind == 2 ? "برگشت از فروش" : kind == 3 ? "صادراتی" : "فروش"; }
        /// <summary>
        /// Row class with the same kind mapping; Columns reads its properties.
        /// </summary>
        public static Type RowType(byte kind) { return kind == 2 ? typeof(ReturnInvoiceViewRow) : kind == 3 ? typeof(ExportInvoiceViewRow) : typeof(SaleInvoiceViewRow); }
        /// <summary>
        /// Gives the same key name for every kind.
        /// </summary>
        public static string RowKey(byte kind) { return "ItemID"; }
        public static List<ExpectedViewColumn> Columns(byte kind)
        {
            var result = new List<ExpectedViewColumn>();
            // One entry per public instance property of the row class.
            foreach (var property in RowType(kind).GetProperties())
            {
                var type = property.PropertyType;
                // Nullable.GetUnderlyingType returns null for anything that is not a Nullable<T>,
                // string included.
                var underlying = Nullable.GetUnderlyingType(type);
                // Only a non-nullable value type is required. In SaleInvoiceViewRow, InvoiceId
                // (long) is required and InvoiceNetPrice (decimal?) is not. InvoiceNo (string) is
                // not required either, because string is a reference type.
                var required = underlying == null && type.IsValueType;
                // The kind comes from the underlying type, so decimal? gives decimal and DateTime?
                // gives date.
                result.Add(new ExpectedViewColumn { name = property.Name, kind = KindOf(underlying ?? type), required = required });
            }
            return result;
        }
        /// <summary>
        /// Maps a property type to a column kind; the checks run in order, and every other type
        /// falls through to integer.
        /// </summary>
        private static string KindOf(Type type)
        {
            if (type == typeof(string)) return "text";
            if (type == typeof(DateTime)) return "date";
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return "decimal";
            // byte, int, long and bool all land here as integer.
            return "integer";
        }
    }

    /// <summary>
    /// Property names are the column names expected in the sale view. InvoiceId, InvoiceIssue and
    /// ItemID are its only non-nullable value types, so they are the only required columns.
    /// </summary>
    public sealed class SaleInvoiceViewRow
    {
        public long InvoiceId { get; set; }
        public string InvoiceNo { get; set; }
        public string InvoiceDate { get; set; }
        public DateTime? InvoiceDateGregorian { get; set; }
        public decimal? InvoiceNetPrice { get; set; }
        public decimal? InvoiceCash { get; set; }
        public byte? InvoiceSettlement { get; set; }
        public byte? InvoiceType { get; set; }
        public byte? InvoicePattern { get; set; }
        public byte InvoiceIssue { get; set; }
        public string InvoiceSourceTaxId { get; set; }
        public long? InvoiceContractId { get; set; }
        public string InvoiceBillNo { get; set; }
        public string InvoiceDeclarationNo { get; set; }
        public string InvoiceOfficeCode { get; set; }
        public string InvoiceCottage { get; set; }
        public DateTime? InvoiceCottageDateGregorian { get; set; }
        public string InvoiceCottageDate { get; set; }
        public string InvoiceSaleAnnouncementNo { get; set; }
        public DateTime? InvoiceSaleAnnouncementDateGregorian { get; set; }
        public string InvoiceSaleAnnouncementDate { get; set; }
        public string InvoiceInsurancePolicyNo { get; set; }
        public string InvoiceInsurancePolicyExtensionNo { get; set; }
        public decimal? InvoiceTax17 { get; set; }
        public string InvoiceWaybillNo { get; set; }
        public decimal? InvoiceTotalWeight { get; set; }
        public string ShipmentBlNumber { get; set; }
        public string ShipmentReferenceBlNumber { get; set; }
        public string ShipmentOriginCountry { get; set; }
        public string ShipmentOriginProvince { get; set; }
        public string ShipmentOriginCity { get; set; }
        public string ShipmentDestinationCountry { get; set; }
        public string ShipmentDestinationProvince { get; set; }
        public string ShipmentDestinationCity { get; set; }
        public string ShipmentSenderName { get; set; }
        public string ShipmentSenderLastName { get; set; }
        public string ShipmentSenderEconomicCode { get; set; }
        public string ShipmentReceiverName { get; set; }
        public string ShipmentReceiverLastName { get; set; }
        public string ShipmentReceiverEconomicCode { get; set; }
        public string ShipmentDriverName { get; set; }
        public string ShipmentDriverLastName { get; set; }
        public string ShipmentDriverIdCode { get; set; }
        public string ShipmentFleetNumber { get; set; }
        public string ShipmentTransportType { get; set; }
        public int? FlightBuyerMethod { get; set; }
        public int? FlightType { get; set; }
        public string FlightBuyerEconomicCode { get; set; }
        public string FlightPassengerFirstName { get; set; }
        public string FlightPassengerLastName { get; set; }
        public string FlightPassengerNationalId { get; set; }
        public string FlightPassengerForeignId { get; set; }
        public string FlightPassengerPassportNumber { get; set; }
        public string FlightAgentEconomicCode { get; set; }
        public string FlightAgentName { get; set; }
        public long ItemID { get; set; }
        public int? ItemIndex { get; set; }
        public string ItemStuffid { get; set; }
        public string ItemInternalCode { get; set; }
        public string ItemName { get; set; }
        public string ItemDescription { get; set; }
        public int? ItemType { get; set; }
        public string ItemUnit { get; set; }
        public decimal? ItemQty { get; set; }
        public decimal? ItemFee { get; set; }
        public decimal? ItemDiscount { get; set; }
        public decimal? ItemNetPrice { get; set; }
        public int? ItemVatRate { get; set; }
        public string ItemCurrency { get; set; }
        public decimal? ItemCurrencyRate { get; set; }
        public decimal? ItemCurrencyPurchaseRate { get; set; }
        public decimal? ItemCurrencyAmount { get; set; }
        public decimal? ItemCurrencyValue { get; set; }
        public decimal? ItemWeight { get; set; }
        public decimal? ItemVatBaseAmount { get; set; }
        public decimal? ItemContractNo { get; set; }
        public decimal? ItemWage { get; set; }
        public decimal? ItemProfit { get; set; }
        public decimal? ItemCommission { get; set; }
        public decimal? ItemCarat { get; set; }
        public int? ItemOtherTaxRate { get; set; }
        public string ItemOtherTaxName { get; set; }
        public int? ItemGovernmentTaxRate { get; set; }
        public string ItemGovernmentTaxName { get; set; }
        public string BuyerInternalCode { get; set; }
        public string BuyerName { get; set; }
        public string BuyerEconomicCode { get; set; }
        public int? BuyerType { get; set; }
        public string BuyerNationalCode { get; set; }
        public string BuyerPhone { get; set; }
        public string BuyerMobile { get; set; }
        public string BuyerZipCode { get; set; }
        public string BuyerAddress { get; set; }
        public string BuyerEmail { get; set; }
        public string BuyerDescription { get; set; }
        public string InvoiceDescription { get; set; }
        public int? BuyerBranchCode { get; set; }
    }

    /// <summary>
    /// Expected columns of the return view. InvoiceId, ItemId, ItemIndex, ItemQty, InvoiceSourceId
    /// and ItemSourceId are non-nullable and so required.
    /// </summary>
    public sealed class ReturnInvoiceViewRow
    {
        public long InvoiceId { get; set; }
        public string InvoiceNo { get; set; }
        public string InvoiceDate { get; set; }
        public DateTime? InvoiceDateGregorian { get; set; }
        public byte? InvoiceType { get; set; }
        public byte? InvoicePattern { get; set; }
        public long ItemId { get; set; }
        public int ItemIndex { get; set; }
        public string ItemInternalCode { get; set; }
        public decimal ItemQty { get; set; }
        public long InvoiceSourceId { get; set; }
        public long ItemSourceId { get; set; }
        public decimal? ItemDiscount { get; set; }
    }

    /// <summary>
    /// Expected columns of the export view. InvoiceId, ItemID, ItemCurrencyRate and ItemPrice are
    /// non-nullable and so required.
    /// </summary>
    public sealed class ExportInvoiceViewRow
    {
        public long InvoiceId { get; set; }
        public string InvoiceNo { get; set; }
        public string InvoiceDate { get; set; }
        public DateTime? InvoiceDateGregorian { get; set; }
        public decimal? InvoiceNetPrice { get; set; }
        public decimal? InvoiceTotalWeigh { get; set; }
        public string InvoiceCottage { get; set; }
        public DateTime? InvoiceCottageDateGregorian { get; set; }
        public string InvoiceCottageDate { get; set; }
        public long ItemID { get; set; }
        public int? ItemIndex { get; set; }
        public string ItemStuffid { get; set; }
        public string ItemInternalCode { get; set; }
        public string ItemName { get; set; }
        public string ItemDescription { get; set; }
        public int? ItemType { get; set; }
        public string ItemUnit { get; set; }
        public decimal? ItemQty { get; set; }
        public decimal? ItemFee { get; set; }
        public decimal ItemCurrencyRate { get; set; }
        public decimal ItemPrice { get; set; }
        public string ItemCurrency { get; set; }
        public decimal? ItemWeight { get; set; }
    }

    /// <summary>
    /// One log record, the element type of InvoiceRowsPage.logs; InvoiceSourceId is its only
    /// Nullable&lt;T&gt; member.
    /// </summary>
    public sealed class InvoiceLogRow
    {
        public long LogId { get; set; }
        public DateTime LogDateTime { get; set; }
        public string UUID { get; set; }
        public bool IsSuccess { get; set; }
        public long TorriTecId { get; set; }
        public string Message { get; set; }
        public long InternalInvoiceId { get; set; }
        public long? InvoiceSourceId { get; set; }
        public string TaxId { get; set; }
        public string StatusInquiry { get; set; }
        public string Article6Status { get; set; }
    }
}
