/*
 * Reads and saves reyon records and proposes codes for new ones. GetAll builds each record through
 * Map, which reads SelectBase's columns by position. GenerateCode only suggests a value. Save
 * normalizes the code and refuses one already used by another live reyon. It then inserts or
 * updates the row and writes the normalized code back to the object it was given.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Reyon (istasyon/baskı noktası) okuma ve kaydetme.</summary>
public class ReyonService
{
    /// <summary>
    /// The LEFT JOIN keeps a reyon whose zone row is missing, with ZoneName null. Map depends on
    /// this column order.
    /// </summary>
    private const string SelectBase = @"
SELECT r.Id, r.Code, r.Name, r.ZoneId, z.Name AS ZoneName, r.PrinterName, r.IsActive, r.IsDeleted, r.StationType
FROM dbo.Reyons r
LEFT JOIN dbo.Zones z ON z.Id = r.ZoneId";

    public List<Reyon> GetAll(bool includeDeleted = false)
    {
        var list = new List<Reyon>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // @inc=1 also returns deleted reyons. The list is sorted by code.
        cmd.CommandText = SelectBase + " WHERE (@inc=1 OR r.IsDeleted=0) ORDER BY r.Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>Yeni reyon için önerilen kod: "REYON" + en yüksek numaranın bir üstü (ör. REYON3 varsa REYON4).
    /// Code sütunu silinmişler dahil tekil olduğundan silinmiş reyonlar da sayılır.</summary>
    public string GenerateCode()
    {
        const string prefix = "REYON";
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // @start is the first character after the prefix. For codes REYON3, REYON12 and REYONX the
        // tails are 3, 12 and X. X fails TRY_CONVERT and is dropped, MAX is 12, and the result is
        // REYON13. With no numbered code, ISNULL gives 0 and the result is REYON1.
        cmd.CommandText = @"
SELECT ISNULL(MAX(TRY_CONVERT(INT, SUBSTRING(Code, @start, 20))), 0) + 1
FROM dbo.Reyons
WHERE Code LIKE @like AND TRY_CONVERT(INT, SUBSTRING(Code, @start, 20)) IS NOT NULL;";
        cmd.Parameters.AddWithValue("@start", prefix.Length + 1);
        cmd.Parameters.AddWithValue("@like", prefix + "%");
        return prefix + (int)cmd.ExecuteScalar()!;
    }

    public Reyon Save(Reyon r, int? userId)
    {
        var code = CodeHelper.Normalize(r.Code);
        // A code that is empty after normalizing is refused before any database work.
        if (code.Length == 0) throw new ArgumentException("Geçerli bir reyon kodu giriniz.");
        if (string.IsNullOrWhiteSpace(r.Name)) throw new ArgumentException("Reyon adı boş olamaz.");
        if (r.ZoneId == 0) throw new ArgumentException("Lokasyon (zone) seçiniz.");

        using var conn = Database.OpenCompany();
        using (var dup = conn.CreateCommand())
        {
            // Excluding the reyon's own Id lets an update keep its code. A new reyon has Id 0, so
            // every live reyon is compared. Deleted reyons are not counted here.
            dup.CommandText = "SELECT COUNT(1) FROM dbo.Reyons WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            dup.Parameters.AddWithValue("@c", code);
            dup.Parameters.AddWithValue("@id", r.Id);
            if ((int)dup.ExecuteScalar()! > 0)
                throw new InvalidOperationException($"'{code}' kodlu reyon zaten var.");
        }

        using var cmd = conn.CreateCommand();
        if (r.Id == 0)
        {
            cmd.CommandText = @"INSERT INTO dbo.Reyons (Code,Name,ZoneId,PrinterName,StationType,IsActive,CreatedBy)
OUTPUT INSERTED.Id VALUES (@Code,@Name,@Zone,@Printer,@Station,@Active,@By);";
        }
        else
        {
            cmd.CommandText = @"UPDATE dbo.Reyons SET Code=@Code, Name=@Name, ZoneId=@Zone,
 PrinterName=@Printer, StationType=@Station, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", r.Id);
        }
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", r.Name.Trim());
        cmd.Parameters.AddWithValue("@Zone", r.ZoneId);
        CompanyService.AddNullable(cmd, "@Printer", r.PrinterName);
        // StationType is stored as its integer value, and Map casts it back.
        cmd.Parameters.AddWithValue("@Station", (int)r.StationType);
        cmd.Parameters.AddWithValue("@Active", r.IsActive);
        cmd.Parameters.AddWithValue("@By", userId ?? (object)System.DBNull.Value);
        if (r.Id == 0) r.Id = (int)cmd.ExecuteScalar()!; else cmd.ExecuteNonQuery();
        // The caller gets the normalized code and, for a new reyon, the generated Id.
        r.Code = code;
        return r;
    }

    /// <summary>
    /// Ordinals follow SelectBase. Only ZoneName and PrinterName are read as nullable.
    /// </summary>
    private static Reyon Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Code = r.GetString(1),
        Name = r.GetString(2),
        ZoneId = r.GetInt32(3),
        ZoneName = r.IsDBNull(4) ? null : r.GetString(4),
        PrinterName = r.IsDBNull(5) ? null : r.GetString(5),
        IsActive = r.GetBoolean(6),
        IsDeleted = r.GetBoolean(7),
        StationType = (StationType)r.GetInt32(8),
    };
}
