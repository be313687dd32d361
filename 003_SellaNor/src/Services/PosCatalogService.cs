/*
 * Builds the product list that a point-of-sale screen shows for one branch, putting each product
 * together from several queries on one connection. Active, undeleted products are loaded and
 * indexed by Id. Categories, branch sales stops, menu flags, price candidates, VAT rates, options
 * and a main image are then added to them. Rows for products outside that first list are dropped
 * at the dictionary lookup. A single request time is used for both price resolution and the
 * tax-rate date.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

public class PosCatalogService
{
    private readonly ProductCategoryService _categories = new();
    private readonly ProductService _products = new();

    public List<ProductCategory> GetCategories() => _categories.GetAll(false);

    /// <summary>POS ekranı için ürünler — kategori/menü/şube/fiyat bilgileriyle.</summary>
    public List<PosProduct> GetProducts(int branchId, int? priceListId = null)
    {
        var list = new List<PosProduct>();
        // Captured once, so every product is priced and taxed against the same moment. Prices use
        // the full date and time, and VAT uses only the date.
        var req = DateTime.Now;
        using var conn = Database.OpenCompany();

        Dictionary<int, PosProduct> dict;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, Code, Name, Description FROM dbo.Products WHERE IsDeleted=0 AND IsActive=1 ORDER BY Name;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new PosProduct { Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2), Description = r.IsDBNull(3) ? null : r.GetString(3) });
        }
        // Later queries attach data through this Id lookup. ToDictionary would throw on a
        // duplicate Id.
        dict = list.ToDictionary(p => p.Id);

        using (var cmd = conn.CreateCommand())
        {
            // All links are read, and those for products not loaded above are skipped.
            cmd.CommandText = "SELECT ProductId, CategoryId FROM dbo.ProductCategoryLinks;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (dict.TryGetValue(r.GetInt32(0), out var p)) p.CategoryIds.Add(r.GetInt32(1));
        }

        using (var cmd = conn.CreateCommand())
        {
            // Only sales stops for the requested branch are applied, so a product stopped at
            // another branch stays sellable here.
            cmd.CommandText = "SELECT ProductId FROM dbo.ProductBranchSettings WHERE BranchId=@b AND IsSalesStopped=1 AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@b", branchId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (dict.TryGetValue(r.GetInt32(0), out var p)) p.IsSalesStopped = true;
        }

        using (var cmd = conn.CreateCommand())
        {
            // A product counts as a menu if it appears as MenuProductId in any undeleted recipe
            // row.
            cmd.CommandText = "SELECT DISTINCT MenuProductId FROM dbo.ProductRecipes WHERE IsDeleted=0;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (dict.TryGetValue(r.GetInt32(0), out var p)) p.IsMenu = true;
        }

        using (var cmd = conn.CreateCommand())
        {
            // Only PriceType 2 rows that are not tied to a customer or customer group are taken.
            // They arrive newest start first, and for equal starts the highest Id first, and are
            // added in that order.
            cmd.CommandText = @"
SELECT ProductId, Price, BranchId, PriceListId, StartDateTime, EndDateTime
FROM dbo.ProductPrices
WHERE IsDeleted=0 AND IsActive=1 AND PriceType=2
  AND CustomerId IS NULL AND CustomerGroupId IS NULL
ORDER BY StartDateTime DESC, Id DESC;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (dict.TryGetValue(r.GetInt32(0), out var p))
                    p.PriceCandidates.Add(new PosPrice
                    {
                        Price = r.GetDecimal(1),
                        BranchId = r.IsDBNull(2) ? null : r.GetInt32(2),
                        PriceListId = r.IsDBNull(3) ? null : r.GetInt32(3),
                        Start = r.IsDBNull(4) ? null : r.GetDateTime(4),
                        End = r.IsDBNull(5) ? null : r.GetDateTime(5)
                    });
        }
        // Prices are resolved only after every candidate has been attached.
        foreach (var p in list) p.ResolvePrice(branchId, priceListId, req);

        using (var cmd = conn.CreateCommand())
        {
            // Sales VAT rate: the product's sales tax group rate in force today; the latest start wins.
            cmd.CommandText = @"
SELECT p.Id, r.Rate FROM dbo.Products p
JOIN dbo.TaxGroupRates r ON r.TaxGroupId=p.SalesTaxGroupId AND r.IsDeleted=0
WHERE r.StartDate<=@d AND (r.EndDate IS NULL OR r.EndDate>=@d)
ORDER BY r.StartDate DESC, r.Id DESC;";
            cmd.Parameters.AddWithValue("@d", req.Date);
            // Each product keeps only its first row in this order. A product with no rate in force
            // keeps its default TaxRate.
            var seen = new HashSet<int>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (seen.Add(r.GetInt32(0)) && dict.TryGetValue(r.GetInt32(0), out var p)) p.TaxRate = r.GetDecimal(1);
        }

        using (var cmd = conn.CreateCommand())
        {
            // The ordering groups each product's options by GroupName, then SortOrder, then Id.
            cmd.CommandText = "SELECT ProductId, GroupName, Name, PriceDelta, IsDefault, SortOrder FROM dbo.ProductOptions WHERE IsDeleted=0 ORDER BY GroupName, SortOrder, Id;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (dict.TryGetValue(r.GetInt32(0), out var p))
                    p.Options.Add(new ProductOption
                    {
                        ProductId = p.Id,
                        GroupName = r.GetString(1), Name = r.GetString(2),
                        PriceDelta = r.GetDecimal(3), IsDefault = r.GetBoolean(4), SortOrder = r.GetInt32(5)
                    });
        }

        // Each product gets its own image lookup, so the number of calls grows with the number of
        // products.
        foreach (var p in list) p.Image = _products.GetMainImage(p.Id);
        return list;
    }
}
