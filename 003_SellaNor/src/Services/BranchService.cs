/*
 * Reads and writes company branch rows in SQL Server using plain ADO.NET commands, and each public
 * method opens its own connection from Database.OpenConnection. Every read shares SelectBase, and
 * Map turns each row into a CompanyBranch by column position. Create and Update both normalize the
 * code, validate it and the name, reject a code already used by another non-deleted branch of the
 * company, and bind the same field parameters through BindFields. Create also checks the license
 * branch limit before it inserts. EnsureDefaultBranch adds a fixed MERKEZ branch when a company
 * has no non-deleted branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Models;

namespace SellaNor.Services
{
    /// <summary>Company branches: Code+Name; DefaultBranch per company; CRUD.</summary>
    public class BranchService
    {
        /// <summary>
        /// Map reads these columns by ordinal 0 to 17, so a column added or moved here must be
        /// matched there. The LEFT JOINs keep branches with no country, city or district and give
        /// null names for them. The INNER JOIN drops any branch whose company row is absent.
        /// </summary>
        private const string SelectBase = @"
SELECT b.Id, b.CompanyId, b.Code, b.Name, b.IsActive,
       b.Address, b.CountryId, b.CityId, b.DistrictId, b.TaxOffice, b.TaxNumber, b.Phone,
       co.Name AS CountryName, ci.Name AS CityName, di.Name AS DistrictName,
       b.CreatedAt, c.Name AS CompanyName, b.IsDeleted
FROM dbo.CompanyBranches b
INNER JOIN dbo.Companies c ON c.Id = b.CompanyId
LEFT JOIN dbo.Countries co ON co.Id = b.CountryId
LEFT JOIN dbo.Cities    ci ON ci.Id = b.CityId
LEFT JOIN dbo.Districts di ON di.Id = b.DistrictId";

        /// <summary>
        /// Returns the company's branches ordered by Code, and an empty list when there are none.
        /// Soft-deleted rows are returned only when includeDeleted is true.
        /// </summary>
        public List<CompanyBranch> GetByCompany(int companyId, bool includeDeleted = false)
        {
            List<CompanyBranch> list = new List<CompanyBranch>();
            using (SqlConnection connection = Database.OpenConnection())
            using (SqlCommand cmd = connection.CreateCommand())
            {
                // One query text serves both cases: when @inc is 1 the OR condition is true for
                // every row, so the IsDeleted filter has no effect.
                cmd.CommandText = SelectBase + " WHERE b.CompanyId = @CompanyId AND (@inc = 1 OR b.IsDeleted = 0) ORDER BY b.Code;";
                cmd.Parameters.AddWithValue("@CompanyId", companyId);
                cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
                using (SqlDataReader reader = cmd.ExecuteReader())
                    while (reader.Read()) list.Add(Map(reader));
            }
            return list;
        }

        /// <summary>Active, non-deleted branches.</summary>
        public List<CompanyBranch> GetActiveByCompany(int companyId)
        {
            // The query has already excluded deleted rows, and inactive ones are dropped here in
            // memory after they are fetched.
            return GetByCompany(companyId).Where(b => b.IsActive).ToList();
        }

        /// <summary>
        /// Returns null both when no row has this Id and when the row is soft-deleted.
        /// </summary>
        public CompanyBranch GetById(int branchId)
        {
            using (SqlConnection connection = Database.OpenConnection())
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = SelectBase + " WHERE b.Id = @Id AND b.IsDeleted = 0;";
                cmd.Parameters.AddWithValue("@Id", branchId);
                using (SqlDataReader reader = cmd.ExecuteReader())
                    return reader.Read() ? Map(reader) : null;
            }
        }

        /// <summary>
        /// Throws when the company already has as many active branches as the session license
        /// allows. For example, with MaxBranches 1 and one active branch, current is 1, 1 &gt;= 1
        /// holds, and the exception is thrown. The count uses IsActive only, so it also includes
        /// active rows that are soft-deleted.
        /// </summary>
        private static void EnforceBranchLimit(SqlConnection connection, int companyId)
        {
            LicenseStatus license = Session.CurrentLicense;
            // With no license in the session, or with MaxBranches equal to int.MaxValue, the count
            // is skipped and any number of branches is allowed.
            if (license == null || license.MaxBranches == int.MaxValue) return;
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM dbo.CompanyBranches WHERE CompanyId=@c AND IsActive=1;";
                cmd.Parameters.AddWithValue("@c", companyId);
                int current = Convert.ToInt32(cmd.ExecuteScalar());
                if (current >= license.MaxBranches)
                    throw new InvalidOperationException(
                        $"Lisans paketiniz ({license.PackageName}) en fazla {license.MaxBranches} şubeye izin veriyor. Çoklu şube için Enterprise paketine yükseltin.");
            }
        }

        /// <summary>
        /// Returns the same instance it was passed, after setting its generated Id, its normalized
        /// Code and the server's CreatedAt.
        /// </summary>
        public CompanyBranch Create(CompanyBranch b, int? createdByUserId)
        {
            string code = CodeHelper.Normalize(b.Code);
            Validate(code, b.Name);
            using (SqlConnection connection = Database.OpenConnection())
            {
                // Both checks use this connection before the insert, and the duplicate-code check
                // runs first. So when a code is a duplicate and the limit is also reached, the
                // duplicate error is the one reported.
                EnsureCodeFree(connection, b.CompanyId, code, 0);
                EnforceBranchLimit(connection, b.CompanyId);
                using (SqlCommand cmd = connection.CreateCommand())
                {
                    // The OUTPUT clause returns the new Id and CreatedAt in the same round trip,
                    // so CreatedAt reflects the database value and not the client clock.
                    cmd.CommandText = @"
INSERT INTO dbo.CompanyBranches
    (CompanyId, Code, Name, IsActive, Address, CountryId, CityId, DistrictId, TaxOffice, TaxNumber, Phone, CreatedBy)
OUTPUT INSERTED.Id, INSERTED.CreatedAt
VALUES (@CompanyId, @Code, @Name, @IsActive, @Address, @CountryId, @CityId, @DistrictId, @TaxOffice, @TaxNumber, @Phone, @CreatedBy);";
                    BindFields(cmd, b, code);
                    cmd.Parameters.AddWithValue("@CreatedBy", (object)createdByUserId ?? System.DBNull.Value);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // A single-row insert with OUTPUT yields exactly one result row, so the
                        // result of Read is not checked.
                        reader.Read();
                        b.Id = reader.GetInt32(0);
                        b.Code = code;
                        b.CreatedAt = reader.GetDateTime(1);
                        return b;
                    }
                }
            }
        }

        /// <summary>
        /// Passes the branch's own Id to EnsureCodeFree, so keeping the same code does not count as
        /// a duplicate. No license check runs here, even when IsActive changes to true. UpdatedAt
        /// is set on the server in UTC, and an Id that matches no row updates nothing without
        /// raising an error.
        /// </summary>
        public void Update(CompanyBranch b, int? updatedByUserId)
        {
            string code = CodeHelper.Normalize(b.Code);
            Validate(code, b.Name);
            using (SqlConnection connection = Database.OpenConnection())
            {
                EnsureCodeFree(connection, b.CompanyId, code, b.Id);
                using (SqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE dbo.CompanyBranches SET
    Code=@Code, Name=@Name, IsActive=@IsActive, Address=@Address,
    CountryId=@CountryId, CityId=@CityId, DistrictId=@DistrictId,
    TaxOffice=@TaxOffice, TaxNumber=@TaxNumber, Phone=@Phone,
    UpdatedBy=@UpdatedBy, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@Id;";
                    BindFields(cmd, b, code);
                    cmd.Parameters.AddWithValue("@UpdatedBy", (object)updatedByUserId ?? System.DBNull.Value);
                    cmd.Parameters.AddWithValue("@Id", b.Id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Ensures a new company has at least one branch (auto MERKEZ).</summary>
        public void EnsureDefaultBranch(int companyId, int? createdByUserId)
        {
            using (SqlConnection connection = Database.OpenConnection())
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(1) FROM dbo.CompanyBranches WHERE CompanyId=@c AND IsDeleted=0;";
                cmd.Parameters.AddWithValue("@c", companyId);
                // COUNT returns an int, so the direct cast is valid.
                if ((int)cmd.ExecuteScalar() > 0) return;
                using (SqlCommand ins = connection.CreateCommand())
                {
                    ins.CommandText = @"
INSERT INTO dbo.CompanyBranches (CompanyId, Code, Name, CreatedBy)
VALUES (@CompanyId, N'MERKEZ', N'Merkez', @CreatedBy);";
                    ins.Parameters.AddWithValue("@CompanyId", companyId);
                    ins.Parameters.AddWithValue("@CreatedBy", (object)createdByUserId ?? System.DBNull.Value);
                    ins.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Expects a code that has already been normalized, so a value that normalizes to empty is
        /// rejected here. A name made only of whitespace is rejected as well.
        /// </summary>
        private static void Validate(string code, string name)
        {
            if (code.Length == 0) throw new System.ArgumentException("Geçerli bir şube kodu giriniz.");
            if (string.IsNullOrWhiteSpace(name)) throw new System.ArgumentException("Şube adı boş olamaz.");
        }

        /// <summary>
        /// Create passes 0 as excludeId and Update passes the branch's own Id. Soft-deleted rows
        /// are ignored, so the code of a deleted branch can be reused.
        /// </summary>
        private static void EnsureCodeFree(SqlConnection connection, int companyId, string code, int excludeId)
        {
            using (SqlCommand dup = connection.CreateCommand())
            {
                dup.CommandText = "SELECT COUNT(1) FROM dbo.CompanyBranches WHERE CompanyId=@c AND Code=@code AND IsDeleted=0 AND Id<>@ex;";
                dup.Parameters.AddWithValue("@c", companyId);
                dup.Parameters.AddWithValue("@code", code);
                dup.Parameters.AddWithValue("@ex", excludeId);
                if ((int)dup.ExecuteScalar() > 0)
                    throw new System.InvalidOperationException("Bu şirkette '" + code + "' kodlu şube zaten var.");
            }
        }

        /// <summary>
        /// Create and Update share this method, so both write the same columns the same way. Name
        /// is trimmed, optional text goes through CompanyService.AddNullable, and a null lookup Id
        /// becomes DBNull.
        /// </summary>
        private static void BindFields(SqlCommand cmd, CompanyBranch b, string code)
        {
            cmd.Parameters.AddWithValue("@CompanyId", b.CompanyId);
            cmd.Parameters.AddWithValue("@Code", code);
            cmd.Parameters.AddWithValue("@Name", b.Name.Trim());
            cmd.Parameters.AddWithValue("@IsActive", b.IsActive);
            CompanyService.AddNullable(cmd, "@Address", b.Address);
            cmd.Parameters.AddWithValue("@CountryId", (object)b.CountryId ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("@CityId", (object)b.CityId ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("@DistrictId", (object)b.DistrictId ?? System.DBNull.Value);
            CompanyService.AddNullable(cmd, "@TaxOffice", b.TaxOffice);
            CompanyService.AddNullable(cmd, "@TaxNumber", b.TaxNumber);
            CompanyService.AddNullable(cmd, "@Phone", b.Phone);
        }

        /// <summary>
        /// Ordinals must match SelectBase. Nullable columns are checked with IsDBNull before
        /// reading, and the other columns are read directly.
        /// </summary>
        private static CompanyBranch Map(SqlDataReader r)
        {
            return new CompanyBranch
            {
                Id = r.GetInt32(0), CompanyId = r.GetInt32(1), Code = r.GetString(2), Name = r.GetString(3),
                IsActive = r.GetBoolean(4),
                Address = r.IsDBNull(5) ? null : r.GetString(5),
                CountryId = r.IsDBNull(6) ? (int?)null : r.GetInt32(6),
                CityId = r.IsDBNull(7) ? (int?)null : r.GetInt32(7),
                DistrictId = r.IsDBNull(8) ? (int?)null : r.GetInt32(8),
                TaxOffice = r.IsDBNull(9) ? null : r.GetString(9),
                TaxNumber = r.IsDBNull(10) ? null : r.GetString(10),
                Phone = r.IsDBNull(11) ? null : r.GetString(11),
                CountryName = r.IsDBNull(12) ? null : r.GetString(12),
                CityName = r.IsDBNull(13) ? null : r.GetString(13),
                DistrictName = r.IsDBNull(14) ? null : r.GetString(14),
                CreatedAt = r.GetDateTime(15), CompanyName = r.GetString(16), IsDeleted = r.GetBoolean(17)
            };
        }
    }
}
