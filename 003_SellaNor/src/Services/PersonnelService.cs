/*
 * Reads and writes personnel records and their leave entries in the company database, opening a
 * new connection in each method and disposing it when the method returns. GetAll runs the shared
 * select and Map turns each row into a Personnel object, with the branch name joined in. Save
 * checks and normalizes the code, rejects a duplicate among undeleted rows, then inserts or
 * updates. Leave entries are listed newest first, saved with a recomputed day count, and deleted
 * by flagging the row rather than removing it. Inserts write the new identity back into the object
 * passed in.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class PersonnelService
{
    /// <summary>
    /// Map reads these columns by position, so their order must match it. The branch table is in
    /// the database named by AppConfig, and a missing branch gives a null BranchName.
    /// </summary>
    private static readonly string SelectBase =
        $@"
SELECT p.Id, p.Code, p.FullName, p.Title, p.Department, p.NationalId, p.Phone, p.BranchId,
       p.HireDate, p.Salary, p.IsActive, p.IsDeleted, b.Name AS BranchName
FROM dbo.Personnel p
LEFT JOIN [{AppConfig.DatabaseName}].dbo.CompanyBranches b ON b.Id = p.BranchId";

    public List<Personnel> GetAll(bool includeDeleted = false)
    {
        var list = new List<Personnel>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // With @inc=1 deleted rows are returned too; with 0 only rows with IsDeleted=0 are
        // returned.
        cmd.CommandText = SelectBase + " WHERE (@inc=1 OR p.IsDeleted=0) ORDER BY p.Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Nullable columns are checked with IsDBNull before reading, while Id, Code, FullName, Salary
    /// and the flags are read directly, so a NULL in one of those throws.
    /// </summary>
    private static Personnel Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0), Code = r.GetString(1), FullName = r.GetString(2),
        Title = r.IsDBNull(3) ? null : r.GetString(3),
        Department = r.IsDBNull(4) ? null : r.GetString(4),
        NationalId = r.IsDBNull(5) ? null : r.GetString(5),
        Phone = r.IsDBNull(6) ? null : r.GetString(6),
        BranchId = r.IsDBNull(7) ? null : r.GetInt32(7),
        HireDate = r.IsDBNull(8) ? null : r.GetDateTime(8),
        Salary = r.GetDecimal(9), IsActive = r.GetBoolean(10), IsDeleted = r.GetBoolean(11),
        BranchName = r.IsDBNull(12) ? null : r.GetString(12)
    };

    public Personnel Save(Personnel p, int? userId)
    {
        // The normalized code is used for the duplicate check and the write, and is copied back to
        // p at the end so the caller sees the stored form.
        var code = CodeHelper.Normalize(p.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir personel kodu giriniz.");
        if (string.IsNullOrWhiteSpace(p.FullName)) throw new ArgumentException("Personel adı boş olamaz.");

        using var conn = Database.OpenCompany();
        using (var chk = conn.CreateCommand())
        {
            // Excluding the row's own Id lets an update keep its current code. Deleted rows are
            // ignored, so their codes can be reused.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.Personnel WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            chk.Parameters.AddWithValue("@c", code);
            chk.Parameters.AddWithValue("@id", p.Id);
            if ((int)chk.ExecuteScalar()! > 0) throw new InvalidOperationException($"'{code}' kodlu personel zaten var.");
        }

        using var cmd = conn.CreateCommand();
        // Id 0 marks a new record. OUTPUT INSERTED.Id makes the insert return the new identity,
        // which is read with ExecuteScalar below.
        if (p.Id == 0)
        {
            cmd.CommandText = @"
INSERT INTO dbo.Personnel (Code, FullName, Title, Department, NationalId, Phone, BranchId, HireDate, Salary, IsActive, CreatedBy)
OUTPUT INSERTED.Id VALUES (@Code,@Name,@Title,@Dep,@Tc,@Ph,@Br,@Hire,@Sal,@Active,@By);";
        }
        else
        {
            cmd.CommandText = @"
UPDATE dbo.Personnel SET Code=@Code, FullName=@Name, Title=@Title, Department=@Dep, NationalId=@Tc, Phone=@Ph,
    BranchId=@Br, HireDate=@Hire, Salary=@Sal, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", p.Id);
        }
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", p.FullName.Trim());
        // Null optional values are sent as DBNull.Value so the column is written as NULL.
        cmd.Parameters.AddWithValue("@Title", (object?)p.Title ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Dep", (object?)p.Department ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Tc", (object?)p.NationalId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Ph", (object?)p.Phone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Br", (object?)p.BranchId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Hire", (object?)p.HireDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Sal", p.Salary);
        cmd.Parameters.AddWithValue("@Active", p.IsActive);
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);

        // An update whose Id matches no row affects nothing, and the ignored row count means no
        // error is raised.
        if (p.Id == 0) p.Id = (int)cmd.ExecuteScalar()!;
        else cmd.ExecuteNonQuery();
        p.Code = code;
        return p;
    }

    public List<PersonnelLeave> GetLeaves(int personnelId)
    {
        var list = new List<PersonnelLeave>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Only undeleted leaves are returned, with the latest start date first.
        cmd.CommandText = @"
SELECT Id, PersonnelId, LeaveType, StartDate, EndDate, Days, Note
FROM dbo.PersonnelLeaves WHERE PersonnelId=@p AND IsDeleted=0 ORDER BY StartDate DESC;";
        cmd.Parameters.AddWithValue("@p", personnelId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PersonnelLeave
            {
                Id = r.GetInt32(0), PersonnelId = r.GetInt32(1),
                LeaveType = (LeaveType)r.GetInt32(2), StartDate = r.GetDateTime(3),
                EndDate = r.GetDateTime(4), Days = r.GetInt32(5),
                Note = r.IsDBNull(6) ? null : r.GetString(6)
            });
        return list;
    }

    public PersonnelLeave SaveLeave(PersonnelLeave l, int? userId)
    {
        // Leave cannot be saved without a chosen personnel record, and the end date may not fall
        // before the start date.
        if (l.PersonnelId == 0) throw new ArgumentException("Personel seçiniz.");
        if (l.EndDate < l.StartDate) throw new ArgumentException("Bitiş tarihi başlangıçtan önce olamaz.");
        // Days counts both ends and ignores time of day. A start on the 3rd and an end on the 5th
        // gives 2 + 1 = 3, and a single-day leave gives 1.
        l.Days = (l.EndDate.Date - l.StartDate.Date).Days + 1;

        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // The update statement does not set PersonnelId, so an existing leave cannot move to
        // another person even though @P is added.
        if (l.Id == 0)
            cmd.CommandText = @"
INSERT INTO dbo.PersonnelLeaves (PersonnelId, LeaveType, StartDate, EndDate, Days, Note, CreatedBy)
OUTPUT INSERTED.Id VALUES (@P,@T,@S,@E,@D,@N,@By);";
        else
        {
            cmd.CommandText = "UPDATE dbo.PersonnelLeaves SET LeaveType=@T, StartDate=@S, EndDate=@E, Days=@D, Note=@N, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", l.Id);
        }
        cmd.Parameters.AddWithValue("@P", l.PersonnelId);
        cmd.Parameters.AddWithValue("@T", (int)l.LeaveType);
        // Storing only the date part keeps the stored dates consistent with the Days value
        // computed above.
        cmd.Parameters.AddWithValue("@S", l.StartDate.Date);
        cmd.Parameters.AddWithValue("@E", l.EndDate.Date);
        cmd.Parameters.AddWithValue("@D", l.Days);
        cmd.Parameters.AddWithValue("@N", (object?)l.Note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);

        if (l.Id == 0) l.Id = (int)cmd.ExecuteScalar()!;
        else cmd.ExecuteNonQuery();
        return l;
    }

    public void DeleteLeave(int leaveId, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // This is a soft delete. The row stays, and GetLeaves hides it through its IsDeleted=0
        // filter.
        cmd.CommandText = "UPDATE dbo.PersonnelLeaves SET IsDeleted=1, DeletedBy=@By, DeletedAt=SYSUTCDATETIME() WHERE Id=@Id;";
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Id", leaveId);
        cmd.ExecuteNonQuery();
    }
}
