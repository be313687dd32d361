/*
 * Manages flat-balance gift cards: lookups, issuing a card and booking its sale as cash or POS
 * income, redeeming and refunding against a bill, and cancelling. Every balance change writes a
 * GiftCardMovements row through PostMovement. The write paths keep the card row, its movement and
 * any cash or POS posting in one transaction, so they commit or roll back together. Issue and
 * Cancel open and commit their own transaction, while RedeemTx and RefundTx join the caller's
 * connection and transaction and leave the commit to it. Rows read for update are taken with
 * UPDLOCK, so concurrent changes to one card wait their turn.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services
{
    /// <summary>
    /// Hediye çeki motoru — düz bakiye, şube dışı geçerli, fiş dövizinde.
    /// Satış bedeli NAKİT veya KART tahsilatıyla alınır.
    /// </summary>
    public class GiftCardService
    {
        /// <summary>
        /// Currency codes come from the Currencies table of the database named by
        /// AppConfig.DatabaseName, cards and customers from the company database; both joins are
        /// LEFT, so a missing currency or customer gives nulls instead of dropping the card.
        /// </summary>
        private static string SelectBase => @"
SELECT g.Id, g.Code, g.BranchId, g.InitialAmount, g.Balance, g.CurrencyId, cur.Code, g.Status, g.CustomerId, cu.Name, g.IssuedUtc, g.ExpiresUtc, g.Note
FROM dbo.GiftCards g
LEFT JOIN [" + AppConfig.DatabaseName + @"].dbo.Currencies cur ON cur.Id=g.CurrencyId
LEFT JOIN dbo.Customers cu ON cu.Id=g.CustomerId";

        /// <summary>
        /// The column indexes must match the column order of SelectBase.
        /// </summary>
        private static GiftCard Read(SqlDataReader r) => new GiftCard
        {
            Id = r.GetInt32(0), Code = r.GetString(1), BranchId = r.GetInt32(2),
            InitialAmount = r.GetDecimal(3), Balance = r.GetDecimal(4), CurrencyId = r.GetInt32(5),
            CurrencyCode = r.IsDBNull(6) ? null : r.GetString(6),
            Status = (GiftCardStatus)r.GetInt32(7),
            CustomerId = r.IsDBNull(8) ? (int?)null : r.GetInt32(8),
            CustomerName = r.IsDBNull(9) ? null : r.GetString(9),
            IssuedUtc = r.GetDateTime(10),
            ExpiresUtc = r.IsDBNull(11) ? (DateTime?)null : r.GetDateTime(11),
            Note = r.IsDBNull(12) ? null : r.GetString(12)
        };

        public List<GiftCard> GetAll(bool includeInactive = true)
        {
            var list = new List<GiftCard>();
            using var c = Database.OpenCompany();
            using var cmd = c.CreateCommand();
            // Without inactive cards only Status 0 rows are returned, the status Issue inserts;
            // the newest ids come first.
            cmd.CommandText = SelectBase + (includeInactive ? "" : " WHERE g.Status=0") + " ORDER BY g.Id DESC;";
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) list.Add(Read(rd));
            return list;
        }

        public GiftCard? GetByCode(string code)
        {
            // A blank code returns null without a query; the code is trimmed but not upper-cased,
            // so case matching depends on the column collation.
            if (string.IsNullOrWhiteSpace(code)) return null;
            using var c = Database.OpenCompany();
            using var cmd = c.CreateCommand();
            cmd.CommandText = SelectBase + " WHERE g.Code=@c;";
            cmd.Parameters.AddWithValue("@c", code.Trim());
            using var rd = cmd.ExecuteReader();
            return rd.Read() ? Read(rd) : null;
        }

        public GiftCard? GetById(int id)
        {
            using var c = Database.OpenCompany();
            using var cmd = c.CreateCommand();
            cmd.CommandText = SelectBase + " WHERE g.Id=@id;";
            cmd.Parameters.AddWithValue("@id", id);
            using var rd = cmd.ExecuteReader();
            return rd.Read() ? Read(rd) : null;
        }

        /// <summary>
        /// Hediye çeki çıkar ve satış bedelini (nakit kasası / POS) olarak tahsil et — atomik.
        /// </summary>
        public GiftCard Issue(decimal amount, int? currencyId, int? customerId, DateTime? expiresUtc, string? code, string? note,
                              PaymentKind saleKind, int? saleInstrumentId, int? userId)
        {
            // The sale must be cash or card and needs a register or POS id; with no current branch
            // the branch is 0, and a missing or non-positive currency falls back to the default
            // currency or 1.
            if (amount <= 0) throw new ArgumentException("Hediye çeki tutarı 0'dan büyük olmalı.");
            bool cash = saleKind == PaymentKind.Nakit;
            bool pos = saleKind.IsCardType();
            if (!cash && !pos) throw new ArgumentException("Hediye çeki satış bedeli yalnız Nakit veya Kart ile tahsil edilebilir.");
            int instId = saleInstrumentId ?? throw new ArgumentException(cash ? "Satış için kasa seçin." : "Satış için POS cihazı seçin.");
            int branch = Session.CurrentBranch?.Id ?? 0;
            int cur = (currencyId != null && currencyId > 0) ? currencyId.Value : (new CurrencyService().GetDefaultId() ?? 1);

            using var c = Database.OpenCompany();
            using var tx = c.BeginTransaction();
            try
            {
                // The code comes from the "HC" counter inside the same transaction, or from the
                // caller trimmed and upper-cased.
                string cd = string.IsNullOrWhiteSpace(code) ? DocCounter.NextCode(c, tx, branch, "HC") : code.Trim().ToUpperInvariant();
                int id;
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Balance starts equal to the initial amount, with status 0; OUTPUT
                    // INSERTED.Id returns the new key for the movement and the final lookup.
                    cmd.CommandText = @"
INSERT INTO dbo.GiftCards (Code, BranchId, InitialAmount, Balance, CurrencyId, Status, CustomerId, IssuedUtc, ExpiresUtc, Note, CreatedBy)
OUTPUT INSERTED.Id VALUES (@code,@b,@amt,@amt,@cur,0,@cust,SYSUTCDATETIME(),@exp,@note,@by);";
                    cmd.Parameters.AddWithValue("@code", cd);
                    cmd.Parameters.AddWithValue("@b", branch);
                    cmd.Parameters.AddWithValue("@amt", amount);
                    cmd.Parameters.AddWithValue("@cur", cur);
                    cmd.Parameters.AddWithValue("@cust", (object?)customerId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@exp", (object?)expiresUtc ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@note", (object?)note ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                    id = (int)cmd.ExecuteScalar()!;
                }
                // The load movement and the cash or POS income run on the same transaction, so a
                // failure in either also rolls back the card insert.
                PostMovement(c, tx, id, branch, GiftCardMovementType.Yukleme, amount, null, null, "Hediye çeki satışı/yükleme", userId);
                // Satış bedeli — kaynağından tahsil
                if (cash)
                {
                    CashMovementService.Post(c, tx, branch, instId, cur, CashMovementType.Giris, amount, null, null,
                        "Hediye çeki satışı " + cd, userId);
                }
                else
                {
                    PosMovementService.Post(c, tx, branch, instId, cur, BankMovementType.Giris, amount, customerId, null,
                        "Hediye çeki satışı " + cd, userId);
                }
                tx.Commit();
                // Read after commit on a fresh connection, so the result carries the joined
                // currency code and customer name.
                return GetById(id)!;
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>Aktif hediye çeklerinin toplam kalan bakiyesi.</summary>
        public decimal GetTotalLiability()
        {
            using var c = Database.OpenCompany();
            using var cmd = c.CreateCommand();
            // Only status 0 balances count; ISNULL gives 0 when there are none, and a non-decimal
            // result also falls back to 0.
            cmd.CommandText = "SELECT ISNULL(SUM(Balance),0) FROM dbo.GiftCards WHERE Status=0;";
            return cmd.ExecuteScalar() is decimal d ? d : 0m;
        }

        #region Adisyon ödeme paketleri

        /// <summary>Hediye çeki ile ödeme al (bakiyeden düş) — transaction içinde.</summary>
        internal static void RedeemTx(SqlConnection c, SqlTransaction tx, int giftCardId, decimal amount, int paymentCurrencyId,
                                      int? orderId, int? clFicheId, int? userId)
        {
            // The UPDLOCK on the card row lasts until the caller's transaction ends, so two
            // redemptions cannot both read the same balance. A NULL ExpiresUtc makes the
            // comparison unknown, so the CASE yields 0 and the card never counts as expired.
            if (amount <= 0) throw new InvalidOperationException("Geçersiz hediye çeki tutarı.");
            int branch; decimal balance; int status, curId; bool expired;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT BranchId, Balance, Status, CurrencyId, CASE WHEN ExpiresUtc < SYSUTCDATETIME() THEN 1 ELSE 0 END FROM dbo.GiftCards WITH (UPDLOCK, ROWLOCK) WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@id", giftCardId);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("Hediye çeki bulunamadı.");
                branch = rd.GetInt32(0); balance = rd.GetDecimal(1); status = rd.GetInt32(2); curId = rd.GetInt32(3); expired = rd.GetInt32(4) == 1;
            }
            if (status != (int)GiftCardStatus.Aktif) throw new InvalidOperationException("Hediye çeki aktif değil.");
            if (expired) throw new InvalidOperationException("Hediye çekinin süresi dolmuş.");
            // The payment must be in the card's own currency; no conversion is done.
            if (paymentCurrencyId != curId)
                throw new InvalidOperationException("Hediye çeki dövizi adisyon dövizinden farklı.");
            // The check compares at two decimals, so a balance of 10.004 covers an amount of
            // 10.001.
            if (Math.Round(balance, 2) < Math.Round(amount, 2))
                throw new InvalidOperationException($"Hediye çeki bakiyesi yetersiz. Bakiye {balance:N2} ₺.");

            // Balance 50 minus 30 leaves 20 and keeps the status; minus 50 leaves 0, and the CASE
            // sets status 1 for any result at or below 0.005.
            decimal newBal = Math.Round(balance - amount, 2);
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE dbo.GiftCards SET Balance=@bal, Status=CASE WHEN @bal<=0.005 THEN 1 ELSE Status END, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@bal", newBal);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", giftCardId);
                cmd.ExecuteNonQuery();
            }
            // The movement records the used amount against the order and fiche references.
            PostMovement(c, tx, giftCardId, branch, GiftCardMovementType.Kullanim, amount, orderId, clFicheId,
                         "Adisyon hediye çeki kullanımı", userId);
        }

        /// <summary>Hediye çeki ödemesinin iadesi — bakiyeye geri yükle.</summary>
        internal static void RefundTx(SqlConnection c, SqlTransaction tx, int giftCardId, decimal amount, int? orderId, int? clFicheId, int? userId)
        {
            // Adds the amount back with no status, expiry or currency check; the update returns a
            // used-up card (status 1) to status 0 but leaves a cancelled card (status 2) as it is.
            if (amount <= 0) throw new InvalidOperationException("Geçersiz hediye çeki iade tutarı.");
            int branch; decimal balance;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT BranchId, Balance FROM dbo.GiftCards WITH (UPDLOCK, ROWLOCK) WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@id", giftCardId);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("Hediye çeki bulunamadı.");
                branch = rd.GetInt32(0); balance = rd.GetDecimal(1);
            }
            decimal newBal = Math.Round(balance + amount, 2);
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE dbo.GiftCards SET Balance=@bal, Status=CASE WHEN Status=2 THEN Status ELSE 0 END, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@bal", newBal);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", giftCardId);
                cmd.ExecuteNonQuery();
            }
            // A refund is logged as a load movement, told apart from a sale by its note and order
            // references.
            PostMovement(c, tx, giftCardId, branch, GiftCardMovementType.Yukleme, amount, orderId, clFicheId,
                         "Adisyon hediye çeki iadesi (bakiye geri yükleme)", userId);
        }

        /// <summary>Hediye çekini iptal et — kalan bakiyeyi sıfırla.</summary>
        public void Cancel(int giftCardId, int? userId)
        {
            // Only active cards can be cancelled; the balance becomes 0 and status 2 in one
            // transaction, and a cancel movement for the forfeited balance is written only when
            // something was left.
            using var c = Database.OpenCompany();
            using var tx = c.BeginTransaction();
            try
            {
                int branch; decimal balance; int status;
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT BranchId, Balance, Status FROM dbo.GiftCards WITH (UPDLOCK, ROWLOCK) WHERE Id=@id;";
                    cmd.Parameters.AddWithValue("@id", giftCardId);
                    using var rd = cmd.ExecuteReader();
                    if (!rd.Read()) throw new InvalidOperationException("Hediye çeki bulunamadı.");
                    branch = rd.GetInt32(0); balance = rd.GetDecimal(1); status = rd.GetInt32(2);
                }
                if (status != (int)GiftCardStatus.Aktif)
                    throw new InvalidOperationException("Yalnız aktif hediye çeki iptal edilebilir.");
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE dbo.GiftCards SET Balance=0, Status=2, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
                    cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", giftCardId);
                    cmd.ExecuteNonQuery();
                }
                if (balance > 0)
                    PostMovement(c, tx, giftCardId, branch, GiftCardMovementType.Iptal, balance, null, null, "Hediye çeki iptal (kalan bakiye)", userId);
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Returns at most top movements, newest id first.
        /// </summary>
        public List<GiftCardMovement> GetMovements(int giftCardId, int top = 200)
        {
            var list = new List<GiftCardMovement>();
            using var c = Database.OpenCompany();
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"
SELECT TOP (@n) Id, GiftCardId, BranchId, Type, Amount, OrderId, RefClFicheId, Note, MoveDate
FROM dbo.GiftCardMovements WHERE GiftCardId=@g ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@n", top);
            cmd.Parameters.AddWithValue("@g", giftCardId);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                list.Add(new GiftCardMovement
                {
                    Id = rd.GetInt32(0), GiftCardId = rd.GetInt32(1), BranchId = rd.GetInt32(2),
                    Type = (GiftCardMovementType)rd.GetInt32(3), Amount = rd.GetDecimal(4),
                    OrderId = rd.IsDBNull(5) ? (int?)null : rd.GetInt32(5),
                    RefClFicheId = rd.IsDBNull(6) ? (int?)null : rd.GetInt32(6),
                    Note = rd.IsDBNull(7) ? null : rd.GetString(7),
                    MoveDate = rd.GetDateTime(8)
                });
            return list;
        }

        /// <summary>
        /// Uses the caller's connection and transaction, so the movement commits or rolls back with
        /// the card change. The amount is stored as an absolute value, so the movement type alone
        /// gives the direction, and MoveDate is the server's UTC time.
        /// </summary>
        private static void PostMovement(SqlConnection c, SqlTransaction tx, int giftCardId, int branchId,
                                         GiftCardMovementType type, decimal amount, int? orderId, int? clFicheId, string? note, int? userId)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dbo.GiftCardMovements (GiftCardId, BranchId, Type, Amount, OrderId, RefClFicheId, Note, MoveDate, CreatedBy)
VALUES (@g,@b,@t,@a,@o,@ref,@note,SYSUTCDATETIME(),@by);";
            cmd.Parameters.AddWithValue("@g", giftCardId);
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@t", (int)type);
            cmd.Parameters.AddWithValue("@a", Math.Abs(amount));
            cmd.Parameters.AddWithValue("@o", (object?)orderId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ref", (object?)clFicheId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@note", (object?)note ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        #endregion
    }
}
