/*
 * Keeps the rules that map a product, a category or neither, optionally limited to a source zone,
 * to a reyon, and works out which reyon applies to a product in a zone. GetAll, Save and Delete
 * each open their own connection from Database.OpenCompany and work on ReyonRoutes one row at a
 * time. Delete only flags a rule, so GetAll by default and Resolve both skip it. Resolve loads the
 * product's live category links and every live rule, then tries six ever broader matches in
 * memory.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>
/// Reyon yönlendirme kurallarını okur/yazar. Bir kural ürün ya da kategori bazlı
/// olabilir (ikisi birden değil); lokasyon (zone) isteğe bağlıdır.
/// </summary>
public class ReyonRouteService
{
    /// <summary>
    /// Shared select for GetAll. The LEFT JOINs keep a rule even when its zone, product, category
    /// or reyon row is missing, leaving that name column null. The column order here fixes the
    /// ordinals GetAll reads.
    /// </summary>
    private const string SelectBase = @"
SELECT r.Id, r.SourceZoneId, z.Name AS ZoneName, r.ProductId, p.Name AS ProductName, r.CategoryId, c.Name AS CategoryName, r.ReyonId, ry.Name AS ReyonName, r.IsDeleted
FROM dbo.ReyonRoutes r
LEFT JOIN dbo.Zones z ON z.Id = r.SourceZoneId
LEFT JOIN dbo.Products p ON p.Id = r.ProductId
LEFT JOIN dbo.ProductCategories c ON c.Id = r.CategoryId
LEFT JOIN dbo.Reyons ry ON ry.Id = r.ReyonId";

    public List<ReyonRoute> GetAll(bool includeDeleted = false)
    {
        var list = new List<ReyonRoute>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // With @inc=1 the first condition is true, so deleted rules are returned too; with 0 only
        // rows with IsDeleted=0 pass.
        cmd.CommandText = SelectBase + " WHERE (@inc=1 OR r.IsDeleted=0) ORDER BY r.Id;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ReyonRoute
            {
                Id = r.GetInt32(0),
                SourceZoneId = r.IsDBNull(1) ? (int?)null : r.GetInt32(1),
                SourceZoneName = r.IsDBNull(2) ? null : r.GetString(2),
                ProductId = r.IsDBNull(3) ? (int?)null : r.GetInt32(3),
                ProductName = r.IsDBNull(4) ? null : r.GetString(4),
                CategoryId = r.IsDBNull(5) ? (int?)null : r.GetInt32(5),
                CategoryName = r.IsDBNull(6) ? null : r.GetString(6),
                ReyonId = r.GetInt32(7),
                ReyonName = r.IsDBNull(8) ? null : r.GetString(8),
                IsDeleted = r.GetBoolean(9),
            });
        return list;
    }

    public ReyonRoute Save(ReyonRoute r, int? userId)
    {
        // ReyonId 0 means no reyon was chosen. A rule with neither product nor category is allowed
        // and serves as a zone-wide or global fallback in Resolve.
        if (r.ReyonId == 0)
            throw new System.ArgumentException("Reyon seçiniz.");
        if (r.ProductId.HasValue && r.CategoryId.HasValue)
            throw new System.ArgumentException("Kural ya ürün ya da kategori bazlı olmalı (ikisi birden değil).");

        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Id 0 marks a new rule. The INSERT hands back the generated key through OUTPUT
        // INSERTED.Id, which ExecuteScalar reads below and stores in r.Id.
        if (r.Id == 0)
        {
            cmd.CommandText = @"INSERT INTO dbo.ReyonRoutes (SourceZoneId,ProductId,CategoryId,ReyonId,CreatedBy)
OUTPUT INSERTED.Id VALUES (@z,@p,@c,@r,@by);";
        }
        else
        {
            cmd.CommandText = @"UPDATE dbo.ReyonRoutes SET SourceZoneId=@z, ProductId=@p, CategoryId=@c, ReyonId=@r,
 UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", r.Id);
        }
        // Missing optional ids are sent as DBNull, because a parameter whose value is null is not
        // sent to SQL Server at all.
        cmd.Parameters.AddWithValue("@z", r.SourceZoneId ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("@p", r.ProductId ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("@c", r.CategoryId ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("@r", r.ReyonId);
        cmd.Parameters.AddWithValue("@by", userId ?? (object)System.DBNull.Value);
        if (r.Id == 0) r.Id = (int)cmd.ExecuteScalar()!;
        else cmd.ExecuteNonQuery();
        return r;
    }

    public void Delete(int id, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // The row stays in the table. GetAll without includeDeleted no longer returns it, and
        // Resolve no longer uses it.
        cmd.CommandText = "UPDATE dbo.ReyonRoutes SET IsDeleted=1, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@by", userId ?? (object)System.DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Belirli bir ürün+lokasyon için reyonu bulur.
    /// </summary>
    public int? Resolve(int zoneId, int productId)
    {
        using var conn = Database.OpenCompany();
        // Ürünün bağlı olduğu tüm kategoriler ve aktif kurallar okunup
        // öncelik sırasıyla değerlendirilir.
        var categoryIds = new List<int>();
        using (var cmd = conn.CreateCommand())
        {
            // Only live links count. A product in several categories can match a category rule on
            // any one of them.
            cmd.CommandText = "SELECT CategoryId FROM dbo.ProductCategoryLinks WHERE ProductId=@p AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@p", productId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) categoryIds.Add(r.GetInt32(0));
        }

        var routes = new List<(int? zone, int? product, int? category, int reyon)>();
        using (var cmd = conn.CreateCommand())
        {
            // Every live rule is loaded, and the tiers below filter in memory.
            cmd.CommandText = "SELECT SourceZoneId, ProductId, CategoryId, ReyonId FROM dbo.ReyonRoutes WHERE IsDeleted=0;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                routes.Add((r.IsDBNull(0) ? (int?)null : r.GetInt32(0),
                            r.IsDBNull(1) ? (int?)null : r.GetInt32(1),
                            r.IsDBNull(2) ? (int?)null : r.GetInt32(2),
                            r.GetInt32(3)));
        }

        // The cast to int? makes FirstOrDefault return null when nothing matches, so the ?? chain
        // moves on to the next tier. A plain int would yield 0 and end the chain there.
        int? pick(System.Func<(int? zone, int? product, int? category, int reyon), bool> pred) =>
            routes.Where(pred).Select(x => (int?)x.reyon).FirstOrDefault();

        // Tiers run from most to least specific: product, then category, then neither, and within
        // each an exact zone before a zone-free rule. Example: product 7 in zone 3 has categories
        // 2 and 5. The rules are (product 7, no zone, reyon 10) and (category 5, zone 3, reyon
        // 12). The result is 10. If no tier matches, the result is null.
        return pick(x => x.product == productId && x.zone == zoneId)
            ?? pick(x => x.product == productId && x.zone == null)
            ?? pick(x => x.category != null && categoryIds.Contains(x.category.Value) && x.zone == zoneId)
            ?? pick(x => x.category != null && categoryIds.Contains(x.category.Value) && x.zone == null)
            ?? pick(x => x.product == null && x.category == null && x.zone == zoneId)
            ?? pick(x => x.product == null && x.category == null && x.zone == null);
    }
}
