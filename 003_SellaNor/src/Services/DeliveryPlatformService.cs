/*
 * Reads and saves per-branch API settings for the online delivery platforms in
 * dbo.DeliveryPlatformSettings, with one row per branch and platform. GetByBranch decrypts the
 * stored keys and adds blank entries, so the caller gets exactly one setting for each entry of
 * OnlinePlatforms, in that order. Save encrypts the keys again and either inserts or updates the
 * matching row. IsConfigured and EnsureConfiguredForSend check a setting before a send.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Paket Servis platform ayarları (Trendyol/Getir/Yemeksepeti/Migros).</summary>
public class DeliveryPlatformService
{
    public List<DeliveryPlatformSetting> GetByBranch(int branchId)
    {
        // Settings are keyed by the raw platform number, so if several rows share a platform the
        // last one read wins. Rows whose platform is not in OnlinePlatforms are read but never
        // returned.
        var map = new Dictionary<int, DeliveryPlatformSetting>();
        using (var conn = Database.OpenCompany())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, BranchId, Platform, StoreId, ApiKey, SecretKey, IsEnabled FROM dbo.DeliveryPlatformSettings WHERE BranchId=@b;";
            cmd.Parameters.AddWithValue("@b", branchId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                map[r.GetInt32(2)] = new DeliveryPlatformSetting
                {
                    Id = r.GetInt32(0), BranchId = r.GetInt32(1), Platform = (DeliveryPlatform)r.GetInt32(2),
                    StoreId = r.IsDBNull(3) ? null : r.GetString(3),
                    ApiKey = r.IsDBNull(4) ? null : SecretProtector.Unprotect(r.GetString(4)),
                    SecretKey = r.IsDBNull(5) ? null : SecretProtector.Unprotect(r.GetString(5)),
                    IsEnabled = r.GetBoolean(6)
                };
            }
        }
        // Online platformlar için satırları her zaman göster (kayıt yoksa boş).
        var list = new List<DeliveryPlatformSetting>();
        foreach (var p in OnlinePlatforms)
        {
            // A platform with no stored row gets a blank setting with only BranchId and Platform
            // filled in, so passing it to Save later takes the insert path.
            list.Add(map.TryGetValue((int)p, out var s) ? s : new DeliveryPlatformSetting { BranchId = branchId, Platform = p });
        }
        return list;
    }

    /// <summary>
    /// Sets both which platforms GetByBranch returns and the order they come back in.
    /// </summary>
    public static readonly DeliveryPlatform[] OnlinePlatforms =
    { DeliveryPlatform.Trendyol, DeliveryPlatform.Getir, DeliveryPlatform.YemekSepeti, DeliveryPlatform.Migros };

    public void Save(DeliveryPlatformSetting s, int? userId)
    {
        using var conn = Database.OpenCompany();
        int? existing;
        using (var find = conn.CreateCommand())
        {
            find.CommandText = "SELECT Id FROM dbo.DeliveryPlatformSettings WHERE BranchId=@b AND Platform=@p;";
            find.Parameters.AddWithValue("@b", s.BranchId);
            find.Parameters.AddWithValue("@p", (int)s.Platform);
            // ExecuteScalar returns null when no row matches, so existing stays null and the
            // insert branch runs.
            existing = find.ExecuteScalar() as int?;
        }

        using var cmd = conn.CreateCommand();
        if (existing == null)
        {
            cmd.CommandText = "INSERT INTO dbo.DeliveryPlatformSettings (BranchId, Platform, StoreId, ApiKey, SecretKey, IsEnabled, CreatedBy) " +
                              "VALUES (@b,@p,@s,@a,@k,@e,@by);";
        }
        else
        {
            cmd.CommandText = "UPDATE dbo.DeliveryPlatformSettings SET StoreId=@s, ApiKey=@a, SecretKey=@k, IsEnabled=@e, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
            // @id is bound only for the update, which matches the row by the Id found above rather
            // than by branch and platform again.
            cmd.Parameters.AddWithValue("@id", existing.Value);
        }
        cmd.Parameters.AddWithValue("@b", s.BranchId);
        cmd.Parameters.AddWithValue("@p", (int)s.Platform);
        CompanyService.AddNullable(cmd, "@s", s.StoreId);
        // API anahtarları DPAPI ile şifrelenip saklanır.
        CompanyService.AddNullable(cmd, "@a", SecretProtector.Protect(s.ApiKey));
        CompanyService.AddNullable(cmd, "@k", SecretProtector.Protect(s.SecretKey));
        cmd.Parameters.AddWithValue("@e", s.IsEnabled);
        // A null userId is written as DBNull.Value, so CreatedBy or UpdatedBy is stored as SQL
        // NULL.
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Platform ayarı etkin ve mağaza/anahtar bilgileri eksiksiz mi?</summary>
    public static bool IsConfigured(DeliveryPlatformSetting s)
        => s.IsEnabled && !string.IsNullOrWhiteSpace(s.StoreId) && !string.IsNullOrWhiteSpace(s.ApiKey) && !string.IsNullOrWhiteSpace(s.SecretKey);

    /// <summary>Gönderim öncesi kontrol: platform entegrasyonu aktif olmadığından
    /// her durumda hata fırlatır; gönderim yapılmaz.</summary>
    public static void EnsureConfiguredForSend(DeliveryPlatformSetting s)
    {
        // A setting that fails IsConfigured gets the configuration message. One that passes falls
        // through to the second throw.
        if (!IsConfigured(s))
            throw new InvalidOperationException(s.PlatformText + " entegrasyonu yapılandırılmadı (etkin/mağaza/anahtar eksik); gönderim yapılamaz.");
        throw new InvalidOperationException(s.PlatformText + " online entegrasyonu henüz aktif değil (eklenti modül). GERÇEK GÖNDERİM YAPILMADI.");
    }
}
