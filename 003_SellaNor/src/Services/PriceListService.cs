/*
 * Lists price lists and creates new ones with a normalized, unique code, returning the new row's
 * Id.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class PriceListService
{
    public List<PriceList> GetAll(bool includeDeleted = false)
    {
        var list = new List<PriceList>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // Deleted lists are returned only when includeDeleted is true, and results are ordered by
        // code.
        cmd.CommandText = "SELECT Id, Code, Name, IsActive, IsDeleted FROM dbo.PriceLists WHERE (@inc = 1 OR IsDeleted = 0) ORDER BY Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PriceList
            {
                Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2),
                IsActive = r.GetBoolean(3), IsDeleted = r.GetBoolean(4)
            });
        return list;
    }

    public int Create(string code, string name, int? userId)
    {
        // The parameter is replaced by its normalized form, which is the value that gets checked
        // and stored. A code that is empty after normalizing is rejected.
        code = CodeHelper.Normalize(code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir kod giriniz.");
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Ad boş olamaz.");

        using var c = Database.OpenCompany();
        using (var chk = c.CreateCommand())
        {
            // Only non-deleted lists count here, so the code of a deleted list can be used again.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.PriceLists WHERE Code=@c AND IsDeleted=0;";
            chk.Parameters.AddWithValue("@c", code);
            if ((int)chk.ExecuteScalar()! > 0)
                throw new InvalidOperationException($"'{code}' kodlu fiyat listesi zaten var.");
        }

        using var cmd = c.CreateCommand();
        // OUTPUT INSERTED.Id makes ExecuteScalar return the new identity.
        cmd.CommandText = "INSERT INTO dbo.PriceLists (Code, Name, CreatedBy) OUTPUT INSERTED.Id VALUES (@Code, @Name, @By);";
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", name.Trim());
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
        return (int)cmd.ExecuteScalar()!;
    }
}
