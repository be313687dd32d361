/*
 * Lists and saves reservation tags, which reservations reference through TagId. GetAll reads tags
 * sorted by name and can include soft-deleted ones. Save normalizes and checks the code and name,
 * and rejects a code already used by another non-deleted tag. It then inserts or updates the tag
 * on the same connection.
 */
using System;
using System.Collections.Generic;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services
{
    /// <summary>Rezervasyon takip etiketleri CRUD.</summary>
    public class ReservationTagService
    {
        public List<ReservationTag> GetAll(bool includeDeleted = false)
        {
            var list = new List<ReservationTag>();
            using (var connection = Database.OpenCompany())
            using (var cmd = connection.CreateCommand())
            {
                // When @inc is 1 the first condition is true for every row, so deleted tags are
                // included. When it is 0, only rows with IsDeleted=0 pass.
                cmd.CommandText = "SELECT Id, Code, Name, Color, IsActive, IsDeleted FROM dbo.ReservationTags WHERE (@inc=1 OR IsDeleted=0) ORDER BY Name;";
                cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new ReservationTag
                        {
                            Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2),
                            Color = r.IsDBNull(3) ? null : r.GetString(3),
                            IsActive = r.GetBoolean(4), IsDeleted = r.GetBoolean(5)
                        });
            }
            return list;
        }

        public ReservationTag Save(ReservationTag t, int? userId)
        {
            var code = CodeHelper.Normalize(t.Code);
            // The length check runs on the normalized code. Input that normalizes to an empty
            // string is rejected, not only input that was empty to begin with.
            if (code.Length == 0) throw new ArgumentException("Geçerli bir etiket kodu giriniz.");
            if (string.IsNullOrWhiteSpace(t.Name)) throw new ArgumentException("Etiket adı boş olamaz.");

            using (var connection = Database.OpenCompany())
            {
                using (var cmd = connection.CreateCommand())
                {
                    // Uniqueness is checked only among non-deleted tags, and the tag's own Id is
                    // excluded. Re-saving a tag with its existing code therefore passes, and a new
                    // tag passes Id 0.
                    cmd.CommandText = "SELECT COUNT(1) FROM dbo.ReservationTags WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
                    cmd.Parameters.AddWithValue("@c", code);
                    cmd.Parameters.AddWithValue("@id", t.Id);
                    if ((int)cmd.ExecuteScalar() > 0) throw new InvalidOperationException($"'{code}' kodlu etiket zaten var.");
                }
                using (var cmd = connection.CreateCommand())
                {
                    if (t.Id == 0)
                        cmd.CommandText = "INSERT INTO dbo.ReservationTags (Code, Name, Color, IsActive, CreatedBy) OUTPUT INSERTED.Id VALUES (@Code,@Name,@Color,@Active,@By);";
                    else
                    {
                        cmd.CommandText = "UPDATE dbo.ReservationTags SET Code=@Code, Name=@Name, Color=@Color, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
                        cmd.Parameters.AddWithValue("@Id", t.Id);
                    }
                    cmd.Parameters.AddWithValue("@Code", code);
                    // The name is stored trimmed, but t.Name on the returned object keeps the
                    // caller's text. t.Code, by contrast, is replaced below with the normalized
                    // code that was saved.
                    cmd.Parameters.AddWithValue("@Name", t.Name.Trim());
                    CompanyService.AddNullable(cmd, "@Color", t.Color);
                    cmd.Parameters.AddWithValue("@Active", t.IsActive);
                    cmd.Parameters.AddWithValue("@By", (object)userId ?? DBNull.Value);
                    if (t.Id == 0) t.Id = (int)cmd.ExecuteScalar(); else cmd.ExecuteNonQuery();
                }
                t.Code = code;
                return t;
            }
        }
    }
}
