/*
 * Reads and sets, per branch, whether each product is stopped from sale. The flag lives in
 * ProductBranchSettings rows keyed by product and branch: a row is updated when present and
 * inserted otherwise, and a product with no row counts as not stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Ürün bazlı şube ayarları — şimdilik "satışa kapalı".</summary>
public class ProductBranchSettingsService
{
    public List<ProductSalesStatus> GetSalesStatus(int branchId)
    {
        var list = new List<ProductSalesStatus>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // The left join with ISNULL lists every non-deleted product, and reports false where the
        // branch has no settings row.
        cmd.CommandText = @"
SELECT p.Id, p.Code, p.Name, ISNULL(s.IsSalesStopped, 0)
FROM dbo.Products p
LEFT JOIN dbo.ProductBranchSettings s ON s.ProductId = p.Id AND s.BranchId = @b AND s.IsDeleted = 0
WHERE p.IsDeleted = 0
ORDER BY p.Code;";
        cmd.Parameters.AddWithValue("@b", branchId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductSalesStatus
            {
                ProductId = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2),
                IsSalesStopped = r.GetBoolean(3)
            });
        return list;
    }

    public void SetSalesStopped(IEnumerable<int> productIds, int branchId, bool stopped, int? userId)
    {
        using var c = Database.OpenCompany();
        // Duplicates are removed so each product is written once, and an empty list writes
        // nothing.
        foreach (var pid in productIds.Distinct())
        {
            using var cmd = c.CreateCommand();
            // Updates the live row if one exists and inserts one otherwise. Each product runs as
            // its own statement with no enclosing transaction, so an exception partway through
            // leaves the earlier products already changed.
            cmd.CommandText = @"
IF EXISTS (SELECT 1 FROM dbo.ProductBranchSettings WHERE ProductId=@p AND BranchId=@b AND IsDeleted=0)
    UPDATE dbo.ProductBranchSettings SET IsSalesStopped=@s, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME()
        WHERE ProductId=@p AND BranchId=@b AND IsDeleted=0;
ELSE
    INSERT INTO dbo.ProductBranchSettings (ProductId, BranchId, IsSalesStopped, CreatedBy)
        VALUES (@p, @b, @s, @By);";
            cmd.Parameters.AddWithValue("@p", pid);
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@s", stopped);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }
}
