/*
 * Turns commercial documents into current-account and stock rows inside one SQL transaction per
 * call, and hands out per-branch document numbers. Post, PostTransfer, ReceiveTransfer and
 * PostCount each open a company connection, read the header with ReadDoc and check its DocType and
 * Status. They then write rows through CariHareketService.PostTx and/or signed rows into
 * dbo.StockMovements, move the status with SetStatus last and commit; Cancel deletes those rows
 * instead. Any exception rolls the whole call back. Transfers take two steps: PostTransfer removes
 * stock from the source warehouse, then ReceiveTransfer calls add it to the target until every
 * line is received. DocCounter works on a connection and transaction supplied by its caller.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Seri/TalepTeklif gibi basit evraklar için şube ve evrak tipine göre numara sayacı.</summary>
public static class DocCounter
{
    /// <summary>
    /// The existence check takes update and range locks that last until tx ends, so concurrent
    /// callers for the same branch and type wait instead of both inserting. The first call creates
    /// the row with 0 and the update raises it, returning 1, then 2, 3 and so on. A rolled-back tx
    /// undoes the increment, so that number is handed out again.
    /// </summary>
    public static int Next(SqlConnection connection, SqlTransaction tx, int branchId, string docType)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
IF NOT EXISTS (SELECT 1 FROM dbo.DocumentCounters WITH (UPDLOCK, HOLDLOCK) WHERE BranchId=@b AND DocType=@t)
    INSERT INTO dbo.DocumentCounters (BranchId, DocType, NextNumber) VALUES (@b, @t, 0);
UPDATE dbo.DocumentCounters SET NextNumber = NextNumber + 1
OUTPUT INSERTED.NextNumber
WHERE BranchId=@b AND DocType=@t;";
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@t", docType);
        return (int)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// The prefix doubles as the counter's DocType key, so prefix "TT" for branch 3 gives "TT3-1"
    /// on first use, then "TT3-2".
    /// </summary>
    public static string NextCode(SqlConnection connection, SqlTransaction tx, int branchId, string prefix)
        => $"{prefix}{branchId}-{Next(connection, tx, branchId, prefix)}";
}

/// <summary>
/// Ticari evrağı (fatura/irsaliye) onaylarken cari hareketini + stok hareketini
/// tek transaction'da üretir; iptalde ikisini de geri alır.
/// </summary>
public class DocumentPostingService
{
    /// <summary>Uyumluluk: eski çağrı adı → Post.</summary>
    public void PostInvoice(int documentId, int? userId) => Post(documentId, userId);

    /// <summary>Uyumluluk: eski çağrı adı → Cancel.</summary>
    public void CancelInvoice(int documentId, int? userId) => Cancel(documentId, userId);

    /// <summary>Evrağı onayla: cari hareketi (cari-zorunlu tipler) + stok hareketi yaz.</summary>
    public void Post(int documentId, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            // Only Taslak documents pass, so a second Post on the same document throws before
            // writing anything.
            var doc = ReadDoc(conn, tx, documentId) ?? throw new InvalidOperationException("Evrak bulunamadı.");
            if (doc.Status != DocStatus.Taslak)
                throw new InvalidOperationException("Evrak zaten işlenmiş veya iptal. Önce iptal edin.");

            // 1) Cari hareketi — yalnız cari-zorunlu tiplerde (satış/alış fatura & iade fatura).
            if (doc.DocType.RunsCari())
            {
                // The customer is required only for cari-posting types; the other types may have
                // no customer.
                if (doc.CustomerId == null) throw new InvalidOperationException("Fatura için cari zorunlu.");
                // Sales invoices and purchase return invoices post `GrandTotal` as debt; purchase
                // invoices and sales return invoices post it as credit.
                bool debtSide = doc.DocType is DocType.SatisFatura or DocType.AlisIadeFatura;
                // The discard arm maps every type not listed above to AlisIadeFaturasi.
                var cariType = doc.DocType switch
                {
                    DocType.SatisFatura => CariDocType.SatisFaturasi,
                    DocType.AlisFatura => CariDocType.AlisFaturasi,
                    DocType.SatisIadeFatura => CariDocType.SatisIadeFaturasi,
                    _ => CariDocType.AlisIadeFaturasi
                };
                // Debt and Credit are exclusive. A SatisFatura with GrandTotal 1000 posts Debt
                // 1000 and Credit 0, while an AlisFatura with the same total posts Debt 0 and
                // Credit 1000.
                CariHareketService.PostTx(conn, tx, new CariHareket
                {
                    BranchId = doc.BranchId, CustomerId = doc.CustomerId.Value, TxnDate = doc.DocDate,
                    DocType = cariType, DocRefType = "Fatura", DocRefId = doc.Id, DocNo = doc.FisNo,
                    Description = doc.DocType.ToTr() + " " + doc.FisNo,
                    CurrencyId = doc.CurrencyId, Debt = debtSide ? doc.GrandTotal : 0m, Credit = debtSide ? 0m : doc.GrandTotal,
                    ProjectId = doc.ProjectId
                }, userId);
            }

            // 2) Stok hareketi — yalnız ticari tipler (deftere işleme kapalı). İrsaliyeden
            // faturaya dönüştürülerek onaylanan fatura zaten irsaliyeden stok düşmüştür →
            // burada ikinci kez düşülmez (çift düşüm önlemi).
            bool invoiceFromIrsaliye =
                doc.DocType.RunsCari() && HasIrsaliyeSource(conn, tx, documentId);
            // StockSign gives the direction applied to each line's quantity. With sign -1, a line
            // of 5 becomes a movement of -5 typed Cikis; sign 0 skips stock entirely. Fire
            // documents keep type Fire whatever the sign.
            int sign = doc.DocType.StockSign();
            if (doc.DocType.RunsStock() && sign != 0 && !invoiceFromIrsaliye)
            {
                // The warehouse is required only when stock is actually written, so an invoice
                // linked to an approved irsaliye posts without one.
                int wh = doc.WarehouseId ?? throw new InvalidOperationException("Depo seçili olmalı.");
                var type = doc.DocType == DocType.Fire ? StockMovementType.Fire
                          : (sign > 0 ? StockMovementType.Giris : StockMovementType.Cikis);
                foreach (var (lineId, productId, qty) in ReadLines(conn, tx, documentId))
                    InsertStock(conn, tx, documentId, lineId, productId, wh, sign * qty, type, doc.BranchId, doc.DocDate, userId);
            }

            // The status changes only after every current-account and stock row is written, so an
            // earlier failure leaves the document Taslak after rollback.
            SetStatus(conn, tx, documentId, DocStatus.Onaylandi, userId);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Evrağı iptal et: cari + stok hareketlerini sil, evrağı "iptal" yap.
    /// Depo transferi ise ilerleme sayacı da sıfırlanır.</summary>
    public void Cancel(int documentId, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            var doc = ReadDoc(conn, tx, documentId) ?? throw new InvalidOperationException("Evrak bulunamadı.");
            // Onaylandi, KismenKapandi and Kapandi documents can be cancelled. Cancel sets Iptal,
            // not Taslak, so Post rejects the document afterwards.
            if (doc.Status is DocStatus.Taslak or DocStatus.Iptal)
                throw new InvalidOperationException("Taslak ya da iptal edilmiş evrak için iptal yapılamaz.");

            // Rows are deleted by reference rather than reversed by amount. This removes every
            // cari row of this document with DocRefType 'Fatura' and every stock row of the
            // document, including transfer receipts already booked to the target warehouse.
            Exec(conn, tx, "DELETE FROM dbo.CariHareketler WHERE DocRefType='Fatura' AND DocRefId=@d;", documentId);
            Exec(conn, tx, "DELETE FROM dbo.StockMovements WHERE DocumentId=@d;", documentId);
            // ReceivedQty is reset because the receipt movements it counted were just deleted.
            if (doc.DocType == DocType.DepoTransfer)
                Exec(conn, tx, "UPDATE dbo.DocumentLines SET ReceivedQty=0 WHERE DocumentId=@d;", documentId);

            SetStatus(conn, tx, documentId, DocStatus.Iptal, userId);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Depo transfer: KAYNAK depodan stok çıkışı (hareket tipi Transfer, DocType DepoTransfer).</summary>
    public void PostTransfer(int documentId, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            var doc = ReadDoc(conn, tx, documentId);
            // A missing document and a document of the wrong type give the same message.
            if (doc == null || doc.DocType != DocType.DepoTransfer) throw new InvalidOperationException("Depo transfer evrağı değil.");
            if (doc.Status != DocStatus.Taslak) throw new InvalidOperationException("Evrak zaten işlenmiş/iptal.");
            int from = doc.WarehouseId ?? throw new InvalidOperationException("Kaynak depo seçilmeli.");
            // The target warehouse is not used here but is checked now, so ReceiveTransfer can
            // rely on it. Source-side rows are negative: a line of 8 becomes -8 in the source
            // warehouse.
            if (doc.TargetWarehouseId == null) throw new InvalidOperationException("Hedef depo seçilmeli.");
            foreach (var (lineId, productId, qty) in ReadLines(conn, tx, documentId))
                InsertStock(conn, tx, documentId, lineId, productId, from, -qty,
                            StockMovementType.Transfer, doc.BranchId, doc.DocDate, userId);
            SetStatus(conn, tx, documentId, DocStatus.Onaylandi, userId);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Depo transfer KISMİ/TAM teslim: HEDEF depoya stok girişi.
    /// <paramref name="lineReceipts"/>: satır-Id → bu seferki teslim miktarı. Kaynak çıkışı
    /// daha önce yapılmış olmalı (Onaylandi/KismenKapandi). Teslim, sevk miktarını aşamaz;
    /// her satır sevk miktarına ulaşınca durum TAM kapandi olur.</summary>
    public void ReceiveTransfer(int documentId,
        IDictionary<int, decimal> lineReceipts, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            var doc = ReadDoc(conn, tx, documentId);
            if (doc == null || doc.DocType != DocType.DepoTransfer)
                throw new InvalidOperationException("Depo transfer evrağı değil.");
            // Kapandi is rejected, so nothing more can be received once every line is complete.
            if (doc.Status is not (DocStatus.Onaylandi or DocStatus.KismenKapandi))
                throw new InvalidOperationException("Önce transferi işleyin (kaynak çıkış).");
            int to = doc.TargetWarehouseId ?? throw new InvalidOperationException("Hedef depo yok.");
            bool fullyDone = true;
            foreach (var (lineId, productId, sent) in ReadLines(conn, tx, documentId))
            {
                // already is the cumulative ReceivedQty stored on the line. Lines missing from
                // lineReceipts get piece 0, and keys that match no line of this document are
                // ignored.
                decimal already = LineReceived(conn, tx, lineId);
                decimal piece = lineReceipts.TryGetValue(lineId, out var v) ? v : 0m;
                if (piece < 0) throw new InvalidOperationException("Teslim miktarı negatif olamaz.");
                // With sent 10 and already 4, any piece up to 6 is accepted. A piece of 7 gives 11
                // and throws, which also rolls back movements written for earlier lines in this
                // call.
                if (already + piece > sent)
                    throw new InvalidOperationException($"Teslim, sevk miktarını aşamaz (sevk {sent:0.##}, önceki {already:0.##}).");
                if (piece > 0)
                {
                    // Receipts are booked to TargetBranchId when it is set, otherwise to the
                    // source branch, and are dated with the local clock rather than DocDate.
                    InsertStock(conn, tx, documentId, lineId, productId, to, piece,
                                StockMovementType.Transfer, doc.TargetBranchId ?? doc.BranchId, DateTime.Now, userId);
                    UpdateReceived(conn, tx, lineId, already + piece);
                    already += piece;
                }
                // A single short line keeps the document KismenKapandi. A call with an empty
                // dictionary writes no movements but still recomputes the status.
                if (already < sent) fullyDone = false;
            }
            SetStatus(conn, tx, documentId, fullyDone ? DocStatus.Kapandi : DocStatus.KismenKapandi, userId);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Envanter/Sayım: sistem miktarı geldi; sayma sonucu sistemle eşleşmiyorsa
    /// FARK stok hareketi olarak işlenir (eksik/fazla). Kesinleşince durum Onaylandi.</summary>
    public void PostCount(int documentId, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            var doc = ReadDoc(conn, tx, documentId);
            if (doc == null || doc.DocType != DocType.Sayim) throw new InvalidOperationException("Sayım evrağı değil.");
            if (doc.Status != DocStatus.Taslak) throw new InvalidOperationException("Sayım zaten kesinleştirilmiş/iptal.");
            int wh = doc.WarehouseId ?? throw new InvalidOperationException("Depo seçilmeli.");
            // The line quantity here is the counted amount, not a difference.
            foreach (var (lineId, productId, counted) in ReadLines(conn, tx, documentId))
            {
                // System stock is the sum of every movement for the product in this warehouse,
                // read inside the transaction, so it includes adjustments written for earlier
                // lines. With system 12 and counted 10, the line writes -2. If the same product
                // appears again with counted 10, that line then sees 10 and writes nothing.
                decimal sys = SystemStock(conn, tx, productId, wh);
                decimal diff = counted - sys;
                if (diff != 0m)
                    InsertStock(conn, tx, documentId, lineId, productId, wh, diff,
                                StockMovementType.Sayim, doc.BranchId, doc.DocDate, userId);
            }
            SetStatus(conn, tx, documentId, DocStatus.Onaylandi, userId);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    // ---------- iç yardımcılar ----------
    // Hafif okuma/yazma yardımcıları (tx içinde)

    private static decimal LineReceived(SqlConnection c, SqlTransaction tx, int lineId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT ReceivedQty FROM dbo.DocumentLines WHERE Id=@l;";
        cmd.Parameters.AddWithValue("@l", lineId);
        // A line id with no row makes ExecuteScalar return null, which falls back to 0.
        return (decimal)(cmd.ExecuteScalar() ?? 0m);
    }

    private static void UpdateReceived(SqlConnection c, SqlTransaction tx, int lineId, decimal recv)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE dbo.DocumentLines SET ReceivedQty=@r WHERE Id=@l;";
        cmd.Parameters.AddWithValue("@r", recv);
        cmd.Parameters.AddWithValue("@l", lineId);
        cmd.ExecuteNonQuery();
    }

    private static decimal SystemStock(SqlConnection c, SqlTransaction tx, int productId, int wh)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // ISNULL makes a product with no movements read as 0 instead of NULL, so the cast below
        // never receives DBNull.
        cmd.CommandText = "SELECT ISNULL(SUM(Qty),0) FROM dbo.StockMovements WHERE ProductId=@p AND WarehouseId=@w;";
        cmd.Parameters.AddWithValue("@p", productId);
        cmd.Parameters.AddWithValue("@w", wh);
        return (decimal)cmd.ExecuteScalar();
    }

    private static bool HasIrsaliyeSource(SqlConnection c, SqlTransaction tx, int docId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Only sources that are themselves Onaylandi count, so an invoice linked to a draft or
        // cancelled irsaliye still moves stock when posted.
        cmd.CommandText = @"
SELECT COUNT(1) FROM dbo.DocumentLinks lk JOIN dbo.Documents s ON s.Id=lk.SourceDocumentId
WHERE lk.DocumentId=@d AND s.DocType IN (@i1,@i2) AND s.Status=@onay;";
        cmd.Parameters.AddWithValue("@d", docId);
        cmd.Parameters.AddWithValue("@i1", (int)DocType.SatisIrsaliye);
        cmd.Parameters.AddWithValue("@i2", (int)DocType.AlisIrsaliye);
        cmd.Parameters.AddWithValue("@onay", (int)DocStatus.Onaylandi);
        return (int)cmd.ExecuteScalar()! > 0;
    }

    private static Document? ReadDoc(SqlConnection c, SqlTransaction tx, int id)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Columns are read by position, so this select list and the ordinals below must change
        // together.
        cmd.CommandText = "SELECT DocType, FisNo, DocDate, BranchId, WarehouseId, ProjectId, CustomerId, CurrencyId, GrandTotal, Status, TargetWarehouseId, TargetBranchId FROM dbo.Documents WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new Document
        {
            Id = id, DocType = (DocType)r.GetInt32(0), FisNo = r.GetString(1), DocDate = r.GetDateTime(2), BranchId = r.GetInt32(3),
            WarehouseId = r.IsDBNull(4) ? null : r.GetInt32(4),
            ProjectId = r.IsDBNull(5) ? null : r.GetInt32(5),
            CustomerId = r.IsDBNull(6) ? null : r.GetInt32(6),
            CurrencyId = r.GetInt32(7), GrandTotal = r.GetDecimal(8), Status = (DocStatus)r.GetInt32(9),
            TargetWarehouseId = r.IsDBNull(10) ? null : r.GetInt32(10),
            TargetBranchId = r.IsDBNull(11) ? null : r.GetInt32(11)
        };
    }

    private static IEnumerable<(int lineId, int productId, decimal qty)> ReadLines(SqlConnection c, SqlTransaction tx, int docId)
    {
        // Lines are copied into a list so the reader is closed before callers run further commands
        // on the same connection inside their loops.
        var list = new List<(int, int, decimal)>();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT Id, ProductId, Qty FROM dbo.DocumentLines WHERE DocumentId=@d;";
        cmd.Parameters.AddWithValue("@d", docId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt32(0), r.GetInt32(1), r.GetDecimal(2)));
        return list;
    }

    private static void InsertStock(SqlConnection c, SqlTransaction tx, int docId, int lineId, int productId,
                                    int wh, decimal qty, StockMovementType type, int branchId, DateTime date, int? userId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Qty is stored signed, exactly as passed in; each caller decides the direction, and
        // SystemStock sums these values directly.
        cmd.CommandText = @"
INSERT INTO dbo.StockMovements (DocumentId, DocumentLineId, ProductId, WarehouseId, Qty, MovementType, BranchId, MoveDate, CreatedBy)
VALUES (@doc,@line,@p,@w,@qty,@t,@b,@date,@by);";
        cmd.Parameters.AddWithValue("@doc", docId);
        cmd.Parameters.AddWithValue("@line", lineId);
        cmd.Parameters.AddWithValue("@p", productId);
        cmd.Parameters.AddWithValue("@w", wh);
        cmd.Parameters.AddWithValue("@qty", qty);
        cmd.Parameters.AddWithValue("@t", (int)type);
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@date", date);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private static void SetStatus(SqlConnection c, SqlTransaction tx, int id, DocStatus status, int? userId)
    {
        // The status number is written into the SQL text itself. The user goes in as @by2, which
        // Exec binds only when the text contains it.
        Exec(c, tx, $"UPDATE dbo.Documents SET Status={(int)status}, UpdatedBy=@by2, UpdatedAt=SYSUTCDATETIME() WHERE Id=@d;", id, userId);
    }

    private static void Exec(SqlConnection c, SqlTransaction tx, string sql, int docId, int? userId = null)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@d", docId);
        // Exec always binds @d to docId, so every statement passed in must use @d for the document
        // id.
        if (sql.Contains("@by2")) cmd.Parameters.AddWithValue("@by2", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
