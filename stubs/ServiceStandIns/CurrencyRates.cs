// Stand-in for the TCMB (Central Bank of Turkey) daily exchange-rate files that CurrencyRateService
// (003_SellaNor/src/Services/CurrencyRateService.cs) downloads from AppConfig.CurrencyRatesUrl, used
// because runs and tests here can't reach www.tcmb.gov.tr. It serves the rates in rates.csv (beside this
// file) for the requested day, in the TCMB XML layout:
//   GET /kurlar/{yyyyMM}/{ddMMyyyy}.xml -> <Tarih_Date><Currency Kod=".." CurrencyCode=".."><Unit/>
//       <ForexBuying/><ForexSelling/><BanknoteBuying/><BanknoteSelling/></Currency>...</Tarih_Date>
// Like the real source it has no file (404) for Saturdays, Sundays and days not yet come.
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace ServiceStandIns;

public static class CurrencyRates
{
    private record Rate(string Code, string Unit, string ForexBuying, string ForexSelling, string BanknoteBuying, string BanknoteSelling);

    public static void Map(WebApplication app)
    {
        var rates = Load(Path.Combine(AppContext.BaseDirectory, "rates.csv"));

        app.MapGet("/kurlar/{month}/{day}.xml", (string month, string day) =>
        {
            if (!DateTime.TryParseExact(day, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                || date.ToString("yyyyMM", CultureInfo.InvariantCulture) != month
                || date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday
                || date > DateTime.Today)
                return Results.NotFound();

            var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement("Tarih_Date",
                    new XAttribute("Tarih", date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)),
                    new XAttribute("Date", date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)),
                    rates.Select((r, i) => new XElement("Currency",
                        new XAttribute("CrossOrder", i),
                        new XAttribute("Kod", r.Code),
                        new XAttribute("CurrencyCode", r.Code),
                        new XElement("Unit", r.Unit),
                        new XElement("ForexBuying", r.ForexBuying),
                        new XElement("ForexSelling", r.ForexSelling),
                        new XElement("BanknoteBuying", r.BanknoteBuying),
                        new XElement("BanknoteSelling", r.BanknoteSelling)))));
            return Results.Text(doc.Declaration + "\n" + doc.Root, "text/xml; charset=utf-8", Encoding.UTF8);
        });
    }

    /// <summary>rates.csv: code,unit,forex buying,forex selling,banknote buying,banknote selling; '#' lines are comments.</summary>
    private static List<Rate> Load(string path) =>
        File.ReadAllLines(path)
            .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#'))
            .Select(l => l.Split(',').Select(c => c.Trim()).ToArray())
            .Select(c => new Rate(c[0], c[1], c[2], c[3], c.ElementAtOrDefault(4) ?? "", c.ElementAtOrDefault(5) ?? ""))
            .ToList();
}
