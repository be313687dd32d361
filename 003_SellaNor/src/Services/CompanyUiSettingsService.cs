/*
 * Stores two UI version strings in a single row (Id=1) of dbo.CompanyUiSettings, reading and
 * writing them through either the current company connection or a connection opened by database
 * name, for example from the login screen. Both the read and write paths pass each value through
 * UiVersions.Normalize. A missing row reads as a default-constructed settings object. Writes
 * create or update that one row in a single batch.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Şirket geneli (evrensel) arayüz sürüm seçimleri — tüm bilgisayarlarda aynı.</summary>
public class CompanyUiSettingsService
{
    public CompanyUiSettings Get()
    {
        using var conn = Database.OpenCompany();
        return Read(conn);
    }

    /// <summary>Oturum açmadan (giriş ekranı) bir şirketin ayarını okur — aynı bilgisayarda aynı DB.</summary>
    public static CompanyUiSettings GetFor(string databaseName)
    {
        using var conn = Database.OpenConnection(databaseName);
        return Read(conn);
    }

    private static CompanyUiSettings Read(SqlConnection c)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT AdisyonVersion, MutfakVersion FROM dbo.CompanyUiSettings WHERE Id=1;";
        using var r = cmd.ExecuteReader();
        // With no Id=1 row, the caller gets the object's own default values instead of an error.
        if (!r.Read()) return new CompanyUiSettings();
        return new CompanyUiSettings
        {
            AdisyonVersion = UiVersions.Normalize(r.IsDBNull(0) ? null : r.GetString(0)),
            MutfakVersion = UiVersions.Normalize(r.IsDBNull(1) ? null : r.GetString(1))
        };
    }

    public void Save(CompanyUiSettings s, int? userId)
    {
        using var conn = Database.OpenCompany();
        Upsert(conn, s, userId);
    }

    /// <summary>Verilen veritabanındaki şirket arayüz sürümlerini kaydeder.</summary>
    public static void SetVersions(string databaseName, string? adisyon, string? mutfak, int? userId)
    {
        using var conn = Database.OpenConnection(databaseName);
        Upsert(conn, new CompanyUiSettings { AdisyonVersion = UiVersions.Normalize(adisyon), MutfakVersion = UiVersions.Normalize(mutfak) }, userId);
    }

    private static void Upsert(SqlConnection c, CompanyUiSettings s, int? userId)
    {
        using var cmd = c.CreateCommand();
        // The batch checks for the row and then updates or inserts it. UpdatedBy and UpdatedAt are
        // written only on update, and CreatedBy only on insert.
        cmd.CommandText = @"
IF EXISTS (SELECT 1 FROM dbo.CompanyUiSettings WHERE Id=1)
    UPDATE dbo.CompanyUiSettings SET AdisyonVersion=@a, MutfakVersion=@m, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=1;
ELSE
    INSERT INTO dbo.CompanyUiSettings (Id, AdisyonVersion, MutfakVersion, CreatedBy) VALUES (1,@a,@m,@by);";
        // Values are normalized here so that Save, which passes the caller's object as-is, stores
        // the same form that SetVersions does.
        cmd.Parameters.AddWithValue("@a", (object)UiVersions.Normalize(s.AdisyonVersion));
        cmd.Parameters.AddWithValue("@m", (object)UiVersions.Normalize(s.MutfakVersion));
        // A null user id is sent as DBNull, so the column gets SQL NULL.
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
