/*
 * Reads and writes commercial documents in the company database. The readers build on SelectBase
 * and turn each row into a Document through MapDoc, and GetLines reads a document's lines. Save
 * and CreateDraftFromSources both run Prepare first, which checks the draft, numbers its lines and
 * fills the header totals. Only then do they open a transaction for SaveTx, which inserts or
 * updates the header, removes lines that left the list and writes the rest through BindHeader and
 * BindLine. CreateDraftFromSources also records each copied line in DocumentLinks, and
 * GetConvertedSourceIds and GetUnbilledWaybills read those links to tell which sources already
 * have a follow-up document.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>
/// Ticari evrak (sipariş/irsaliye/fatura/transfer/sayım/fire/gider) listeleme, okuma, taslak kaydı
/// ve kaynak evraktan dönüştürme. Onaylama/iptal DocumentPostingService'tedir; burada yalnız
/// taslaklar yazılır.
/// </summary>
public class DocumentService
{
    /// <summary>
    /// Column order is the ordinal contract for MapDoc. Projects and Customers are company tables,
    /// so plain LEFT JOINs are enough.
    /// </summary>
    private const string SelectBase = @"
SELECT d.Id, d.DocType, d.FisNo, d.BelgeNo, d.DocDate, d.BelgeTarihi, d.BranchId, d.WarehouseId,
       d.TargetBranchId, d.TargetWarehouseId, d.ProjectId, p.Code AS ProjectCode, d.CustomerId, cu.Name AS CustomerName,
       d.AddressId, d.PersonnelId, d.ExpenseTypeId, d.CurrencyId, d.UsdRate, d.EurRate, d.Status, d.Note,
       d.SubTotal, d.DiscountTotal, d.TaxTotal, d.GrandTotal
FROM dbo.Documents d
LEFT JOIN dbo.Projects p ON p.Id = d.ProjectId
LEFT JOIN dbo.Customers cu ON cu.Id = d.CustomerId";

    private static readonly DocType[] InvoiceTypes =
        { DocType.SatisFatura, DocType.AlisFatura, DocType.SatisIadeFatura, DocType.AlisIadeFatura };

    /// <summary>
    /// One type's live documents, newest first. The date range is inclusive by calendar day; the
    /// search matches fiş no, belge no, customer name and note.
    /// </summary>
    public List<Document> GetList(DocType type, DateTime? from = null, DateTime? to = null, string? search = null)
    {
        var list = new List<Document>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // With the "@x IS NULL OR ..." pattern, one statement serves every mix of optional
        // filters, because a null parameter makes its condition true for every row. Only rows of
        // the given type that are not soft-deleted are returned. Within one DocDate, rows come in
        // descending Id order.
        cmd.CommandText = SelectBase + @"
WHERE d.DocType=@t AND d.IsDeleted=0
  AND (@from IS NULL OR d.DocDate >= @from) AND (@to IS NULL OR d.DocDate < @to)
  AND (@q IS NULL OR d.FisNo LIKE @q OR d.BelgeNo LIKE @q OR cu.Name LIKE @q OR d.Note LIKE @q)
ORDER BY d.DocDate DESC, d.Id DESC;";
        cmd.Parameters.AddWithValue("@t", (int)type);
        // from is cut to midnight, so documents from earlier on the first day still match.
        cmd.Parameters.AddWithValue("@from", (object?)from?.Date ?? DBNull.Value);
        // The upper bound is midnight after the to day and is compared with <, so the whole last
        // day is included. A to of 15:30 becomes 00:00 of the next day, and a document at 23:59 on
        // the to day still matches.
        cmd.Parameters.AddWithValue("@to", (object?)to?.Date.AddDays(1) ?? DBNull.Value);
        // A blank or whitespace-only search turns the text filter off. Otherwise the text is
        // trimmed and wrapped for a contains match, so " ab " becomes "%ab%". Any % or _ typed by
        // the user keeps its LIKE meaning.
        cmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(search) ? DBNull.Value : "%" + search.Trim() + "%");
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(MapDoc(r));
        return list;
    }

    /// <summary>Null when the id is unknown or the document is deleted.</summary>
    public Document? GetById(int id)
    {
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = SelectBase + " WHERE d.Id=@id AND d.IsDeleted=0;";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        // At most one row can match the id. A missing or soft-deleted id yields no row, so the
        // method returns null.
        return r.Read() ? MapDoc(r) : null;
    }

    /// <summary>The document's lines in LineNo order, with product code/name and unit name.</summary>
    public List<DocumentLine> GetLines(int documentId)
    {
        var list = new List<DocumentLine>();
        using var c = Database.OpenCompany();
        // The main database name is bracket-quoted with any ] doubled, so a name containing ]
        // still forms a single identifier.
        using var cmd = c.CreateCommand();
        // MainUnits lives in the main database, as in ProductService.
        cmd.CommandText = $@"
SELECT l.Id, l.DocumentId, l.[LineNo], l.ProductId, pr.Code, pr.Name, l.Description, l.Qty, l.UnitId, mu.Name,
       l.UnitPrice, l.LineCurrencyId, l.Disc1, l.Disc2, l.Disc3, l.Disc4, l.Disc5, l.Disc6, l.Disc7, l.Disc8, l.Disc9, l.Disc10,
       l.TaxGroupId, l.TaxRate, l.LineGross, l.DiscountAmount, l.LineNet, l.LineTax, l.LineTotal, l.ReceivedQty
FROM dbo.DocumentLines l
LEFT JOIN dbo.Products pr ON pr.Id = l.ProductId
LEFT JOIN [{AppConfig.DatabaseName?.Replace("]", "]]")}].dbo.MainUnits mu ON mu.Id = l.UnitId
WHERE l.DocumentId=@d AND l.IsDeleted=0
ORDER BY l.[LineNo], l.Id;";
        cmd.Parameters.AddWithValue("@d", documentId);
        using var r = cmd.ExecuteReader();
        // Ordinals follow the SELECT above. ProductId, Qty, UnitPrice, LineCurrencyId, the ten
        // discounts and the amount columns are read with no null check, while code, name,
        // description, unit and tax group map NULL to null.
        while (r.Read())
        {
            list.Add(new DocumentLine
            {
                Id = r.GetInt32(0), DocumentId = r.GetInt32(1), LineNo = r.GetInt32(2), ProductId = r.GetInt32(3),
                ProductCode = r.IsDBNull(4) ? null : r.GetString(4),
                ProductName = r.IsDBNull(5) ? null : r.GetString(5),
                Description = r.IsDBNull(6) ? null : r.GetString(6),
                Qty = r.GetDecimal(7),
                UnitId = r.IsDBNull(8) ? null : r.GetInt32(8),
                UnitName = r.IsDBNull(9) ? null : r.GetString(9),
                UnitPrice = r.GetDecimal(10), LineCurrencyId = r.GetInt32(11),
                Disc1 = r.GetDecimal(12), Disc2 = r.GetDecimal(13), Disc3 = r.GetDecimal(14), Disc4 = r.GetDecimal(15),
                Disc5 = r.GetDecimal(16), Disc6 = r.GetDecimal(17), Disc7 = r.GetDecimal(18), Disc8 = r.GetDecimal(19),
                Disc9 = r.GetDecimal(20), Disc10 = r.GetDecimal(21),
                TaxGroupId = r.IsDBNull(22) ? null : r.GetInt32(22),
                TaxRate = r.GetDecimal(23), LineGross = r.GetDecimal(24), DiscountAmount = r.GetDecimal(25),
                LineNet = r.GetDecimal(26), LineTax = r.GetDecimal(27), LineTotal = r.GetDecimal(28),
                ReceivedQty = r.GetDecimal(29)
            });
        }
        return list;
    }

    /// <summary>
    /// Saves a draft with its lines in one transaction. A new document (Id 0) takes its FisNo from
    /// the code series of its type (CodeSeriesType mirrors DocType) and the current USD/EUR rates.
    /// Lines are recalculated, renumbered 1..n, and the header totals are their sums. Only drafts
    /// can be changed. The document is returned with Id, FisNo and totals set.
    /// </summary>
    public Document Save(Document m, List<DocumentLine> lines, int? userId)
    {
        // Prepare runs before the connection opens, so its validation errors and its rate lookup
        // happen outside the transaction. It changes m and the lines in place, and the caller sees
        // those changes.
        Prepare(m, lines);
        using var c = Database.OpenCompany();
        // The header write, the line deletions and the line writes share this transaction, so if
        // any of them fails, the stored document stays as it was.
        using var tx = c.BeginTransaction();
        try
        {
            SaveTx(c, tx, m, lines, userId);
            tx.Commit();
        }
        catch
        {
            // The rollback is followed by a bare throw, so the caller gets the original exception.
            tx.Rollback();
            throw;
        }
        return m;
    }

    /// <summary>
    /// Creates one draft of <paramref name="target"/> type from the chosen source documents: the
    /// header is copied from the first source, every live line of every source is copied, and each
    /// copied line is linked to its source line in DocumentLinks. Sources must share customer and
    /// currency and must not be cancelled. Returns the new document's Id.
    /// </summary>
    public int CreateDraftFromSources(DocType target, List<int> sourceIds, int? userId)
    {
        // Duplicate ids are dropped so that one source cannot contribute its lines twice. The
        // first remaining id, in the caller's order, supplies the copied header.
        var ids = sourceIds.Distinct().ToList();
        if (ids.Count == 0) throw new ArgumentException("En az bir kaynak evrak seçin.");
        var sources = new List<Document>();
        foreach (var id in ids)
        {
            // GetById returns null for both unknown and soft-deleted documents, so both fail here
            // with the id in the message. Each source is read on its own connection before the
            // write transaction begins.
            var s = GetById(id) ?? throw new InvalidOperationException($"Kaynak evrak bulunamadı (Id {id}).");
            if (s.Status == DocStatus.Iptal) throw new InvalidOperationException($"{s.FisNo} iptal edilmiş; dönüştürülemez.");
            sources.Add(s);
        }
        var first = sources[0];
        // CustomerId is nullable. Sources without a customer compare equal to each other but not
        // to a source that has one.
        if (sources.Any(s => s.CustomerId != first.CustomerId))
            throw new InvalidOperationException("Seçilen kaynak evrakların carisi aynı olmalı.");
        if (sources.Any(s => s.CurrencyId != first.CurrencyId))
            throw new InvalidOperationException("Seçilen kaynak evrakların dövizi aynı olmalı.");
        // A source already linked to a live, non-cancelled document of the target type is refused,
        // so the same source cannot be converted twice. A link whose target was later cancelled or
        // deleted no longer blocks the source.
        var converted = GetConvertedSourceIds(target);
        var again = sources.FirstOrDefault(s => converted.Contains(s.Id));
        if (again != null) throw new InvalidOperationException($"{again.FisNo} zaten {target.ToTr()} evrağına dönüştürülmüş.");

        // DocDate is the current time, not the source's date. The copied rates keep the draft
        // priced like its first source, because Prepare fetches fresh rates only when both are
        // null. BelgeNo and BelgeTarihi are not copied, and Note lists the source FisNos, for
        // example "A1, A2".
        var doc = new Document
        {
            DocType = target,
            DocDate = DateTime.Now,
            BranchId = first.BranchId,
            WarehouseId = first.WarehouseId,
            TargetBranchId = first.TargetBranchId,
            TargetWarehouseId = first.TargetWarehouseId,
            ProjectId = first.ProjectId,
            CustomerId = first.CustomerId,
            AddressId = first.AddressId,
            PersonnelId = first.PersonnelId,
            ExpenseTypeId = first.ExpenseTypeId,
            CurrencyId = first.CurrencyId,
            UsdRate = first.UsdRate,
            EurRate = first.EurRate,
            Note = string.Join(", ", sources.Select(s => s.FisNo)),
        };
        // Each copied line remembers its source line; the copies start with Id 0 so Save inserts them.
        var lines = new List<DocumentLine>();
        // origin grows in step with lines, so origin[i] is the source of lines[i]. Prepare and
        // SaveTx keep the list order, and the link loop below depends on this.
        var origin = new List<(int sourceDocId, int sourceLineId)>();
        foreach (var s in sources)
        {
            foreach (var l in GetLines(s.Id))
            {
                origin.Add((s.Id, l.Id));
                // Id 0 makes SaveTx insert a new row instead of updating the source line. SaveTx
                // also replaces DocumentId 0 with the new document's Id.
                l.Id = 0;
                l.DocumentId = 0;
                // The received quantity is not carried over, so the copy starts with nothing
                // received.
                l.ReceivedQty = 0;
                lines.Add(l);
            }
        }
        // Sources whose lines are all deleted give an empty list, and this throws before Prepare
        // sees it.
        if (lines.Count == 0) throw new InvalidOperationException("Kaynak evraklarda satır yok.");

        Prepare(doc, lines);
        using var c = Database.OpenCompany();
        using var tx = c.BeginTransaction();
        try
        {
            // SaveTx sees Id 0, so the draft gets a new FisNo and every copied line a fresh Id
            // before the links below are written.
            SaveTx(c, tx, doc, lines, userId);
            // One link is written per copied line, carrying the copied quantity, in the same
            // transaction, so the draft is never committed without its links.
            for (int i = 0; i < lines.Count; i++)
            {
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO dbo.DocumentLinks (DocumentId, DocumentLineId, SourceDocumentId, SourceLineId, Qty, CreatedBy)
VALUES (@d,@l,@sd,@sl,@q,@by);";
                cmd.Parameters.AddWithValue("@d", doc.Id);
                cmd.Parameters.AddWithValue("@l", lines[i].Id);
                cmd.Parameters.AddWithValue("@sd", origin[i].sourceDocId);
                cmd.Parameters.AddWithValue("@sl", origin[i].sourceLineId);
                cmd.Parameters.AddWithValue("@q", lines[i].Qty);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
        return doc.Id;
    }

    /// <summary>
    /// Ids of source documents already linked to a live, non-cancelled document of the
    /// <paramref name="target"/> type.
    /// </summary>
    public HashSet<int> GetConvertedSourceIds(DocType target)
    {
        var set = new HashSet<int>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // DISTINCT is needed because a document can carry many linked lines. A source counts as
        // converted only when both the link and the target document are live and the target is not
        // cancelled.
        cmd.CommandText = @"
SELECT DISTINCT lk.SourceDocumentId
FROM dbo.DocumentLinks lk
JOIN dbo.Documents d ON d.Id = lk.DocumentId
WHERE d.DocType=@t AND d.IsDeleted=0 AND d.Status<>@iptal AND lk.IsDeleted=0;";
        cmd.Parameters.AddWithValue("@t", (int)target);
        cmd.Parameters.AddWithValue("@iptal", (int)DocStatus.Iptal);
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetInt32(0));
        return set;
    }

    /// <summary>
    /// Approved purchase/sales waybills that no live, non-cancelled invoice is linked to, oldest
    /// first. The date range is optional and inclusive by calendar day.
    /// </summary>
    public List<Document> GetUnbilledWaybills(DateTime? from, DateTime? to)
    {
        var list = new List<Document>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // A waybill is unbilled only when it is approved and no live link points back to it from a
        // live, non-cancelled document of any of the four invoice types. Cancelling or deleting
        // that invoice makes the waybill appear here again. Results are oldest first.
        cmd.CommandText = SelectBase + @"
WHERE d.DocType IN (@w1,@w2) AND d.Status=@onay AND d.IsDeleted=0
  AND (@from IS NULL OR d.DocDate >= @from) AND (@to IS NULL OR d.DocDate < @to)
  AND NOT EXISTS (
      SELECT 1 FROM dbo.DocumentLinks lk JOIN dbo.Documents f ON f.Id = lk.DocumentId
      WHERE lk.SourceDocumentId = d.Id AND lk.IsDeleted=0 AND f.IsDeleted=0 AND f.Status<>@iptal
        AND f.DocType IN (@f1,@f2,@f3,@f4))
ORDER BY d.DocDate, d.Id;";
        cmd.Parameters.AddWithValue("@w1", (int)DocType.SatisIrsaliye);
        cmd.Parameters.AddWithValue("@w2", (int)DocType.AlisIrsaliye);
        cmd.Parameters.AddWithValue("@onay", (int)DocStatus.Onaylandi);
        cmd.Parameters.AddWithValue("@iptal", (int)DocStatus.Iptal);
        cmd.Parameters.AddWithValue("@f1", (int)InvoiceTypes[0]);
        cmd.Parameters.AddWithValue("@f2", (int)InvoiceTypes[1]);
        cmd.Parameters.AddWithValue("@f3", (int)InvoiceTypes[2]);
        cmd.Parameters.AddWithValue("@f4", (int)InvoiceTypes[3]);
        // These are the same inclusive-day bounds as in GetList: from is set to midnight, and to
        // moves to the next midnight and is compared with <.
        cmd.Parameters.AddWithValue("@from", (object?)from?.Date ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@to", (object?)to?.Date.AddDays(1) ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(MapDoc(r));
        return list;
    }

    // ---------- iç yardımcılar ----------

    /// <summary>
    /// Checks a draft, renumbers and recalculates its lines, sums the totals into the header and,
    /// for a new document, takes the current USD/EUR rates (kept on later edits).
    /// </summary>
    private static void Prepare(Document m, List<DocumentLine> lines)
    {
        // The checks run in this order and stop at the first failure, before any line or total is
        // changed.
        if (m.BranchId == 0) throw new ArgumentException("Şube seçiniz.");
        if (m.CurrencyId == 0) throw new ArgumentException("Döviz seçiniz.");
        if (lines.Count == 0) throw new ArgumentException("En az bir satır ekleyin.");
        if (lines.Any(l => l.ProductId == 0)) throw new ArgumentException("Satırlarda ürün seçilmeli.");
        // Zero and negative quantities are both refused.
        if (lines.Any(l => l.Qty <= 0)) throw new ArgumentException("Satır miktarı 0'dan büyük olmalı.");
        // An unset DocDate (the DateTime default) becomes the current local time.
        if (m.DocDate == default) m.DocDate = DateTime.Now;

        int n = 1;
        foreach (var l in lines)
        {
            l.LineNo = n++;
            // A line without its own currency takes the header currency.
            if (l.LineCurrencyId == 0) l.LineCurrencyId = m.CurrencyId;
            // The sums below read the LineNet, DiscountAmount, LineTax and LineTotal values that
            // Recalc leaves on each line.
            l.Recalc();
        }
        // Header totals are plain sums of line values, so lines with LineNet 100 and 50 give
        // SubTotal 150. The sum applies no conversion, even to a line whose LineCurrencyId differs
        // from the header currency.
        m.SubTotal = lines.Sum(l => l.LineNet);
        m.DiscountTotal = lines.Sum(l => l.DiscountAmount);
        m.TaxTotal = lines.Sum(l => l.LineTax);
        m.GrandTotal = lines.Sum(l => l.LineTotal);

        // Rates are fetched only for a new document with neither rate set. An edit keeps the
        // stored rates, and a caller that sets either rate keeps its own values.
        if (m.Id == 0 && m.UsdRate == null && m.EurRate == null)
            (m.UsdRate, m.EurRate) = new CurrencyRateService().GetUsdEur();

    }

    /// <summary>Writes the header and lines of a prepared draft inside the caller's transaction.</summary>
    private static void SaveTx(SqlConnection c, SqlTransaction tx, Document m, List<DocumentLine> lines, int? userId)
    {
        // Id 0 means insert. Any other Id is an update of an existing draft.
        if (m.Id == 0)
        {
            // NextDocCode receives this connection and transaction, so its work is part of this
            // save. The cast maps the document type to the code series with the same integer
            // value.
            m.FisNo = CodeSeriesService.NextDocCode(c, tx, (CodeSeriesType)(int)m.DocType, m.BranchId, userId);
            // A new document starts as a draft, whatever Status the caller set.
            m.Status = DocStatus.Taslak;
            using var ins = c.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = @"
INSERT INTO dbo.Documents (DocType, FisNo, BelgeNo, DocDate, BelgeTarihi, BranchId, WarehouseId, TargetBranchId, TargetWarehouseId,
    ProjectId, CustomerId, AddressId, PersonnelId, ExpenseTypeId, CurrencyId, UsdRate, EurRate, Status, Note,
    SubTotal, DiscountTotal, TaxTotal, GrandTotal, CreatedBy)
OUTPUT INSERTED.Id
VALUES (@type,@fis,@belge,@date,@bdate,@br,@wh,@tbr,@twh,@prj,@cust,@addr,@per,@exp,@cur,@usd,@eur,@st,@note,
    @sub,@disc,@tax,@grand,@by);";
            ins.Parameters.AddWithValue("@type", (int)m.DocType);
            ins.Parameters.AddWithValue("@fis", m.FisNo);
            ins.Parameters.AddWithValue("@st", (int)DocStatus.Taslak);
            BindHeader(ins, m, userId);
            // OUTPUT INSERTED.Id returns the new row's Id. It is written back to m for the line
            // inserts and for the caller.
            m.Id = (int)ins.ExecuteScalar()!;
        }
        else
        {
            // The status is read inside the transaction. An unknown or soft-deleted id throws, and
            // so does an approved or cancelled document.
            using (var chk = c.CreateCommand())
            {
                chk.Transaction = tx;
                chk.CommandText = "SELECT Status FROM dbo.Documents WHERE Id=@id AND IsDeleted=0;";
                chk.Parameters.AddWithValue("@id", m.Id);
                var st = chk.ExecuteScalar() ?? throw new InvalidOperationException("Evrak bulunamadı.");
                if ((DocStatus)Convert.ToInt32(st) != DocStatus.Taslak)
                    throw new InvalidOperationException("Onaylı/iptal evrak düzenlenemez. Önce iptal edin.");
            }
            using var up = c.CreateCommand();
            up.Transaction = tx;
            // The update leaves DocType, FisNo, Status and CreatedBy untouched, so those keep
            // their insert values.
            up.CommandText = @"
UPDATE dbo.Documents SET BelgeNo=@belge, DocDate=@date, BelgeTarihi=@bdate, BranchId=@br, WarehouseId=@wh,
    TargetBranchId=@tbr, TargetWarehouseId=@twh, ProjectId=@prj, CustomerId=@cust, AddressId=@addr, PersonnelId=@per,
    ExpenseTypeId=@exp, CurrencyId=@cur, UsdRate=@usd, EurRate=@eur, Note=@note,
    SubTotal=@sub, DiscountTotal=@disc, TaxTotal=@tax, GrandTotal=@grand, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@id;";
            up.Parameters.AddWithValue("@id", m.Id);
            BindHeader(up, m, userId);
            up.ExecuteNonQuery();
        }

        // Lines no longer in the list are removed outright, together with their conversion
        // links: DocumentPostingService reads every line of a document without an IsDeleted
        // filter, so a soft-deleted line would still be posted. A draft has no movements yet.
        var keep = lines.Where(l => l.Id != 0).Select(l => l.Id).ToList();
        // Links are deleted before lines in the same batch, so no link row is left pointing at a
        // removed line. Links with a null DocumentLineId are not touched.
        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            // With no existing lines kept, NOT IN (0) matches every line of the document. With
            // kept ids 5 and 7 the list is "5,7", and every other line of the document is removed.
            var keepList = keep.Count == 0 ? "0" : string.Join(",", keep);
            // keepList holds int ids only, so inlining it cannot inject text.
            del.CommandText = $@"
DELETE FROM dbo.DocumentLinks WHERE DocumentId=@d AND DocumentLineId IS NOT NULL AND DocumentLineId NOT IN ({keepList});
DELETE FROM dbo.DocumentLines WHERE DocumentId=@d AND Id NOT IN ({keepList});";
            del.Parameters.AddWithValue("@d", m.Id);
            del.ExecuteNonQuery();
        }
        // After the deletions, kept lines are updated and new ones are inserted. Each new line's
        // Id is written back, and CreateDraftFromSources reads those Ids for its links.
        foreach (var l in lines)
        {
            l.DocumentId = m.Id;
            if (l.Id == 0) l.Id = InsertLine(c, tx, l, userId);
            else UpdateLine(c, tx, l, userId);
        }
    }

    private static void BindHeader(SqlCommand cmd, Document m, int? userId)
    {
        cmd.Parameters.AddWithValue("@belge", (object?)m.BelgeNo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@date", m.DocDate);
        // BelgeTarihi is stored as its date part only, while DocDate keeps its time.
        cmd.Parameters.AddWithValue("@bdate", (object?)m.BelgeTarihi?.Date ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@br", m.BranchId);
        cmd.Parameters.AddWithValue("@wh", (object?)m.WarehouseId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tbr", (object?)m.TargetBranchId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@twh", (object?)m.TargetWarehouseId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@prj", (object?)m.ProjectId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cust", (object?)m.CustomerId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@addr", (object?)m.AddressId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@per", (object?)m.PersonnelId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@exp", (object?)m.ExpenseTypeId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cur", m.CurrencyId);
        cmd.Parameters.AddWithValue("@usd", (object?)m.UsdRate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@eur", (object?)m.EurRate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@note", (object?)m.Note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sub", m.SubTotal);
        cmd.Parameters.AddWithValue("@disc", m.DiscountTotal);
        cmd.Parameters.AddWithValue("@tax", m.TaxTotal);
        cmd.Parameters.AddWithValue("@grand", m.GrandTotal);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
    }

    private static int InsertLine(SqlConnection c, SqlTransaction tx, DocumentLine l, int? userId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO dbo.DocumentLines (DocumentId, [LineNo], ProductId, Description, Qty, UnitId, UnitPrice, LineCurrencyId,
    Disc1, Disc2, Disc3, Disc4, Disc5, Disc6, Disc7, Disc8, Disc9, Disc10, TaxGroupId, TaxRate,
    LineGross, DiscountAmount, LineNet, LineTax, LineTotal, ReceivedQty, CreatedBy)
OUTPUT INSERTED.Id
VALUES (@doc,@no,@p,@desc,@qty,@unit,@price,@lcur,@d1,@d2,@d3,@d4,@d5,@d6,@d7,@d8,@d9,@d10,@tg,@rate,
    @gross,@dam,@net,@ltax,@total,@recv,@by);";
        BindLine(cmd, l, userId);
        // The OUTPUT clause returns the new line's Id, which SaveTx stores on the line.
        return (int)cmd.ExecuteScalar()!;
    }

    private static void UpdateLine(SqlConnection c, SqlTransaction tx, DocumentLine l, int? userId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Matching on both Id and DocumentId means an Id from another document matches no row, so
        // that line is left unchanged.
        cmd.CommandText = @"
UPDATE dbo.DocumentLines SET [LineNo]=@no, ProductId=@p, Description=@desc, Qty=@qty, UnitId=@unit, UnitPrice=@price,
    LineCurrencyId=@lcur, Disc1=@d1, Disc2=@d2, Disc3=@d3, Disc4=@d4, Disc5=@d5, Disc6=@d6, Disc7=@d7, Disc8=@d8,
    Disc9=@d9, Disc10=@d10, TaxGroupId=@tg, TaxRate=@rate, LineGross=@gross, DiscountAmount=@dam, LineNet=@net,
    LineTax=@ltax, LineTotal=@total, ReceivedQty=@recv, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@id AND DocumentId=@doc;";
        cmd.Parameters.AddWithValue("@id", l.Id);
        BindLine(cmd, l, userId);
        cmd.ExecuteNonQuery();
    }

    private static void BindLine(SqlCommand cmd, DocumentLine l, int? userId)
    {
        cmd.Parameters.AddWithValue("@doc", l.DocumentId);
        cmd.Parameters.AddWithValue("@no", l.LineNo);
        cmd.Parameters.AddWithValue("@p", l.ProductId);
        cmd.Parameters.AddWithValue("@desc", (object?)l.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@qty", l.Qty);
        cmd.Parameters.AddWithValue("@unit", (object?)l.UnitId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@price", l.UnitPrice);
        cmd.Parameters.AddWithValue("@lcur", l.LineCurrencyId);
        var d = l.Discounts;
        // Each element of Discounts binds in order as @d1, @d2 and so on, matching Disc1..Disc10
        // in the SQL.
        for (int i = 0; i < d.Length; i++) cmd.Parameters.AddWithValue("@d" + (i + 1), d[i]);
        cmd.Parameters.AddWithValue("@tg", (object?)l.TaxGroupId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@rate", l.TaxRate);
        cmd.Parameters.AddWithValue("@gross", l.LineGross);
        cmd.Parameters.AddWithValue("@dam", l.DiscountAmount);
        cmd.Parameters.AddWithValue("@net", l.LineNet);
        cmd.Parameters.AddWithValue("@ltax", l.LineTax);
        cmd.Parameters.AddWithValue("@total", l.LineTotal);
        cmd.Parameters.AddWithValue("@recv", l.ReceivedQty);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
    }

    /// <summary>Column ordinals follow SelectBase.</summary>
    private static Document MapDoc(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        DocType = (DocType)r.GetInt32(1),
        FisNo = r.GetString(2),
        BelgeNo = r.IsDBNull(3) ? null : r.GetString(3),
        DocDate = r.GetDateTime(4),
        BelgeTarihi = r.IsDBNull(5) ? null : r.GetDateTime(5),
        BranchId = r.GetInt32(6),
        WarehouseId = r.IsDBNull(7) ? null : r.GetInt32(7),
        TargetBranchId = r.IsDBNull(8) ? null : r.GetInt32(8),
        TargetWarehouseId = r.IsDBNull(9) ? null : r.GetInt32(9),
        ProjectId = r.IsDBNull(10) ? null : r.GetInt32(10),
        ProjectCode = r.IsDBNull(11) ? null : r.GetString(11),
        CustomerId = r.IsDBNull(12) ? null : r.GetInt32(12),
        CustomerName = r.IsDBNull(13) ? null : r.GetString(13),
        AddressId = r.IsDBNull(14) ? null : r.GetInt32(14),
        PersonnelId = r.IsDBNull(15) ? null : r.GetInt32(15),
        ExpenseTypeId = r.IsDBNull(16) ? null : r.GetInt32(16),
        CurrencyId = r.GetInt32(17),
        UsdRate = r.IsDBNull(18) ? null : r.GetDecimal(18),
        EurRate = r.IsDBNull(19) ? null : r.GetDecimal(19),
        Status = (DocStatus)r.GetInt32(20),
        Note = r.IsDBNull(21) ? null : r.GetString(21),
        SubTotal = r.GetDecimal(22),
        DiscountTotal = r.GetDecimal(23),
        TaxTotal = r.GetDecimal(24),
        GrandTotal = r.GetDecimal(25),
    };
}
