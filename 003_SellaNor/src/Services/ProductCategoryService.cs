/*
 * Reads and writes product category rows in the company database through ADO.NET, opening a new
 * connection for each call. GetAll lists categories by code with a flag for whether an image
 * exists, and GetImage fetches the image bytes for one row on demand. Save normalises and checks
 * the code and name, rejects a code already held by another non-deleted row, then inserts when Id
 * is 0 or updates otherwise. Both the insert and update paths bind the image through
 * AddImageParam.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class ProductCategoryService
{
    public List<ProductCategory> GetAll(bool includeDeleted = false)
    {
        var list = new List<ProductCategory>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // The CASE returns only a flag, so listing never transfers image bytes; a NULL Image gives
        // DATALENGTH NULL and falls to 0.
        cmd.CommandText = @"
SELECT Id, Code, Name, IsActive, CASE WHEN DATALENGTH(Image) > 0 THEN 1 ELSE 0 END AS HasImg, IsDeleted
FROM dbo.ProductCategories WHERE (@inc = 1 OR IsDeleted = 0) ORDER BY Code;";
        // Passing 1 makes the WHERE true for every row, so deleted categories are returned too.
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
            list.Add(new ProductCategory
            {
                Id = rdr.GetInt32(0), Code = rdr.GetString(1), Name = rdr.GetString(2),
                IsActive = rdr.GetBoolean(3), HasImage = rdr.GetInt32(4) == 1, IsDeleted = rdr.GetBoolean(5)
            });
        return list;
    }

    public byte[]? GetImage(int id)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Image FROM dbo.ProductCategories WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@id", id);
        // The 'as' cast gives null both when no row has this id and when Image is NULL, since that
        // comes back as DBNull.
        return cmd.ExecuteScalar() as byte[];
    }

    public ProductCategory Save(ProductCategory category, int? userId)
    {
        var code = CodeHelper.Normalize(category.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir kategori kodu giriniz.");
        if (string.IsNullOrWhiteSpace(category.Name)) throw new ArgumentException("Kategori adı boş olamaz.");

        using var conn = Database.OpenCompany();
        using (var dup = conn.CreateCommand())
        {
            // Deleted rows are ignored, so their codes can be reused; Id<>@id keeps an update from
            // matching its own row.
            dup.CommandText = "SELECT COUNT(1) FROM dbo.ProductCategories WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            dup.Parameters.AddWithValue("@c", code);
            dup.Parameters.AddWithValue("@id", category.Id);
            if ((int)dup.ExecuteScalar()! > 0) throw new InvalidOperationException($"'{code}' kodlu kategori zaten var.");
        }

        if (category.Id == 0)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.ProductCategories (Code, Name, Image, IsActive, CreatedBy)
OUTPUT INSERTED.Id VALUES (@Code, @Name, @Img, @Active, @By);";
            cmd.Parameters.AddWithValue("@Code", code);
            cmd.Parameters.AddWithValue("@Name", category.Name.Trim());
            AddImageParam(cmd, category.Image);
            cmd.Parameters.AddWithValue("@Active", category.IsActive);
            // A null userId is sent as DBNull, because AddWithValue needs a non-null object.
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            // OUTPUT INSERTED.Id returns the generated key, which is written back into the
            // caller's object.
            category.Id = (int)cmd.ExecuteScalar()!;
        }
        else
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.ProductCategories SET Code=@Code, Name=@Name, Image=@Img, IsActive=@Active,
    UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Code", code);
            cmd.Parameters.AddWithValue("@Name", category.Name.Trim());
            AddImageParam(cmd, category.Image);
            cmd.Parameters.AddWithValue("@Active", category.IsActive);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Id", category.Id);
            cmd.ExecuteNonQuery();
        }
        // Only the code is written back in normalised form; the trimmed name stays local to the
        // SQL parameters.
        category.Code = code;
        return category;
    }

    private static void AddImageParam(SqlCommand cmd, byte[]? image)
    {
        // Size -1 binds as varbinary(max); a null or empty array is stored as NULL, so GetAll then
        // reports HasImage as false.
        var p = new SqlParameter("@Img", System.Data.SqlDbType.VarBinary, -1)
        {
            Value = image is { Length: > 0 } ? image : DBNull.Value
        };
        cmd.Parameters.Add(p);
    }
}
