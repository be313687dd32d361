/*
 * Keeps a fixed list of AiTool entries. Each has a description, lowercase keywords and a Run
 * delegate that answers from the app's own services for the session branch. Match lowercases the
 * question with Turkish rules and picks the tool with the most keyword hits. Describe and
 * ToPlainText turn the tool list, or a tool's answer, into text that providers show or send to a
 * remote model. Each Run creates a fresh service, reads its figures and returns a sentence plus,
 * when data exists, a ReportTable whose row cells follow the column order.
 */
using System.Globalization;
using System.Text;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services.Ai;

/// <summary>Asistanın işletme verisinden yanıtladığı tek bir soru türü.</summary>
public class AiTool
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Soru metninde geçtiğinde bu aracı seçtiren sözcükler (küçük harf).</summary>
    public string[] Keywords { get; set; } = Array.Empty<string>();
    /// <summary>Soru metnini alır, veriyi okuyup yanıtı üretir.</summary>
    public Func<string, AiAnswer> Run { get; set; } = _ => new AiAnswer();
}

/// <summary>
/// Asistanın kullandığı araçlar — AI Hub ekranındaki örnek sorular: bugünün özeti, en çok satanlar,
/// &lt;cari adı&gt; bakiye, kritik stoklar, nakit pozisyon, faturalanmamış irsaliyeler.
/// Veriler mevcut servislerden, oturumdaki şirket/şube için okunur.
/// </summary>
public class AiToolRegistry
{
    /// <summary>
    /// Turkish rules lowercase "I" to dotless "ı" and "İ" to "i", matching the keyword spellings.
    /// Numbers format as 1.234,50 for 1234.5.
    /// </summary>
    private static readonly CultureInfo Tr = new("tr-TR");

    /// <summary>Ürünlerde asgari stok alanı olmadığından bu miktar ve altı "kritik" sayılır.</summary>
    public const decimal CriticalStockQty = 5m;

    public List<AiTool> Tools { get; } = new();

    /// <summary>
    /// Registration order matters. The sort in Match is stable, so tied tools keep list order:
    /// "kasa stok" hits one keyword each of kritik_stoklar and nakit_pozisyon, and kritik_stoklar
    /// wins.
    /// </summary>
    public AiToolRegistry()
    {
        Tools.Add(new AiTool
        {
            Name = "bugunun_ozeti", Description = "Bugünün satış özeti (ciro, adisyon, ödeme türleri, kasa, gider).",
            Keywords = new[] { "özet", "ozet", "bugün", "bugun", "ciro" }, Run = _ => TodaySummary()
        });
        Tools.Add(new AiTool
        {
            Name = "en_cok_satanlar", Description = "Bugün en çok satan ürünler (tutara göre).",
            Keywords = new[] { "çok satan", "cok satan", "en çok", "satanlar" }, Run = _ => TopSellers()
        });
        // This is the only tool that uses the question text; the others ignore their argument.
        Tools.Add(new AiTool
        {
            Name = "cari_bakiye", Description = "Adı/kodu verilen carinin bakiyesi (ör. \"Ahmet bakiye\").",
            Keywords = new[] { "bakiye" }, Run = CustomerBalance
        });
        Tools.Add(new AiTool
        {
            Name = "kritik_stoklar", Description = $"Miktarı {CriticalStockQty:0} ve altına düşmüş stoklar.",
            Keywords = new[] { "kritik", "stok" }, Run = _ => CriticalStocks()
        });
        Tools.Add(new AiTool
        {
            Name = "nakit_pozisyon", Description = "Kasa ve banka bakiyeleri.",
            Keywords = new[] { "nakit", "pozisyon", "kasa", "banka" }, Run = _ => CashPosition()
        });
        Tools.Add(new AiTool
        {
            Name = "faturalanmamis_irsaliyeler", Description = "Faturaya bağlanmamış onaylı irsaliyeler.",
            Keywords = new[] { "irsaliye", "faturalanmamış", "faturalanmamis" }, Run = _ => UnbilledWaybills()
        });
    }

    /// <summary>Soruya uyan ilk araç; en çok anahtar sözcüğü geçen seçilir, hiçbiri yoksa null.</summary>
    public AiTool? Match(string userText)
    {
        // Null text becomes empty, so no tool matches.
        var q = (userText ?? "").ToLower(Tr);
        // Contains is an ordinal substring test, so "bugünkü" also hits "bugün". In "bugün en çok
        // satanlar", bugunun_ozeti scores 1 and en_cok_satanlar scores 3, so en_cok_satanlar is
        // chosen.
        return Tools.Select(t => (t, n: t.Keywords.Count(k => q.Contains(k))))
                    .Where(x => x.n > 0)
                    .OrderByDescending(x => x.n)
                    .Select(x => x.t)
                    .FirstOrDefault();
    }

    /// <summary>Araçların listesi (yardım metni ve uzak modele sistem bilgisi olarak).</summary>
    public string Describe()
    {
        // Each description ends with a newline, so callers can append text directly after the
        // list.
        var sb = new StringBuilder();
        foreach (var t in Tools) sb.Append("• ").Append(t.Description).Append('\n');
        return sb.ToString();
    }

    /// <summary>Yanıtın tablosunu düz metne çevirir (uzak modele bağlam olarak gönderilir).</summary>
    public static string ToPlainText(AiAnswer a)
    {
        // Output starts with the answer text; the table, if any, follows as a title, a header line
        // and one line per row.
        var sb = new StringBuilder(a.Text);
        if (a.Table is { } t)
        {
            sb.Append('\n').Append(t.Title).Append('\n');
            sb.Append(string.Join(" | ", t.Columns.Select(c => c.Header))).Append('\n');
            foreach (var r in t.Rows)
                sb.Append(string.Join(" | ", r.Select(v => v is decimal d ? d.ToString("N2", Tr) : v?.ToString() ?? ""))).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns 0 when the session has no branch; CriticalStocks turns that 0 into null.
    /// </summary>
    private static int BranchId() => Session.CurrentBranch?.Id ?? 0;

    /// <summary>
    /// Turns 1234.5 into "1.234,50".
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2", Tr);

    private static AiAnswer TodaySummary()
    {
        // Reads dashboard figures for the session branch and today's local date.
        var d = new DashboardService().Get(BranchId(), DateTime.Today);
        return new AiAnswer
        {
            Text = $"Bugün ({DateTime.Today:dd.MM.yyyy}): ciro ₺{Money(d.SalesTotal)}, {d.AdisyonCount} adisyon, " +
                   $"ortalama ₺{Money(d.Average)}.\nNakit ₺{Money(d.Nakit)} · Kart ₺{Money(d.Kart)} · Diğer ₺{Money(d.Diger)}.\n" +
                   $"Kasa toplamı ₺{Money(d.KasaTotal)}, banka ₺{Money(d.BankTotal)}, bugünkü gider ₺{Money(d.TodayExpense)}.\n" +
                   $"Alacak ₺{Money(d.Receivable)}, borç ₺{Money(d.Payable)}."
        };
    }

    private static AiAnswer TopSellers()
    {
        var d = new DashboardService().Get(BranchId(), DateTime.Today);
        // An empty list returns text only, with no table.
        if (d.TopProducts.Count == 0) return new AiAnswer { Text = "Bugün henüz satış yok." };
        var t = new ReportTable { Title = "En Çok Satanlar (bugün)" };
        t.Columns.Add(new ReportColumn("Ürün", 200));
        t.Columns.Add(new ReportColumn("Tutar", 110, true));
        t.Columns.Add(new ReportColumn("Pay %", 70, true, "0.0"));
        // Cells are name, amount and percent, matching the three columns.
        foreach (var p in d.TopProducts) t.Rows.Add(new object?[] { p.Name, p.Amount, p.Percent });
        // The first entry is reported as the top seller, so this relies on the order
        // DashboardService returns.
        var first = d.TopProducts[0];
        return new AiAnswer { Text = $"Bugün en çok satan: {first.Name} (₺{Money(first.Amount)}).", Table = t };
    }

    private static AiAnswer CustomerBalance(string userText)
    {
        // Splits on spaces and drops every word starting with "bakiye" (case-insensitive), so
        // "bakiyesi" is removed too. Whatever remains is taken as the name.
        var words = (userText ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !w.ToLower(Tr).StartsWith("bakiye"));
        // Only the ends are trimmed; a "?" after the last name word is removed, but punctuation
        // inside the name stays.
        var name = string.Join(" ", words).Trim(' ', '?', '.', '"');
        // A question made only of "bakiye" words leaves an empty name and gets a usage hint.
        if (name.Length == 0) return new AiAnswer { Text = "Hangi carinin bakiyesi? Örnek: \"Ahmet Yılmaz bakiye\"." };
        // Matches a name containing the text, ignoring case under Turkish rules, or a code exactly
        // equal to the normalized text. Several customers can match.
        var list = new CariHareketService().GetBalances()
            .Where(b => Tr.CompareInfo.IndexOf(b.Name, name, CompareOptions.IgnoreCase) >= 0
                     || string.Equals(b.Code, CodeHelper.Normalize(name), StringComparison.Ordinal))
            .ToList();
        if (list.Count == 0) return new AiAnswer { Text = $"\"{name}\" adında bir cari bulunamadı." };
        var t = new ReportTable { Title = "Cari Bakiye" };
        t.Columns.Add(new ReportColumn("Kod", 90));
        t.Columns.Add(new ReportColumn("Ad", 200));
        t.Columns.Add(new ReportColumn("Borç", 110, true));
        t.Columns.Add(new ReportColumn("Alacak", 110, true));
        t.Columns.Add(new ReportColumn("Bakiye", 110, true));
        t.Columns.Add(new ReportColumn("Döviz", 60));
        foreach (var b in list) t.Rows.Add(new object?[] { b.Code, b.Name, b.Debt, b.Credit, b.Balance, b.CurrencyCode });
        // The absolute balance is shown. Positive reads "borçlu", negative "alacaklı" and zero
        // "(bakiye yok)"; for example, -250 gives "250,00 <currency> alacaklı".
        var text = string.Join("\n", list.Select(b =>
            $"{b.Name}: {Money(Math.Abs(b.Balance))} {b.CurrencyCode} " + (b.Balance > 0 ? "borçlu" : b.Balance < 0 ? "alacaklı" : "(bakiye yok)")));
        return new AiAnswer { Text = text, Table = t };
    }

    private static AiAnswer CriticalStocks()
    {
        // 0 means no session branch and becomes null for GetBalances.
        int b = BranchId();
        var list = new StockService().GetBalances(b == 0 ? null : b)
            .Where(s => s.Qty <= CriticalStockQty).OrderBy(s => s.Qty).ToList();
        if (list.Count == 0) return new AiAnswer { Text = "Kritik seviyede stok yok." };
        var t = new ReportTable { Title = "Kritik Stoklar" };
        t.Columns.Add(new ReportColumn("Kod", 90));
        t.Columns.Add(new ReportColumn("Ürün", 200));
        t.Columns.Add(new ReportColumn("Depo", 120));
        t.Columns.Add(new ReportColumn("Miktar", 90, true));
        t.Columns.Add(new ReportColumn("Birim", 70));
        foreach (var s in list) t.Rows.Add(new object?[] { s.Code, s.Name, s.WarehouseName, s.Qty, s.MainUnit });
        return new AiAnswer { Text = $"{list.Count} ürün kritik seviyede (≤ {CriticalStockQty:0}).", Table = t };
    }

    private static AiAnswer CashPosition()
    {
        // Cash balances are read for the session branch; bank balances are read without a branch
        // argument.
        var cash = new CashMovementService().GetBalances(BranchId());
        var banks = new BankMovementService().GetBalances();
        var t = new ReportTable { Title = "Nakit Pozisyon" };
        t.Columns.Add(new ReportColumn("Tür", 70));
        t.Columns.Add(new ReportColumn("Hesap", 200));
        t.Columns.Add(new ReportColumn("Bakiye", 120, true));
        t.Columns.Add(new ReportColumn("Döviz", 60));
        foreach (var c in cash) t.Rows.Add(new object?[] { "Kasa", c.Name, c.Balance, c.CurrencyCode });
        // The bank name is prefixed with " · " only when it is present.
        foreach (var k in banks) t.Rows.Add(new object?[] { "Banka", (k.BankName == null ? "" : k.BankName + " · ") + k.Name, k.Balance, k.CurrencyCode });
        // Totals are summed per currency, with a null code grouped as "". Trim removes the space
        // left by an empty code. For example, TRY 100 and 50 plus USD 20 give "150,00 TRY, 20,00
        // USD".
        var totals = cash.Select(c => (c.CurrencyCode, c.Balance)).Concat(banks.Select(k => (k.CurrencyCode, k.Balance)))
            .GroupBy(x => x.CurrencyCode ?? "").Select(g => $"{Money(g.Sum(x => x.Balance))} {g.Key}".Trim());
        return new AiAnswer
        {
            Text = "Kasa + banka toplamı: " + (t.Rows.Count == 0 ? "hesap yok." : string.Join(", ", totals) + "."),
            Table = t
        };
    }

    private static AiAnswer UnbilledWaybills()
    {
        // An empty ReportFilter applies no filter, so every unbilled waybill the builder returns
        // is listed.
        var t = ReportBuilders.FaturalanmamisIrsaliye(new ReportFilter());
        return new AiAnswer
        {
            Text = t.Rows.Count == 0 ? "Faturalanmamış irsaliye yok." : $"{t.Rows.Count} irsaliye henüz faturalanmadı.",
            Table = t
        };
    }
}
