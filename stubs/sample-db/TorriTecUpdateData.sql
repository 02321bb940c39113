-- Sample update procedure for the SQL Server stand-in (development and tests only): plain UPDATE statements that
-- bring the sample accounting tables in line before the invoices are read.
CREATE PROCEDURE [dbo].[TorriTecUpdateData]
AS
BEGIN
    SET NOCOUNT ON;

    -- A sale invoice's total is the sum of its items, value added tax included.
    UPDATE [dbo].[SaleInvoice]
    SET [NetPrice] = ISNULL((SELECT SUM((it.[Qty] * it.[Fee] - it.[Discount]) * (100 + it.[VatRate]) / 100)
                             FROM [dbo].[SaleInvoiceItem] it
                             WHERE it.[InvoiceId] = [SaleInvoice].[InvoiceId]), 0)
    WHERE EXISTS (SELECT 1 FROM [dbo].[SaleInvoiceItem] it WHERE it.[InvoiceId] = [SaleInvoice].[InvoiceId]);

    -- An export invoice's total (in rials) and weight follow its items.
    UPDATE [dbo].[ExportInvoice]
    SET [NetPrice] = ISNULL((SELECT SUM(it.[Qty] * it.[Fee] * it.[CurrencyRate])
                             FROM [dbo].[ExportInvoiceItem] it
                             WHERE it.[InvoiceId] = [ExportInvoice].[InvoiceId]), 0),
        [TotalWeight] = (SELECT SUM(it.[Weight])
                         FROM [dbo].[ExportInvoiceItem] it
                         WHERE it.[InvoiceId] = [ExportInvoice].[InvoiceId]);

    -- Economic codes are kept without surrounding spaces.
    UPDATE [dbo].[Customer]
    SET [EconomicCode] = LTRIM(RTRIM([EconomicCode]))
    WHERE [EconomicCode] <> LTRIM(RTRIM([EconomicCode]));
END
