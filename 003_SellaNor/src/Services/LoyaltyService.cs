/*
 * Keeps customer loyalty points in the company database. A single settings row with Id 1 holds the
 * active flag, the earn rate (points per currency unit collected) and the redeem rate (currency
 * value of one point). The public methods open their own company connections to read or save
 * settings, balances and history. The internal Tx methods run on a connection and transaction
 * owned by the caller: each one reads the settings in that transaction, makes sure the customer
 * has an account, changes the points, and writes a movement row. The caller's commit or rollback
 * therefore applies to the balance change and its movement record together.
 */
using System;
using System.Collections.Generic;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>
/// Sadakat / puan (CRM) altyapisi. Hesaplar: LoyaltyAccounts.
/// Puan para birimi DEGIL — sadakat ayarindaki RedeemRate ile ₺'ye cevrilir.
/// Kazanma: tahsil edilen tutar * EarnRate.
/// Harcama: adisyonda odeme olarak.
/// </summary>
public class LoyaltyService
{
    // ===== Ayarlar (tek global satir) =====
    public LoyaltySettings GetSettings()
    {
        // If the settings row is missing, the defaults below are returned: inactive, earn rate 0
        // and redeem rate 1.
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT IsActive, EarnRate, RedeemRate FROM dbo.LoyaltySettings WHERE Id=1;";
        using var r = cmd.ExecuteReader();
        if (r.Read())
            return new LoyaltySettings { IsActive = r.GetBoolean(0), EarnRate = r.GetDecimal(1), RedeemRate = r.GetDecimal(2) };
        return new LoyaltySettings { IsActive = false, EarnRate = 0m, RedeemRate = 1m };
    }

    public void SaveSettings(LoyaltySettings s, int? userId)
    {
        // EarnRate may be 0, which makes earning skip quietly. RedeemRate must be above 0 because
        // points are computed by dividing an amount by it.
        if (s.EarnRate < 0) throw new ArgumentException("Kazanım oranı negatif olamaz.");
        if (s.RedeemRate <= 0) throw new ArgumentException("Harcama oranı (1 puanın ₺ karşılığı) 0'dan büyük olmalı.");
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // MERGE on the fixed Id 1 updates the single settings row or creates it, so the table
        // never gets a second settings row from here.
        cmd.CommandText = @"
MERGE dbo.LoyaltySettings AS t USING (SELECT 1 AS Id) AS s ON t.Id=s.Id
WHEN MATCHED THEN UPDATE SET IsActive=@act, EarnRate=@earn, RedeemRate=@redeem, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT (Id, IsActive, EarnRate, RedeemRate, CreatedBy) VALUES (1,@act,@earn,@redeem,@by);";
        cmd.Parameters.AddWithValue("@act", s.IsActive);
        cmd.Parameters.AddWithValue("@earn", s.EarnRate);
        cmd.Parameters.AddWithValue("@redeem", s.RedeemRate);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    // Toplam sorumluluk = tum hesaplarin puan toplaminin ₺ karsiligi.
    public decimal GetTotalLiability()
    {
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // ISNULL turns an empty table into 0. The sum is then valued at the current redeem rate;
        // for example 1,500 points at 0.05 gives 75.00, rounded to 2 decimals.
        cmd.CommandText = "SELECT ISNULL(SUM(Points),0) FROM dbo.LoyaltyAccounts;";
        var points = cmd.ExecuteScalar() is decimal p ? p : 0m;
        var s = GetSettings();
        // A redeem rate at or below 0 is treated as 1 here, the same fallback the Tx methods use.
        return Math.Round(points * (s.RedeemRate <= 0 ? 1m : s.RedeemRate), 2);
    }

    public decimal GetBalance(int customerId)
    {
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // A customer with no account returns no row, so ExecuteScalar gives null and the method
        // returns 0.
        cmd.CommandText = "SELECT ISNULL(Points,0) FROM dbo.LoyaltyAccounts WHERE CustomerId=@c;";
        cmd.Parameters.AddWithValue("@c", customerId);
        var v = cmd.ExecuteScalar();
        return v is decimal d ? d : 0m;
    }

    // Transaction icinde ayarlari okur; program aktifse 1, degilse 0 doner.
    static decimal GetSettingsTx(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx,
        out decimal earn, out decimal redeem)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT IsActive, EarnRate, RedeemRate FROM dbo.LoyaltySettings WHERE Id=1;";
        using var r = cmd.ExecuteReader();
        if (r.Read()) { earn = r.GetDecimal(1); redeem = r.GetDecimal(2); return r.GetBoolean(0) ? 1m : 0m; }
        earn = 0m; redeem = 1m; return 0m;
    }

    /// <summary>
    /// Creates a zero-point account for the customer if none exists, inside the caller's
    /// transaction. This lets the UPDATE statements that follow always find a row to change.
    /// </summary>
    static void EnsureAccount(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx, int customerId, int? userId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "IF NOT EXISTS (SELECT 1 FROM dbo.LoyaltyAccounts WHERE CustomerId=@c) INSERT INTO dbo.LoyaltyAccounts (CustomerId, Points, CreatedBy) VALUES (@c, 0, @by);";
        cmd.Parameters.AddWithValue("@c", customerId);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Adisyon harcamasi: TL tutari RedeemRate ile puana cevrilip bakiyeden dusulur.</summary>
    internal static void RedeemTx(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx,
        int customerId, decimal amount, int? orderId, int? clFicheId, int? userId)
    {
        if (amount <= 0) throw new InvalidOperationException("Geçersiz puan harcama tutarı.");
        var enabled = GetSettingsTx(c, tx, out _, out var redeem);
        if (enabled <= 0) throw new InvalidOperationException("Sadakat programı aktif değil.");
        if (redeem <= 0) redeem = 1m;
        // Converts a currency amount into points. For example, 25 at a redeem rate of 0.10 is 250
        // points; 10 at a rate of 0.03 is 333.33 after rounding.
        var points = Math.Round(amount / redeem, 2);

        EnsureAccount(c, tx, customerId, userId);

        decimal bal;
        using (var g = c.CreateCommand())
        {
            g.Transaction = tx;
            // UPDLOCK with ROWLOCK keeps the account row locked until the caller's transaction
            // ends. Another redemption for the same customer then waits here, so two redemptions
            // cannot both pass the balance check against the same balance.
            g.CommandText = "SELECT Points FROM dbo.LoyaltyAccounts WITH (UPDLOCK, ROWLOCK) WHERE CustomerId=@c;";
            g.Parameters.AddWithValue("@c", customerId); bal = (decimal)g.ExecuteScalar()!;
        }
        // Both sides are compared at 2 decimals. With a balance of 100 and 250 points needed, this
        // throws and nothing is deducted.
        if (Math.Round(bal, 2) < Math.Round(points, 2))
            throw new InvalidOperationException($"Puan bakiyesi yetersiz. Bakiye {bal:N0} puan, gerekli {points:N0} puan.");

        using (var u = c.CreateCommand())
        {
            u.Transaction = tx;
            u.CommandText = "UPDATE dbo.LoyaltyAccounts SET Points=Points-@p, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE CustomerId=@c;";
            u.Parameters.AddWithValue("@p", points);
            u.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
            u.Parameters.AddWithValue("@c", customerId);
            u.ExecuteNonQuery();
        }
        // The movement stores the points as a positive number; the Harcama type is what marks it
        // as spent.
        PostMovement(c, tx, customerId, LoyaltyMovementType.Harcama, points, amount, orderId, clFicheId, "Adisyon puan harcaması", userId);
    }

    /// <summary>Puan harcamasinin geri iadesi (amount = TL, RedeemRate ile puan).</summary>
    internal static void RefundTx(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx,
        int customerId, decimal amount, int? orderId, int? clFicheId, int? userId)
    {
        if (amount <= 0) throw new InvalidOperationException("Geçersiz puan iade tutarı.");
        // Unlike RedeemTx, this does not check whether the program is active, so a refund goes
        // through even after the program is switched off. Points are recomputed from the redeem
        // rate at refund time.
        GetSettingsTx(c, tx, out _, out var redeem);
        if (redeem <= 0) redeem = 1m;
        var points = Math.Round(amount / redeem, 2);
        // An amount so small that it rounds to 0 points is ignored, with no account created and no
        // movement written.
        if (points <= 0) return;

        EnsureAccount(c, tx, customerId, userId);
        using (var u = c.CreateCommand())
        {
            u.Transaction = tx;
            u.CommandText = "UPDATE dbo.LoyaltyAccounts SET Points=Points+@p, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE CustomerId=@c;";
            u.Parameters.AddWithValue("@p", points);
            u.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
            u.Parameters.AddWithValue("@c", customerId);
            u.ExecuteNonQuery();
        }
        // The refund is logged as a Kazanim movement; only its note tells it apart from points
        // earned.
        PostMovement(c, tx, customerId, LoyaltyMovementType.Kazanim, points, amount, orderId, clFicheId, "Adisyon puan harcaması iadesi", userId);
    }

    /// <summary>Adisyon TAHSIL akisinda cagrilir: tahsil edilen tutar * EarnRate = puan kazanimi.</summary>
    internal static void EarnTx(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx,
        int customerId, decimal collectedAmount, int? orderId, int? clFicheId, int? userId)
    {
        // Earning never throws. A non-positive amount, an inactive program, a zero earn rate or a
        // result that rounds to 0 points all return without writing anything.
        if (collectedAmount <= 0) return;
        var enabled = GetSettingsTx(c, tx, out var earn, out _);
        if (enabled <= 0 || earn <= 0) return;
        // For example, 200 collected at an earn rate of 0.05 gives 10 points.
        var points = Math.Round(collectedAmount * earn, 2);
        if (points <= 0) return;

        EnsureAccount(c, tx, customerId, userId);
        using (var u = c.CreateCommand())
        {
            u.Transaction = tx;
            u.CommandText = "UPDATE dbo.LoyaltyAccounts SET Points=Points+@p, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE CustomerId=@c;";
            u.Parameters.AddWithValue("@p", points);
            u.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
            u.Parameters.AddWithValue("@c", customerId);
            u.ExecuteNonQuery();
        }
        PostMovement(c, tx, customerId, LoyaltyMovementType.Kazanim, points, collectedAmount, orderId, clFicheId, "Adisyon puan kazanımı", userId);
    }

    /// <summary>
    /// Returns at most `top` movements for the customer, newest first, because a higher Id means a
    /// later insert. Nullable columns come back as null.
    /// </summary>
    public List<LoyaltyMovement> GetMovements(int customerId, int top = 200)
    {
        var list = new List<LoyaltyMovement>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
SELECT TOP (@n) Id, CustomerId, Type, Points, Amount, OrderId, RefClFicheId, Note, MoveDate
FROM dbo.LoyaltyMovements WHERE CustomerId=@c ORDER BY Id DESC;";
        cmd.Parameters.AddWithValue("@n", top);
        cmd.Parameters.AddWithValue("@c", customerId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new LoyaltyMovement
            {
                Id = r.GetInt32(0), CustomerId = r.GetInt32(1), Type = (LoyaltyMovementType)r.GetInt32(2),
                Points = r.GetDecimal(3), Amount = r.GetDecimal(4),
                OrderId = r.IsDBNull(5) ? null : r.GetInt32(5),
                RefClFicheId = r.IsDBNull(6) ? null : r.GetInt32(6),
                Note = r.IsDBNull(7) ? null : r.GetString(7),
                MoveDate = r.GetDateTime(8)
            });
        }
        return list;
    }

    /// <summary>
    /// Writes a single history row on the caller's transaction, stamped with the server's UTC time,
    /// so it is committed or rolled back together with the balance change.
    /// </summary>
    static void PostMovement(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx,
        int customerId, LoyaltyMovementType type, decimal points, decimal amount,
        int? orderId, int? clFicheId, string? note, int? userId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO dbo.LoyaltyMovements (CustomerId, Type, Points, Amount, OrderId, RefClFicheId, Note, MoveDate, CreatedBy)
VALUES (@c,@t,@p,@a,@o,@ref,@note,SYSUTCDATETIME(),@by);";
        cmd.Parameters.AddWithValue("@c", customerId);
        cmd.Parameters.AddWithValue("@t", (int)type);
        cmd.Parameters.AddWithValue("@p", points);
        cmd.Parameters.AddWithValue("@a", amount);
        cmd.Parameters.AddWithValue("@o", (object?)orderId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ref", (object?)clFicheId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@note", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
