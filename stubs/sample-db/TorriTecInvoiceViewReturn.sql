-- Sample view script for the SQL Server stand-in (development and tests only): the sale returns of the sample
-- accounting database, one row per returned item, each pointing at its source invoice and item.
CREATE VIEW [dbo].[TorriTecInvoiceViewReturn]
AS
SELECT
    CAST(r.[ReturnId] AS BIGINT) AS [InvoiceId],
    CONVERT(NVARCHAR(20), r.[ReturnNo]) AS [InvoiceNo],
    CONVERT(NVARCHAR(10), r.[ReturnDate]) AS [InvoiceDate],
    r.[ReturnDateGregorian] AS [InvoiceDateGregorian],
    CAST(s.[InvoiceType] AS TINYINT) AS [InvoiceType],
    CAST(s.[InvoicePattern] AS TINYINT) AS [InvoicePattern],
    CAST(ri.[ReturnItemId] AS BIGINT) AS [ItemId],
    CAST(ri.[RowNo] AS INT) AS [ItemIndex],
    CONVERT(NVARCHAR(20), si.[InternalCode]) AS [ItemInternalCode],
    CAST(ri.[Qty] AS DECIMAL(18, 4)) AS [ItemQty],
    CAST(r.[SourceInvoiceId] AS BIGINT) AS [InvoiceSourceId],
    CAST(ri.[SourceItemId] AS BIGINT) AS [ItemSourceId],
    CAST(ri.[Discount] AS DECIMAL(18, 2)) AS [ItemDiscount]
FROM [dbo].[SaleReturn] r
INNER JOIN [dbo].[SaleReturnItem] ri ON ri.[ReturnId] = r.[ReturnId]
INNER JOIN [dbo].[SaleInvoice] s ON s.[InvoiceId] = r.[SourceInvoiceId]
INNER JOIN [dbo].[SaleInvoiceItem] si ON si.[ItemId] = ri.[SourceItemId];
