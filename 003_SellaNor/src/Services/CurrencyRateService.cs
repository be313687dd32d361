/*
 * Keeps a table of daily exchange rates and answers reads from the most recent stored date.
 * EnsureUpToDate drives the fill path: it loads the tracked currency codes and picks a look-back
 * window from the newest stored date. For each day without rows it calls TryFetchAndStore, which
 * downloads that day's XML bulletin, parses each Currency element and passes matching codes to
 * Insert. GetLatestRates feeds GetUsdEur. Every method opens its own connection except Insert,
 * which uses the caller's.
 */
using System.Globalization;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>
///     TCMB günlük kurlarını CurrencyRates tablosundan getirir; tabloda bulunmayan
///     tarih / para birimi için TCMB XML'den çekip ekler. Tüm okumalar tablodaki
///     en son kayıtlı tarihe göre yapılır.
/// </summary>
public class CurrencyRateService
{
    /// <summary>
    /// One client is shared by every fetch so its connections are reused; the 12-second timeout
    /// bounds how long a single day's download can block, since TryFetchAndStore waits on it
    /// synchronously.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private const string BaseUrl = "https://www.tcmb.gov.tr/kurlar";

    public DateTime? GetLatestDate()
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(RateDate) FROM dbo.CurrencyRates;";
        var v = cmd.ExecuteScalar();
        // On an empty table MAX yields NULL, which ExecuteScalar returns as DBNull, so the pattern
        // match fails and null comes back.
        return v is DateTime d ? d : null;
    }

    public List<CurrencyRate> GetLatestRates()
    {
        var list = new List<CurrencyRate>();
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The subquery pins the read to the newest date; on an empty table it is NULL, no row
        // matches, and the list comes back empty.
        cmd.CommandText = @"
SELECT CurrencyCode, RateDate, ForexBuying, ForexSelling, BanknoteBuying, BanknoteSelling, Source
FROM dbo.CurrencyRates
WHERE RateDate = (SELECT MAX(RateDate) FROM dbo.CurrencyRates)
ORDER BY CurrencyCode;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new CurrencyRate
            {
                CurrencyCode = reader.GetString(0),
                RateDate = reader.GetDateTime(1),
                ForexBuying = reader.IsDBNull(2) ? null : reader.GetDecimal(2),
                ForexSelling = reader.IsDBNull(3) ? null : reader.GetDecimal(3),
                BanknoteBuying = reader.IsDBNull(4) ? null : reader.GetDecimal(4),
                BanknoteSelling = reader.IsDBNull(5) ? null : reader.GetDecimal(5),
                Source = reader.GetString(6)
            });

        return list;
    }

    /// <summary>
    ///     USD ve EUR referans kurları (en son tarihteki döviz satış / alış).
    /// </summary>
    public (decimal? Usd, decimal? Eur) GetUsdEur()
    {
        decimal? usd = null, eur = null;
        foreach (var r in GetLatestRates())
        {
            // Fallback order is forex selling, then forex buying, then banknote selling. A
            // currency whose three values are all NULL, or that has no row on the newest date,
            // leaves its result null.
            var sell = r.ForexSelling ?? r.ForexBuying ?? r.BanknoteSelling;
            if (r.CurrencyCode.Equals("USD", StringComparison.OrdinalIgnoreCase)) usd = sell;
            else if (r.CurrencyCode.Equals("EUR", StringComparison.OrdinalIgnoreCase)) eur = sell;
        }

        return (usd, eur);
    }

    /// <summary>
    ///     Uygulama açıldığında çağrılır. Verinin yok olduğu geçmiş günleri
    ///     (son 3, uzun süredir veri yoksa son 7 takvim günü) TCMB'den çeker, zaten varsa atlar.
    /// </summary>
    public void EnsureUpToDate()
    {
        // Tüm hata yollarını yumuşat: kur servisi açılışı engellememeli
        try
        {
            var tracked = GetTrackedCurrencies(); // TRY hariç, sistemdeki silinmemiş para birimleri
            if (tracked.Count == 0) return;

            var latest = GetLatestDate();
            // Uzun süredir açılmamışsa daha geniş aralığı tara
            var today = DateTime.Today;
            // Example: if the newest stored date is five days ago, it is earlier than today minus
            // three, so 7 days are scanned, from today back to six days ago. If it is two days
            // ago, 3 days are scanned: today, yesterday and two days ago. An empty table also
            // gives 7.
            var span = latest is null || latest.Value < today.AddDays(-3) ? 7 : 3;

            for (var i = 0; i < span; i++)
            {
                var d = today.AddDays(-i);
                // A day counts as present if any currency has a row for it, so a day with only
                // some codes stored is not fetched again.
                if (DateExists(d)) continue; // zaten kayıtlı
                TryFetchAndStore(d, tracked);
            }
        }
        catch { /* sessizce geç */ }
    }

    /// <summary>
    /// Returns codes of non-deleted currencies other than TRY; these are the only codes
    /// TryFetchAndStore will insert.
    /// </summary>
    private static List<string> GetTrackedCurrencies()
    {
        var list = new List<string>();
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Code FROM dbo.Currencies WHERE IsDeleted=0 AND Code <> N'TRY';";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(reader.GetString(0));
        return list;
    }

    private static bool DateExists(DateTime date)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(1) FROM dbo.CurrencyRates WHERE RateDate=@d;";
        cmd.Parameters.AddWithValue("@d", date.Date);
        return (int)cmd.ExecuteScalar() > 0;
    }

    private void TryFetchAndStore(DateTime date, List<string> tracked)
    {
        try
        {
            // A configured URL replaces the built-in base when it is non-null; the path is a
            // year-month folder followed by a day-month-year file name.
            var url = $"{AppConfig.CurrencyRatesUrl ?? BaseUrl}/{date:yyyyMM}/{date:ddMMyyyy}.xml";
            using var resp = Http.GetAsync(url).GetAwaiter().GetResult();
            // A non-success response, for instance when no bulletin exists for that day, stores
            // nothing, so DateExists stays false and the day is tried again on a later run.
            if (!resp.IsSuccessStatusCode) return;
            var xml = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var doc = XDocument.Parse(xml);
            using var conn = Database.OpenConnection();
            foreach (var el in doc.Descendants("Currency"))
                {
                    // The code comes from the Kod attribute, falling back to CurrencyCode.
                    // Matching against tracked is case-sensitive because List.Contains uses
                    // default string equality.
                    var code = el.Attribute("Kod")?.Value ?? el.Attribute("CurrencyCode")?.Value;
                    if (string.IsNullOrEmpty(code) || !tracked.Contains(code)) continue;
                    Insert(conn, code, date,
                        Parse(el.Element("ForexBuying")?.Value), Parse(el.Element("ForexSelling")?.Value),
                        Parse(el.Element("BanknoteBuying")?.Value), Parse(el.Element("BanknoteSelling")?.Value));
                }
        }
        catch { /* bir tarih başarısızsa sessizce geç */ }
    }

    private static void Insert(SqlConnection connection, string code, DateTime date,
        decimal? forexBuy, decimal? forexSell, decimal? bankBuy, decimal? bankSell)
    {
        using var cmd = connection.CreateCommand();
        // The IF NOT EXISTS guard turns a repeat call for the same code and date into a no-op
        // instead of a second row.
        cmd.CommandText = @"
IF NOT EXISTS (SELECT 1 FROM dbo.CurrencyRates WHERE CurrencyCode=@Code AND RateDate=@Date)
    INSERT INTO dbo.CurrencyRates (CurrencyCode, RateDate, ForexBuying, ForexSelling, BanknoteBuying, BanknoteSelling)
    VALUES (@Code, @Date, @FB, @FS, @BB, @BS);";
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Date", date.Date);
        cmd.Parameters.AddWithValue("@FB", (object?)forexBuy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@FS", (object?)forexSell ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@BB", (object?)bankBuy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@BS", (object?)bankSell ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private static decimal? Parse(string? value)
    {
        // Invariant culture makes the dot the decimal separator. A missing element (null), or
        // empty or unparsable text, yields null, which Insert writes as DBNull.
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
            ? d
            : null;
    }
}
