/*
 * Reads and writes sales campaigns in the company database, along with each campaign's branch
 * list, product conditions and gift products. Reads run the shared campaign query, turn each row
 * into a Campaign with Map, then fill the child lists with LoadDetails on the same connection.
 * Save validates the campaign, inserts or updates its row, then deletes and rewrites its branch,
 * condition and gift rows. SetActive and Delete change only flags on the campaign row and leave
 * its child rows untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Kampanya CRUD + dolu şube/koşul/hediye verisinin toplu yüklenmesi.</summary>
public class CampaignService
{
    /// <summary>
    /// Column order matters: Map reads these 23 columns by ordinal position, so cat.Name is 19,
    /// pr.Name is 20, and Stackable and IsMandatory are 21 and 22. Any added column must be matched
    /// in Map.
    /// </summary>
    private const string SelectBase = @"
SELECT c.Id, c.Code, c.Name, c.Description, c.Type, c.Value, c.TargetCategoryId, c.TargetProductId,
       c.MinAmount, c.BuyQty, c.PayQty, c.StartDateTime, c.EndDateTime, c.DaysOfWeek, c.DailyStartMin, c.DailyEndMin,
       c.AllBranches, c.IsActive, c.IsDeleted, cat.Name, pr.Name, c.Stackable, c.IsMandatory
FROM dbo.Campaigns c
LEFT JOIN dbo.ProductCategories cat ON cat.Id = c.TargetCategoryId
LEFT JOIN dbo.Products pr ON pr.Id = c.TargetProductId";

    public List<Campaign> GetAll(bool includeDeleted = false)
    {
        var list = new List<Campaign>();
        using var cn = Database.OpenCompany();
        using (var cmd = cn.CreateCommand())
        {
            // With @inc=1 the first condition is true and deleted campaigns are returned too.
            // Active campaigns sort first, then by name.
            cmd.CommandText = SelectBase + " WHERE (@inc=1 OR c.IsDeleted=0) ORDER BY c.IsActive DESC, c.Name;";
            cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Map(r));
        }
        // The reader's block has already ended here, so the connection is free for the detail
        // queries that LoadDetails runs on it.
        LoadDetails(cn, list);
        return list;
    }

    public Campaign? GetById(int id)
    {
        using var cn = Database.OpenCompany();
        Campaign? m = null;
        using (var cmd = cn.CreateCommand())
        {
            // There is no IsDeleted filter, so a soft-deleted campaign is still returned by its
            // Id. If no row matches, the result is null and no detail queries run.
            cmd.CommandText = SelectBase + " WHERE c.Id=@id;";
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            if (r.Read()) m = Map(r);
        }
        if (m != null) LoadDetails(cn, new List<Campaign> { m });
        return m;
    }

    /// <summary>Sepette uygulanacak, geçerlilik koşullarını sağlayan kampanyalar.</summary>
    public List<Campaign> GetActive(int branchId, DateTime now)
        => GetAll().Where(c => c.IsValidNow(branchId, now)).ToList();

    /// <summary>
    /// Returns the same instance it was given. For a new campaign the generated Id is written into
    /// it, but BranchIds, Conditions and Gifts keep the caller's values and are not read back.
    /// </summary>
    public Campaign Save(Campaign m, int? userId)
    {
        var code = CodeHelper.Normalize(m.Code);
        // The code is checked after normalization, so input that normalizes to nothing is rejected
        // even when the raw text was not blank.
        if (code.Length == 0) throw new ArgumentException("Geçerli bir kampanya kodu giriniz.");
        if (string.IsNullOrWhiteSpace(m.Name)) throw new ArgumentException("Kampanya adı boş olamaz.");
        // An end time equal to the start time passes this check.
        if (m.EndDateTime < m.StartDateTime) throw new InvalidOperationException("Bitiş tarihi başlangıçtan önce olamaz.");

        // The campaign row and its branch, condition and gift rows are written in one transaction,
        // so a failed insert leaves the old sets in place.
        using var scope = new TransactionScope();
        using var cn = Database.OpenCompany();
        using (var chk = cn.CreateCommand())
        {
            // The row being saved is excluded through Id<>@id. A new campaign has Id 0, which
            // matches no existing row, so it is compared against every non-deleted campaign. A
            // deleted campaign's code can be reused.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.Campaigns WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            chk.Parameters.AddWithValue("@c", code);
            chk.Parameters.AddWithValue("@id", m.Id);
            if ((int)chk.ExecuteScalar()! > 0) throw new InvalidOperationException($"'{code}' kodlu kampanya zaten var.");
        }

        using (var cmd = cn.CreateCommand())
        {
            if (m.Id == 0)
            {
                // OUTPUT INSERTED.Id returns the new identity as the scalar result. That value
                // becomes m.Id, which the child inserts below depend on.
                cmd.CommandText = @"
INSERT INTO dbo.Campaigns (Code, Name, Description, Type, Value, TargetCategoryId, TargetProductId, MinAmount, BuyQty, PayQty, StartDateTime, EndDateTime, DaysOfWeek, DailyStartMin, DailyEndMin, AllBranches, IsActive, Stackable, IsMandatory, CreatedBy)
OUTPUT INSERTED.Id VALUES (@code,@name,@desc,@type,@val,@cat,@prod,@min,@buy,@pay,@s,@e,@dow,@ds,@de,@all,@act,@stack,@mand,@by);";
            }
            else
            {
                cmd.CommandText = @"
UPDATE dbo.Campaigns SET Code=@code, Name=@name, Description=@desc, Type=@type, Value=@val, TargetCategoryId=@cat, TargetProductId=@prod,
    MinAmount=@min, BuyQty=@buy, PayQty=@pay, StartDateTime=@s, EndDateTime=@e, DaysOfWeek=@dow, DailyStartMin=@ds, DailyEndMin=@de,
    AllBranches=@all, IsActive=@act, Stackable=@stack, IsMandatory=@mand, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@id", m.Id);
            }
            cmd.Parameters.AddWithValue("@code", code);
            // The name is trimmed but the description is stored as given; a null description
            // becomes NULL.
            cmd.Parameters.AddWithValue("@name", m.Name.Trim());
            cmd.Parameters.AddWithValue("@desc", (object?)m.Description ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@type", (int)m.Type);
            cmd.Parameters.AddWithValue("@val", m.Value);
            cmd.Parameters.AddWithValue("@cat", (object?)m.TargetCategoryId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@prod", (object?)m.TargetProductId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@min", m.MinAmount);
            cmd.Parameters.AddWithValue("@buy", m.BuyQty);
            cmd.Parameters.AddWithValue("@pay", m.PayQty);
            cmd.Parameters.AddWithValue("@s", m.StartDateTime);
            cmd.Parameters.AddWithValue("@e", m.EndDateTime);
            cmd.Parameters.AddWithValue("@dow", m.DaysOfWeek);
            cmd.Parameters.AddWithValue("@ds", (object?)m.DailyStartMin ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@de", (object?)m.DailyEndMin ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@all", m.AllBranches);
            cmd.Parameters.AddWithValue("@act", m.IsActive);
            cmd.Parameters.AddWithValue("@stack", m.Stackable);
            cmd.Parameters.AddWithValue("@mand", m.IsMandatory);
            cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
            // The insert path reads the new Id from the OUTPUT clause. The update path runs
            // without checking how many rows changed.
            if (m.Id == 0) m.Id = (int)cmd.ExecuteScalar()!;
            else cmd.ExecuteNonQuery();
        }

        // Şubeler: önce sil, yeniden yaz
        using (var del = cn.CreateCommand())
        {
            del.CommandText = "DELETE FROM dbo.CampaignBranches WHERE CampaignId=@c;";
            del.Parameters.AddWithValue("@c", m.Id);
            del.ExecuteNonQuery();
        }
        // When AllBranches is true the delete above leaves the campaign with no branch rows.
        // Otherwise each distinct branch Id is written once; for example, BranchIds {3, 3, 5}
        // produces two rows.
        if (!m.AllBranches)
        {
            foreach (var bId in m.BranchIds.Distinct())
            {
                using var ins = cn.CreateCommand();
                ins.CommandText = "INSERT INTO dbo.CampaignBranches (CampaignId, BranchId, CreatedBy) VALUES (@c,@b,@by);";
                ins.Parameters.AddWithValue("@c", m.Id);
                ins.Parameters.AddWithValue("@b", bId);
                ins.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                ins.ExecuteNonQuery();
            }
        }

        // Hediye koşul + ürünleri: önce sil, yeniden yaz
        using (var del = cn.CreateCommand())
        {
            // Conditions and gifts are cleared for every campaign type. A campaign changed from
            // Hediye to another type therefore loses its old conditions and gifts.
            del.CommandText = "DELETE FROM dbo.CampaignConditions WHERE CampaignId=@c; DELETE FROM dbo.CampaignGifts WHERE CampaignId=@c;";
            del.Parameters.AddWithValue("@c", m.Id);
            del.ExecuteNonQuery();
        }
        if (m.Type == CampaignType.Hediye)
        {
            // Entries with a non-positive product Id or quantity are dropped without an error. For
            // example, a condition with ProductId 7 and MinQty 0 is not stored.
            foreach (var cond in m.Conditions.Where(x => x.ProductId > 0 && x.MinQty > 0))
            {
                using var ins = cn.CreateCommand();
                ins.CommandText = "INSERT INTO dbo.CampaignConditions (CampaignId, ProductId, MinQty, CreatedBy) VALUES (@c,@p,@q,@by);";
                ins.Parameters.AddWithValue("@c", m.Id);
                ins.Parameters.AddWithValue("@p", cond.ProductId);
                ins.Parameters.AddWithValue("@q", cond.MinQty);
                ins.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                ins.ExecuteNonQuery();
            }
            foreach (var g in m.Gifts.Where(x => x.ProductId > 0 && x.Qty > 0))
            {
                using var ins = cn.CreateCommand();
                ins.CommandText = "INSERT INTO dbo.CampaignGifts (CampaignId, ProductId, Qty, CreatedBy) VALUES (@c,@p,@q,@by);";
                ins.Parameters.AddWithValue("@c", m.Id);
                ins.Parameters.AddWithValue("@p", g.ProductId);
                ins.Parameters.AddWithValue("@q", g.Qty);
                ins.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                ins.ExecuteNonQuery();
            }
        }
        // Complete is the last step, so an exception anywhere above ends the scope without
        // committing.
        scope.Complete();
        return m;
    }

    /// <summary>
    /// Only the flag and audit columns change. No error is raised if the Id does not exist.
    /// </summary>
    public void SetActive(int id, bool active, int? userId)
    {
        using var cn = Database.OpenCompany();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE dbo.Campaigns SET IsActive=@a, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@a", active);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public void Delete(int id, int? userId)
    {
        using var cn = Database.OpenCompany();
        using var cmd = cn.CreateCommand();
        // Soft delete: the row stays and is only marked IsDeleted=1, so GetAll skips it unless
        // includeDeleted is set, while GetById still finds it.
        cmd.CommandText = "UPDATE dbo.Campaigns SET IsDeleted=1, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends to the lists already on each campaign, so callers pass freshly mapped campaigns. All
    /// detail rows for the whole list come from three queries rather than one query per campaign.
    /// </summary>
    private static void LoadDetails(SqlConnection c, List<Campaign> list)
    {
        // An empty list would produce an empty IN () clause, which is invalid SQL.
        if (list.Count == 0) return;
        // ToDictionary throws if two campaigns in the list share an Id. The dictionary routes each
        // detail row to its campaign.
        var byId = list.ToDictionary(x => x.Id);
        // The Ids are integers joined into an IN list, for example "4,9,12", and placed directly
        // in the query text.
        string ids = string.Join(",", byId.Keys);
        // Şubeler
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = $"SELECT CampaignId, BranchId FROM dbo.CampaignBranches WHERE CampaignId IN ({ids});";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (byId.TryGetValue(r.GetInt32(0), out var camp)) camp.BranchIds.Add(r.GetInt32(1));
        }
        // Koşullar (product isimleriyle)
        using (var cmd = c.CreateCommand())
        {
            // Because of the LEFT JOIN, a condition whose product row is missing keeps a null
            // ProductName. ORDER BY cc.Id returns conditions in the order they were inserted.
            cmd.CommandText = $@"SELECT cc.Id, cc.CampaignId, cc.ProductId, cc.MinQty, p.Name FROM dbo.CampaignConditions cc LEFT JOIN dbo.Products p ON p.Id=cc.ProductId WHERE cc.CampaignId IN ({ids}) ORDER BY cc.Id;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (byId.TryGetValue(r.GetInt32(1), out var camp))
                    camp.Conditions.Add(new CampaignCondition { Id = r.GetInt32(0), CampaignId = r.GetInt32(1), ProductId = r.GetInt32(2), MinQty = r.GetDecimal(3), ProductName = r.IsDBNull(4) ? null : r.GetString(4) });
        }
        // Hediyeler (product isimleriyle)
        using (var cmd = c.CreateCommand())
        {
            // Gifts follow the same pattern as conditions: a null name when the product is
            // missing, and insertion order.
            cmd.CommandText = $@"SELECT g.Id, g.CampaignId, g.ProductId, g.Qty, p.Name FROM dbo.CampaignGifts g LEFT JOIN dbo.Products p ON p.Id=g.ProductId WHERE g.CampaignId IN ({ids}) ORDER BY g.Id;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (byId.TryGetValue(r.GetInt32(1), out var camp))
                    camp.Gifts.Add(new CampaignGift { Id = r.GetInt32(0), CampaignId = r.GetInt32(1), ProductId = r.GetInt32(2), Qty = r.GetDecimal(3), ProductName = r.IsDBNull(4) ? null : r.GetString(4) });
        }
    }

    /// <summary>
    /// Turns one row of the SelectBase query into a Campaign without loading any child lists. Type
    /// is cast from its stored integer without a range check. Only the columns that can be null are
    /// checked with IsDBNull first.
    /// </summary>
    private static Campaign Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Code = r.GetString(1),
        Name = r.GetString(2),
        Description = r.IsDBNull(3) ? null : r.GetString(3),
        Type = (CampaignType)r.GetInt32(4),
        Value = r.GetDecimal(5),
        TargetCategoryId = r.IsDBNull(6) ? null : r.GetInt32(6),
        TargetProductId = r.IsDBNull(7) ? null : r.GetInt32(7),
        MinAmount = r.GetDecimal(8),
        BuyQty = r.GetDecimal(9),
        PayQty = r.GetDecimal(10),
        StartDateTime = r.GetDateTime(11),
        EndDateTime = r.GetDateTime(12),
        DaysOfWeek = r.GetInt32(13),
        DailyStartMin = r.IsDBNull(14) ? null : r.GetInt32(14),
        DailyEndMin = r.IsDBNull(15) ? null : r.GetInt32(15),
        AllBranches = r.GetBoolean(16),
        IsActive = r.GetBoolean(17),
        IsDeleted = r.GetBoolean(18),
        TargetCategoryName = r.IsDBNull(19) ? null : r.GetString(19),
        TargetProductName = r.IsDBNull(20) ? null : r.GetString(20),
        Stackable = r.GetBoolean(21),
        IsMandatory = r.GetBoolean(22),
    };
}
