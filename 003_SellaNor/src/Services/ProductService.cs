/*
 * Reads and writes product records and their child rows (categories, images, descriptions, units,
 * barcodes, prices, recipe lines, per-branch consume warehouses and options) in the company
 * database with hand-written SQL. Readers get a connection from Database.OpenCompany, run one
 * query or a short sequence, and map rows by column ordinal into model objects. Save writes the
 * product header, then passes one shared connection to private savers inside a single
 * TransactionScope. Each saver except SaveConsume soft-deletes every live child row and inserts
 * the supplied list again. Deletes set IsDeleted instead of removing rows, reads filter on
 * IsDeleted = 0, and unit, currency and branch names come from tables in the database named by
 * AppConfig.DatabaseName.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using System.Transactions;

namespace SellaNor.Services;

/// <summary>
/// The class holds no state. Each public method opens and disposes its own connection, so public
/// calls do not depend on each other or on call order. The private savers run only on the
/// connection that Save passes in.
/// </summary>
public class ProductService
{
    /// <summary>
    /// Shared SELECT for GetAll and GetById. Its column order, from 0 Id to 14 IsSpicy, is what Map
    /// reads by ordinal, so adding or moving a column here needs the same change in Map. The LEFT
    /// JOINs keep products that have no main unit or sales tax group, with those names NULL.
    /// CategoryNames joins the names of live links to live categories with ", " and is NULL when
    /// there are none; STRING_AGG is given no WITHIN GROUP order. As an expression-bodied property,
    /// the string is rebuilt on every access.
    /// </summary>
    private static string SelectBase => $@"
SELECT p.Id, p.Code, p.Name, p.Description, p.MainUnitId,
       p.SalesTaxGroupId, p.PurchaseTaxGroupId, p.ReturnTaxGroupId, p.TrackingType, p.IsActive,
       mu.Name AS MainUnitName, st.Name AS SalesTaxName, p.IsDeleted,
       (SELECT STRING_AGG(pc.Name, N', ') FROM dbo.ProductCategoryLinks pcl
        JOIN dbo.ProductCategories pc ON pc.Id = pcl.CategoryId
        WHERE pcl.ProductId = p.Id AND pcl.IsDeleted = 0 AND pc.IsDeleted = 0) AS CategoryNames,
       p.IsSpicy
FROM dbo.Products p
LEFT JOIN [{AppConfig.DatabaseName}].dbo.MainUnits mu ON mu.Id = p.MainUnitId
LEFT JOIN dbo.TaxGroups st ON st.Id = p.SalesTaxGroupId";

    /// <summary>
    /// Returns live products, or all products when includeDeleted is true, sorted by Code. The
    /// result is an empty list, not null, when nothing matches.
    /// </summary>
    public List<Product> GetAll(bool includeDeleted = false)
    {
        var list = new List<Product>();
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        // With @inc = 1 the first test is true for every row, so the IsDeleted filter has no
        // effect. With 0, only rows with IsDeleted = 0 pass.
        cmd.CommandText = SelectBase + " WHERE (@inc = 1 OR p.IsDeleted = 0) ORDER BY p.Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Loads one live product plus its category ids. It returns null when the id does not exist or
    /// the row is soft-deleted, even though GetAll can list deleted products.
    /// </summary>
    public Product? GetById(int id)
    {
        using var connection = Database.OpenCompany();

        Product? p;
        // The first command and its reader are scoped to this block so the reader is closed before
        // the second command runs on the same connection. SqlClient allows one open reader per
        // connection unless multiple active result sets are enabled.
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = SelectBase + " WHERE p.Id = @Id AND p.IsDeleted = 0;";
            cmd.Parameters.AddWithValue("@Id", id);
            using var r = cmd.ExecuteReader();
            p = r.Read() ? Map(r) : null;
        }
        // Returning here skips the category query for a missing product.
        if (p == null) return null;

        // Ürün çoklu kategoride olabilir — bağ tablosundan yükle.
        using (var cmd = connection.CreateCommand())
        {
            // Only the link's IsDeleted is checked, not the category's. A live link to a deleted
            // category therefore still yields its id here, while CategoryNames in SelectBase
            // leaves that name out.
            cmd.CommandText = "SELECT CategoryId FROM dbo.ProductCategoryLinks WHERE ProductId=@p AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@p", id);
            using var r = cmd.ExecuteReader();
            while (r.Read()) p.CategoryIds.Add(r.GetInt32(0));
        }
        return p;
    }

    /// <summary>
    /// Counts live products with this code other than excludeId. Passing the product's own id lets
    /// an update keep its code, and the default 0 excludes no row for a new product. Soft-deleted
    /// products are ignored, so their codes count as free.
    /// </summary>
    public bool CodeExists(string code, int excludeId = 0)
    {
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(1) FROM dbo.Products WHERE Code=@c AND IsDeleted=0 AND Id<>@ex;";
        cmd.Parameters.AddWithValue("@c", code);
        cmd.Parameters.AddWithValue("@ex", excludeId);
        // COUNT returns an int, so the unboxing cast holds; any count above zero means the code is
        // taken.
        return (int)cmd.ExecuteScalar()! > 0;
    }

    /// <summary>Bir ürünün ikon görselleri (sırayla).</summary>
    public List<ProductImage> GetImages(int productId)
    {
        // Images come back in SortOrder, then Id, which is the order SaveImages writes them. The
        // Image column is cast straight to byte[].
        var list = new List<ProductImage>();
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id, ProductId, Image, IsMain, SortOrder FROM dbo.ProductImages WHERE ProductId=@p AND IsDeleted=0 ORDER BY SortOrder, Id;";
        cmd.Parameters.AddWithValue("@p", productId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductImage { Id = r.GetInt32(0), ProductId = r.GetInt32(1), Image = (byte[])r[2], IsMain = r.GetBoolean(3), SortOrder = r.GetInt32(4) });
        return list;
    }

    /// <summary>Generic (genel) Satış fiyatı — FK'sız (başka kapsam yok).</summary>
    public Dictionary<int, ProductPrice> GetGeneralSalePrices() => GetGeneralPrices(PriceType.Satis);

    /// <summary>Fiyat tipine göre generic (hiçbir kapsam FK'sı olmayan) fiyatlar — ürün baz da dahil
    /// hangi birim için varsa (ProductId → fiyat).</summary>
    public Dictionary<int, ProductPrice> GetGeneralPrices(PriceType type)
    {
        // Builds a map from ProductId to that product's generic price of the given type, meaning a
        // row with no branch, customer, customer group or price list. Rows are read in ascending
        // Id and each one overwrites its key, so the newest row wins. Example: for product 3 with
        // generic rows Id 5 (unit 1) and Id 9 (unit 2), the entry for 3 is row 9, whatever its
        // unit.
        var dict = new Dictionary<int, ProductPrice>();
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
SELECT p.Id, p.ProductId, p.UnitId, p.Price, p.CurrencyId, p.IsTaxIncluded
FROM dbo.ProductPrices p
WHERE p.IsDeleted=0 AND p.PriceType=@type
  AND p.BranchId IS NULL AND p.CustomerId IS NULL AND p.CustomerGroupId IS NULL AND p.PriceListId IS NULL
ORDER BY p.Id;";
        // The enum is sent as its integer value, the same form in which PriceType is written and
        // cast back elsewhere in this class.
        cmd.Parameters.AddWithValue("@type", (int)type);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            dict[r.GetInt32(1)] = new ProductPrice
            {
                Id = r.GetInt32(0),
                ProductId = r.GetInt32(1),
                UnitId = r.GetInt32(2),
                PriceType = type,
                Price = r.GetDecimal(3),
                CurrencyId = r.IsDBNull(4) ? null : r.GetInt32(4),
                IsTaxIncluded = r.GetBoolean(5)
            };
        // Products with no generic price of this type have no key, so callers need TryGetValue or
        // ContainsKey rather than the indexer.
        return dict;
    }

    /// <summary>Müşteriye/müşteri grubuna bağlı olmayan tüm ürün fiyatları.</summary>
    public List<ProductPrice> GetScopedPrices()
    {
        // Lists every live price not tied to a customer or customer group, which covers branch,
        // price-list and generic prices alike. Product, unit, branch, price-list and currency
        // names are joined in. The inner JOIN to Products drops prices of soft-deleted products;
        // the other joins are LEFT, so missing names come back null.
        var list = new List<ProductPrice>();
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        // Sorted by product name, then price type, branch name and price-list name. Rows with NULL
        // branch or price-list names sort ahead of named ones within a group.
        cmd.CommandText = $@"
SELECT pp.Id, pp.ProductId, pr.Code, pr.Name, pp.UnitId, mu.Name, pp.PriceType, pp.Price, pp.IsTaxIncluded,
       pp.BranchId, br.Name, pp.PriceListId, pl.Name, pp.CurrencyId, cur.Code, pp.StartDateTime, pp.EndDateTime
FROM dbo.ProductPrices pp
JOIN dbo.Products pr ON pr.Id = pp.ProductId AND pr.IsDeleted = 0
LEFT JOIN [{AppConfig.DatabaseName}].dbo.MainUnits mu ON mu.Id = pp.UnitId
LEFT JOIN [{AppConfig.DatabaseName}].dbo.CompanyBranches br ON br.Id = pp.BranchId
LEFT JOIN dbo.PriceLists pl ON pl.Id = pp.PriceListId
LEFT JOIN [{AppConfig.DatabaseName}].dbo.Currencies cur ON cur.Id = pp.CurrencyId
WHERE pp.IsDeleted = 0 AND pp.CustomerId IS NULL AND pp.CustomerGroupId IS NULL
ORDER BY pr.Name, pp.PriceType, br.Name, pl.Name;";
        // The ordinals read below follow the SELECT list above, 0 through 16, so changing one
        // means changing the other.
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductPrice
            {
                Id = r.GetInt32(0), ProductId = r.GetInt32(1), ProductCode = r.GetString(2), ProductName = r.GetString(3),
                UnitId = r.GetInt32(4), UnitName = r.IsDBNull(5) ? null : r.GetString(5),
                PriceType = (PriceType)r.GetInt32(6), Price = r.GetDecimal(7), IsTaxIncluded = r.GetBoolean(8),
                BranchId = r.IsDBNull(9) ? (int?)null : r.GetInt32(9), BranchName = r.IsDBNull(10) ? null : r.GetString(10),
                PriceListId = r.IsDBNull(11) ? (int?)null : r.GetInt32(11), PriceListName = r.IsDBNull(12) ? null : r.GetString(12),
                CurrencyId = r.IsDBNull(13) ? (int?)null : r.GetInt32(13), CurrencyCode = r.IsDBNull(14) ? null : r.GetString(14),
                StartDateTime = r.IsDBNull(15) ? (DateTime?)null : r.GetDateTime(15), EndDateTime = r.IsDBNull(16) ? (DateTime?)null : r.GetDateTime(16)
            });
        return list;
    }

    /// <summary>
    /// Changes only the amount and tax flag of one price row by id, stamping the updater and the
    /// UTC time. Unit, currency and scope stay as they were. When the id does not exist, no row is
    /// touched and no error is raised.
    /// </summary>
    public void UpdatePriceById(int priceId, decimal price, bool taxIncluded, int? userId)
    {
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE dbo.ProductPrices SET Price=@pr, IsTaxIncluded=@t, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@pr", price); cmd.Parameters.AddWithValue("@t", taxIncluded);
        // A null userId is stored as SQL NULL, because AddWithValue needs DBNull.Value rather than
        // a C# null. The same pattern is used for every nullable value in this class.
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value); cmd.Parameters.AddWithValue("@id", priceId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts one price row for productId, taking unit, type, amounts, currency, branch, price
    /// list and dates from p. Customer and customer group are always stored as NULL, so the row is
    /// one that GetScopedPrices returns. p.ProductId is not read; the productId argument decides
    /// the owner, and new rows start active.
    /// </summary>
    public void AddScopedPrice(int productId, ProductPrice p, int? userId)
    {
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
INSERT INTO dbo.ProductPrices (ProductId, UnitId, PriceType, Price, ListPrice, IsTaxIncluded, CurrencyId, BranchId, StartDateTime, EndDateTime, CustomerId, CustomerGroupId, PriceListId, IsActive, CreatedBy)
VALUES (@p,@u,@type,@pr,@lp,@t,@c,@b,@s,@e,NULL,NULL,@pl,1,@by);";
        cmd.Parameters.AddWithValue("@p", productId); cmd.Parameters.AddWithValue("@u", p.UnitId);
        cmd.Parameters.AddWithValue("@type", (int)p.PriceType); cmd.Parameters.AddWithValue("@pr", p.Price);
        cmd.Parameters.AddWithValue("@lp", (object?)p.ListPrice ?? DBNull.Value); cmd.Parameters.AddWithValue("@t", p.IsTaxIncluded);
        cmd.Parameters.AddWithValue("@c", (object?)p.CurrencyId ?? DBNull.Value); cmd.Parameters.AddWithValue("@b", (object?)p.BranchId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@s", (object?)p.StartDateTime ?? DBNull.Value); cmd.Parameters.AddWithValue("@e", (object?)p.EndDateTime ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pl", (object?)p.PriceListId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Soft-deletes one price row and stamps who changed it and when. The row stays in the table,
    /// but every read here filters it out.
    /// </summary>
    public void DeletePriceById(int priceId, int? userId)
    {
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE dbo.ProductPrices SET IsDeleted=1, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", priceId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Generic (genel) Satış fiyatını ekler/günceller — hiçbir FK'ya bağlı değil.</summary>
    public void UpsertGeneralSalePrice(int productId, int unitId, decimal price, bool taxIncluded, int currencyId, int? userId)
        => UpsertGeneralPrice(productId, unitId, PriceType.Satis, price, taxIncluded, currencyId, userId);

    /// <summary>Fiyat tipine göre generic (FK'sız) fiyatı ekler/günceller.</summary>
    public void UpsertGeneralPrice(int productId, int unitId, PriceType type, decimal price, bool taxIncluded, int currencyId, int? userId)
    {
        // Writes the generic price of one type for a product. It looks up the newest live row with
        // no branch, customer, customer group or price list, updates that row if found, and
        // otherwise inserts a new one. The lookup does not filter on UnitId, so the row found is
        // updated whatever its unit: saving unit 2 when the newest row has unit 1 changes that row
        // to unit 2.
        using var connection = Database.OpenCompany();
        int id;
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"
SELECT TOP 1 Id FROM dbo.ProductPrices
WHERE ProductId=@p AND PriceType=@type AND IsDeleted=0
  AND BranchId IS NULL AND CustomerId IS NULL AND CustomerGroupId IS NULL AND PriceListId IS NULL
ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.Parameters.AddWithValue("@type", (int)type);
            var scalar = cmd.ExecuteScalar();
            // ExecuteScalar returns null when no row matches. Both null and DBNull map to 0, which
            // means insert.
            id = scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
        }
        using var cmd2 = connection.CreateCommand();
        // The update keys on the found Id alone, so @p and @type are only added in the insert
        // branch. The parameters added after the if/else are used by both statements.
        if (id > 0)
        {
            // The update also overwrites UnitId and CurrencyId, so the row takes the unit and
            // currency of the latest call.
            cmd2.CommandText = "UPDATE dbo.ProductPrices SET Price=@pr, IsTaxIncluded=@t, UnitId=@u, CurrencyId=@c, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
            cmd2.Parameters.AddWithValue("@id", id);
        }
        else
        {
            // Every scope column is written as NULL to match the lookup above and
            // GetGeneralPrices, so the next call and the generic price readers both find the new
            // row.
            cmd2.CommandText = @"
INSERT INTO dbo.ProductPrices (ProductId, UnitId, PriceType, Price, ListPrice, IsTaxIncluded, CurrencyId, BranchId, StartDateTime, EndDateTime, CustomerId, CustomerGroupId, PriceListId, IsActive, CreatedBy)
VALUES (@p, @u, @type, @pr, NULL, @t, @c, NULL, NULL, NULL, NULL, NULL, NULL, 1, @by);";
            cmd2.Parameters.AddWithValue("@p", productId);
            cmd2.Parameters.AddWithValue("@type", (int)type);
        }
        cmd2.Parameters.AddWithValue("@pr", price);
        cmd2.Parameters.AddWithValue("@t", taxIncluded);
        cmd2.Parameters.AddWithValue("@u", unitId);
        cmd2.Parameters.AddWithValue("@c", currencyId);
        cmd2.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd2.ExecuteNonQuery();
    }

    /// <summary>Bir ürünün öne çıkan görselini döner; yoksa sıradaki ilk görseli.</summary>
    public byte[]? GetMainImage(int productId)
    {
        // Returns the image of the row flagged IsMain, or the row with the lowest SortOrder, then
        // Id, when none is flagged. If several rows are flagged, the same SortOrder/Id order picks
        // one of them.
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
SELECT TOP 1 Image FROM dbo.ProductImages WHERE ProductId=@p AND IsDeleted=0
ORDER BY CASE WHEN IsMain=1 THEN 0 ELSE 1 END, SortOrder, Id;";
        cmd.Parameters.AddWithValue("@p", productId);
        // ExecuteScalar returns null when the product has no live images. The as cast turns that,
        // or a NULL column, into a null result.
        return cmd.ExecuteScalar() as byte[];
    }

    public List<ProductDescription> GetDescriptions(int productId)
    {
        // Live descriptions come back in SortOrder, then Id, which is the order SaveDescriptions
        // assigns.
        var list = new List<ProductDescription>();
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id, ProductId, Description, SortOrder, IsActive FROM dbo.ProductDescriptions WHERE ProductId=@p AND IsDeleted=0 ORDER BY SortOrder, Id;";
        cmd.Parameters.AddWithValue("@p", productId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductDescription
            {
                Id = r.GetInt32(0), ProductId = r.GetInt32(1), Description = r.GetString(2), SortOrder = r.GetInt32(3), IsActive = r.GetBoolean(4)
            });
        return list;
    }

    public List<ProductUnit> GetUnits(int productId)
    {
        // Live units come back with the main unit first, since IsMainUnit DESC puts true before
        // false, then by Id. The unit name is null when the MainUnits row is missing.
        var list = new List<ProductUnit>();
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        // The external database name is concatenated into the text here rather than interpolated.
        // The result is the same bracketed three-part table name used in SelectBase.
        cmd.CommandText = @"
SELECT u.Id, u.ProductId, u.UnitId, mu.Name, u.IsMainUnit, u.ConversionFactor1, u.ConversionFactor2, u.Width, u.Length, u.Height, u.Weight
FROM dbo.ProductUnits u
LEFT JOIN [" + AppConfig.DatabaseName + @"].dbo.MainUnits mu ON mu.Id = u.UnitId
WHERE u.ProductId=@p AND u.IsDeleted=0 ORDER BY u.IsMainUnit DESC, u.Id;";
        cmd.Parameters.AddWithValue("@p", productId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductUnit
            {
                Id = r.GetInt32(0), ProductId = r.GetInt32(1), UnitId = r.GetInt32(2),
                UnitName = r.IsDBNull(3) ? null : r.GetString(3), IsMainUnit = r.GetBoolean(4),
                ConversionFactor1 = r.GetDecimal(5), ConversionFactor2 = r.GetDecimal(6),
                Width = r.IsDBNull(7) ? (decimal?)null : r.GetDecimal(7),
                Length = r.IsDBNull(8) ? (decimal?)null : r.GetDecimal(8),
                Height = r.IsDBNull(9) ? (decimal?)null : r.GetDecimal(9),
                Weight = r.IsDBNull(10) ? (decimal?)null : r.GetDecimal(10)
            });
        return list;
    }

    public List<ProductBarcode> GetBarcodes(int productId)
    {
        // Live barcodes come back in Id order, each with the name of the unit it belongs to.
        var list = new List<ProductBarcode>();
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
SELECT b.Id, b.ProductId, b.UnitId, mu.Name, b.Barcode
FROM dbo.ProductBarcodes b
LEFT JOIN [" + AppConfig.DatabaseName + @"].dbo.MainUnits mu ON mu.Id = b.UnitId
WHERE b.ProductId=@p AND b.IsDeleted=0 ORDER BY b.Id;";
        cmd.Parameters.AddWithValue("@p", productId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductBarcode
            {
                Id = r.GetInt32(0), ProductId = r.GetInt32(1), UnitId = r.GetInt32(2),
                UnitName = r.IsDBNull(3) ? null : r.GetString(3), Barcode = r.GetString(4)
            });
        return list;
    }

    public List<ProductPrice> GetPrices(int productId)
    {
        // Returns every live price row of the product in Id order, including the customer and
        // customer-group prices that GetScopedPrices leaves out. Unlike GetScopedPrices, no
        // price-list name is joined, so PriceListName is not filled here. This is the complete
        // list a caller would pass back to Save, since SavePrices replaces all of a product's
        // prices.
        var list = new List<ProductPrice>();
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $@"
SELECT p.Id, p.ProductId, p.UnitId, mu.Name, p.PriceType, p.Price, p.CurrencyId, cur.Code,
       p.BranchId, br.Name, p.StartDateTime, p.EndDateTime, p.CustomerId, p.CustomerGroupId, p.PriceListId, p.IsActive,
       p.ListPrice, p.IsTaxIncluded
FROM dbo.ProductPrices p
LEFT JOIN [{AppConfig.DatabaseName}].dbo.MainUnits      mu  ON mu.Id  = p.UnitId
LEFT JOIN [{AppConfig.DatabaseName}].dbo.Currencies     cur ON cur.Id = p.CurrencyId
LEFT JOIN [{AppConfig.DatabaseName}].dbo.CompanyBranches br ON br.Id  = p.BranchId
WHERE p.ProductId=@p AND p.IsDeleted=0 ORDER BY p.Id;";
        cmd.Parameters.AddWithValue("@p", productId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductPrice
            {
                Id = r.GetInt32(0), ProductId = r.GetInt32(1), UnitId = r.GetInt32(2),
                UnitName = r.IsDBNull(3) ? null : r.GetString(3), PriceType = (PriceType)r.GetInt32(4),
                Price = r.GetDecimal(5), CurrencyId = r.IsDBNull(6) ? null : r.GetInt32(6),
                CurrencyCode = r.IsDBNull(7) ? null : r.GetString(7), BranchId = r.IsDBNull(8) ? null : r.GetInt32(8),
                BranchName = r.IsDBNull(9) ? null : r.GetString(9), StartDateTime = r.IsDBNull(10) ? null : r.GetDateTime(10),
                EndDateTime = r.IsDBNull(11) ? null : r.GetDateTime(11), CustomerId = r.IsDBNull(12) ? null : r.GetInt32(12),
                CustomerGroupId = r.IsDBNull(13) ? null : r.GetInt32(13), PriceListId = r.IsDBNull(14) ? null : r.GetInt32(14),
                IsActive = r.GetBoolean(15),
                ListPrice = r.IsDBNull(16) ? null : r.GetDecimal(16),
                IsTaxIncluded = r.GetBoolean(17)
            });
        return list;
    }

    public List<ProductRecipe> GetRecipe(int menuProductId)
    {
        // Returns the live recipe lines whose owning product is menuProductId. The component join
        // does not check Products.IsDeleted, so a soft-deleted component still shows its name. A
        // null ComponentName means the component row is missing.
        var list = new List<ProductRecipe>();
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
SELECT r.Id, r.MenuProductId, r.ComponentProductId, cp.Name, r.Quantity, r.UnitId, mu.Name
FROM dbo.ProductRecipes r
LEFT JOIN dbo.Products cp ON cp.Id = r.ComponentProductId
LEFT JOIN [" + AppConfig.DatabaseName + @"].dbo.MainUnits mu ON mu.Id = r.UnitId
WHERE r.MenuProductId=@p AND r.IsDeleted=0 ORDER BY r.Id;";
        cmd.Parameters.AddWithValue("@p", menuProductId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductRecipe
            {
                Id = r.GetInt32(0), MenuProductId = r.GetInt32(1), ComponentProductId = r.GetInt32(2),
                ComponentName = r.IsDBNull(3) ? null : r.GetString(3), Quantity = r.GetDecimal(4),
                UnitId = r.IsDBNull(5) ? null : r.GetInt32(5), UnitName = r.IsDBNull(6) ? null : r.GetString(6)
            });
        return list;
    }

    public List<ProductBranchConsume> GetConsumeSettings(int productId)
    {
        // Returns one row per live branch of the current company, whether or not a setting exists,
        // because the setting and warehouse conditions sit in the LEFT JOIN ON clauses instead of
        // WHERE. A branch with no live setting gets a null warehouse id and name. A branch whose
        // setting points at a soft-deleted warehouse keeps the id but gets a null name.
        var list = new List<ProductBranchConsume>();
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
SELECT b.Id, b.Name, s.ConsumeWarehouseId, w.Name
FROM [" + AppConfig.DatabaseName + @"].dbo.CompanyBranches b
LEFT JOIN dbo.ProductBranchSettings s ON s.ProductId=@p AND s.BranchId=b.Id AND s.IsDeleted=0
LEFT JOIN dbo.Warehouses w ON w.Id=s.ConsumeWarehouseId AND w.IsDeleted=0
WHERE b.CompanyId=@c AND b.IsDeleted=0
ORDER BY b.Code;";
        cmd.Parameters.AddWithValue("@p", productId);
        // With no current company the id sent is 0, which matches only branches stored with
        // CompanyId 0.
        cmd.Parameters.AddWithValue("@c", Session.CurrentCompany?.Id ?? 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductBranchConsume
            {
                BranchId = r.GetInt32(0),
                BranchName = r.GetString(1),
                ConsumeWarehouseId = r.IsDBNull(2) ? null : r.GetInt32(2),
                WarehouseName = r.IsDBNull(3) ? null : r.GetString(3)
            });
        return list;
    }

    /// <summary>Header + alt tablolar (tek transaction): kategoriler, ikonlar, açıklamalar, birimler, barkodlar,
    /// fiyatlar, reçete, şube tüketim depoları, seçenekler.</summary>
    public Product Save(Product p, IEnumerable<int> categoryIds, IEnumerable<ProductImage> images,
        IEnumerable<ProductDescription> descriptions, IEnumerable<ProductUnit> units, IEnumerable<ProductBarcode> barcodes,
        IEnumerable<ProductPrice> prices, IEnumerable<ProductRecipe> recipe, IEnumerable<ProductBranchConsume> consume, int? userId,
        IEnumerable<ProductOption>? options = null)
    {
        // Validation runs before any transaction. The code is normalized by CodeHelper.Normalize
        // and must be non-empty, the name must not be blank, and no other live product may hold
        // the code. The uniqueness check runs on its own connection through CodeExists, before the
        // scope below begins.
        var code = CodeHelper.Normalize(p.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir ürün kodu giriniz.");
        if (string.IsNullOrWhiteSpace(p.Name)) throw new ArgumentException("Ürün adı boş olamaz.");
        // p.Id is 0 for a new product, so the check excludes nothing. For an existing product it
        // excludes the product itself.
        if (CodeExists(code, p.Id)) throw new InvalidOperationException($"'{code}' kodlu ürün zaten var.");

        // Every write below shares this ambient transaction, and if anything throws before
        // Complete, disposing the scope rolls all of it back. The scope is created before the
        // connection is opened so that the connection enlists in it.
        using var tx = new TransactionScope();
        using var connection = Database.OpenCompany();
        // Id 0 means a new product. OUTPUT INSERTED.Id returns the new identity, which is written
        // into p.Id so the child savers can use it.
        if (p.Id == 0)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.Products
    (Code, Name, Description, MainUnitId, SalesTaxGroupId, PurchaseTaxGroupId, ReturnTaxGroupId, TrackingType, IsActive, IsSpicy, CreatedBy)
OUTPUT INSERTED.Id
VALUES (@Code, @Name, @Desc, @MU, @ST, @PT, @RT, @TT, @Active, @Spicy, @By);";
            // Bind adds the parameters that both statements share. @By, and @Id for the update,
            // are added separately.
            Bind(cmd, p, code);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            p.Id = (int)cmd.ExecuteScalar()!;
        }
        else
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.Products SET Code=@Code, Name=@Name, Description=@Desc, MainUnitId=@MU,
    SalesTaxGroupId=@ST, PurchaseTaxGroupId=@PT, ReturnTaxGroupId=@RT, TrackingType=@TT, IsActive=@Active, IsSpicy=@Spicy,
    UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@Id;";
            Bind(cmd, p, code);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Id", p.Id);
            cmd.ExecuteNonQuery();
        }

        // Kategori bağları (çoklu seçim) — önce mevcutları iptal, sonra yeniden ekle.
        using (var cmd = connection.CreateCommand())
        {
            // Category links are replaced as a whole: all live links are soft-deleted, then one
            // link is inserted per distinct id. An empty categoryIds therefore leaves the product
            // with no categories, and Distinct keeps a repeated id from producing two links.
            cmd.CommandText = "UPDATE dbo.ProductCategoryLinks SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE ProductId=@p AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p", p.Id);
            cmd.ExecuteNonQuery();
        }
        foreach (var catId in categoryIds.Distinct())
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO dbo.ProductCategoryLinks (ProductId, CategoryId, CreatedBy) VALUES (@p, @c, @By);";
            cmd.Parameters.AddWithValue("@p", p.Id);
            cmd.Parameters.AddWithValue("@c", catId);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // The children are saved in this order on the same connection, and each sequence is
        // materialized with ToList first. Every saver except SaveConsume replaces the product's
        // live rows with the given list. Any collection passed empty therefore clears that part of
        // the product, and child rows get new ids on every save.
        SaveImages(connection, p.Id, images.ToList(), userId);
        SaveDescriptions(connection, p.Id, descriptions.ToList(), userId);
        SaveUnits(connection, p.Id, units.ToList(), userId);
        SaveBarcodes(connection, p.Id, barcodes.ToList(), userId);
        SavePrices(connection, p.Id, prices.ToList(), userId);
        SaveRecipe(connection, p.Id, recipe.ToList(), userId);
        SaveConsume(connection, p.Id, consume.ToList(), userId);
        // options defaults to null, which becomes an empty list here. SaveOptions then
        // soft-deletes every existing option, so callers that omit options clear them.
        SaveOptions(connection, p.Id, (options ?? []).ToList(), userId);
        // Complete marks the transaction to commit when the scope is disposed at the end of the
        // method. p.Code takes the normalized form only after this point is reached.
        tx.Complete();
        p.Code = code;
        return p;
    }

    /// <summary>
    /// Unlike the other savers, this one does not clear rows first: it upserts one setting per
    /// given branch and leaves branches absent from the list as they are. An existing live row is
    /// updated even when the new warehouse is null, storing NULL, while a missing row is inserted
    /// only when a warehouse is given. Example: branch 4 with no row and a null warehouse writes
    /// nothing; branch 5 with a row and a null warehouse has its ConsumeWarehouseId cleared.
    /// </summary>
    private static void SaveConsume(SqlConnection connection, int productId, List<ProductBranchConsume> consume, int? userId)
    {
        foreach (var c in consume)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
IF EXISTS (SELECT 1 FROM dbo.ProductBranchSettings WHERE ProductId=@p AND BranchId=@b AND IsDeleted=0)
    UPDATE dbo.ProductBranchSettings SET ConsumeWarehouseId=@w, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME()
        WHERE ProductId=@p AND BranchId=@b AND IsDeleted=0;
ELSE IF @w IS NOT NULL
    INSERT INTO dbo.ProductBranchSettings (ProductId, BranchId, ConsumeWarehouseId, CreatedBy)
        VALUES (@p, @b, @w, @By);";
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.Parameters.AddWithValue("@b", c.BranchId);
            cmd.Parameters.AddWithValue("@w", (object?)c.ConsumeWarehouseId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    private static void SaveRecipe(SqlConnection connection, int menuProductId, List<ProductRecipe> recipe, int? userId)
    {
        // Soft-deletes all live recipe lines of the product before the new list is inserted.
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "UPDATE dbo.ProductRecipes SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE MenuProductId=@p AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p", menuProductId);
            cmd.ExecuteNonQuery();
        }
        foreach (var r in recipe)
        {
            // A line with ComponentProductId 0 has no component chosen, so it is skipped and not
            // stored.
            if (r.ComponentProductId == 0) continue;
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO dbo.ProductRecipes (MenuProductId, ComponentProductId, Quantity, UnitId, CreatedBy) VALUES (@m,@c,@q,@u,@By);";
            cmd.Parameters.AddWithValue("@m", menuProductId);
            cmd.Parameters.AddWithValue("@c", r.ComponentProductId);
            cmd.Parameters.AddWithValue("@q", r.Quantity);
            cmd.Parameters.AddWithValue("@u", (object?)r.UnitId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Soft-deletes every live price of the product, whatever its scope, then inserts each given
    /// price with its full scope. Prices added through AddScopedPrice or UpsertGeneralPrice are
    /// removed unless they are also in this list. Price ids read earlier, such as those from
    /// GetScopedPrices, point at deleted rows afterwards.
    /// </summary>
    private static void SavePrices(SqlConnection connection, int productId, List<ProductPrice> prices, int? userId)
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "UPDATE dbo.ProductPrices SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE ProductId=@p AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.ExecuteNonQuery();
        }
        // No entry is skipped; each one is inserted as given. The entry's own ProductId is ignored
        // in favour of productId.
        foreach (var price in prices)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.ProductPrices (ProductId, UnitId, PriceType, Price, ListPrice, IsTaxIncluded, CurrencyId, BranchId, StartDateTime, EndDateTime, CustomerId, CustomerGroupId, PriceListId, IsActive, CreatedBy)
VALUES (@p,@u,@t,@price,@list,@taxincl,@cur,@br,@sd,@ed,@cu,@cg,@pl,@act,@By);";
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.Parameters.AddWithValue("@u", price.UnitId);
            cmd.Parameters.AddWithValue("@t", (int)price.PriceType);
            cmd.Parameters.AddWithValue("@price", price.Price);
            cmd.Parameters.AddWithValue("@list", (object?)price.ListPrice ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@taxincl", price.IsTaxIncluded);
            cmd.Parameters.AddWithValue("@cur", (object?)price.CurrencyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@br", (object?)price.BranchId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sd", (object?)price.StartDateTime ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ed", (object?)price.EndDateTime ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cu", (object?)price.CustomerId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cg", (object?)price.CustomerGroupId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@pl", (object?)price.PriceListId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@act", price.IsActive);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Soft-deletes all live options of the product, then inserts the given ones.
    /// </summary>
    private static void SaveOptions(SqlConnection connection, int productId, List<ProductOption> options, int? userId)
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "UPDATE dbo.ProductOptions SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE ProductId=@p AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.ExecuteNonQuery();
        }
        foreach (var o in options)
        {
            // Options with a blank group or name are dropped. Kept options store trimmed text and
            // their own SortOrder, not a position-based one.
            if (string.IsNullOrWhiteSpace(o.GroupName) || string.IsNullOrWhiteSpace(o.Name)) continue;
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO dbo.ProductOptions (ProductId, GroupName, Name, PriceDelta, IsDefault, SortOrder, CreatedBy) VALUES (@p,@g,@n,@d,@def,@s,@By);";
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.Parameters.AddWithValue("@g", o.GroupName.Trim());
            cmd.Parameters.AddWithValue("@n", o.Name.Trim());
            cmd.Parameters.AddWithValue("@d", o.PriceDelta);
            cmd.Parameters.AddWithValue("@def", o.IsDefault);
            cmd.Parameters.AddWithValue("@s", o.SortOrder);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    public List<ProductOption> GetOptions(int productId)
    {
        var list = new List<ProductOption>();
        // An id of 0 is a product not yet saved, so an empty list is returned without opening a
        // connection.
        if (productId == 0) return list;
        using var connection = Database.OpenCompany();
        using var cmd = connection.CreateCommand();
        // Sorted by group name, then SortOrder and Id, so the options of one group come back
        // together.
        cmd.CommandText = "SELECT Id, GroupName, Name, PriceDelta, IsDefault, SortOrder FROM dbo.ProductOptions WHERE ProductId=@p AND IsDeleted=0 ORDER BY GroupName, SortOrder, Id;";
        cmd.Parameters.AddWithValue("@p", productId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductOption { Id = r.GetInt32(0), ProductId = productId, GroupName = r.GetString(1), Name = r.GetString(2), PriceDelta = r.GetDecimal(3), IsDefault = r.GetBoolean(4), SortOrder = r.GetInt32(5) });
        return list;
    }

    private static void SaveUnits(SqlConnection connection, int productId, List<ProductUnit> units, int? userId)
    {
        using (var cmd = connection.CreateCommand())
        {
            // Soft-deletes the current units; with an empty list the product ends up with no units
            // at all.
            cmd.CommandText = "UPDATE dbo.ProductUnits SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE ProductId=@p AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.ExecuteNonQuery();
        }
        if (units.Count == 0) return;
        // When no unit is flagged main, the first one becomes main. The flag is set on the
        // caller's object, because ToList copied only the list, not the units.
        if (!units.Any(u => u.IsMainUnit)) units[0].IsMainUnit = true;
        // set lets only the first flagged unit be stored as main, so exactly one stored unit has
        // IsMainUnit. Example: units A(main), B, C(main) store A as main and C as not main.
        bool set = false;
        foreach (var u in units)
        {
            var isMain = u.IsMainUnit && !set; if (isMain) set = true;
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.ProductUnits (ProductId, UnitId, IsMainUnit, ConversionFactor1, ConversionFactor2, Width, Length, Height, Weight, CreatedBy)
VALUES (@p, @u, @main, @c1, @c2, @w, @l, @h, @wg, @By);";
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.Parameters.AddWithValue("@u", u.UnitId);
            cmd.Parameters.AddWithValue("@main", isMain);
            cmd.Parameters.AddWithValue("@c1", u.ConversionFactor1);
            cmd.Parameters.AddWithValue("@c2", u.ConversionFactor2);
            cmd.Parameters.AddWithValue("@w", (object?)u.Width ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@l", (object?)u.Length ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@h", (object?)u.Height ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@wg", (object?)u.Weight ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Soft-deletes the current barcodes, then inserts each non-blank one, trimmed, with its unit.
    /// Blank entries are skipped.
    /// </summary>
    private static void SaveBarcodes(SqlConnection connection, int productId, List<ProductBarcode> barcodes, int? userId)
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "UPDATE dbo.ProductBarcodes SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE ProductId=@p AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.ExecuteNonQuery();
        }
        foreach (var b in barcodes)
        {
            if (string.IsNullOrWhiteSpace(b.Barcode)) continue;
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO dbo.ProductBarcodes (ProductId, UnitId, Barcode, CreatedBy) VALUES (@p, @u, @bc, @By);";
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.Parameters.AddWithValue("@u", b.UnitId);
            cmd.Parameters.AddWithValue("@bc", b.Barcode.Trim());
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Soft-deletes the current images and reinserts the list. SortOrder is the list position
    /// counted from 0, so the order passed in becomes the stored order, and only the first flagged
    /// image is stored as main, as in SaveUnits.
    /// </summary>
    private static void SaveImages(SqlConnection connection, int productId, List<ProductImage> images, int? userId)
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "UPDATE dbo.ProductImages SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE ProductId=@p AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.ExecuteNonQuery();
        }
        if (images.Count == 0) return;
        if (!images.Any(i => i.IsMain)) images[0].IsMain = true; // sıralamada ilk görsel öne çıkan olsun
        bool set = false; int ord = 0;
        foreach (var img in images)
        {
            var isMain = img.IsMain && !set; if (isMain) set = true;
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO dbo.ProductImages (ProductId, Image, IsMain, SortOrder, CreatedBy) VALUES (@p, @img, @main, @ord, @By);";
            cmd.Parameters.AddWithValue("@p", productId);
            // The parameter is typed VarBinary with size -1, which SqlClient maps to
            // varbinary(max), so the image is sent whole whatever its length.
            var pImg = new SqlParameter("@img", System.Data.SqlDbType.VarBinary, -1) { Value = img.Image };
            cmd.Parameters.Add(pImg);
            cmd.Parameters.AddWithValue("@main", isMain);
            cmd.Parameters.AddWithValue("@ord", ord++);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Soft-deletes the current descriptions and inserts the non-blank ones, trimmed and always
    /// active. The IsActive value of each item is not read.
    /// </summary>
    private static void SaveDescriptions(SqlConnection connection, int productId, List<ProductDescription> descriptions, int? userId)
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "UPDATE dbo.ProductDescriptions SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE ProductId=@p AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.ExecuteNonQuery();
        }
        // ord only advances for stored rows, so skipped blanks leave no gaps. Example: ["a", " ",
        // "b"] stores a with SortOrder 0 and b with SortOrder 1.
        int ord = 0;
        foreach (var d in descriptions)
        {
            if (string.IsNullOrWhiteSpace(d.Description)) continue;
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT INTO dbo.ProductDescriptions (ProductId, Description, SortOrder, IsActive, CreatedBy) VALUES (@p, @d, @ord, 1, @By);";
            cmd.Parameters.AddWithValue("@p", productId);
            cmd.Parameters.AddWithValue("@d", d.Description.Trim());
            cmd.Parameters.AddWithValue("@ord", ord++);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds the header parameters shared by the insert and the update in Save. code arrives already
    /// normalized, and the name is trimmed here.
    /// </summary>
    private static void Bind(SqlCommand cmd, Product p, string code)
    {
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", p.Name.Trim());
        CompanyService.AddNullable(cmd, "@Desc", p.Description);
        cmd.Parameters.AddWithValue("@MU", (object?)p.MainUnitId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ST", (object?)p.SalesTaxGroupId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@PT", (object?)p.PurchaseTaxGroupId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@RT", (object?)p.ReturnTaxGroupId ?? DBNull.Value);
        // TrackingType is stored as its integer value, and Map casts it back.
        cmd.Parameters.AddWithValue("@TT", (int)p.TrackingType);
        cmd.Parameters.AddWithValue("@Active", p.IsActive);
        cmd.Parameters.AddWithValue("@Spicy", p.IsSpicy);
    }

    /// <summary>
    /// Builds a Product from a row shaped by SelectBase, reading columns by ordinal. Nullable
    /// columns become null, and IsSpicy reads a NULL as false instead of throwing. CategoryIds are
    /// not filled here; GetById loads them with a second query.
    /// </summary>
    private static Product Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2),
        Description = r.IsDBNull(3) ? null : r.GetString(3),
        MainUnitId = r.IsDBNull(4) ? (int?)null : r.GetInt32(4),
        SalesTaxGroupId = r.IsDBNull(5) ? (int?)null : r.GetInt32(5),
        PurchaseTaxGroupId = r.IsDBNull(6) ? (int?)null : r.GetInt32(6),
        ReturnTaxGroupId = r.IsDBNull(7) ? (int?)null : r.GetInt32(7),
        TrackingType = (TrackingType)r.GetInt32(8),
        IsActive = r.GetBoolean(9),
        MainUnitName = r.IsDBNull(10) ? null : r.GetString(10),
        SalesTaxName = r.IsDBNull(11) ? null : r.GetString(11),
        IsDeleted = r.GetBoolean(12),
        CategoryNames = r.IsDBNull(13) ? null : r.GetString(13),
        IsSpicy = !r.IsDBNull(14) && r.GetBoolean(14)
    };
}
