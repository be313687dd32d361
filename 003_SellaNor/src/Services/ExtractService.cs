/*
 * Builds read-only account statements for cash registers, POS devices, bank accounts and voucher
 * accounts straight from their movement rows. The three public wrappers pass table and column
 * names and a type-to-text converter to BuildSigned, while GetVoucherExtract runs the same
 * two-query pattern on payment lines. Each statement first sums every signed amount dated before
 * the period as the opening balance. It then reads the period's rows in order and adds each amount
 * to a running balance, which ends as the closing balance.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services
{
    /// <summary>Hesap ekstresi — gerçek hareket tablarından (bilgi amaçlı, değiştirmez).</summary>
    public class ExtractService
    {
        // Tarih/saat kolonlarını şube saatine çevir.
        private static string Local(string col) =>
            "DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), " + col + ")";

        /// <summary>
        /// The three wrappers differ only in table, account column and the enum that turns the
        /// stored Type integer into text; POS and bank both use BankMovementType.
        /// </summary>
        public ExtractResult GetCashExtract(int id, DateTime from, DateTime to) =>
            BuildSigned("dbo.CashMovements", "CashRegisterId", "MoveDate", "Type", "Amount", "Note",
                id, from, to, t => ((CashMovementType)t).ToTr());

        public ExtractResult GetPosExtract(int id, DateTime from, DateTime to) =>
            BuildSigned("dbo.PosMovements", "PosId", "MoveDate", "Type", "Amount", "Note",
                id, from, to, t => ((BankMovementType)t).ToTr());

        public ExtractResult GetBankExtract(int id, DateTime from, DateTime to) =>
            BuildSigned("dbo.BankMovements", "BankAccountId", "MoveDate", "Type", "Amount", "Note",
                id, from, to, t => ((BankMovementType)t).ToTr());

        /// <summary>Yemek Fişi hesabı — payment_lines üzerinden (Kind=2, InstrumentId=fiş hesabı).</summary>
        public ExtractResult GetVoucherExtract(int accountId, DateTime from, DateTime to)
        {
            // Reads only payment lines with Kind 2 whose InstrumentId is the account; every row
            // gets the same type text, and its note carries the linked fiche code when the LEFT
            // JOIN finds one.
            var r = new ExtractResult();
            // ld shifts PayDate by the server's current gap between local time and UTC in whole
            // minutes; with a +180 minute gap, a payment stored at 21:30 UTC on the 5th counts as
            // 00:30 on the 6th.
            string ld = Local("p.PayDate");
            using var c = Database.OpenCompany();

            decimal open;
            using (var cmd = c.CreateCommand())
            {
                // ISNULL makes an account with no earlier lines open at 0.
                cmd.CommandText = "SELECT CAST(ISNULL(SUM(p.Amount),0) AS DECIMAL(18,2)) FROM dbo.PaymentLines p " +
                                  "WHERE p.Kind=2 AND p.InstrumentId=@id AND CAST(" + ld + " AS DATE) < @from;";
                cmd.Parameters.AddWithValue("@id", accountId);
                cmd.Parameters.AddWithValue("@from", from.Date);
                r.Opening = Convert.ToDecimal(cmd.ExecuteScalar());
            }
            open = r.Opening;

            using (var cmd = c.CreateCommand())
            {
                // Only the date part is compared, so BETWEEN covers the whole of the to day;
                // ordering by stored PayDate, then Id, fixes the sequence the running balance
                // follows.
                cmd.CommandText = $@"
SELECT {ld} AS LD, p.Amount, f.Code
FROM dbo.PaymentLines p
LEFT JOIN dbo.ClFiches f ON f.Id = p.ClFicheId
WHERE p.Kind=2 AND p.InstrumentId=@id AND CAST({ld} AS DATE) BETWEEN @from AND @to
ORDER BY p.PayDate ASC, p.Id ASC;";
                cmd.Parameters.AddWithValue("@id", accountId);
                cmd.Parameters.AddWithValue("@from", from.Date);
                cmd.Parameters.AddWithValue("@to", to.Date);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Positive amounts go to In, negative ones to Out as a positive number;
                    // Running is the balance after this row, e.g. opening 100 then +50 and −30
                    // gives 150 and 120.
                    decimal amt = rd.GetDecimal(1);
                    open += amt;
                    r.Rows.Add(new ExtractRow
                    {
                        Date = rd.GetDateTime(0),
                        TypeText = "Yemek Çeki Tahsilat",
                        Note = rd.IsDBNull(2) ? "" : "Fiş " + rd.GetString(2),
                        In = amt > 0 ? amt : 0,
                        Out = amt < 0 ? -amt : 0,
                        Running = open
                    });
                }
            }

            r.TotalIn = r.Rows.Sum(x => x.In);
            r.TotalOut = r.Rows.Sum(x => x.Out);
            r.Closing = open;
            return r;
        }

        // Açılış = kapanış − dönem toplamı yerine doğrudan: dönemden önceki imzalı toplam.
        private ExtractResult BuildSigned(string table, string accCol, string dateCol, string typeCol, string amtCol, string noteCol,
            int id, DateTime from, DateTime to, Func<int, string> typeName)
        {
            // Table and column names are pasted into the SQL text, and only the id and dates are
            // parameters; the date filter and ordering work as in GetVoucherExtract.
            var r = new ExtractResult();
            string ld = Local(dateCol);
            using var c = Database.OpenCompany();

            decimal open;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = $"SELECT CAST(ISNULL(SUM({amtCol}),0) AS DECIMAL(18,2)) FROM {table} WHERE {accCol}=@id AND CAST({ld} AS DATE) < @from;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@from", from.Date);
                r.Opening = Convert.ToDecimal(cmd.ExecuteScalar());
            }
            open = r.Opening;

            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = $@"
SELECT {ld} AS LD, {typeCol} AS Typ, {amtCol} AS Amt, {noteCol} AS Nt
FROM {table}
WHERE {accCol}=@id AND CAST({ld} AS DATE) BETWEEN @from AND @to
ORDER BY {dateCol} ASC, Id ASC;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@from", from.Date);
                cmd.Parameters.AddWithValue("@to", to.Date);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    decimal amt = rd.GetDecimal(2);
                    open += amt;
                    r.Rows.Add(new ExtractRow
                    {
                        Date = rd.GetDateTime(0),
                        TypeText = typeName(rd.GetInt32(1)),
                        Note = rd.IsDBNull(3) ? "" : rd.GetString(3),
                        In = amt > 0 ? amt : 0,
                        Out = amt < 0 ? -amt : 0,
                        Running = open
                    });
                }
            }

            // Closing always equals Opening + TotalIn − TotalOut, because each row amount was
            // added to open exactly once.
            r.TotalIn = r.Rows.Sum(x => x.In);
            r.TotalOut = r.Rows.Sum(x => x.Out);
            r.Closing = open;
            return r;
        }
    }
}
