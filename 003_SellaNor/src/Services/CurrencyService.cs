/*
 * Reads currencies from the Currencies table through Database.OpenConnection and excludes
 * soft-deleted rows. GetAll returns them ordered by code, and GetDefaultId picks a single Id.
 */
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

public class CurrencyService
{
    public List<Currency> GetAll()
    {
        var list = new List<Currency>();
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Code, Name, Symbol, IsActive FROM dbo.Currencies WHERE IsDeleted=0 ORDER BY Code;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new Currency
            {
                Id = reader.GetInt32(0),
                Code = reader.GetString(1),
                Name = reader.GetString(2),
                Symbol = reader.IsDBNull(3) ? null : reader.GetString(3),
                IsActive = reader.GetBoolean(4)
            });

        return list;
    }

    /// <summary>
    ///     Sistemdeki varsayılan para birimi (TRY) Id'si.
    /// </summary>
    public int? GetDefaultId()
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The CASE puts a TRY row first. Without one, the lowest remaining Id wins. If no row
        // qualifies, ExecuteScalar returns null and the method returns null.
        cmd.CommandText = @"
SELECT TOP 1 Id FROM dbo.Currencies WHERE IsDeleted=0
ORDER BY CASE WHEN Code='TRY' THEN 0 ELSE 1 END, Id;";
        var v = cmd.ExecuteScalar();
        return v is int i ? i : null;
    }
}
