/*
 * Keeps a three-level place hierarchy of countries, cities under a country, and districts under a
 * city in the main database. Each create method trims and checks the name, calls EnsureUnique on
 * the same connection to reject a duplicate among non-deleted rows, and then inserts the row and
 * returns its new Id. The list methods take the parent id and can include soft-deleted rows. Every
 * public call opens and disposes its own connection, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class LocationService
{
    // ===== CRUD =====
    public int CreateCountry(string code, string name, int? by)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Ülke adı boş olamaz.");
        using var c = Database.OpenConnection();
        EnsureUnique(c, "Countries", "Name", name.Trim(), null, "Bu ülke zaten tanımlı.");
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO dbo.Countries (Code, Name, CreatedBy) OUTPUT INSERTED.Id VALUES (@code, @name, @by);";
        cmd.Parameters.AddWithValue("@code", string.IsNullOrWhiteSpace(code) ? (object)DBNull.Value : CodeHelper.Normalize(code));
        cmd.Parameters.AddWithValue("@name", name.Trim());
        cmd.Parameters.AddWithValue("@by", (object?)by ?? DBNull.Value);
        // OUTPUT INSERTED.Id returns the identity of the new row as the scalar, so the cast to int
        // gives the new country's Id.
        return (int)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// City names only need to be unique within one country, so the same name can exist under two
    /// countries. A blank plate code is stored as NULL and any other is trimmed.
    /// </summary>
    public int CreateCity(int countryId, string name, string? plateCode, int? by)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Şehir adı boş olamaz.");
        using var c = Database.OpenConnection();
        EnsureUnique(c, "Cities", "Name", name.Trim(), countryId, "Bu şehir zaten tanımlı.", parentCol: "CountryId");
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO dbo.Cities (CountryId, Name, PlateCode, CreatedBy) OUTPUT INSERTED.Id VALUES (@c, @name, @plate, @by);";
        cmd.Parameters.AddWithValue("@c", countryId);
        cmd.Parameters.AddWithValue("@name", name.Trim());
        cmd.Parameters.AddWithValue("@plate", string.IsNullOrWhiteSpace(plateCode) ? (object)DBNull.Value : plateCode.Trim());
        cmd.Parameters.AddWithValue("@by", (object?)by ?? DBNull.Value);
        return (int)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// District names only need to be unique within one city. The trimmed name is what is both
    /// checked and stored.
    /// </summary>
    public int CreateDistrict(int cityId, string name, int? by)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("İlçe adı boş olamaz.");
        using var c = Database.OpenConnection();
        EnsureUnique(c, "Districts", "Name", name.Trim(), cityId, "Bu ilçe zaten tanımlı.", parentCol: "CityId");
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO dbo.Districts (CityId, Name, CreatedBy) OUTPUT INSERTED.Id VALUES (@c, @name, @by);";
        cmd.Parameters.AddWithValue("@c", cityId);
        cmd.Parameters.AddWithValue("@name", name.Trim());
        cmd.Parameters.AddWithValue("@by", (object?)by ?? DBNull.Value);
        return (int)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Throws InvalidOperationException with the given message when a non-deleted row in the table
    /// already has this value in the column. Only the value and the parent id are SQL parameters;
    /// the table and column names are placed directly into the SQL text, so callers pass fixed
    /// names. When parentCol is null, no parent filter is added and parentId is ignored.
    /// </summary>
    static void EnsureUnique(SqlConnection connection, string table, string col, string value, int? parentId, string message, string? parentCol = null)
    {
        using var chk = connection.CreateCommand();
        // For CreateCity this yields "... WHERE Name=@v AND IsDeleted=0 AND CountryId=@p".
        var filter = parentCol == null ? "" : $" AND {parentCol}=@p";
        chk.CommandText = $"SELECT COUNT(1) FROM dbo.{table} WHERE {col}=@v AND IsDeleted=0{filter};";
        chk.Parameters.AddWithValue("@v", value);
        if (parentCol != null) chk.Parameters.AddWithValue("@p", parentId);
        if ((int)chk.ExecuteScalar()! > 0) throw new InvalidOperationException(message);
    }

    // ===== LIST (includeDeleted: silinmis kayitlari da filtreli goster) =====
    public List<Country> GetCountries(bool includeDeleted = false)
    {
        var list = new List<Country>();
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        // When @inc is 1 the OR is always true and deleted countries are returned as well; when it
        // is 0 only rows with IsDeleted=0 are returned. Results are sorted by name.
        cmd.CommandText = "SELECT Id, Code, Name, IsDeleted FROM dbo.Countries WHERE (@inc = 1 OR IsDeleted = 0) ORDER BY Name;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Country { Id = r.GetInt32(0), Code = r.IsDBNull(1) ? null : r.GetString(1), Name = r.GetString(2), IsDeleted = r.GetBoolean(3) });
        return list;
    }

    /// <summary>
    /// Returns only the cities of the given country. Soft-deleted cities are left out unless
    /// includeDeleted is true, and a NULL PlateCode comes back as null.
    /// </summary>
    public List<City> GetCities(int countryId, bool includeDeleted = false)
    {
        var list = new List<City>();
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, CountryId, Name, PlateCode, IsDeleted FROM dbo.Cities WHERE CountryId=@c AND (@inc = 1 OR IsDeleted = 0) ORDER BY Name;";
        cmd.Parameters.AddWithValue("@c", countryId);
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new City { Id = r.GetInt32(0), CountryId = r.GetInt32(1), Name = r.GetString(2), PlateCode = r.IsDBNull(3) ? null : r.GetString(3), IsDeleted = r.GetBoolean(4) });
        return list;
    }

    /// <summary>
    /// Works like GetCities, but filters the Districts table by CityId.
    /// </summary>
    public List<District> GetDistricts(int cityId, bool includeDeleted = false)
    {
        var list = new List<District>();
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, CityId, Name, IsDeleted FROM dbo.Districts WHERE CityId=@c AND (@inc = 1 OR IsDeleted = 0) ORDER BY Name;";
        cmd.Parameters.AddWithValue("@c", cityId);
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new District { Id = r.GetInt32(0), CityId = r.GetInt32(1), Name = r.GetString(2), IsDeleted = r.GetBoolean(3) });
        return list;
    }
}
