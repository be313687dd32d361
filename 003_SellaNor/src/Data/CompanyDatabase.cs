/*
 * Creates and upgrades one company's SQL Server database. Provision first makes sure the database
 * exists and then calls EnsureSchema, which opens a single connection and runs four steps on it in
 * a fixed order. CreateTables adds each missing table and makes a few in-place repairs.
 * EnsureColumns adds columns and indexes that older databases lack, an audit pass then runs over
 * all tables, and SeedDefaults inserts the default customer. The SQL batches test the catalog or
 * filter on the data before changing anything, so the sequence is written to be rerun on a
 * database at any stage.
 */
namespace SellaNor.Data;

using System;
using Microsoft.Data.SqlClient;
using SellaNor.Models;

/// <summary>
/// Firma veritabani semasi.
/// Tablolar ve varsayilan kayitlar idempotent (IF OBJECT_ID / IF NOT EXISTS).
/// </summary>
public static class CompanyDatabase
{
    /// <summary>
    /// NameFor builds every company database name from this value. Changing it makes NameFor return
    /// names that differ from those of databases already created with the old value.
    /// </summary>
    public const string Prefix = "SellaNor_";

    /// <summary>
    /// For example, code "001" gives "SellaNor_001". A null code yields just the prefix, because C#
    /// string concatenation treats null as empty. Nothing here checks the code.
    /// </summary>
    public static string NameFor(string companyCode) => Prefix + companyCode;

    /// <summary>Firmayi olustur: veritabani yoksa olusturur, semaya gore tablolari ekler/gunceller.</summary>
    public static void Provision(Company company)
    {
        // The database must exist before EnsureSchema can open a connection to it, so this call
        // has to stay first. The name comes from company.DatabaseName, not from NameFor, so
        // whatever that property holds is what gets created and upgraded.
        Schema.EnsureDatabase(company.DatabaseName);
        EnsureSchema(company.DatabaseName);
    }

    /// <summary>Mevcut dbyi semaya uydurur: eksik tablo/kolonlari ekler, varsayilanlari basar (idempotent).</summary>
    public static void EnsureSchema(string databaseName)
    {
        // One connection serves all four steps below. The using declaration disposes it when
        // EnsureSchema returns, including when one of the steps throws.
        using var connection = Database.OpenConnection(databaseName);
        // Tables come first because EnsureColumns and SeedDefaults refer to Products, Orders,
        // Customers, CustomerAddresses and other tables, which exist on a new database only after
        // CreateTables has run.
        CreateTables(connection);
        EnsureColumns(connection);
        // Runs after both schema steps, so it sees every table and column created above.
        // SeedDefaults runs after it.
        Schema.EnsureDeleteAuditOnAllTables(connection);
        SeedDefaults(connection);
    }

    /// <summary>Varsayilan cari (PA/Müşterilerimiz) ve varsayilan adresi yoksa ekler.</summary>
    private static void SeedDefaults(SqlConnection connection)
    {
        // The test and both inserts run as one batch, so SCOPE_IDENTITY() returns the Id just
        // generated for the PA customer and the address row is tied to that customer. The guard
        // checks only for the customer: if PA already exists, no address is added even when PA has
        // none.
        Schema.Exec(connection, @"
IF NOT EXISTS (SELECT 1 FROM dbo.Customers WHERE Code = N'PA')
BEGIN
    INSERT INTO dbo.Customers (Code, Name) VALUES (N'PA', N'Müşterilerimiz');
    DECLARE @cid INT = SCOPE_IDENTITY();
    INSERT INTO dbo.CustomerAddresses (CustomerId, Title, IsDefault) VALUES (@cid, N'Varsayılan Adres', 1);
END");
    }

    /// <summary>
    /// Runs after CreateTables, so every table named here exists. NOT NULL columns carry a DEFAULT
    /// because SQL Server needs one to add a NOT NULL column to a table that already holds rows,
    /// and the default fills those rows.
    /// </summary>
    private static void EnsureColumns(SqlConnection connection)
    {
        // Each call names the table, the column and the full column definition as SQL text. The
        // first five Products columns are nullable, so they need no default.
        Schema.EnsureColumn(connection, "Products", "Description", "NVARCHAR(500) NULL");
        Schema.EnsureColumn(connection, "Products", "MainUnitId", "INT NULL");
        Schema.EnsureColumn(connection, "Products", "SalesTaxGroupId", "INT NULL");
        Schema.EnsureColumn(connection, "Products", "PurchaseTaxGroupId", "INT NULL");
        Schema.EnsureColumn(connection, "Products", "ReturnTaxGroupId", "INT NULL");
        // The default constraint gets an explicit name, DF_Products_TrackingType, which is known
        // in advance. An unnamed DEFAULT would receive a name generated by SQL Server. Existing
        // products get TrackingType 0.
        Schema.EnsureColumn(connection, "Products", "TrackingType", "INT NOT NULL CONSTRAINT DF_Products_TrackingType DEFAULT(0)");
        // Existing products get IsActive 1 when the column is added, so adding it turns no product
        // off.
        Schema.EnsureColumn(connection, "Products", "IsActive", "BIT NOT NULL CONSTRAINT DF_Products_IsActive DEFAULT(1)");
        // Existing customers get CustomerType 0 through the named default.
        Schema.EnsureColumn(connection, "Customers", "CustomerType", "INT NOT NULL CONSTRAINT DF_Customers_CustomerType DEFAULT(0)");
        Schema.EnsureColumn(connection, "Customers", "PriceListId", "INT NULL");
        // BranchId is nullable. CodeSeries.EntityType stays UNIQUE on its own, so there is still
        // only one series row per entity type, whatever its branch.
        Schema.EnsureColumn(connection, "CodeSeries", "BranchId", "INT NULL");
        // Both link columns are nullable, so stock movements written before they existed keep
        // NULL.
        Schema.EnsureColumn(connection, "StockMovements", "DocumentId", "INT NULL");
        Schema.EnsureColumn(connection, "StockMovements", "DocumentLineId", "INT NULL");
        /* Kasa (CashRegister) + POS: kapsam + kiosk bagi.*/
        foreach (var t in new[] { "CashRegisters", "CreditCardPos", "MealVoucherAccounts" })
        {
            // The constraint name is built from the table name, giving for example
            // DF_CashRegisters_Scope. Constraint names must be unique within a schema, so each of
            // the three tables needs its own name.
            Schema.EnsureColumn(connection, t, "Scope", "INT NOT NULL CONSTRAINT DF_" + t + "_Scope DEFAULT(0)");
            // KioskId is nullable, so rows written before the column existed have no kiosk.
            Schema.EnsureColumn(connection, t, "KioskId", "INT NULL");
        }
        /* Fis/istasyon yazicisi: reyon rolu + siparis alerji notu.*/
        Schema.EnsureColumn(connection, "Reyons", "StationType", "INT NOT NULL CONSTRAINT DF_Reyons_StationType DEFAULT(0)");
        Schema.EnsureColumn(connection, "Orders", "AllergyNote", "NVARCHAR(300) NULL");
        /* Urun 'acili mi' imi.*/
        Schema.EnsureColumn(connection, "Products", "IsSpicy", "BIT NOT NULL CONSTRAINT DF_Products_IsSpicy DEFAULT(0)");
        // Priority and IsVip are NOT NULL bit flags with a default of 0, so existing orders come
        // out neither priority nor VIP.
        Schema.EnsureColumn(connection, "Orders", "Priority", "BIT NOT NULL CONSTRAINT DF_Orders_Priority DEFAULT(0)");
        Schema.EnsureColumn(connection, "Orders", "IsVip", "BIT NOT NULL CONSTRAINT DF_Orders_IsVip DEFAULT(0)");
        /* Siparis satiri iptali — sebep + kim + zaman + stok geri yazimi bayragi.*/
        Schema.EnsureColumn(connection, "OrderLines", "CancelReason", "NVARCHAR(300) NULL");
        // CancelledBy, CancelledAt and ReturnedToStock are all nullable, so a line that was never
        // cancelled keeps NULL in each. As a nullable BIT, ReturnedToStock has three states: NULL,
        // 0 and 1.
        Schema.EnsureColumn(connection, "OrderLines", "CancelledBy", "INT NULL");
        Schema.EnsureColumn(connection, "OrderLines", "CancelledAt", "DATETIME2 NULL");
        Schema.EnsureColumn(connection, "OrderLines", "ReturnedToStock", "BIT NULL");
        /* Kiosk NO — terminal numarasi.*/
        Schema.EnsureColumn(connection, "Kiosks", "No", "INT NOT NULL CONSTRAINT DF_Kiosks_No DEFAULT(1)");
        /* Kioskun fis yazicisi.*/
        Schema.EnsureColumn(connection, "Kiosks", "ReceiptPrinterName", "NVARCHAR(200) NULL");
        /* Kayitlarin hangi kiosk numarasinda olustugu.*/
        foreach (var t in new[] { "Orders", "ClFiches", "CashMovements", "PosMovements", "ZReports" })
        {
            // The constraint name is built per table, for example DF_ZReports_KioskNo. DEFAULT(1)
            // counts every record written before this column existed as kiosk 1, the same default
            // that Kiosks.No gets above.
            Schema.EnsureColumn(connection, t, "KioskNo", "INT NOT NULL CONSTRAINT DF_" + t + "_KioskNo DEFAULT(1)");
        }
        /* Fisin ait oldugu vardiya.*/
        Schema.EnsureColumn(connection, "ClFiches", "ShiftId", "INT NULL");
        /* Fis numara kolonlarina veritabani seviyesinde sube basina benzersizlik.
           Cakisan eski veri varsa indeks atlanir (veri kaybi yok). */
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Documents', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='UX_Documents_Fis')
   AND NOT EXISTS (SELECT FisNo FROM dbo.Documents GROUP BY BranchId, DocType, FisNo HAVING COUNT(*) > 1)
   CREATE UNIQUE INDEX UX_Documents_Fis ON dbo.Documents (BranchId, DocType, FisNo);");
    }

    /// <summary>
    /// Each block runs CREATE TABLE only when OBJECT_ID(N'dbo.X', N'U') is NULL, that is, when no
    /// user table of that name exists. A CREATE block never changes an existing table, so old
    /// databases get new columns through EnsureColumn calls and the ALTER statements between the
    /// blocks. A table that a FOREIGN KEY points to is created before the table that holds the key,
    /// and new blocks must keep that order.
    /// </summary>
    private static void CreateTables(SqlConnection connection)
    {
        // The seven trailing columns, CreatedBy to DeletedAt, repeat in nearly every table below.
        // CreatedAt defaults to SYSUTCDATETIME(). IsDeleted, DeletedBy and DeletedAt hold a
        // soft-delete state, and the open-order cleanup near the end of this method filters on
        // IsDeleted=0. Code is UNIQUE, so no two products share a code, soft-deleted ones
        // included.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Products', N'U') IS NULL
CREATE TABLE dbo.Products (
    Id                 INT IDENTITY(1,1) PRIMARY KEY,
    Code               NVARCHAR(50)  NOT NULL UNIQUE,
    Name               NVARCHAR(200) NOT NULL,
    Description        NVARCHAR(500) NULL,
    MainUnitId         INT           NULL,
    SalesTaxGroupId    INT           NULL,
    PurchaseTaxGroupId INT           NULL,
    ReturnTaxGroupId   INT           NULL,
    TrackingType       INT           NOT NULL DEFAULT(0),
    IsActive           BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Image is a nullable VARBINARY(MAX), so a category can exist without a picture.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ProductCategories', N'U') IS NULL
CREATE TABLE dbo.ProductCategories (
    Id       INT IDENTITY(1,1) PRIMARY KEY,
    Code     NVARCHAR(50)  NOT NULL UNIQUE,
    Name     NVARCHAR(150) NOT NULL,
    Image    VARBINARY(MAX) NULL,
    IsActive BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Both foreign keys require an existing product and an existing category for each link.
        // Nothing makes the (ProductId, CategoryId) pair unique, so the same pair can be linked
        // twice.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ProductCategoryLinks', N'U') IS NULL
CREATE TABLE dbo.ProductCategoryLinks (
    Id         INT IDENTITY(1,1) PRIMARY KEY,
    ProductId  INT NOT NULL,
    CategoryId INT NOT NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_PCL_Product  FOREIGN KEY (ProductId)  REFERENCES dbo.Products(Id),
    CONSTRAINT FK_PCL_Category FOREIGN KEY (CategoryId) REFERENCES dbo.ProductCategories(Id)
);");
        // Image is NOT NULL here, unlike in ProductCategories. IsMain is a plain bit, so the
        // schema does not limit a product to one main image.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ProductImages', N'U') IS NULL
CREATE TABLE dbo.ProductImages (
    Id        INT IDENTITY(1,1) PRIMARY KEY,
    ProductId INT            NOT NULL,
    Image     VARBINARY(MAX) NOT NULL,
    IsMain    BIT            NOT NULL DEFAULT(0),
    SortOrder INT            NOT NULL DEFAULT(0),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_ProductImages_Product FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id)
);");
        // A product can have several description rows, each up to 300 characters and ordered by
        // SortOrder.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ProductDescriptions', N'U') IS NULL
CREATE TABLE dbo.ProductDescriptions (
    Id          INT IDENTITY(1,1) PRIMARY KEY,
    ProductId   INT           NOT NULL,
    Description NVARCHAR(300) NOT NULL,
    SortOrder   INT           NOT NULL DEFAULT(0),
    IsActive    BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_ProductDescriptions_Product FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id)
);");
        // ConversionFactor1 and ConversionFactor2 default to 1 and keep four decimals. Width,
        // Length, Height and Weight are optional and keep three. UnitId has no foreign key.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ProductUnits', N'U') IS NULL
CREATE TABLE dbo.ProductUnits (
    Id                INT IDENTITY(1,1) PRIMARY KEY,
    ProductId         INT           NOT NULL,
    UnitId            INT           NOT NULL,
    IsMainUnit        BIT           NOT NULL DEFAULT(0),
    ConversionFactor1 DECIMAL(18,4) NOT NULL DEFAULT(1),
    ConversionFactor2 DECIMAL(18,4) NOT NULL DEFAULT(1),
    Width             DECIMAL(18,3) NULL,
    Length            DECIMAL(18,3) NULL,
    Height            DECIMAL(18,3) NULL,
    Weight            DECIMAL(18,3) NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_ProductUnits_Product FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id)
);");
        // UQ_PBS allows one settings row per product and branch: a second row for product 5 in
        // branch 2 is rejected on insert.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ProductBranchSettings', N'U') IS NULL
CREATE TABLE dbo.ProductBranchSettings (
    Id                 INT IDENTITY(1,1) PRIMARY KEY,
    ProductId          INT NOT NULL,
    BranchId           INT NOT NULL,
    ConsumeWarehouseId INT NULL,
    IsSalesStopped     BIT NOT NULL DEFAULT(0),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_PBS_Product FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id),
    CONSTRAINT UQ_PBS UNIQUE (ProductId, BranchId)
);");
        // Both foreign keys point at Products. A menu product and each component it consumes are
        // rows of the same table, and Quantity defaults to 1.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ProductRecipes', N'U') IS NULL
CREATE TABLE dbo.ProductRecipes (
    Id                 INT IDENTITY(1,1) PRIMARY KEY,
    MenuProductId      INT           NOT NULL,
    ComponentProductId INT           NOT NULL,
    Quantity           DECIMAL(18,4) NOT NULL DEFAULT(1),
    UnitId             INT           NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_Recipes_Menu      FOREIGN KEY (MenuProductId)      REFERENCES dbo.Products(Id),
    CONSTRAINT FK_Recipes_Component FOREIGN KEY (ComponentProductId) REFERENCES dbo.Products(Id)
);");
        // Barcode has no UNIQUE constraint. UnitId is NOT NULL, so each barcode row names a
        // specific unit of its product.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ProductBarcodes', N'U') IS NULL
CREATE TABLE dbo.ProductBarcodes (
    Id        INT IDENTITY(1,1) PRIMARY KEY,
    ProductId INT          NOT NULL,
    UnitId    INT          NOT NULL,
    Barcode   NVARCHAR(50) NOT NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_ProductBarcodes_Product FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id)
);");
        // Warehouse Code is unique across the whole company database, not per branch.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Warehouses', N'U') IS NULL
CREATE TABLE dbo.Warehouses (
    Id       INT IDENTITY(1,1) PRIMARY KEY,
    Code     NVARCHAR(50)  NOT NULL UNIQUE,
    Name     NVARCHAR(150) NOT NULL,
    BranchId INT           NOT NULL,
    IsActive BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Must be created before Customers, whose FK_Customers_Group points at it.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CustomerGroups', N'U') IS NULL
CREATE TABLE dbo.CustomerGroups (
    Id       INT IDENTITY(1,1) PRIMARY KEY,
    Code     NVARCHAR(50)  NOT NULL UNIQUE,
    Name     NVARCHAR(150) NOT NULL,
    IsActive BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Created after CustomerGroups because of FK_Customers_Group, and before CustomerAddresses
        // and Reservations, whose foreign keys point here. CustomerType and PriceListId are added
        // later, in EnsureColumns.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Customers', N'U') IS NULL
CREATE TABLE dbo.Customers (
    Id              INT IDENTITY(1,1) PRIMARY KEY,
    Code            NVARCHAR(50)  NOT NULL UNIQUE,
    Name            NVARCHAR(200) NOT NULL,
    CustomerGroupId INT           NULL,
    Address         NVARCHAR(300) NULL,
    CountryId       INT           NULL,
    CityId          INT           NULL,
    DistrictId      INT           NULL,
    TaxOffice       NVARCHAR(100) NULL,
    TaxNumber       NVARCHAR(20)  NULL,
    Phone           NVARCHAR(30)  NULL,
    EInvoiceType    INT           NOT NULL DEFAULT(0),
    IsActive        BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_Customers_Group FOREIGN KEY (CustomerGroupId) REFERENCES dbo.CustomerGroups(Id)
);");
        // SeedDefaults inserts into this table with only CustomerId, Title and IsDefault, so every
        // other column here must stay nullable or keep a default.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CustomerAddresses', N'U') IS NULL
CREATE TABLE dbo.CustomerAddresses (
    Id         INT IDENTITY(1,1) PRIMARY KEY,
    CustomerId INT           NOT NULL,
    Title      NVARCHAR(100) NULL,
    Address    NVARCHAR(300) NULL,
    CountryId  INT           NULL,
    CityId     INT           NULL,
    DistrictId INT           NULL,
    Phone      NVARCHAR(30)  NULL,
    IsDefault  BIT           NOT NULL DEFAULT(0),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_CustomerAddresses_Customer FOREIGN KEY (CustomerId) REFERENCES dbo.Customers(Id)
);");
        // Written in a compact layout but carrying the same audit columns as the other tables.
        // Banks must come before BankAccounts and CreditCardPos, which reference it.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Banks', N'U') IS NULL
CREATE TABLE dbo.Banks (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // FK_BankAccounts_Bank needs Banks first. CurrencyId is required and has no default, so
        // every insert must supply it.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.BankAccounts', N'U') IS NULL
CREATE TABLE dbo.BankAccounts (
    Id INT IDENTITY(1,1) PRIMARY KEY, BankId INT NOT NULL, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    CurrencyId INT NOT NULL, IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_BankAccounts_Bank FOREIGN KEY (BankId) REFERENCES dbo.Banks(Id)
);");
        // Also references Banks. The loop in EnsureColumns adds the Scope and KioskId columns to
        // this table.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CreditCardPos', N'U') IS NULL
CREATE TABLE dbo.CreditCardPos (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, BankId INT NOT NULL, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    CurrencyId INT NOT NULL, IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_Pos_Bank FOREIGN KEY (BankId) REFERENCES dbo.Banks(Id)
);");
        // Has no foreign keys. Scope and KioskId come from the loop in EnsureColumns, as they do
        // for CreditCardPos.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CashRegisters', N'U') IS NULL
CREATE TABLE dbo.CashRegisters (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    CurrencyId INT NOT NULL, IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Must be created before MealVoucherAccounts, whose FK_MVA_Voucher points here.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.MealVouchers', N'U') IS NULL
CREATE TABLE dbo.MealVouchers (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Each account row names a branch, a voucher type and a currency, all required.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.MealVoucherAccounts', N'U') IS NULL
CREATE TABLE dbo.MealVoucherAccounts (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, MealVoucherId INT NOT NULL, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    CurrencyId INT NOT NULL, IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_MVA_Voucher FOREIGN KEY (MealVoucherId) REFERENCES dbo.MealVouchers(Id)
);");
        // The terminal number column No, with a default of 1, and ReceiptPrinterName are added
        // later, in EnsureColumns.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Kiosks', N'U') IS NULL
CREATE TABLE dbo.Kiosks (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Zones must exist before Reyons, Tables and Reservations, whose foreign keys reference
        // it.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Zones', N'U') IS NULL
CREATE TABLE dbo.Zones (
    Id       INT IDENTITY(1,1) PRIMARY KEY,
    Code     NVARCHAR(50)  NOT NULL UNIQUE,
    Name     NVARCHAR(150) NOT NULL,
    BranchId INT           NOT NULL,
    ReceiptPrinterName NVARCHAR(200) NULL,
    IsActive BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // COL_LENGTH returns NULL when the column does not exist. The ALTER therefore runs only on
        // a Zones table that was created before ReceiptPrinterName was part of the CREATE block
        // above.
        Schema.Exec(connection, "IF COL_LENGTH('dbo.Zones','ReceiptPrinterName') IS NULL ALTER TABLE dbo.Zones ADD ReceiptPrinterName NVARCHAR(200) NULL;");
        // FK_Reyons_Zone ties each station to a zone. StationType is added later, in
        // EnsureColumns.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Reyons', N'U') IS NULL
CREATE TABLE dbo.Reyons (
    Id          INT IDENTITY(1,1) PRIMARY KEY,
    Code        NVARCHAR(50)  NOT NULL UNIQUE,
    Name        NVARCHAR(150) NOT NULL,
    ZoneId      INT           NOT NULL,
    PrinterName NVARCHAR(200) NULL,
    IsActive    BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_Reyons_Zone FOREIGN KEY (ZoneId) REFERENCES dbo.Zones(Id)
);");
        // BranchId defaults to 0 and is overwritten from the zone a few statements below. Seats
        // defaults to 4, and Width and Height to 80. UQ_Tables_BranchCode lets the same Code
        // appear in different branches but not twice within one branch.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Tables', N'U') IS NULL
CREATE TABLE dbo.Tables (
    Id       INT IDENTITY(1,1) PRIMARY KEY,
    ZoneId   INT           NOT NULL,
    BranchId INT           NOT NULL DEFAULT(0),
    Code     NVARCHAR(50)  NOT NULL,
    Name     NVARCHAR(150) NULL,
    Shape    INT           NOT NULL DEFAULT(0),
    Seats    INT           NOT NULL DEFAULT(4),
    X        FLOAT         NOT NULL DEFAULT(0),
    Y        FLOAT         NOT NULL DEFAULT(0),
    Width    FLOAT         NOT NULL DEFAULT(80),
    Height   FLOAT         NOT NULL DEFAULT(80),
    IsActive BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_Tables_Zone FOREIGN KEY (ZoneId) REFERENCES dbo.Zones(Id),
    CONSTRAINT UQ_Tables_BranchCode UNIQUE (BranchId, Code)
);");
        /* Eski semalarda eksik BranchId/Seats kolonlarini ekler, bos BranchId'yi masanin
           bolgesinden doldurur ve yalniz Code uzerindeki tekil kisiti (BranchId, Code)
           tekil kisitiyla degistirir. */
        Schema.Exec(connection, @"IF COL_LENGTH('dbo.Tables','BranchId') IS NULL ALTER TABLE dbo.Tables ADD BranchId INT NOT NULL DEFAULT(0);");
        // As with BranchId, the default fills rows that already exist, so each table in an old
        // database gets 4 seats.
        Schema.Exec(connection, @"IF COL_LENGTH('dbo.Tables','Seats') IS NULL ALTER TABLE dbo.Tables ADD Seats INT NOT NULL DEFAULT(4);");
        // Runs on every call but touches only rows still at 0, so a rerun changes nothing once
        // they are filled. For example, a table in zone 3, where zone 3 has BranchId 2, goes from
        // 0 to 2. This must run before the constraint below is added: while every BranchId is
        // still 0, two branches that both use code 'A1' would collide on (BranchId, Code). A table
        // whose zone row is missing stays at 0.
        Schema.Exec(connection, @"UPDATE t SET t.BranchId = z.BranchId FROM dbo.Tables t JOIN dbo.Zones z ON z.Id = t.ZoneId WHERE t.BranchId = 0;");
        // Searches the catalog for a UNIQUE constraint on dbo.Tables whose index has exactly one
        // column, Code. The subquery counts the index columns, so a composite key that includes
        // Code does not match. The constraint name is known only at run time, so the DROP is built
        // as a string and run through EXEC. The composite constraint is added only when none named
        // UQ_Tables_BranchCode exists, and a freshly created table already has it from its CREATE
        // block.
        Schema.Exec(connection, @"
DECLARE @uq sysname;
SELECT @uq = kc.name FROM sys.key_constraints kc
  JOIN sys.index_columns ic ON ic.object_id = kc.parent_object_id AND ic.index_id = kc.unique_index_id
  JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
 WHERE kc.parent_object_id = OBJECT_ID('dbo.Tables') AND kc.type = 'UQ' AND c.name = 'Code'
   AND (SELECT COUNT(*) FROM sys.index_columns ic2 WHERE ic2.object_id = kc.parent_object_id AND ic2.index_id = kc.unique_index_id) = 1;
IF @uq IS NOT NULL EXEC('ALTER TABLE dbo.Tables DROP CONSTRAINT ' + @uq);
IF NOT EXISTS (SELECT 1 FROM sys.key_constraints WHERE name = 'UQ_Tables_BranchCode' AND parent_object_id = OBJECT_ID('dbo.Tables'))
  ALTER TABLE dbo.Tables ADD CONSTRAINT UQ_Tables_BranchCode UNIQUE (BranchId, Code);");
        // Must be created before Reservations, whose FK_Res_Tag references it.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ReservationTags', N'U') IS NULL
CREATE TABLE dbo.ReservationTags (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    Color NVARCHAR(20) NULL, IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // ZoneId, CustomerId and TagId are checked against Zones, Customers and ReservationTags,
        // all created above. TagId is nullable, so a reservation can have no tag. BranchId has no
        // foreign key.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Reservations', N'U') IS NULL
CREATE TABLE dbo.Reservations (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL UNIQUE,
    BranchId INT NOT NULL, ZoneId INT NOT NULL, CustomerId INT NOT NULL, TagId INT NULL,
    Note NVARCHAR(500) NULL, StartTime DATETIME2 NOT NULL, EndTime DATETIME2 NOT NULL,
    PartySize INT NOT NULL DEFAULT(0), Status INT NOT NULL DEFAULT(0),
    IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_Res_Zone FOREIGN KEY (ZoneId) REFERENCES dbo.Zones(Id),
    CONSTRAINT FK_Res_Customer FOREIGN KEY (CustomerId) REFERENCES dbo.Customers(Id),
    CONSTRAINT FK_Res_Tag FOREIGN KEY (TagId) REFERENCES dbo.ReservationTags(Id)
);");
        // UQ_ResTbl stops the same table from being attached to one reservation twice, while one
        // table can still appear in many reservations.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ReservationTables', N'U') IS NULL
CREATE TABLE dbo.ReservationTables (
    Id INT IDENTITY(1,1) PRIMARY KEY, ReservationId INT NOT NULL, TableId INT NOT NULL,
    CONSTRAINT FK_ResTbl_Res FOREIGN KEY (ReservationId) REFERENCES dbo.Reservations(Id),
    CONSTRAINT FK_ResTbl_Table FOREIGN KEY (TableId) REFERENCES dbo.Tables(Id),
    CONSTRAINT UQ_ResTbl UNIQUE (ReservationId, TableId)
);");
        // Each tag is tested separately by Code, so a database missing only some of the four tags
        // gets just the missing ones. Only Code is compared, so a tag whose Name or Color was
        // edited keeps the edited values.
        Schema.Exec(connection, @"
IF NOT EXISTS (SELECT 1 FROM dbo.ReservationTags WHERE Code='DOGUMGUNU') INSERT INTO dbo.ReservationTags (Code,Name,Color) VALUES (N'DOGUMGUNU',N'Doğum Günü',N'#E91E63');
IF NOT EXISTS (SELECT 1 FROM dbo.ReservationTags WHERE Code='ISYEMEGI') INSERT INTO dbo.ReservationTags (Code,Name,Color) VALUES (N'ISYEMEGI',N'İş Yemeği',N'#3F51B5');
IF NOT EXISTS (SELECT 1 FROM dbo.ReservationTags WHERE Code='VIP') INSERT INTO dbo.ReservationTags (Code,Name,Color) VALUES (N'VIP',N'VIP',N'#FF9800');
IF NOT EXISTS (SELECT 1 FROM dbo.ReservationTags WHERE Code='YILDONUMU') INSERT INTO dbo.ReservationTags (Code,Name,Color) VALUES (N'YILDONUMU',N'Yıl Dönümü',N'#9C27B0');");
        // OpenedAt is NOT NULL with no default, so every insert must supply it. ClosedAt stays
        // NULL until the order is closed, as the cleanup near the end of this method shows.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Orders', N'U') IS NULL
CREATE TABLE dbo.Orders (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL UNIQUE,
    BranchId INT NOT NULL, ZoneId INT NOT NULL, CustomerId INT NOT NULL,
    Status INT NOT NULL DEFAULT(0), Note NVARCHAR(500) NULL,
    OrderType INT NOT NULL DEFAULT(0), CoverCount INT NOT NULL DEFAULT(0),
    DiscountAmount DECIMAL(18,2) NOT NULL DEFAULT(0), ReservationId INT NULL,
    OpenedAt DATETIME2 NOT NULL, ClosedAt DATETIME2 NULL, 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // The only foreign key is FK_OrdTbl_Order; TableId has none. UQ_OrdTbl keeps each table at
        // most once per order.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.OrderTables', N'U') IS NULL
CREATE TABLE dbo.OrderTables (
    Id INT IDENTITY(1,1) PRIMARY KEY, OrderId INT NOT NULL, TableId INT NOT NULL,
    CONSTRAINT FK_OrdTbl_Order FOREIGN KEY (OrderId) REFERENCES dbo.Orders(Id),
    CONSTRAINT UQ_OrdTbl UNIQUE (OrderId, TableId)
);");
        // ParentLineId, IsTreat, LineStatus and SettledClFicheId are the columns the open-order
        // cleanup tests. RefundedQty is not in this CREATE block; it is added a few lines below.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.OrderLines', N'U') IS NULL
CREATE TABLE dbo.OrderLines (
    Id INT IDENTITY(1,1) PRIMARY KEY, OrderId INT NOT NULL, ProductId INT NOT NULL,
    ReyonId INT NULL, SeatNo INT NOT NULL DEFAULT(0), ParentLineId INT NULL,
    Qty DECIMAL(18,3) NOT NULL DEFAULT(1), UnitPrice DECIMAL(18,2) NOT NULL DEFAULT(0),
    TaxRate DECIMAL(5,2) NOT NULL DEFAULT(0), LineStatus INT NOT NULL DEFAULT(0), KitchenNote NVARCHAR(500) NULL,
    PrintCount INT NOT NULL DEFAULT(0), LastPrintedAt DATETIME2 NULL,
    IsTreat BIT NOT NULL DEFAULT(0), DiscountAmount DECIMAL(18,2) NOT NULL DEFAULT(0), SettledClFicheId INT NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_OrdLine_Order FOREIGN KEY (OrderId) REFERENCES dbo.Orders(Id)
);");
        // These columns already appear in the CREATE blocks above, so these calls matter for
        // Orders and OrderLines tables created before the columns were added to those blocks.
        // Unlike the calls in EnsureColumns, the defaults here are unnamed, so SQL Server
        // generates their constraint names.
        Schema.EnsureColumn(connection, "Orders", "OrderType", "INT NOT NULL DEFAULT(0)");
        Schema.EnsureColumn(connection, "Orders", "CoverCount", "INT NOT NULL DEFAULT(0)");
        Schema.EnsureColumn(connection, "Orders", "DiscountAmount", "DECIMAL(18,2) NOT NULL DEFAULT(0)");
        Schema.EnsureColumn(connection, "Orders", "ReservationId", "INT NULL");
        Schema.EnsureColumn(connection, "OrderLines", "SeatNo", "INT NOT NULL DEFAULT(0)");
        Schema.EnsureColumn(connection, "OrderLines", "ParentLineId", "INT NULL");
        Schema.EnsureColumn(connection, "OrderLines", "PrintCount", "INT NOT NULL DEFAULT(0)");
        Schema.EnsureColumn(connection, "OrderLines", "LastPrintedAt", "DATETIME2 NULL");
        Schema.EnsureColumn(connection, "OrderLines", "IsTreat", "BIT NOT NULL DEFAULT(0)");
        Schema.EnsureColumn(connection, "OrderLines", "DiscountAmount", "DECIMAL(18,2) NOT NULL DEFAULT(0)");
        Schema.EnsureColumn(connection, "OrderLines", "SettledClFicheId", "INT NULL");
        // No CREATE block declares RefundedQty, so new databases also get it only through this
        // call.
        Schema.EnsureColumn(connection, "OrderLines", "RefundedQty", "DECIMAL(18,3) NOT NULL DEFAULT(0)");
        // Couriers are referenced by Orders.CourierId, added below without a foreign key.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Couriers', N'U') IS NULL
CREATE TABLE dbo.Couriers (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    Phone NVARCHAR(30) NULL, IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Projects', N'U') IS NULL
CREATE TABLE dbo.Projects (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // IsSalary defaults to 0, so a new expense type is not a salary type unless it is set.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ExpenseTypes', N'U') IS NULL
CREATE TABLE dbo.ExpenseTypes (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL UNIQUE, Name NVARCHAR(150) NOT NULL,
    IsSalary BIT NOT NULL DEFAULT(0), IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // HireDate is an optional DATE, and Salary defaults to 0 with two decimals.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Personnel', N'U') IS NULL
CREATE TABLE dbo.Personnel (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL UNIQUE, FullName NVARCHAR(150) NOT NULL,
    Title NVARCHAR(100) NULL, Department NVARCHAR(100) NULL, NationalId NVARCHAR(20) NULL, Phone NVARCHAR(30) NULL,
    BranchId INT NULL, HireDate DATE NULL, Salary DECIMAL(18,2) NOT NULL DEFAULT(0),
    IsActive BIT NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // FK_PersLeave_Pers needs Personnel from the block above. StartDate and EndDate are
        // required, and Days is a separate column defaulting to 0.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.PersonnelLeaves', N'U') IS NULL
CREATE TABLE dbo.PersonnelLeaves (
    Id INT IDENTITY(1,1) PRIMARY KEY, PersonnelId INT NOT NULL, LeaveType INT NOT NULL DEFAULT(0),
    StartDate DATE NOT NULL, EndDate DATE NOT NULL, Days INT NOT NULL DEFAULT(0), Note NVARCHAR(300) NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_PersLeave_Pers FOREIGN KEY (PersonnelId) REFERENCES dbo.Personnel(Id)
);");
        // Debt and Credit are separate columns, both defaulting to 0. DocRefType and DocRefId
        // point at a source record without a foreign key, so they can reference any table.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CariHareketler', N'U') IS NULL
CREATE TABLE dbo.CariHareketler (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, CustomerId INT NOT NULL, TxnDate DATETIME2 NOT NULL,
    DocType INT NOT NULL DEFAULT(0), DocRefType NVARCHAR(30) NULL, DocRefId INT NULL, DocNo NVARCHAR(60) NULL,
    Description NVARCHAR(300) NULL, CurrencyId INT NOT NULL, Debt DECIMAL(18,2) NOT NULL DEFAULT(0), Credit DECIMAL(18,2) NOT NULL DEFAULT(0),
    ProjectId INT NULL, 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // The index name is checked in sys.indexes for the whole database, not for this table.
        // Keying on (CustomerId, TxnDate) keeps each customer's movements together in date order.
        Schema.Exec(connection, @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_CariHareketler_Cust') CREATE INDEX IX_CariHareketler_Cust ON dbo.CariHareketler (CustomerId, TxnDate);");
        // CounterBankAccountId and CustomerId are optional. MoveDate defaults to SYSUTCDATETIME()
        // but can be set explicitly.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.BankMovements', N'U') IS NULL
CREATE TABLE dbo.BankMovements (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, BankAccountId INT NOT NULL, CurrencyId INT NOT NULL,
    Type INT NOT NULL DEFAULT(0), Amount DECIMAL(18,2) NOT NULL DEFAULT(0), CustomerId INT NULL,
    CounterBankAccountId INT NULL, Note NVARCHAR(300) NULL, MoveDate DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Same layout as BankMovements, with PosId and CounterPosId in place of the bank account
        // columns.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.PosMovements', N'U') IS NULL
CREATE TABLE dbo.PosMovements (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, PosId INT NOT NULL, CurrencyId INT NOT NULL,
    Type INT NOT NULL DEFAULT(0), Amount DECIMAL(18,2) NOT NULL DEFAULT(0), CustomerId INT NULL,
    CounterPosId INT NULL, Note NVARCHAR(300) NULL, MoveDate DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // IssueDate and DueDate are DATE NOT NULL with no default, so every insert must supply
        // both. CariHareketId is a nullable pointer without a foreign key.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CheckNotes', N'U') IS NULL
CREATE TABLE dbo.CheckNotes (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, Kind INT NOT NULL DEFAULT(0), Direction INT NOT NULL DEFAULT(0),
    CustomerId INT NOT NULL, Serial NVARCHAR(60) NULL, BankName NVARCHAR(150) NULL,
    Amount DECIMAL(18,2) NOT NULL DEFAULT(0), CurrencyId INT NOT NULL,
    IssueDate DATE NOT NULL, DueDate DATE NOT NULL, Status INT NOT NULL DEFAULT(0), Note NVARCHAR(300) NULL,
    CariHareketId INT NULL, 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // FisNo is required and becomes part of UX_Documents_Fis in EnsureColumns. UsdRate and
        // EurRate keep six decimals, and the four totals keep two.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Documents', N'U') IS NULL
CREATE TABLE dbo.Documents (
    Id INT IDENTITY(1,1) PRIMARY KEY, DocType INT NOT NULL, FisNo NVARCHAR(60) NOT NULL, BelgeNo NVARCHAR(60) NULL,
    DocDate DATETIME2 NOT NULL, BelgeTarihi DATE NULL,
    BranchId INT NOT NULL, WarehouseId INT NULL, TargetBranchId INT NULL, TargetWarehouseId INT NULL,
    ProjectId INT NULL, CustomerId INT NULL, AddressId INT NULL, PersonnelId INT NULL, ExpenseTypeId INT NULL,
    CurrencyId INT NOT NULL, UsdRate DECIMAL(18,6) NULL, EurRate DECIMAL(18,6) NULL,
    Status INT NOT NULL DEFAULT(0), Note NVARCHAR(500) NULL,
    SubTotal DECIMAL(18,2) NOT NULL DEFAULT(0), DiscountTotal DECIMAL(18,2) NOT NULL DEFAULT(0),
    TaxTotal DECIMAL(18,2) NOT NULL DEFAULT(0), GrandTotal DECIMAL(18,2) NOT NULL DEFAULT(0),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Keyed on (DocType, DocDate), so documents of one type are kept together in date order.
        Schema.Exec(connection, @"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Documents_Type') CREATE INDEX IX_Documents_Type ON dbo.Documents (DocType, DocDate);");
        // LineNo is bracketed because LINENO is a reserved keyword in T-SQL. The ten discount
        // columns, Disc1 to Disc10, are DECIMAL(9,4), which holds values up to 99999.9999.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.DocumentLines', N'U') IS NULL
CREATE TABLE dbo.DocumentLines (
    Id INT IDENTITY(1,1) PRIMARY KEY, DocumentId INT NOT NULL, [LineNo] INT NOT NULL,
    ProductId INT NOT NULL, Description NVARCHAR(300) NULL, Qty DECIMAL(18,3) NOT NULL DEFAULT(0),
    UnitId INT NULL, UnitPrice DECIMAL(18,4) NOT NULL DEFAULT(0), LineCurrencyId INT NOT NULL,
    Disc1 DECIMAL(9,4) NOT NULL DEFAULT(0), Disc2 DECIMAL(9,4) NOT NULL DEFAULT(0), Disc3 DECIMAL(9,4) NOT NULL DEFAULT(0),
    Disc4 DECIMAL(9,4) NOT NULL DEFAULT(0), Disc5 DECIMAL(9,4) NOT NULL DEFAULT(0), Disc6 DECIMAL(9,4) NOT NULL DEFAULT(0),
    Disc7 DECIMAL(9,4) NOT NULL DEFAULT(0), Disc8 DECIMAL(9,4) NOT NULL DEFAULT(0), Disc9 DECIMAL(9,4) NOT NULL DEFAULT(0),
    Disc10 DECIMAL(9,4) NOT NULL DEFAULT(0),
    TaxGroupId INT NULL, TaxRate DECIMAL(5,2) NOT NULL DEFAULT(0),
    LineGross DECIMAL(18,2) NOT NULL DEFAULT(0), DiscountAmount DECIMAL(18,2) NOT NULL DEFAULT(0),
    LineNet DECIMAL(18,2) NOT NULL DEFAULT(0), LineTax DECIMAL(18,2) NOT NULL DEFAULT(0), LineTotal DECIMAL(18,2) NOT NULL DEFAULT(0),
    ReceivedQty DECIMAL(18,3) NOT NULL DEFAULT(0),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_DocLines_Doc FOREIGN KEY (DocumentId) REFERENCES dbo.Documents(Id)
);");
        // Id has no IDENTITY; it is a primary key defaulting to 1. An insert without an Id creates
        // row 1, and a second such insert fails on the key. Temperature is DECIMAL(4,2), so at
        // most 99.99, and defaults to 0.2.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.AiSettings', N'U') IS NULL
CREATE TABLE dbo.AiSettings (
    Id INT NOT NULL PRIMARY KEY DEFAULT(1), Provider INT NOT NULL DEFAULT(0),
    ApiKey NVARCHAR(300) NULL, Model NVARCHAR(120) NULL, BaseUrl NVARCHAR(300) NULL,
    Temperature DECIMAL(4,2) NOT NULL DEFAULT(0.2), VoiceOutput BIT NOT NULL DEFAULT(1), VoiceInput BIT NOT NULL DEFAULT(0),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Holds a single row keyed like AiSettings. Both version columns default to the text
        // 'Varsayilan' and allow at most 20 characters.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CompanyUiSettings', N'U') IS NULL
CREATE TABLE dbo.CompanyUiSettings (
    Id INT NOT NULL PRIMARY KEY DEFAULT(1),
    AdisyonVersion NVARCHAR(20) NOT NULL DEFAULT('Varsayilan'),
    MutfakVersion NVARCHAR(20) NOT NULL DEFAULT('Varsayilan'),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // TableId, ZoneId and OrderId are all optional. KioskNo defaults to 1, like the KioskNo
        // columns added in EnsureColumns.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ServiceRequests', N'U') IS NULL
CREATE TABLE dbo.ServiceRequests (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    BranchId INT NOT NULL, TableId INT NULL, ZoneId INT NULL, OrderId INT NULL,
    Type INT NOT NULL DEFAULT(0), Status INT NOT NULL DEFAULT(0),
    Note NVARCHAR(300) NULL, KioskNo INT NOT NULL DEFAULT(1), CompletedAt DATETIME2 NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Code has no UNIQUE constraint here. InstrumentId is required for every PayKind, and
        // ExpenseDate has no default.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Expenses', N'U') IS NULL
CREATE TABLE dbo.Expenses (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(60) NOT NULL, BranchId INT NOT NULL,
    ExpenseTypeId INT NOT NULL, PersonnelId INT NULL, ProjectId INT NULL,
    Amount DECIMAL(18,2) NOT NULL DEFAULT(0), CurrencyId INT NOT NULL,
    PayKind INT NOT NULL DEFAULT(0), InstrumentId INT NOT NULL,
    ExpenseDate DATETIME2 NOT NULL, Description NVARCHAR(400) NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Has no foreign keys. DocumentLineId and SourceLineId are nullable, so a link can cover a
        // whole document rather than one line.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.DocumentLinks', N'U') IS NULL
CREATE TABLE dbo.DocumentLinks (
    Id INT IDENTITY(1,1) PRIMARY KEY, DocumentId INT NOT NULL, DocumentLineId INT NULL,
    SourceDocumentId INT NOT NULL, SourceLineId INT NULL, Qty DECIMAL(18,3) NOT NULL DEFAULT(0),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Platform and DeliveryStatus get unnamed defaults of 0. The delivery contact columns are
        // nullable.
        Schema.EnsureColumn(connection, "Orders", "Platform", "INT NOT NULL DEFAULT(0)");
        Schema.EnsureColumn(connection, "Orders", "DeliveryStatus", "INT NOT NULL DEFAULT(0)");
        Schema.EnsureColumn(connection, "Orders", "CourierId", "INT NULL");
        Schema.EnsureColumn(connection, "Orders", "DeliveryName", "NVARCHAR(150) NULL");
        Schema.EnsureColumn(connection, "Orders", "DeliveryPhone", "NVARCHAR(30) NULL");
        Schema.EnsureColumn(connection, "Orders", "DeliveryAddress", "NVARCHAR(400) NULL");
        // UQ_DocCounter allows one counter per branch and DocType. DocType is NVARCHAR(20) here,
        // while Documents.DocType is INT. NextNumber starts at 0.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.DocumentCounters', N'U') IS NULL
CREATE TABLE dbo.DocumentCounters (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, DocType NVARCHAR(20) NOT NULL,
    NextNumber INT NOT NULL DEFAULT(0),
    CONSTRAINT UQ_DocCounter UNIQUE (BranchId, DocType)
);");
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.StFiches', N'U') IS NULL
CREATE TABLE dbo.StFiches (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL,
    BranchId INT NOT NULL, OrderId INT NULL, FicheType INT NOT NULL DEFAULT(0), FicheDate DATETIME2 NOT NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Qty and MoveDate are required with no default. DocumentId and DocumentLineId are added
        // later, in EnsureColumns.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.StockMovements', N'U') IS NULL
CREATE TABLE dbo.StockMovements (
    Id INT IDENTITY(1,1) PRIMARY KEY, StFicheId INT NULL, OrderLineId INT NULL,
    ProductId INT NOT NULL, WarehouseId INT NOT NULL, Qty DECIMAL(18,3) NOT NULL,
    MovementType INT NOT NULL DEFAULT(0), BranchId INT NOT NULL, MoveDate DATETIME2 NOT NULL,
    UnitCost DECIMAL(18,4) NULL, 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // OrderId and CustomerId are NOT NULL, so every ClFiches row names an order and a
        // customer. ShiftId and KioskNo come later, from EnsureColumns.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ClFiches', N'U') IS NULL
CREATE TABLE dbo.ClFiches (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL,
    BranchId INT NOT NULL, OrderId INT NOT NULL, CustomerId INT NOT NULL,
    Total DECIMAL(18,2) NOT NULL DEFAULT(0), Paid DECIMAL(18,2) NOT NULL DEFAULT(0), FicheDate DATETIME2 NOT NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // FK_PayLine_ClFiche needs ClFiches first. Amount and PayDate have no defaults, and
        // InstrumentId is optional.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.PaymentLines', N'U') IS NULL
CREATE TABLE dbo.PaymentLines (
    Id INT IDENTITY(1,1) PRIMARY KEY, ClFicheId INT NOT NULL, Kind INT NOT NULL,
    InstrumentId INT NULL, CurrencyId INT NOT NULL, Amount DECIMAL(18,2) NOT NULL, PayDate DATETIME2 NOT NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_PayLine_ClFiche FOREIGN KEY (ClFicheId) REFERENCES dbo.ClFiches(Id)
);");
        // UQ_DeliverySettings allows one settings row per branch and platform. IsEnabled defaults
        // to 0.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.DeliveryPlatformSettings', N'U') IS NULL
CREATE TABLE dbo.DeliveryPlatformSettings (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, Platform INT NOT NULL,
    StoreId NVARCHAR(200) NULL, ApiKey NVARCHAR(400) NULL, SecretKey NVARCHAR(400) NULL,
    IsEnabled BIT NOT NULL DEFAULT(0), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT UQ_DeliverySettings UNIQUE (BranchId, Platform)
);");
        // A new row defaults to IsTest 1 and IsEnabled 0.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.EInvoiceSettings', N'U') IS NULL
CREATE TABLE dbo.EInvoiceSettings (
    Id INT IDENTITY(1,1) PRIMARY KEY, Provider INT NOT NULL DEFAULT(0),
    Username NVARCHAR(200) NULL, Password NVARCHAR(200) NULL,
    IsTest BIT NOT NULL DEFAULT(1), IsEnabled BIT NOT NULL DEFAULT(0), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // SalesTotal, FisCount and TakenAt are required with no defaults.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ZReports', N'U') IS NULL
CREATE TABLE dbo.ZReports (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, ReportDate DATE NOT NULL,
    SalesTotal DECIMAL(18,2) NOT NULL, FisCount INT NOT NULL, TakenAt DATETIME2 NOT NULL, 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Follows the same pattern as UX_Documents_Fis: the unique index is added only if no
        // branch already has two reports for one ReportDate. Two rows for branch 1 on the same day
        // block it until one is removed. Once the index exists, a second report for that branch
        // and date fails on insert, soft-deleted rows included.
        Schema.Exec(connection, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='UX_ZReports_BranchDate')
   AND NOT EXISTS (SELECT BranchId, ReportDate FROM dbo.ZReports GROUP BY BranchId, ReportDate HAVING COUNT(*)>1)
CREATE UNIQUE INDEX UX_ZReports_BranchDate ON dbo.ZReports(BranchId, ReportDate);");
        // OpenedAt defaults to SYSUTCDATETIME(), and Status defaults to 0, the value that the
        // filtered index below covers.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Shifts', N'U') IS NULL
CREATE TABLE dbo.Shifts (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, KioskNo INT NOT NULL,
    OpenedBy INT NULL, OpenedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    ClosedBy INT NULL, ClosedAt DATETIME2 NULL,
    OpeningFloat DECIMAL(18,2) NOT NULL DEFAULT(0), ClosingCounted DECIMAL(18,2) NULL,
    Status INT NOT NULL DEFAULT(0), Note NVARCHAR(500) NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // A filtered unique index that covers only rows with Status=0. Each (BranchId, KioskNo)
        // may have at most one such row, while rows with other statuses can share the pair freely.
        // For example, branch 1 kiosk 2 with one Status 0 row and five Status 1 rows passes, but
        // two Status 0 rows block index creation. Once the index exists, inserting a second one
        // fails.
        Schema.Exec(connection, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='UX_Shifts_OpenPerKiosk')
   AND NOT EXISTS (SELECT BranchId, KioskNo FROM dbo.Shifts WHERE Status=0 GROUP BY BranchId, KioskNo HAVING COUNT(*)>1)
CREATE UNIQUE INDEX UX_Shifts_OpenPerKiosk ON dbo.Shifts(BranchId, KioskNo) WHERE Status=0;");
        // Type, Amount and MoveDate have no defaults. RefClFicheId and CounterCashRegisterId are
        // optional.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CashMovements', N'U') IS NULL
CREATE TABLE dbo.CashMovements (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, CashRegisterId INT NOT NULL, CurrencyId INT NOT NULL,
    Type INT NOT NULL, Amount DECIMAL(18,2) NOT NULL, RefClFicheId INT NULL, CounterCashRegisterId INT NULL,
    Note NVARCHAR(300) NULL, MoveDate DATETIME2 NOT NULL, 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.MealVoucherMovements', N'U') IS NULL
CREATE TABLE dbo.MealVoucherMovements (
    Id INT IDENTITY(1,1) PRIMARY KEY, BranchId INT NOT NULL, MealVoucherAccountId INT NOT NULL, CurrencyId INT NOT NULL,
    Type INT NOT NULL, Amount DECIMAL(18,2) NOT NULL, RefClFicheId INT NULL,
    Note NVARCHAR(300) NULL, MoveDate DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // InitialAmount and Balance are separate columns, both defaulting to 0. ExpiresUtc is
        // nullable, so a card can have no expiry.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.GiftCards', N'U') IS NULL
CREATE TABLE dbo.GiftCards (
    Id INT IDENTITY(1,1) PRIMARY KEY, Code NVARCHAR(50) NOT NULL UNIQUE, BranchId INT NOT NULL,
    InitialAmount DECIMAL(18,2) NOT NULL DEFAULT(0), Balance DECIMAL(18,2) NOT NULL DEFAULT(0), CurrencyId INT NOT NULL,
    Status INT NOT NULL DEFAULT(0), CustomerId INT NULL, IssuedUtc DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()), ExpiresUtc DATETIME2 NULL,
    Note NVARCHAR(300) NULL, 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // FK_GiftCardMov_Card needs GiftCards from the block above. OrderId and RefClFicheId are
        // optional.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.GiftCardMovements', N'U') IS NULL
CREATE TABLE dbo.GiftCardMovements (
    Id INT IDENTITY(1,1) PRIMARY KEY, GiftCardId INT NOT NULL, BranchId INT NOT NULL, Type INT NOT NULL,
    Amount DECIMAL(18,2) NOT NULL, OrderId INT NULL, RefClFicheId INT NULL, Note NVARCHAR(300) NULL,
    MoveDate DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_GiftCardMov_Card FOREIGN KEY (GiftCardId) REFERENCES dbo.GiftCards(Id)
);");
        // CustomerId is UNIQUE, so a customer has at most one loyalty account.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.LoyaltyAccounts', N'U') IS NULL
CREATE TABLE dbo.LoyaltyAccounts (
    Id INT IDENTITY(1,1) PRIMARY KEY, CustomerId INT NOT NULL UNIQUE, Points DECIMAL(18,2) NOT NULL DEFAULT(0), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Has no foreign key to LoyaltyAccounts; movements are keyed by CustomerId.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.LoyaltyMovements', N'U') IS NULL
CREATE TABLE dbo.LoyaltyMovements (
    Id INT IDENTITY(1,1) PRIMARY KEY, CustomerId INT NOT NULL, Type INT NOT NULL, Points DECIMAL(18,2) NOT NULL,
    Amount DECIMAL(18,2) NOT NULL DEFAULT(0), OrderId INT NULL, RefClFicheId INT NULL, Note NVARCHAR(300) NULL,
    MoveDate DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Creates the table and seeds it in one batch. If row Id 1 is missing, it is inserted with
        // IsActive 0, EarnRate 0 and RedeemRate 1. A row that already exists keeps its values.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.LoyaltySettings', N'U') IS NULL
CREATE TABLE dbo.LoyaltySettings (
    Id INT NOT NULL PRIMARY KEY DEFAULT(1), IsActive BIT NOT NULL DEFAULT(0),
    EarnRate DECIMAL(9,4) NOT NULL DEFAULT(0), RedeemRate DECIMAL(9,4) NOT NULL DEFAULT(1), 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);
IF NOT EXISTS (SELECT 1 FROM dbo.LoyaltySettings WHERE Id=1)
    INSERT INTO dbo.LoyaltySettings (Id, IsActive, EarnRate, RedeemRate) VALUES (1, 0, 0, 1);");
        // Holds per-rate amounts for a ClFiches row. Every amount column is required, and
        // FK_ClLine_ClFiche ties each row to its ClFiches parent.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ClFicheLines', N'U') IS NULL
CREATE TABLE dbo.ClFicheLines (
    Id INT IDENTITY(1,1) PRIMARY KEY, ClFicheId INT NOT NULL, TaxRate DECIMAL(5,2) NOT NULL,
    Matrah DECIMAL(18,2) NOT NULL, TaxAmount DECIMAL(18,2) NOT NULL, LineTotal DECIMAL(18,2) NOT NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_ClLine_ClFiche FOREIGN KEY (ClFicheId) REFERENCES dbo.ClFiches(Id)
);");
        // SourceZoneId, ProductId and CategoryId are all nullable, and ReyonId is required.
        // FK_Route_Reyon needs Reyons to be created first.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ReyonRoutes', N'U') IS NULL
CREATE TABLE dbo.ReyonRoutes (
    Id INT IDENTITY(1,1) PRIMARY KEY, SourceZoneId INT NULL, ProductId INT NULL, CategoryId INT NULL,
    ReyonId INT NOT NULL, 
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_Route_Reyon FOREIGN KEY (ReyonId) REFERENCES dbo.Reyons(Id)
);");
        // EntityType is UNIQUE, so there is one series row per entity type. Padding defaults to 6
        // and NextNumber to 1.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CodeSeries', N'U') IS NULL
CREATE TABLE dbo.CodeSeries (
    Id         INT IDENTITY(1,1) PRIMARY KEY,
    EntityType INT          NOT NULL UNIQUE,
    Prefix     NVARCHAR(20) NULL,
    Padding    INT          NOT NULL DEFAULT(6),
    NextNumber INT          NOT NULL DEFAULT(1),
    IsActive   BIT          NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.PriceLists', N'U') IS NULL
CREATE TABLE dbo.PriceLists (
    Id       INT IDENTITY(1,1) PRIMARY KEY,
    Code     NVARCHAR(50)  NOT NULL UNIQUE,
    Name     NVARCHAR(150) NOT NULL,
    IsActive BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // StartDateTime and EndDateTime are required with no defaults. DaysOfWeek defaults to 0,
        // AllBranches to 1, and DailyStartMin and DailyEndMin are optional.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.Campaigns', N'U') IS NULL
CREATE TABLE dbo.Campaigns (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    Code NVARCHAR(50) NOT NULL UNIQUE,
    Name NVARCHAR(150) NOT NULL,
    Description NVARCHAR(400) NULL,
    Type INT NOT NULL DEFAULT(0),
    Value DECIMAL(18,2) NOT NULL DEFAULT(0),
    TargetCategoryId INT NULL,
    TargetProductId INT NULL,
    MinAmount DECIMAL(18,2) NOT NULL DEFAULT(0),
    BuyQty DECIMAL(18,3) NOT NULL DEFAULT(0),
    PayQty DECIMAL(18,3) NOT NULL DEFAULT(0),
    StartDateTime DATETIME2 NOT NULL,
    EndDateTime DATETIME2 NOT NULL,
    DaysOfWeek INT NOT NULL DEFAULT(0),
    DailyStartMin INT NULL,
    DailyEndMin INT NULL,
    AllBranches BIT NOT NULL DEFAULT(1),
    IsActive BIT NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Has no foreign keys or uniqueness, so the same campaign and branch pair can be stored
        // twice.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CampaignBranches', N'U') IS NULL
CREATE TABLE dbo.CampaignBranches (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    CampaignId INT NOT NULL,
    BranchId INT NOT NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // MinQty defaults to 1. CampaignId and ProductId carry no foreign keys.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CampaignConditions', N'U') IS NULL
CREATE TABLE dbo.CampaignConditions (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    CampaignId INT NOT NULL,
    ProductId INT NOT NULL,
    MinQty DECIMAL(18,3) NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Qty defaults to 1. Like CampaignConditions, it has no foreign keys.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.CampaignGifts', N'U') IS NULL
CREATE TABLE dbo.CampaignGifts (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    CampaignId INT NOT NULL,
    ProductId INT NOT NULL,
    Qty DECIMAL(18,3) NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // The UPDATE after this call relies on the OrderLines columns ensured above. It sets
        // Status 1 and ClosedAt on each undeleted Status 0 order that has at least one settled
        // line and no outstanding line. A line is outstanding when it is undeleted, has LineStatus
        // other than 4, is top-level and not a treat, and is unsettled. For example, settled line
        // A, child line B and line C with LineStatus 4 let the order close, while an unsettled
        // top-level line D keeps it open.
        Schema.EnsureColumn(connection, "Orders", "AppliedCampaignId", "INT NULL");

        /* Tum satirlari fise baglanmis (SettledClFicheId dolu) ama hala acik kalan
           siparisleri kapatir. */
        Schema.Exec(connection, @"
UPDATE dbo.Orders SET Status=1, ClosedAt=SYSUTCDATETIME()
WHERE Status=0 AND IsDeleted=0
  AND EXISTS (SELECT 1 FROM dbo.OrderLines l WHERE l.OrderId=dbo.Orders.Id AND l.SettledClFicheId IS NOT NULL)
  AND NOT EXISTS (SELECT 1 FROM dbo.OrderLines l WHERE l.OrderId=dbo.Orders.Id AND l.IsDeleted=0 AND l.LineStatus<>4 AND l.ParentLineId IS NULL AND l.IsTreat=0 AND l.SettledClFicheId IS NULL);");
        // Stackable and IsMandatory default to 0 through unnamed constraints, so existing
        // campaigns get 0 in both.
        Schema.EnsureColumn(connection, "Campaigns", "Stackable", "BIT NOT NULL DEFAULT(0)");
        Schema.EnsureColumn(connection, "Campaigns", "IsMandatory", "BIT NOT NULL DEFAULT(0)");
        /* Siparis-kampanya bagi: bir siparise uygulanan tum kampanyalar. */
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.OrderCampaigns', N'U') IS NULL
CREATE TABLE dbo.OrderCampaigns (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    OrderId INT NOT NULL,
    CampaignId INT NOT NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // Only ProductId, UnitId, PriceType and Price are required. The currency, branch, time
        // window, customer, customer group and price list columns are all nullable, and nothing in
        // the schema limits a product and unit to one price row.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ProductPrices', N'U') IS NULL
CREATE TABLE dbo.ProductPrices (
    Id              INT IDENTITY(1,1) PRIMARY KEY,
    ProductId       INT           NOT NULL,
    UnitId          INT           NOT NULL,
    PriceType       INT           NOT NULL,
    Price           DECIMAL(18,4) NOT NULL,
    CurrencyId      INT           NULL,
    BranchId        INT           NULL,
    StartDateTime   DATETIME2     NULL,
    EndDateTime     DATETIME2     NULL,
    CustomerId      INT           NULL,
    CustomerGroupId INT           NULL,
    PriceListId     INT           NULL,
    IsActive        BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_ProductPrices_Product FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id)
);");
        // GroupName and Name are capped at 60 characters, and PriceDelta defaults to 0.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.ProductOptions', N'U') IS NULL
CREATE TABLE dbo.ProductOptions (
    Id         INT IDENTITY(1,1) PRIMARY KEY,
    ProductId  INT           NOT NULL,
    GroupName  NVARCHAR(60)  NOT NULL,
    Name       NVARCHAR(60)  NOT NULL,
    PriceDelta DECIMAL(18,2) NOT NULL DEFAULT(0),
    IsDefault  BIT           NOT NULL DEFAULT(0),
    SortOrder  INT           NOT NULL DEFAULT(0),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_ProductOptions_Product FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id)
);");
        // No CREATE block declares ListPrice, so this call adds it to new and old ProductPrices
        // tables alike.
        Schema.EnsureColumn(connection, "ProductPrices", "ListPrice", "DECIMAL(18,4) NULL");
        // IsTaxIncluded defaults to 1 through the named DF_ProductPrices_TaxIncl, so existing
        // price rows get 1.
        Schema.EnsureColumn(connection, "ProductPrices", "IsTaxIncluded", "BIT NOT NULL CONSTRAINT DF_ProductPrices_TaxIncl DEFAULT(1)");
        /* TaxGroup (Vergi Kodu) — KDV grubu ve donemsel oran satirlari (VatType+Rate+StartDate). */
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.TaxGroups', N'U') IS NULL
CREATE TABLE dbo.TaxGroups (
    Id       INT IDENTITY(1,1) PRIMARY KEY,
    Code     NVARCHAR(50)  NOT NULL UNIQUE,
    Name     NVARCHAR(150) NOT NULL,
    IsActive BIT           NOT NULL DEFAULT(1),
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL
);");
        // FK_TaxGroupRates_Group needs TaxGroups from the batch just above. EndDate is nullable,
        // so a rate can have no end date. Nothing in the schema stops two rates of one group from
        // overlapping in time.
        Schema.Exec(connection, @"
IF OBJECT_ID(N'dbo.TaxGroupRates', N'U') IS NULL
CREATE TABLE dbo.TaxGroupRates (
    Id         INT IDENTITY(1,1) PRIMARY KEY,
    TaxGroupId INT           NOT NULL,
    VatType    INT           NOT NULL,
    Rate       DECIMAL(5,2)  NOT NULL,
    StartDate  DATE          NOT NULL,
    EndDate    DATE          NULL,
    
    CreatedBy INT NULL,
    CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
    UpdatedBy INT NULL,
    UpdatedAt DATETIME2 NULL,
    IsDeleted BIT NOT NULL DEFAULT(0),
    DeletedBy INT NULL,
    DeletedAt DATETIME2 NULL,
    CONSTRAINT FK_TaxGroupRates_Group FOREIGN KEY (TaxGroupId) REFERENCES dbo.TaxGroups(Id)
);");
    }
}
