/*
 * Static builders turn a ReportFilter into a ReportTable for the report screen. Each one fetches
 * rows from a service and declares columns with a header, a width and, for numeric columns, an
 * alignment flag and an optional format. It then adds one object array per row in column order and
 * sets a Footer array of the same length. Footer cells hold counts, sums or labels, and null
 * leaves a cell blank. Row arrays, footer arrays and the column list must stay aligned by
 * position, so adding or moving a column means changing all three.
 */
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Rapor ekranı için tablo modeli (kolonlar, satırlar, toplam satırı) üreten oluşturucular.</summary>
public static class ReportBuilders
{
    public static ReportTable CariEkstre(ReportFilter f)
    {
        // A customer is required; without the CustomerId filter the report throws instead of
        // listing all customers.
        int custId = f.CustomerId ?? throw new InvalidOperationException("Lütfen üstteki CARİ filtresinden bir cari seçin.");
        var cu = new CustomerService().GetById(custId);
        // Missing bounds default to one month back from today and to today.
        DateTime from = f.From ?? DateTime.Today.AddMonths(-1), to = f.To ?? DateTime.Today;
        // GetExtract supplies the opening balance (devir) before the period together with the
        // period rows. Each row carries its own RunningBalance.
        var (devir, rows) = new CariHareketService().GetExtract(custId, from, to);

        var t = new ReportTable { Title = "Cari Hesap Ekstresi",
            Subtitle = $"{cu?.Code} · {cu?.Name}  ·  {from:dd.MM.yyyy} - {to:dd.MM.yyyy}" };
        t.Columns.Add(new ReportColumn("Tarih", 130));
        t.Columns.Add(new ReportColumn("Belge Tipi", 140));
        t.Columns.Add(new ReportColumn("Belge No", 100));
        t.Columns.Add(new ReportColumn("Açıklama", 220));
        t.Columns.Add(new ReportColumn("Proje", 80));
        t.Columns.Add(new ReportColumn("Borç", 100, true));
        t.Columns.Add(new ReportColumn("Alacak", 100, true));
        t.Columns.Add(new ReportColumn("Bakiye", 110, true));
        t.Columns.Add(new ReportColumn("Döviz", 60));
        // The opening row puts null in the debt and credit cells so they stay blank, and shows
        // devir in the balance column.
        t.Rows.Add(new object[] { "", "DEVİR", "", "Önceki dönem bakiyesi", "", null!, null!, devir, "" });
        decimal borcSum = 0m, alacakSum = 0m;
        foreach (var r in rows)
        {
            borcSum += r.Debt; alacakSum += r.Credit;
            t.Rows.Add(new object[] { r.DateText, r.DocTypeText, r.DocNo, r.Description, r.ProjectCode, r.Debt, r.Credit, r.RunningBalance, r.CurrencyCode });
        }
        // Final balance = opening + debits − credits. For example, devir 100, debits 250 and
        // credits 80 give 270. The footer's debit and credit sums cover only the period rows.
        decimal final = devir + borcSum - alacakSum;
        t.Footer = new object[] { null!, "GERÇEK BAKİYE", null!, null!, null!, borcSum, alacakSum, final, null! };
        return t;
    }

    /// <summary>Banka hesap bakiye listesi + toplam.</summary>
    public static ReportTable BankaBakiye(ReportFilter f)
    {
        var list = new BankMovementService().GetBalances();
        var t = new ReportTable { Title = "Banka Hesap Bakiyeleri" };
        t.Columns.Add(new ReportColumn("Kod", 90));
        t.Columns.Add(new ReportColumn("Hesap", 240));
        t.Columns.Add(new ReportColumn("Banka", 160));
        t.Columns.Add(new ReportColumn("Döviz", 70));
        t.Columns.Add(new ReportColumn("Bakiye", 140, true));
        foreach (var x in list) t.Rows.Add(new object[] { x.Code, x.Name, x.BankName, x.CurrencyCode, x.Balance });
        // Balances in different currencies are never added together. The footer shows one "CODE:
        // amount" part per currency in the Bakiye column as text.
        var sums = list.GroupBy(x => x.CurrencyCode).Select(g => $"{g.Key}: {g.Sum(x => x.Balance):N2}");
        t.Footer = new object[] { null!, $"{list.Count} hesap", null!, "TOPLAM", string.Join("  ", sums) };
        return t;
    }

    /// <summary>Stok miktar özeti — filtre: depo/şube; ara: ürün adı/kodu.</summary>
    public static ReportTable StokMiktar(ReportFilter f)
    {
        // Branch and warehouse filtering is done by the service, while the text search is applied
        // in memory afterwards.
        var list = new StockService().GetBalances(branchId: f.BranchId, warehouseId: f.WarehouseId);
        if (!string.IsNullOrWhiteSpace(f.Search))
        {
            var s = f.Search.Trim();
            // Matches against code and name joined by a space, ignoring case, so a term can hit
            // either field.
            list = list.Where(x => (x.Code + " " + x.Name).Contains(s, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var t = new ReportTable { Title = "Stok Miktar Raporu",
            Subtitle = "Ürün + depo bazlı bakiye (birim çevrimli)" };
        t.Columns.Add(new ReportColumn("Kod", 90));
        t.Columns.Add(new ReportColumn("Ürün", 240));
        t.Columns.Add(new ReportColumn("Depo", 150));
        t.Columns.Add(new ReportColumn("Miktar", 110, true, "0.###"));
        t.Columns.Add(new ReportColumn("Birim", 90));
        t.Columns.Add(new ReportColumn("Alt Birim Miktar", 130, true, "0.###"));
        t.Columns.Add(new ReportColumn("Alt Birim", 90));
        foreach (var x in list)
            t.Rows.Add(new object[] { x.Code, x.Name, x.WarehouseName, x.Qty, x.MainUnit, x.AltQty, x.AltUnit });
        t.Footer = new object[] { null!, $"{list.Count} kalem", null!, null!, null!, null!, null! };
        return t;
    }

    /// <summary>Stok hareket listesi + net miktar.</summary>
    public static ReportTable StokHareket(ReportFilter f)
    {
        var list = new StockService().GetMovements(f.From, f.To, f.WarehouseId, f.BranchId);
        if (!string.IsNullOrWhiteSpace(f.Search))
        {
            var s = f.Search.Trim();
            // A null ProductName is treated as empty, so it never matches a non-blank search.
            list = list.Where(x => (x.ProductName ?? "").Contains(s, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        var t = new ReportTable { Title = "Stok Hareket Raporu" };
        t.Columns.Add(new ReportColumn("Tarih", 140));
        t.Columns.Add(new ReportColumn("Ürün", 240));
        t.Columns.Add(new ReportColumn("Depo", 150));
        t.Columns.Add(new ReportColumn("Hareket", 120));
        t.Columns.Add(new ReportColumn("Miktar", 110, true, "0.###"));
        decimal pos = 0m, neg = 0m;
        foreach (var x in list)
        {
            // Positive and negative quantities are summed separately, but the footer shows only
            // their net. For example, +10 and −4 give 6.
            if (x.Qty >= 0) pos += x.Qty; else neg += x.Qty;
            t.Rows.Add(new object[] { x.DateText, x.ProductName, x.WarehouseName, x.TypeText, x.Qty });
        }
        t.Footer = new object[] { null!, $"{list.Count} hareket", "Net:", null!, pos + neg };
        return t;
    }

    /// <summary>Gider listesi + toplam.</summary>
    public static ReportTable Giderler(ReportFilter f)
    {
        var list = new ExpenseService().GetList(f.From, f.To);
        var t = new ReportTable { Title = "Gider Raporu" };
        t.Columns.Add(new ReportColumn("Kod", 90));
        t.Columns.Add(new ReportColumn("Tarih", 140));
        t.Columns.Add(new ReportColumn("Gider Tipi", 180));
        t.Columns.Add(new ReportColumn("Personel", 160));
        t.Columns.Add(new ReportColumn("Ödeme", 80));
        t.Columns.Add(new ReportColumn("Tutar", 120, true));
        decimal total = 0m;
        foreach (var x in list)
        {
            // The running total is built in the same loop that adds the rows, so the footer always
            // matches the listed expenses.
            total += x.Amount;
            t.Rows.Add(new object[] { x.Code, x.DateText, x.ExpenseTypeName, x.PersonnelName, x.PayText, x.Amount });
        }
        t.Footer = new object[] { null!, null!, $"{list.Count} gider", null!, "TOPLAM", total };
        return t;
    }

    /// <summary>Bir faturaya bağlanmamış irsaliyeler; geçen gün sayısına göre durum,
    /// 7 günü geçenler işaretlenir. Tarih filtresi opsiyonel.</summary>
    public static ReportTable FaturalanmamisIrsaliye(ReportFilter f)
    {
        // The From and To dates may be null; they are passed through to the service as given.
        var list = new DocumentService().GetUnbilledWaybills(f.From, f.To);
        var t = new ReportTable { Title = "Faturalanmamış İrsaliyeler",
            Subtitle = "Bir faturaya bağlanmamış onaylı irsaliyeler (Türkiye: 7 gün içinde faturalanmalı)" };
        t.Columns.Add(new ReportColumn("Fiş No", 100));
        t.Columns.Add(new ReportColumn("Tarih", 120));
        t.Columns.Add(new ReportColumn("Tür", 110));
        t.Columns.Add(new ReportColumn("Cari", 180));
        t.Columns.Add(new ReportColumn("Tutar (₺)", 110, true));
        t.Columns.Add(new ReportColumn("USD", 100, true));
        t.Columns.Add(new ReportColumn("EUR", 100, true));
        t.Columns.Add(new ReportColumn("Geçen Gün", 80, true, "0"));
        t.Columns.Add(new ReportColumn("Durum", 130));
        decimal totalTl = 0m, totalUsd = 0m, totalEur = 0m;
        foreach (var x in list)
        {
            // Days are counted on date parts only. A document dated the 1st, seen on the 10th,
            // gives 9. The warning appears only above 7, so exactly 7 days is still "Süresinde".
            int gecen = (DateTime.Today - x.DocDate.Date).Days;
            // Foreign amounts divide the TL total by the rate stored on the document, e.g. 3500 /
            // 35 = 100. A missing or non-positive rate leaves the cell empty and adds 0 to that
            // currency's footer total.
            decimal? usd = x.UsdRate is > 0m ? Math.Round(x.GrandTotal / x.UsdRate.Value, 2) : null;
            decimal? eur = x.EurRate is > 0m ? Math.Round(x.GrandTotal / x.EurRate.Value, 2) : null;
            totalTl += x.GrandTotal; totalUsd += usd ?? 0m; totalEur += eur ?? 0m;
            t.Rows.Add(new object[] { x.FisNo, x.DateText, x.DocTypeText, x.CustomerName, x.GrandTotal,
                usd, eur, gecen, gecen > 7 ? "⚠ 7 GÜN GEÇTİ" : "Süresinde" });
        }
        t.Footer = new object[] { null!, null!, null!, $"{list.Count} irsaliye", totalTl, totalUsd, totalEur, null!, null! };
        return t;
    }

    /// <summary>POS / Kredi Kartı Bakiye Listesi + toplam.</summary>
    public static ReportTable PosBakiye(ReportFilter f)
    {
        var list = new PosMovementService().GetBalances();
        var t = new ReportTable { Title = "POS / Kredi Kartı Bakiyeleri" };
        t.Columns.Add(new ReportColumn("Kod", 90));
        t.Columns.Add(new ReportColumn("POS", 240));
        t.Columns.Add(new ReportColumn("Banka", 160));
        t.Columns.Add(new ReportColumn("Döviz", 70));
        t.Columns.Add(new ReportColumn("Bakiye", 140, true));
        foreach (var x in list) t.Rows.Add(new object[] { x.Code, x.Name, x.BankName, x.CurrencyCode, x.Balance });
        var sums = list.GroupBy(x => x.CurrencyCode).Select(g => $"{g.Key}: {g.Sum(x => x.Balance):N2}");
        t.Footer = new object[] { null!, $"{list.Count} POS", null!, "TOPLAM", string.Join("  ", sums) };
        return t;
    }

    /// <summary>Çek/Senet portföy listesi + toplam.</summary>
    public static ReportTable CekSenetPortfoy(ReportFilter f)
    {
        var list = new CheckNoteService().GetAll();
        var t = new ReportTable { Title = "Çek / Senet Portföyü" };
        t.Columns.Add(new ReportColumn("Tür", 70));
        t.Columns.Add(new ReportColumn("Yön", 80));
        t.Columns.Add(new ReportColumn("Cari", 220));
        t.Columns.Add(new ReportColumn("Seri/No", 110));
        t.Columns.Add(new ReportColumn("Vade", 100));
        t.Columns.Add(new ReportColumn("Tutar", 120, true));
        t.Columns.Add(new ReportColumn("Durum", 120));
        decimal total = 0m;
        foreach (var x in list)
        {
            total += x.Amount;
            // The Tutar footer adds every record's Amount, whatever its kind or direction.
            t.Rows.Add(new object[] { x.KindText, x.DirectionText, x.CustomerName, x.Serial, x.DueText, x.Amount, x.StatusText });
        }
        t.Footer = new object[] { null!, null!, $"{list.Count} adet", null!, null!, total, null! };
        return t;
    }

    /// <summary>
    /// Vadesi yaklaşan / geçmiş açık çek-senetler: vadesi bitiş tarihinden (yoksa bugünden) en çok
    /// 30 gün sonrasına kadar olan, portföyden çıkmamış kayıtlar; vadesi geçmişler de dahil.
    /// </summary>
    public static ReportTable VadeUyari(ReportFilter f)
    {
        // The cut-off is the end date, or today, plus 30 days. For example, To on the 1st gives
        // the 31st. Only the upper bound is used, so every already overdue open record is included
        // too.
        var until = (f.To ?? DateTime.Today).Date.AddDays(30);
        var list = new CheckNoteService().GetAll()
            .Where(x => !x.IsClosed && x.DueDate.Date <= until)
            .OrderBy(x => x.DueDate).ToList();
        var t = new ReportTable { Title = "Vadesi Yaklaşan Çek / Senet",
            Subtitle = $"{until:dd.MM.yyyy} tarihine kadar vadesi gelen açık kayıtlar" };
        t.Columns.Add(new ReportColumn("Tür", 70));
        t.Columns.Add(new ReportColumn("Yön", 80));
        t.Columns.Add(new ReportColumn("Cari", 220));
        t.Columns.Add(new ReportColumn("Seri/No", 110));
        t.Columns.Add(new ReportColumn("Vade", 100));
        t.Columns.Add(new ReportColumn("Kalan Gün", 80, true, "N0"));
        t.Columns.Add(new ReportColumn("Tutar", 120, true));
        t.Columns.Add(new ReportColumn("Durum", 120));
        foreach (var x in list)
            t.Rows.Add(new object[] { x.KindText, x.DirectionText, x.CustomerName, x.Serial, x.DueText, x.DaysToDue, x.Amount, x.StatusText });
        // Records with a negative DaysToDue are counted as overdue for the footer label.
        var overdue = list.Count(x => x.DaysToDue < 0);
        t.Footer = new object[] { null!, null!, $"{list.Count} adet ({overdue} vadesi geçmiş)", null!, null!, null!, list.Sum(x => x.Amount), null! };
        return t;
    }

    /// <summary>Cari bakiye listesi (opsiyonel tarih aralığı).</summary>
    public static ReportTable CariBakiye(ReportFilter f)
    {
        var list = new CariHareketService().GetBalances(f.From, f.To);
        var t = new ReportTable { Title = "Cari Bakiye Listesi",
            Subtitle = $"{(f.From.HasValue ? f.From.Value.ToString("dd.MM.yyyy") : "tüm")} - {(f.To.HasValue ? f.To.Value.ToString("dd.MM.yyyy") : "tüm")}" };
        t.Columns.Add(new ReportColumn("Kod", 90));
        t.Columns.Add(new ReportColumn("Cari", 240));
        t.Columns.Add(new ReportColumn("Tip", 140));
        t.Columns.Add(new ReportColumn("Döviz", 70));
        t.Columns.Add(new ReportColumn("Borç", 120, true));
        t.Columns.Add(new ReportColumn("Alacak", 120, true));
        t.Columns.Add(new ReportColumn("Bakiye", 130, true));
        foreach (var x in list)
            t.Rows.Add(new object[] { x.Code, x.Name, x.TypeText, x.CurrencyCode, x.Debt, x.Credit, x.Balance });
        // Per-currency balance sums are joined with " · " and placed under the Döviz column.
        var sums = list.GroupBy(x => x.CurrencyCode).Select(g => $"{g.Key}: {g.Sum(x => x.Balance):N2}");
        t.Footer = new object[] { null!, $"{list.Count} satır", null!, string.Join("  ·  ", sums), null!, null!, null! };
        return t;
    }
}
