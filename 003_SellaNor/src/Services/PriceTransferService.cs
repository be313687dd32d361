/*
 * Replaces a target branch's general product prices with copies of a source branch's, inside one
 * transaction, and returns how many prices were copied. General means rows with no customer,
 * customer group or price list. All other rows in either branch are left alone.
 */
using System;
using Microsoft.Data.SqlClient;
using SellaNor.Data;

namespace SellaNor.Services;

public class PriceTransferService
{
    public int Transfer(int sourceBranchId, int targetBranchId, int? userId)
    {
        // The same branch is rejected, since the soft-delete would otherwise remove the very rows
        // the copy then reads, and 0 would be copied.
        if (sourceBranchId == targetBranchId) throw new ArgumentException("Kaynak ve hedef şube aynı olamaz.");

        using var c = Database.OpenCompany();
        using var tx = c.BeginTransaction();
        try
        {
            // 1) Hedef şubede genel fiyatları yumuşak-sil (özel kural bazlılara dokunma)
            using (var del = c.CreateCommand())
            {
                del.Transaction = tx;
                // Runs before the copy, so the newly inserted rows are not caught by this
                // soft-delete.
                del.CommandText = "UPDATE dbo.ProductPrices SET IsDeleted=1, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() " +
                                  "WHERE BranchId=@t AND IsDeleted=0 AND CustomerId IS NULL AND CustomerGroupId IS NULL AND PriceListId IS NULL;";
                del.Parameters.AddWithValue("@t", targetBranchId);
                del.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                del.ExecuteNonQuery();
            }

            // 2) Kaynak şubedeki genel fiyatları hedef şubeye kopyala
            int copied;
            using (var ins = c.CreateCommand())
            {
                ins.Transaction = tx;
                // Copies keep their dates, prices and active flag, but take the target branch and
                // the current user. SELECT @@ROWCOUNT reports the INSERT's row count. When the
                // source has no general prices it returns 0, and the target is left with none.
                ins.CommandText = @"
INSERT INTO dbo.ProductPrices (ProductId, UnitId, PriceType, Price, ListPrice, IsTaxIncluded, CurrencyId, BranchId, StartDateTime, EndDateTime, CustomerId, CustomerGroupId, PriceListId, IsActive, CreatedBy)
SELECT ProductId, UnitId, PriceType, Price, ListPrice, IsTaxIncluded, CurrencyId, @t, StartDateTime, EndDateTime, CustomerId, CustomerGroupId, PriceListId, IsActive, @by
FROM dbo.ProductPrices WHERE BranchId=@s AND IsDeleted=0 AND CustomerId IS NULL AND CustomerGroupId IS NULL AND PriceListId IS NULL;
SELECT @@ROWCOUNT;";
                ins.Parameters.AddWithValue("@t", targetBranchId);
                ins.Parameters.AddWithValue("@s", sourceBranchId);
                ins.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                copied = (int)ins.ExecuteScalar()!;
            }

            tx.Commit();
            return copied;
        }
        catch { tx.Rollback(); throw; }
    }
}
