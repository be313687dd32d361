/*
 * Records Alinan and other-direction cheques and notes and moves them through their statuses,
 * keeping the customer account and bank ledgers in step. Add posts the customer movement first and
 * stores its id on the new row; ChangeStatus posts a one-time reversing customer movement when a
 * note turns Karsiliksiz; CollectToBank posts a bank movement and closes the note as Tahsil or
 * Odendi. Each of these runs in one transaction on one company connection and rolls back on any
 * exception, so the ledger entry and the note row are saved together or not at all. ReadOne
 * supplies the minimal row those updates need.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services
{
    /// <summary>Çek/Senet: alınan/verilen; portföy → tahsil/ödendi; ciro; karşılıksız.</summary>
    public class CheckNoteService
    {
        public int Add(CheckNote n, int? userId)
        {
            // CustomerId 0 means no customer was chosen; zero or negative amounts are rejected,
            // and the due date may equal the issue date but not come before it.
            if (n.CustomerId == 0) throw new ArgumentException("Cari seçiniz.");
            if (n.Amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.");
            if (n.DueDate < n.IssueDate) throw new ArgumentException("Vade, düzenleme tarihinden önce olamaz.");

            using var conn = Database.OpenCompany();
            using var tx = conn.BeginTransaction();
            try
            {
                // Example: an Alinan cheque of 1000 posts Credit 1000, Debt 0 to the customer; any
                // other direction posts Debt 1000, Credit 0. Kind Senet maps to the Senet document
                // type and every other kind to Cek.
                var alinan = n.Direction == CheckDirection.Alinan;
                // Cari: ALINAN → alacak (Credit)
                //       VERİLEN → borç (Debt)
                var docType = n.Kind == CheckNoteKind.Senet ? CariDocType.Senet : CariDocType.Cek;
                // The customer movement is posted before the note row exists because its returned
                // id is stored in CariHareketId; both share the transaction, so a failed insert
                // below also discards this movement.
                var cariId = CariHareketService.PostTx(conn, tx, new CariHareket
                {
                    BranchId = n.BranchId, CustomerId = n.CustomerId, TxnDate = DateTime.Now,
                    DocType = docType, DocRefType = "CekSenet", DocNo = n.Serial,
                    Description = n.DirectionText + " " + n.KindText + (n.Serial == null ? "" : " · " + n.Serial),
                    CurrencyId = n.CurrencyId,
                    Debt = alinan ? 0 : n.Amount, Credit = alinan ? n.Amount : 0
                }, userId);

                using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = @"
INSERT INTO dbo.CheckNotes (BranchId, Kind, Direction, CustomerId, Serial, BankName, Amount, CurrencyId, IssueDate, DueDate, Status, Note, CariHareketId, CreatedBy)
OUTPUT INSERTED.Id
VALUES (@b,@k,@d,@cust,@ser,@bank,@amt,@cur,@iss,@due,@st,@note,@cari,@by);";
                ins.Parameters.AddWithValue("@b", n.BranchId);
                ins.Parameters.AddWithValue("@k", (int)n.Kind);
                ins.Parameters.AddWithValue("@d", (int)n.Direction);
                ins.Parameters.AddWithValue("@cust", n.CustomerId);
                ins.Parameters.AddWithValue("@ser", (object?)n.Serial ?? DBNull.Value);
                ins.Parameters.AddWithValue("@bank", (object?)n.BankName ?? DBNull.Value);
                ins.Parameters.AddWithValue("@amt", n.Amount);
                ins.Parameters.AddWithValue("@cur", n.CurrencyId);
                // Only the date part is stored for the issue and due dates.
                ins.Parameters.AddWithValue("@iss", n.IssueDate.Date);
                ins.Parameters.AddWithValue("@due", n.DueDate.Date);
                // The status is saved as the caller supplied it; no starting status is set here.
                ins.Parameters.AddWithValue("@st", (int)n.Status);
                ins.Parameters.AddWithValue("@note", (object?)n.Note ?? DBNull.Value);
                ins.Parameters.AddWithValue("@cari", cariId);
                ins.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                var id = (int)ins.ExecuteScalar();
                tx.Commit();
                return id;
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>Durum değiştirir. Karşılıksız'a geçişte ters cari hareketi bir kez yazılır.</summary>
        public void ChangeStatus(int id, CheckStatus status, int? userId)
        {
            using var conn = Database.OpenCompany();
            using var tx = conn.BeginTransaction();
            try
            {
                // A missing id aborts and rolls back before anything is written.
                var n = ReadOne(conn, tx, id) ?? throw new InvalidOperationException("Kayıt bulunamadı.");
                // The reversal is considered only when moving into Karsiliksiz from another
                // status; saving Karsiliksiz again, or moving to any other status, writes only the
                // status.
                if (status == CheckStatus.Karsiliksiz && n.Status != CheckStatus.Karsiliksiz)
                {
                    // Karşılıksız → ters cari hareketi. Aynı çek/senet için bir kez.
                    using var chk = conn.CreateCommand();
                    chk.Transaction = tx;
                    // Earlier reversals are found by DocRefType 'CekSenet-İade' and DocRefId, so
                    // leaving Karsiliksiz and returning to it later never posts a second reversal.
                    chk.CommandText = "SELECT COUNT(1) FROM dbo.CariHareketler WHERE DocRefType='CekSenet-İade' AND DocRefId=@id;";
                    chk.Parameters.AddWithValue("@id", id);
                    var already = (int)chk.ExecuteScalar() > 0;
                    if (!already)
                    {
                        // The reversal swaps the sides of Add's posting: for an Alinan note of
                        // 1000 it posts Debt 1000, cancelling the earlier Credit 1000 on the
                        // customer; for the other direction it posts Credit 1000.
                        var alinan = n.Direction == CheckDirection.Alinan;
                        CariHareketService.PostTx(conn, tx, new CariHareket
                        {
                            BranchId = n.BranchId, CustomerId = n.CustomerId, TxnDate = DateTime.Now,
                            DocType = n.Kind == CheckNoteKind.Senet ? CariDocType.Senet : CariDocType.Cek,
                            DocRefType = "CekSenet-İade", DocRefId = id,
                            DocNo = n.Serial, Description = "Karşılıksız " + n.KindText + (n.Serial == null ? "" : " · " + n.Serial),
                            CurrencyId = n.CurrencyId,
                            Debt = alinan ? n.Amount : 0, Credit = alinan ? 0 : n.Amount
                        }, userId);
                    }
                }
                // The status update runs in every case, even when the new status equals the old
                // one.
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE dbo.CheckNotes SET Status=@s, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@s", (int)status);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>Bankaya tahsil(ALINAN)/ödeme(VERİLEN) → banka hareketi + portföyden çıkar.</summary>
        public void CollectToBank(int id, int bankAccountId, int? userId)
        {
            using var conn = Database.OpenCompany();
            using var tx = conn.BeginTransaction();
            try
            {
                var n = ReadOne(conn, tx, id) ?? throw new InvalidOperationException("Kayıt bulunamadı.");
                // Notes already in Tahsil, Odendi, Ciro or Karsiliksiz cannot be collected again;
                // any other status passes.
                if (n.Status is CheckStatus.Tahsil or CheckStatus.Odendi or CheckStatus.Ciro or CheckStatus.Karsiliksiz)
                    throw new InvalidOperationException("Bu çek/senet zaten kapanmış (tahsil/ödendi/ciro/karşılıksız).");

                int bankCur;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT CurrencyId FROM dbo.BankAccounts WHERE Id=@a;";
                    cmd.Parameters.AddWithValue("@a", bankAccountId);
                    // ExecuteScalar returns null when no row matches, which is how a missing bank
                    // account is detected.
                    var o = cmd.ExecuteScalar();
                    if (o == null) throw new InvalidOperationException("Banka hesabı bulunamadı.");
                    bankCur = Convert.ToInt32(o);
                }
                // No conversion is done, so the note and the account must share the same currency
                // id.
                if (bankCur != n.CurrencyId)
                    throw new InvalidOperationException("Çek/senet para birimi banka hesabının para birimiyle aynı olmalı.");
                var alinan = n.Direction == CheckDirection.Alinan;
                // Alinan notes post a Tahsilat movement and the other direction an Odeme movement,
                // for the full amount; only the bank side is posted here, since Add already posted
                // the customer side.
                BankMovementService.Post(conn, tx, n.BranchId, bankAccountId, bankCur, alinan ? BankMovementType.Tahsilat : BankMovementType.Odeme,
                    n.Amount, null, null, $"{n.DirectionText} {n.KindText} bankaya {(alinan ? "tahsil" : "ödeme")}" + (n.Serial == null ? "" : " · " + n.Serial), userId);

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE dbo.CheckNotes SET Status=@s, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
                    // The closing status follows the direction: Tahsil for Alinan, Odendi
                    // otherwise.
                    cmd.Parameters.AddWithValue("@s", alinan ? (int)CheckStatus.Tahsil : (int)CheckStatus.Odendi);
                    cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Reads only the columns the status methods need, so BankName, the dates, Note and
        /// CariHareketId keep their defaults on the result; returns null when the id does not
        /// exist. The command joins the caller's transaction, which SqlClient requires on a
        /// connection that has one open.
        /// </summary>
        private static CheckNote? ReadOne(SqlConnection c, SqlTransaction tx, int id)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT Id, BranchId, Kind, Direction, CustomerId, Serial, Amount, CurrencyId, Status FROM dbo.CheckNotes WHERE Id=@id;";
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return new CheckNote
            {
                Id = r.GetInt32(0), BranchId = r.GetInt32(1),
                Kind = (CheckNoteKind)r.GetInt32(2), Direction = (CheckDirection)r.GetInt32(3),
                CustomerId = r.GetInt32(4), Serial = r.IsDBNull(5) ? null : r.GetString(5),
                Amount = r.GetDecimal(6), CurrencyId = r.GetInt32(7), Status = (CheckStatus)r.GetInt32(8)
            };
        }

        public List<CheckNote> GetAll(CheckDirection? direction = null)
        {
            var list = new List<CheckNote>();
            using var conn = Database.OpenCompany();
            using var cmd = conn.CreateCommand();
            // The inner join to Customers drops notes whose customer row is missing; deleted notes
            // are left out, and results are ordered by due date, then Id.
            cmd.CommandText = @"
SELECT n.Id, n.BranchId, n.Kind, n.Direction, n.CustomerId, n.Serial, n.BankName, n.Amount, n.CurrencyId,
       n.IssueDate, n.DueDate, n.Status, n.Note, n.CariHareketId, cu.Name
FROM dbo.CheckNotes n
JOIN dbo.Customers cu ON cu.Id=n.CustomerId
WHERE (@dir IS NULL OR n.Direction=@dir) AND n.IsDeleted=0
ORDER BY n.DueDate, n.Id;";
            // A null direction is sent as DBNull, which makes @dir IS NULL true, so both
            // directions are returned.
            cmd.Parameters.AddWithValue("@dir", direction.HasValue ? (int)direction.Value : (object)DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new CheckNote
                {
                    Id = r.GetInt32(0), BranchId = r.GetInt32(1),
                    Kind = (CheckNoteKind)r.GetInt32(2), Direction = (CheckDirection)r.GetInt32(3),
                    CustomerId = r.GetInt32(4),
                    Serial = r.IsDBNull(5) ? null : r.GetString(5),
                    BankName = r.IsDBNull(6) ? null : r.GetString(6),
                    Amount = r.GetDecimal(7), CurrencyId = r.GetInt32(8),
                    IssueDate = r.GetDateTime(9), DueDate = r.GetDateTime(10),
                    Status = (CheckStatus)r.GetInt32(11),
                    Note = r.IsDBNull(12) ? null : r.GetString(12),
                    CariHareketId = r.IsDBNull(13) ? null : r.GetInt32(13),
                    CustomerName = r.GetString(14)
                });
            return list;
        }
    }
}
