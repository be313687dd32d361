/*
 * Reads and saves kiosk records in the company database, joining branch names from the
 * CompanyBranches table in the database named by AppConfig.DatabaseName. GetAll is the one read
 * query, and GetByBranch and GetByNo filter its result in memory. EnsureForBranch looks a kiosk up
 * by number and creates it through Save when none exists. Save validates the input, checks that
 * the code and the per-branch number are free, then inserts or updates.
 */
using SellaNor.Data;
using SellaNor.Models;
using Microsoft.Data.SqlClient;
using SellaNor.Helpers;

namespace SellaNor.Services;

public class KioskService
{
    /// <summary>
    /// GetAll reads these columns by position, so any change to their order here must be matched
    /// there.
    /// </summary>
    private static string SelectBase => $@"
SELECT k.Id, k.BranchId, b.Name AS BranchName, k.Code, k.Name, k.IsActive, k.IsDeleted, k.No, k.ReceiptPrinterName
FROM dbo.Kiosks k
LEFT JOIN [{AppConfig.DatabaseName}].dbo.CompanyBranches b ON b.Id = k.BranchId";

    public List<Kiosk> GetAll(bool includeDeleted = false)
    {
        var list = new List<Kiosk>();
        using var con = Database.OpenCompany();
        using var cmd = con.CreateCommand();
        // When @inc is 1, deleted kiosks are returned too; otherwise only rows with IsDeleted 0
        // are returned.
        cmd.CommandText = SelectBase + " WHERE (@inc=1 OR k.IsDeleted=0) ORDER BY k.Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Kiosk
            {
                Id = r.GetInt32(0),
                BranchId = r.GetInt32(1),
                BranchName = r.IsDBNull(2) ? null : r.GetString(2),
                Code = r.GetString(3),
                Name = r.GetString(4),
                IsActive = r.GetBoolean(5),
                IsDeleted = r.GetBoolean(6),
                No = r.IsDBNull(7) ? 1 : r.GetInt32(7),
                ReceiptPrinterName = r.IsDBNull(8) ? null : r.GetString(8),
            });
        return list;
    }

    /// <summary>
    /// Calls GetAll without deleted rows and keeps only the branch's active kiosks.
    /// </summary>
    public List<Kiosk> GetByBranch(int branchId) =>
        GetAll().Where(k => k.BranchId == branchId && k.IsActive).ToList();

    /// <summary>Belirtilen şubedeki KIOSK numarasına göre ara.</summary>
    public Kiosk? GetByNo(int branchId, int no) =>
        GetAll().FirstOrDefault(k => k.BranchId == branchId && k.No == no);

    /// <summary>Şubede KIOSK numarası bulunmuyorsa, aktif halde oluşturur.</summary>
    public Kiosk EnsureForBranch(int branchId, int no, int? userId)
    {
        // GetByNo sees only non-deleted kiosks but includes inactive ones, so an inactive kiosk
        // with this number is returned instead of a new one being created.
        var existing = GetByNo(branchId, no);
        if (existing != null) return existing;
        // For number 2 in branch 5 the code is "KIOSK2-5"; Save still normalizes it before use.
        var code = $"KIOSK{no}-{branchId}";
        return Save(new Kiosk { BranchId = branchId, No = no, Code = code, Name = $"KIOSK {no}", IsActive = true }, userId);
    }

    public Kiosk Save(Kiosk k, int? userId)
    {
        // Validation runs before a connection is opened. The normalized code is the value that is
        // checked, stored and written back to k.Code.
        var code = CodeHelper.Normalize(k.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir KIOSK kodu giriniz.");
        if (string.IsNullOrWhiteSpace(k.Name)) throw new ArgumentException("KIOSK adı boş olamaz.");
        if (k.BranchId == 0) throw new ArgumentException("Şube seçiniz.");

        using var con = Database.OpenCompany();
        // Kod benzersizlik kontrolü (sistem geneli)
        using (var cmd = con.CreateCommand())
        {
            // Id<>@id leaves the kiosk's own row out, so re-saving an existing kiosk with an
            // unchanged code passes. Deleted kiosks are ignored, so their codes can be reused.
            cmd.CommandText = "SELECT COUNT(1) FROM dbo.Kiosks WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            cmd.Parameters.AddWithValue("@c", code); cmd.Parameters.AddWithValue("@id", k.Id);
            if ((int)cmd.ExecuteScalar()! > 0) throw new InvalidOperationException($"'{code}' kodlu KIOSK zaten var.");
        }

        // No atanmamışsa 1 kabul et; numara şube içinde benzersiz olmalı
        int no = k.No <= 0 ? 1 : k.No;
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(1) FROM dbo.Kiosks WHERE BranchId=@b AND No=@no AND IsDeleted=0 AND Id<>@id;";
            cmd.Parameters.AddWithValue("@b", k.BranchId); cmd.Parameters.AddWithValue("@no", no); cmd.Parameters.AddWithValue("@id", k.Id);
            if ((int)cmd.ExecuteScalar()! > 0) throw new InvalidOperationException($"Bu şubede {no} numaralı KIOSK zaten var.");
        }

        using var cmd2 = con.CreateCommand();
        if (k.Id == 0)
        {
            // OUTPUT INSERTED.Id returns the new row's id, which ExecuteScalar reads below and
            // assigns to k.Id.
            cmd2.CommandText = "INSERT INTO dbo.Kiosks (BranchId, No, Code, Name, IsActive, ReceiptPrinterName, CreatedBy) OUTPUT INSERTED.Id VALUES (@b,@no,@c,@n,@a,@printer,@by);";
        }
        else
        {
            cmd2.CommandText = "UPDATE dbo.Kiosks SET BranchId=@b, No=@no, Code=@c, Name=@n, IsActive=@a, ReceiptPrinterName=@printer, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
            cmd2.Parameters.AddWithValue("@id", k.Id);
        }
        cmd2.Parameters.AddWithValue("@b", k.BranchId);
        cmd2.Parameters.AddWithValue("@no", no);
        cmd2.Parameters.AddWithValue("@c", code);
        cmd2.Parameters.AddWithValue("@n", k.Name.Trim());
        cmd2.Parameters.AddWithValue("@a", k.IsActive);
        // A null printer name or a null user id is stored as database NULL.
        cmd2.Parameters.AddWithValue("@printer", (object?)k.ReceiptPrinterName ?? DBNull.Value);
        cmd2.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);

        if (k.Id == 0) k.Id = (int)cmd2.ExecuteScalar()!;
        else cmd2.ExecuteNonQuery();
        k.Code = code;
        return k;
    }
}
