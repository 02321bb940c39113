-- Sample accounting database for the SQL Server stand-in (development and tests only): the accounting program's own
-- tables (customers, sale invoices with items, sale returns, export invoices with items) in schema dbo, a few rows
-- each. PostgreSQL folds the unquoted names to lowercase, as the stand-in's T-SQL rewrite does with [Names].
CREATE SCHEMA IF NOT EXISTS dbo;
SET search_path = dbo;

CREATE TABLE dbo.Customer (
    CustomerId   bigint PRIMARY KEY,
    Code         varchar(20) NOT NULL,
    Name         varchar(200) NOT NULL,
    CustomerType smallint NOT NULL,          -- 1 person, 2 company, 4 civic participation, 5 foreign
    EconomicCode varchar(20),
    NationalCode varchar(20),
    Phone        varchar(20),
    Mobile       varchar(20),
    ZipCode      varchar(10),
    Address      varchar(400),
    Email        varchar(100),
    BranchCode   int,
    Note         varchar(400)
);

CREATE TABLE dbo.SaleInvoice (
    InvoiceId           bigint PRIMARY KEY,
    InvoiceNo           varchar(20) NOT NULL,
    InvoiceDate         varchar(10) NOT NULL,  -- Persian calendar, yyyy/MM/dd
    InvoiceDateGregorian timestamp,
    CustomerId          bigint REFERENCES dbo.Customer (CustomerId),
    NetPrice            numeric(18, 2) NOT NULL DEFAULT 0,
    Cash                numeric(18, 2) NOT NULL DEFAULT 0,
    Settlement          smallint NOT NULL DEFAULT 1, -- 1 cash, 2 credit, 3 both
    InvoiceType         smallint NOT NULL DEFAULT 1,
    InvoicePattern      smallint NOT NULL DEFAULT 1,
    TotalWeight         numeric(18, 3),
    Description         varchar(500)
);

CREATE TABLE dbo.SaleInvoiceItem (
    ItemId       bigint PRIMARY KEY,
    InvoiceId    bigint NOT NULL REFERENCES dbo.SaleInvoice (InvoiceId),
    RowNo        int NOT NULL,
    StuffId      varchar(13) NOT NULL,       -- the tax office's 13-digit goods/service id
    InternalCode varchar(20) NOT NULL,
    Name         varchar(200) NOT NULL,
    Description  varchar(400),
    Unit         varchar(10) NOT NULL,       -- the tax office's unit code
    Qty          numeric(18, 4) NOT NULL,
    Fee          numeric(18, 2) NOT NULL,
    Discount     numeric(18, 2) NOT NULL DEFAULT 0,
    VatRate      int NOT NULL DEFAULT 10,
    Weight       numeric(18, 3)
);

CREATE TABLE dbo.SaleReturn (
    ReturnId             bigint PRIMARY KEY,
    ReturnNo             varchar(20) NOT NULL,
    ReturnDate           varchar(10) NOT NULL,
    ReturnDateGregorian  timestamp,
    SourceInvoiceId      bigint NOT NULL REFERENCES dbo.SaleInvoice (InvoiceId),
    Description          varchar(500)
);

CREATE TABLE dbo.SaleReturnItem (
    ReturnItemId bigint PRIMARY KEY,
    ReturnId     bigint NOT NULL REFERENCES dbo.SaleReturn (ReturnId),
    RowNo        int NOT NULL,
    SourceItemId bigint NOT NULL REFERENCES dbo.SaleInvoiceItem (ItemId),
    Qty          numeric(18, 4) NOT NULL,
    Discount     numeric(18, 2)
);

CREATE TABLE dbo.ExportInvoice (
    InvoiceId            bigint PRIMARY KEY,
    InvoiceNo            varchar(20) NOT NULL,
    InvoiceDate          varchar(10) NOT NULL,
    InvoiceDateGregorian timestamp,
    CustomerId           bigint REFERENCES dbo.Customer (CustomerId),
    NetPrice             numeric(18, 2) NOT NULL DEFAULT 0,
    TotalWeight          numeric(18, 3),
    Cottage              varchar(30),
    CottageDate          varchar(10),
    CottageDateGregorian timestamp
);

CREATE TABLE dbo.ExportInvoiceItem (
    ItemId       bigint PRIMARY KEY,
    InvoiceId    bigint NOT NULL REFERENCES dbo.ExportInvoice (InvoiceId),
    RowNo        int NOT NULL,
    StuffId      varchar(13) NOT NULL,
    InternalCode varchar(20) NOT NULL,
    Name         varchar(200) NOT NULL,
    Description  varchar(400),
    Unit         varchar(10) NOT NULL,
    Qty          numeric(18, 4) NOT NULL,
    Fee          numeric(18, 2) NOT NULL,   -- in the invoice's currency
    Currency     varchar(3) NOT NULL,
    CurrencyRate numeric(18, 4) NOT NULL,   -- rials per unit of currency
    Weight       numeric(18, 3)
);

INSERT INTO dbo.Customer VALUES
    (1, 'C-100', 'شرکت بازرگانی آرمان تجارت', 2, '411111111111', '10101010101', '021-88776655', NULL, '1591633111',
        'تهران، خیابان ولیعصر، پلاک ۱۲', 'info@arman.example', 1, NULL),
    (2, 'C-101', 'مریم احمدی', 1, NULL, '0012345678', NULL, '09121234567', '8174673111',
        'اصفهان، خیابان چهارباغ، کوچه ۵', NULL, NULL, 'مشتری حضوری'),
    (3, 'C-102', 'فروشگاه زنجیره‌ای نیلوفر', 2, ' 422222222222 ', '10202020202', '031-32221100', NULL, '8133745111',
        'اصفهان، خیابان توحید', NULL, 2, 'کد اقتصادی با فاصله ثبت شده است'),
    (4, 'C-200', 'Gulf Trading LLC', 5, NULL, NULL, '+971-4-5550101', NULL, NULL, 'Dubai, Deira', 'sales@gulf.example', NULL, NULL);

INSERT INTO dbo.SaleInvoice VALUES
    (1001, '1403-0001', '1403/05/01', '2024-07-22 10:15:00', 1, 55000000.00, 0, 2, 1, 1, 12.500, 'فروش اقساطی'),
    (1002, '1403-0002', '1403/05/03', '2024-07-24 16:40:00', 2, 3300000.00, 3300000.00, 1, 2, 1, NULL, NULL),
    (1003, '1403-0003', '1403/05/10', '2024-07-31 09:05:00', 3, 0, 0, 3, 1, 1, 40.000, 'جمع فاکتور هنوز محاسبه نشده'),
    (1004, '1403-0004', '1403/05/12', NULL, 1, 1100000.00, 0, 2, 1, 1, NULL, 'تاریخ میلادی ثبت نشده');

INSERT INTO dbo.SaleInvoiceItem VALUES
    (1, 1001, 1, '2710000123456', 'P-01', 'لپ‌تاپ ۱۵ اینچ', 'مدل ۲۰۲۴', '1627', 2, 25000000.00, 0, 10, 5.000),
    (2, 1001, 2, '2710000123457', 'P-02', 'ماوس بی‌سیم', NULL, '1627', 5, 1000000.00, 0, 10, 7.500),
    (3, 1002, 1, '2330000000011', 'S-01', 'خدمات نصب و راه‌اندازی', NULL, '1650', 1, 3000000.00, 0, 10, NULL),
    (4, 1003, 1, '2710000123458', 'P-03', 'کاغذ A4 (بسته ۵۰۰ برگی)', NULL, '1627', 100, 350000.00, 500000.00, 10, 25.000),
    (5, 1003, 2, '2710000123459', 'P-04', 'کارتریج چاپگر', NULL, '1627', 10, 1800000.00, 0, 10, 15.000),
    (6, 1004, 1, '2710000123457', 'P-02', 'ماوس بی‌سیم', NULL, '1627', 1, 1000000.00, 0, 10, 1.500);

INSERT INTO dbo.SaleReturn VALUES
    (5001, 'R-1403-0001', '1403/05/05', '2024-07-26 11:00:00', 1001, 'مرجوعی یک دستگاه لپ‌تاپ'),
    (5002, 'R-1403-0002', '1403/05/15', '2024-08-05 14:30:00', 1003, NULL);

INSERT INTO dbo.SaleReturnItem VALUES
    (1, 5001, 1, 1, 1, 0),
    (2, 5002, 1, 4, 20, 100000.00),
    (3, 5002, 2, 5, 2, NULL);

INSERT INTO dbo.ExportInvoice VALUES
    (9001, 'E-1403-0001', '1403/06/02', '2024-08-23 08:30:00', 4, 0, 1200.000, '11000123456789', '1403/06/01', '2024-08-22 00:00:00'),
    (9002, 'E-1403-0002', '1403/06/20', '2024-09-10 12:00:00', 4, 0, 300.000, '11000123456790', '1403/06/19', '2024-09-09 00:00:00');

INSERT INTO dbo.ExportInvoiceItem VALUES
    (1, 9001, 1, '0804100000012', 'X-01', 'خرمای مضافتی', 'درجه یک', '1612', 1000, 2.50, 'USD', 600000.0000, 1000.000),
    (2, 9001, 2, '0802510000013', 'X-02', 'پسته اکبری', NULL, '1612', 200, 12.00, 'USD', 600000.0000, 200.000),
    (3, 9002, 1, '0910200000014', 'X-03', 'زعفران سرگل', NULL, '1612', 300, 95.00, 'AED', 163000.0000, 300.000);
