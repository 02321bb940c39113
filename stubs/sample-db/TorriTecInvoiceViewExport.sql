-- Sample view script for the SQL Server stand-in (development and tests only): the export invoices of the sample
-- accounting database, one row per item, with the customs cottage and the currency figures.
CREATE VIEW [dbo].[TorriTecInvoiceViewExport]
AS
SELECT
    CAST(e.[InvoiceId] AS BIGINT) AS [InvoiceId],
    CONVERT(NVARCHAR(20), e.[InvoiceNo]) AS [InvoiceNo],
    CONVERT(NVARCHAR(10), e.[InvoiceDate]) AS [InvoiceDate],
    e.[InvoiceDateGregorian] AS [InvoiceDateGregorian],
    CAST(e.[NetPrice] AS DECIMAL(18, 2)) AS [InvoiceNetPrice],
    CAST(e.[TotalWeight] AS DECIMAL(18, 3)) AS [InvoiceTotalWeigh],
    CONVERT(NVARCHAR(30), e.[Cottage]) AS [InvoiceCottage],
    e.[CottageDateGregorian] AS [InvoiceCottageDateGregorian],
    CONVERT(NVARCHAR(10), e.[CottageDate]) AS [InvoiceCottageDate],
    CAST(it.[ItemId] AS BIGINT) AS [ItemID],
    it.[RowNo] AS [ItemIndex],
    CONVERT(NVARCHAR(13), it.[StuffId]) AS [ItemStuffid],
    CONVERT(NVARCHAR(20), it.[InternalCode]) AS [ItemInternalCode],
    CONVERT(NVARCHAR(200), it.[Name]) AS [ItemName],
    CONVERT(NVARCHAR(400), it.[Description]) AS [ItemDescription],
    CAST(1 AS INT) AS [ItemType],
    CONVERT(NVARCHAR(10), it.[Unit]) AS [ItemUnit],
    CAST(it.[Qty] AS DECIMAL(18, 4)) AS [ItemQty],
    CAST(it.[Fee] AS DECIMAL(18, 2)) AS [ItemFee],
    CAST(ISNULL(it.[CurrencyRate], 0) AS DECIMAL(18, 4)) AS [ItemCurrencyRate],
    CAST(ISNULL(it.[Qty] * it.[Fee] * it.[CurrencyRate], 0) AS DECIMAL(18, 2)) AS [ItemPrice],
    CONVERT(NVARCHAR(3), it.[Currency]) AS [ItemCurrency],
    CAST(it.[Weight] AS DECIMAL(18, 3)) AS [ItemWeight]
FROM [dbo].[ExportInvoice] e
INNER JOIN [dbo].[ExportInvoiceItem] it ON it.[InvoiceId] = e.[InvoiceId];
