/*
 * Reads and writes project definitions in the company database. GetAll lists projects ordered by
 * code and hides soft-deleted rows unless asked to include them. Save validates the code and name,
 * rejects a code already used by another non-deleted project, then inserts or updates depending on
 * whether Id is zero, and hands the same object back with its final Id and code.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Proje tanımları.</summary>
public class ProjectService
{
    public List<Project> GetAll(bool includeDeleted = false)
    {
        var list = new List<Project>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // The `@inc=1 OR IsDeleted=0` test lets one statement serve both modes: with
        // includeDeleted true the first half passes for every row, and with false only rows whose
        // IsDeleted is 0 remain.
        cmd.CommandText = "SELECT Id, Code, Name, IsActive, IsDeleted FROM dbo.Projects WHERE (@inc=1 OR IsDeleted=0) ORDER BY Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Project
            {
                Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2),
                IsActive = r.GetBoolean(3), IsDeleted = r.GetBoolean(4)
            });
        return list;
    }

    public Project Save(Project p, int? userId)
    {
        var code = CodeHelper.Normalize(p.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir proje kodu giriniz.");
        if (string.IsNullOrWhiteSpace(p.Name)) throw new ArgumentException("Proje adı boş olamaz.");
        using var c = Database.OpenCompany();
        using (var chk = c.CreateCommand())
        {
            // `Id<>@id` keeps the project being saved from counting as its own duplicate. Deleted
            // projects are ignored, so a code freed by a soft delete can be reused.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.Projects WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            chk.Parameters.AddWithValue("@c", code);
            chk.Parameters.AddWithValue("@id", p.Id);
            if ((int)chk.ExecuteScalar()! > 0) throw new InvalidOperationException($"'{code}' kodlu proje zaten var.");
        }
        using var cmd = c.CreateCommand();
        // Id 0 marks a new record. The INSERT returns its generated key through `OUTPUT
        // INSERTED.Id`, which is read back at the ExecuteScalar call; the UPDATE stamps UpdatedBy
        // and UpdatedAt instead.
        if (p.Id == 0)
            cmd.CommandText = "INSERT INTO dbo.Projects (Code, Name, IsActive, CreatedBy) OUTPUT INSERTED.Id VALUES (@Code,@Name,@Active,@By);";
        else
        {
            cmd.CommandText = "UPDATE dbo.Projects SET Code=@Code, Name=@Name, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", p.Id);
        }
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", p.Name.Trim());
        cmd.Parameters.AddWithValue("@Active", p.IsActive);
        // A null userId is sent as DBNull, because a plain null would leave the parameter
        // unsupplied.
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
        if (p.Id == 0) p.Id = (int)cmd.ExecuteScalar()!;
        else cmd.ExecuteNonQuery();
        // The caller's object is changed in place: it gets the new Id on insert and the normalized
        // code, while Name keeps its untrimmed value.
        p.Code = code;
        return p;
    }
}
