/*
 * Reads and writes cash register definitions in the company database, taking branch and currency
 * names from the central database named by AppConfig.DatabaseName and kiosk names from the company
 * database. GetAll runs the shared select with an optional deleted filter and maps its columns by
 * position. Save validates and normalizes the input, checks that the code is unique among
 * non-deleted registers, then inserts or updates depending on whether Id is zero.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services
{
    /// <summary>Kasa tanımları (şube/döviz referansları merkez veritabanından).</summary>
    public class CashRegisterService
    {
        /// <summary>
        /// Every join is LEFT, so a register whose branch, currency or kiosk row is missing is
        /// still returned with a null name. The central database name is put into the text in
        /// brackets each time the property is read, and the column order here is the ordinal order
        /// GetAll reads by.
        /// </summary>
        private static string SelectBase => $@"
SELECT k.Id, k.BranchId, b.Name AS BranchName, k.Code, k.Name, k.CurrencyId, cur.Code AS CurrencyCode, k.IsActive, k.IsDeleted,
       k.Scope, k.KioskId, ks.Name AS KioskName
FROM dbo.CashRegisters k
LEFT JOIN [{AppConfig.DatabaseName}].dbo.CompanyBranches b ON b.Id = k.BranchId
LEFT JOIN [{AppConfig.DatabaseName}].dbo.Currencies cur ON cur.Id = k.CurrencyId
LEFT JOIN dbo.Kiosks ks ON ks.Id = k.KioskId";

        public List<CashRegister> GetAll(bool includeDeleted = false)
        {
            var list = new List<CashRegister>();
            using var conn = Database.OpenCompany();
            using var cmd = conn.CreateCommand();
            // @inc=1 turns off the deleted filter, so includeDeleted true returns every register;
            // results are sorted by Code.
            cmd.CommandText = SelectBase + " WHERE (@inc=1 OR k.IsDeleted=0) ORDER BY k.Code;";
            cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new CashRegister
                {
                    Id = r.GetInt32(0), BranchId = r.GetInt32(1),
                    BranchName = r.IsDBNull(2) ? null : r.GetString(2),
                    Code = r.GetString(3), Name = r.GetString(4),
                    CurrencyId = r.GetInt32(5),
                    CurrencyCode = r.IsDBNull(6) ? null : r.GetString(6),
                    IsActive = r.GetBoolean(7), IsDeleted = r.GetBoolean(8),
                    Scope = (FinanceScope)r.GetInt32(9),
                    KioskId = r.IsDBNull(10) ? null : r.GetInt32(10),
                    KioskName = r.IsDBNull(11) ? null : r.GetString(11)
                });
            return list;
        }

        public CashRegister Save(CashRegister k, int? userId)
        {
            // Validation runs on the normalized code, so a code that normalizes to empty is
            // rejected; the normalized value is what gets checked, stored and written back to
            // k.Code.
            var code = CodeHelper.Normalize(k.Code);
            if (code.Length == 0) throw new ArgumentException("Geçerli bir kasa kodu giriniz.");
            if (string.IsNullOrWhiteSpace(k.Name)) throw new ArgumentException("Kasa adı boş olamaz.");
            // Zero means no branch or currency was chosen.
            if (k.BranchId == 0) throw new ArgumentException("Şube seçiniz.");
            if (k.CurrencyId == 0) throw new ArgumentException("Döviz tipi seçiniz (zorunlu).");

            using var conn = Database.OpenCompany();
            using (var chk = conn.CreateCommand())
            {
                // Leaving out the register's own Id lets an update keep its code; for a new
                // register Id is 0, so every live register with that code counts. Deleted
                // registers do not block reuse of a code.
                chk.CommandText = "SELECT COUNT(1) FROM dbo.CashRegisters WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
                chk.Parameters.AddWithValue("@c", code);
                chk.Parameters.AddWithValue("@id", k.Id);
                if ((int)chk.ExecuteScalar() > 0) throw new InvalidOperationException($"'{code}' kodlu kasa zaten var.");
            }

            using var cmd = conn.CreateCommand();
            if (k.Id == 0)
            {
                cmd.CommandText = @"INSERT INTO dbo.CashRegisters (BranchId, Code, Name, CurrencyId, Scope, KioskId, IsActive, CreatedBy) OUTPUT INSERTED.Id VALUES (@Branch,@Code,@Name,@Cur,@Scope,@Kiosk,@Active,@By);";
            }
            else
            {
                cmd.CommandText = @"UPDATE dbo.CashRegisters SET BranchId=@Branch, Code=@Code, Name=@Name, CurrencyId=@Cur, Scope=@Scope, KioskId=@Kiosk, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
                cmd.Parameters.AddWithValue("@Id", k.Id);
            }
            cmd.Parameters.AddWithValue("@Branch", k.BranchId);
            cmd.Parameters.AddWithValue("@Code", code);
            cmd.Parameters.AddWithValue("@Name", k.Name.Trim());
            cmd.Parameters.AddWithValue("@Cur", k.CurrencyId);
            cmd.Parameters.AddWithValue("@Scope", (int)k.Scope);
            // Kiosk alanı yalnızca Scope=Kiosk iken anlamlı → diğerlerinde NULL.
            cmd.Parameters.AddWithValue("@Kiosk", k.Scope == FinanceScope.Kiosk ? (object)k.KioskId ?? DBNull.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@Active", k.IsActive);
            cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
            // For an insert the OUTPUT clause returns the new identity, which goes into k.Id so a
            // later Save of the same object runs as an update.
            if (k.Id == 0) k.Id = (int)cmd.ExecuteScalar();
            else cmd.ExecuteNonQuery();
            k.Code = code;
            return k;
        }
    }
}
