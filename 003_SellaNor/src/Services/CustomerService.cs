/*
 * Reads and writes customer records and their address lists in the company database. Reads share
 * one SELECT with the group and price list names joined in, and Map turns each row into a Customer
 * by column position. Save validates the code and name, checks for a duplicate active code,
 * inserts or updates the customer row, and then replaces its addresses through SaveAddresses. All
 * of these writes run inside one ReadCommitted TransactionScope, so a failure at any step leaves
 * nothing written. Addresses are soft-deleted rather than removed, and reads filter on IsDeleted.
 */
using System.Transactions;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class CustomerService
{
    /// <summary>
    /// Base query shared by GetAll and GetById; callers append their own WHERE and ORDER BY. The
    /// LEFT JOINs keep customers that have no group or price list, and the joined names come back
    /// as NULL for them. Map reads columns by position, so its ordinals must follow this column
    /// order.
    /// </summary>
    private const string SelectBase = @"
SELECT c.Id, c.Code, c.Name, c.CustomerGroupId, c.Address, c.CountryId, c.CityId, c.DistrictId,
       c.TaxOffice, c.TaxNumber, c.Phone, c.EInvoiceType, c.IsActive, g.Name AS GroupName, c.IsDeleted, c.CustomerType,
       c.PriceListId, pl.Name AS PriceListName
FROM dbo.Customers c
LEFT JOIN dbo.CustomerGroups g ON g.Id = c.CustomerGroupId
LEFT JOIN dbo.PriceLists pl ON pl.Id = c.PriceListId";

    public List<Customer> GetAll(bool includeDeleted = false)
    {
        var list = new List<Customer>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // The @inc flag lets one statement serve both cases. With 1 the OR is always true, so
        // soft-deleted customers are listed as well; with 0 only rows with IsDeleted = 0 are
        // returned.
        cmd.CommandText = SelectBase + " WHERE (@inc = 1 OR c.IsDeleted = 0) ORDER BY c.Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public Customer? GetById(int id)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = SelectBase + " WHERE c.Id=@Id AND c.IsDeleted=0;";
        cmd.Parameters.AddWithValue("@Id", id);
        using var r = cmd.ExecuteReader();
        // Soft-deleted customers count as not found, so null is returned both for an unknown id
        // and for a deleted one, even though GetAll can list deleted rows.
        return r.Read() ? Map(r) : null;
    }

    public List<CustomerAddress> GetAddresses(int customerId)
    {
        var list = new List<CustomerAddress>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Only active addresses are read; the default one sorts first, and the rest follow in
        // insert order by Id.
        cmd.CommandText = @"
SELECT Id, CustomerId, Title, Address, CountryId, CityId, DistrictId, Phone, IsDefault
FROM dbo.CustomerAddresses WHERE CustomerId=@c AND IsDeleted=0 ORDER BY IsDefault DESC, Id;";
        cmd.Parameters.AddWithValue("@c", customerId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new CustomerAddress
            {
                Id = r.GetInt32(0), CustomerId = r.GetInt32(1),
                Title = r.IsDBNull(2) ? null : r.GetString(2),
                Address = r.IsDBNull(3) ? null : r.GetString(3),
                CountryId = r.IsDBNull(4) ? null : r.GetInt32(4),
                CityId = r.IsDBNull(5) ? null : r.GetInt32(5),
                DistrictId = r.IsDBNull(6) ? null : r.GetInt32(6),
                Phone = r.IsDBNull(7) ? null : r.GetString(7),
                IsDefault = r.GetBoolean(8),
            });
        return list;
    }

    /// <summary>Insert or update; addresses replace the customer's set. Returns the saved customer with Id set.</summary>
    public Customer Save(Customer c, IEnumerable<CustomerAddress> addresses, int? userId)
    {
        // The code is normalized before both the empty check and the duplicate lookup, so both
        // checks run on the same value that gets stored.
        var code = CodeHelper.Normalize(c.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir cari kodu giriniz.");
        if (string.IsNullOrWhiteSpace(c.Name)) throw new ArgumentException("Cari adı boş olamaz.");

        // The connection is opened after the scope is created so that its commands join the
        // transaction. If any step throws before Complete, disposing the scope rolls back the
        // customer row and the address changes together.
        using var scope = new TransactionScope(TransactionScopeOption.Required,
            new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted });
        using var conn = Database.OpenCompany();

        using (var dup = conn.CreateCommand())
        {
            dup.CommandText = "SELECT COUNT(1) FROM dbo.Customers WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            dup.Parameters.AddWithValue("@c", code);
            dup.Parameters.AddWithValue("@id", c.Id);
            // The check ignores soft-deleted rows and the customer's own row, so a deleted
            // customer's code can be reused and an update that keeps its code passes; it takes
            // no range lock, so two concurrent saves can still both pass.
            if ((int)dup.ExecuteScalar()! > 0)
                throw new InvalidOperationException($"'{code}' kodlu cari zaten var.");
        }

        using (var cmd = conn.CreateCommand())
        {
            // Id 0 marks a new customer. The INSERT returns the generated key through OUTPUT
            // INSERTED.Id, and that key is written back into c.Id so the address step can use it.
            if (c.Id == 0)
                cmd.CommandText = @"
INSERT INTO dbo.Customers (Code, Name, CustomerGroupId, Address, CountryId, CityId, DistrictId, TaxOffice, TaxNumber, Phone, EInvoiceType, CustomerType, PriceListId, IsActive, CreatedBy)
OUTPUT INSERTED.Id VALUES (@Code,@Name,@Grp,@Addr,@Co,@Ci,@Di,@TO,@TN,@Ph,@Ein,@CType,@PL,@Active,@By);";
            else
            {
                cmd.CommandText = @"
UPDATE dbo.Customers SET Code=@Code, Name=@Name, CustomerGroupId=@Grp, Address=@Addr, CountryId=@Co, CityId=@Ci, DistrictId=@Di,
    TaxOffice=@TO, TaxNumber=@TN, Phone=@Ph, EInvoiceType=@Ein, CustomerType=@CType, PriceListId=@PL, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@Id;";
                cmd.Parameters.AddWithValue("@Id", c.Id);
            }

            cmd.Parameters.AddWithValue("@Code", code);
            cmd.Parameters.AddWithValue("@Name", c.Name.Trim());
            cmd.Parameters.AddWithValue("@Grp", c.CustomerGroupId ?? (object)DBNull.Value);
            CompanyService.AddNullable(cmd, "@Addr", c.Address);
            cmd.Parameters.AddWithValue("@Co", c.CountryId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Ci", c.CityId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Di", c.DistrictId ?? (object)DBNull.Value);
            CompanyService.AddNullable(cmd, "@TO", c.TaxOffice);
            CompanyService.AddNullable(cmd, "@TN", c.TaxNumber);
            CompanyService.AddNullable(cmd, "@Ph", c.Phone);
            cmd.Parameters.AddWithValue("@Ein", (int)c.EInvoiceType);
            cmd.Parameters.AddWithValue("@CType", (int)c.CustomerType);
            cmd.Parameters.AddWithValue("@PL", c.PriceListId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Active", c.IsActive);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);

            if (c.Id == 0) c.Id = (int)cmd.ExecuteScalar()!;
            else cmd.ExecuteNonQuery();
        }

        // Addresses are saved only after the customer row exists, because they need its Id. The
        // sequence is materialized once with ToList so SaveAddresses can count and index it.
        SaveAddresses(conn, c.Id, addresses.ToList(), userId);
        // The caller gets the normalized code back, matching what was written.
        c.Code = code;
        scope.Complete();
        return c;
    }

    /// <summary>
    /// Replaces a customer's address set on the caller's connection. Every active address is first
    /// marked deleted, and then each given address is inserted as a new row, so old address Ids are
    /// never reused. An empty list leaves the customer with no active addresses.
    /// </summary>
    private static void SaveAddresses(SqlConnection connection, int customerId, List<CustomerAddress> addresses, int? userId)
    {
        using (var del = connection.CreateCommand())
        {
            del.CommandText = "UPDATE dbo.CustomerAddresses SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE CustomerId=@c AND IsDeleted=0;";
            del.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            del.Parameters.AddWithValue("@c", customerId);
            del.ExecuteNonQuery();
        }

        if (addresses.Count == 0) return;
        // When any addresses are given, exactly one of the inserted rows becomes default. If none
        // is flagged, the first becomes default; if several are flagged, only the first of them
        // keeps it. For flags false,true,true only the second is stored as default; for
        // false,false the first is.
        if (!addresses.Any(a => a.IsDefault)) addresses[0].IsDefault = true;

        bool defaultUsed = false;
        foreach (var a in addresses)
        {
            var isDefault = a.IsDefault && !defaultUsed;
            if (isDefault) defaultUsed = true;

            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.CustomerAddresses (CustomerId, Title, Address, CountryId, CityId, DistrictId, Phone, IsDefault, CreatedBy)
VALUES (@c,@t,@a,@co,@ci,@di,@ph,@def,@By);";
            cmd.Parameters.AddWithValue("@c", customerId);
            CompanyService.AddNullable(cmd, "@t", a.Title);
            CompanyService.AddNullable(cmd, "@a", a.Address);
            cmd.Parameters.AddWithValue("@co", a.CountryId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ci", a.CityId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@di", a.DistrictId ?? (object)DBNull.Value);
            CompanyService.AddNullable(cmd, "@ph", a.Phone);
            cmd.Parameters.AddWithValue("@def", isDefault);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Column ordinals follow SelectBase, so GroupName is read at 13 and IsDeleted at 14. The
    /// integer columns 11 and 15 are cast straight to their enums.
    /// </summary>
    private static Customer Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Code = r.GetString(1),
        Name = r.GetString(2),
        CustomerGroupId = r.IsDBNull(3) ? null : r.GetInt32(3),
        Address = r.IsDBNull(4) ? null : r.GetString(4),
        CountryId = r.IsDBNull(5) ? null : r.GetInt32(5),
        CityId = r.IsDBNull(6) ? null : r.GetInt32(6),
        DistrictId = r.IsDBNull(7) ? null : r.GetInt32(7),
        TaxOffice = r.IsDBNull(8) ? null : r.GetString(8),
        TaxNumber = r.IsDBNull(9) ? null : r.GetString(9),
        Phone = r.IsDBNull(10) ? null : r.GetString(10),
        EInvoiceType = (EInvoiceType)r.GetInt32(11),
        IsActive = r.GetBoolean(12),
        CustomerGroupName = r.IsDBNull(13) ? null : r.GetString(13),
        IsDeleted = r.GetBoolean(14),
        CustomerType = (CustomerType)r.GetInt32(15),
        PriceListId = r.IsDBNull(16) ? null : r.GetInt32(16),
        PriceListName = r.IsDBNull(17) ? null : r.GetString(17),
    };
}
