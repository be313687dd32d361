/*
 * Manages tax groups and their dated VAT rates. GetAll and GetRates read them, and Save validates
 * a group, writes it and replaces its whole rate list. In Save, the duplicate-code check runs on
 * the connection before the transaction starts. The group row and all rate rows are then written
 * in one transaction, so a failure keeps neither the group change nor the new rates.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services
{
    /// <summary>Vergi grupları ve tarihli oranları.</summary>
    public class TaxGroupService
    {
        public List<TaxGroup> GetAll(bool includeDeleted = false)
        {
            var list = new List<TaxGroup>();
            using var conn = Database.OpenCompany();
            using var cmd = conn.CreateCommand();
            // Results are ordered by code, and includeDeleted is passed as 1 or 0 to switch the
            // IsDeleted filter off or on.
            cmd.CommandText = "SELECT Id, Code, Name, IsActive, IsDeleted FROM dbo.TaxGroups WHERE (@inc = 1 OR IsDeleted = 0) ORDER BY Code;";
            cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new TaxGroup { Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2), IsActive = r.GetBoolean(3), IsDeleted = r.GetBoolean(4) });
            return list;
        }

        public List<TaxGroupRate> GetRates(int taxGroupId)
        {
            var list = new List<TaxGroupRate>();
            using var conn = Database.OpenCompany();
            using var cmd = conn.CreateCommand();
            // Soft-deleted rates are always left out. Sorting by VatType and then StartDate lists
            // each VAT type's periods in date order, and a null EndDate stays null.
            cmd.CommandText = @"
SELECT Id, TaxGroupId, VatType, Rate, StartDate, EndDate
FROM dbo.TaxGroupRates WHERE TaxGroupId=@g AND IsDeleted=0
ORDER BY VatType, StartDate;";
            cmd.Parameters.AddWithValue("@g", taxGroupId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new TaxGroupRate
                {
                    Id = r.GetInt32(0), TaxGroupId = r.GetInt32(1), VatType = (VatType)r.GetInt32(2),
                    Rate = r.GetDecimal(3), StartDate = r.GetDateTime(4),
                    EndDate = r.IsDBNull(5) ? null : r.GetDateTime(5)
                });
            return list;
        }

        public TaxGroup Save(TaxGroup group, IEnumerable<TaxGroupRate> rates, int? userId)
        {
            // The normalized code is used for the check, the write and the returned object, so the
            // caller's raw input never reaches the database.
            var code = CodeHelper.Normalize(group.Code);
            if (code.Length == 0) throw new ArgumentException("Geçerli bir grup kodu giriniz.");
            if (string.IsNullOrWhiteSpace(group.Name)) throw new ArgumentException("Grup adı boş olamaz.");

            using var conn = Database.OpenCompany();
            using (var chk = conn.CreateCommand())
            {
                chk.CommandText = "SELECT COUNT(1) FROM dbo.TaxGroups WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
                chk.Parameters.AddWithValue("@c", code);
                // For a new group the Id is 0, which excludes nothing, so any undeleted group with
                // the same code blocks it. An existing group may keep its own code.
                chk.Parameters.AddWithValue("@id", group.Id);
                if ((int)(chk.ExecuteScalar() ?? 0) > 0) throw new InvalidOperationException($"'{code}' kodlu vergi grubu zaten var.");
            }

            using var tx = conn.BeginTransaction();
            if (group.Id == 0)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO dbo.TaxGroups (Code, Name, IsActive, CreatedBy)
OUTPUT INSERTED.Id VALUES (@Code, @Name, @Active, @By);";
                cmd.Parameters.AddWithValue("@Code", code);
                cmd.Parameters.AddWithValue("@Name", group.Name.Trim());
                cmd.Parameters.AddWithValue("@Active", group.IsActive);
                cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
                // OUTPUT INSERTED.Id returns the new key from the insert. It is stored on the
                // group before the rate rows are written, because each of them needs it as
                // TaxGroupId.
                group.Id = (int)cmd.ExecuteScalar()!;
            }
            else
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"
UPDATE dbo.TaxGroups SET Code=@Code, Name=@Name, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
                cmd.Parameters.AddWithValue("@Code", code);
                cmd.Parameters.AddWithValue("@Name", group.Name.Trim());
                cmd.Parameters.AddWithValue("@Active", group.IsActive);
                cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Id", group.Id);
                cmd.ExecuteNonQuery();
            }

            // Oranlar: tam değişim (soft delete + yeniden ekle) — bir dokunuşta hepsi yazılıyor zaten.
            using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                // All active rates of the group are marked deleted, including ones the caller did
                // not change, so an empty rates sequence leaves the group with no active rate.
                del.CommandText = "UPDATE dbo.TaxGroupRates SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE TaxGroupId=@g AND IsDeleted=0;";
                del.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
                del.Parameters.AddWithValue("@g", group.Id);
                del.ExecuteNonQuery();
            }
            foreach (var rate in rates)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO dbo.TaxGroupRates (TaxGroupId, VatType, Rate, StartDate, EndDate, CreatedBy)
VALUES (@g, @t, @r, @s, @e, @By);";
                cmd.Parameters.AddWithValue("@g", group.Id);
                cmd.Parameters.AddWithValue("@t", (int)rate.VatType);
                cmd.Parameters.AddWithValue("@r", rate.Rate);
                // Start and end are stored as dates only, with the time of day cut off, and a
                // missing EndDate is written as NULL.
                cmd.Parameters.AddWithValue("@s", rate.StartDate.Date);
                cmd.Parameters.AddWithValue("@e", (object?)rate.EndDate?.Date ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            // Only the code is rewritten on the returned object. Name keeps whatever spacing the
            // caller passed, although the stored name is trimmed.
            group.Code = code;
            return group;
        }
    }
}
