/*
 * Imports products from a delimited text file in two stages. ParseAndValidate reads and splits the
 * file, maps header names to columns, and checks each row against lookup tables. It produces
 * preview rows with resolved ids and error text, without writing anything. Import then saves only
 * the rows marked valid through ProductService and counts how many were created, updated and
 * failed. The lookup dictionaries are instance state, refilled by LoadLookups at the start of
 * every ParseAndValidate call.
 */
using System.Globalization;
using System.Text;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>CSV toplu ürün içe aktarma.</summary>
public class CsvImportService
{
    /// <summary>
    /// Columns are matched by name after Key and lowercasing, so a file may list them in any order
    /// or leave some out.
    /// </summary>
    public const string SampleHeader = "Kod;Ad;Aciklama;BirimKodu;SatisVergiKodu;AlisVergiKodu;IadeVergiKodu;Takip;KategoriKodlari;Fiyat;DovizKodu;SubeKodu;Barkod";

    public string BuildSample()
    {
        var sb = new StringBuilder();
        sb.AppendLine(SampleHeader);
        // The sample shows comma decimals, pipe-separated category codes, and empty fields that
        // fall back to the option defaults.
        sb.AppendLine("HMB001;Hamburger;Klasik hamburger;ADET;KDV10;KDV10;KDV10;YOK;ANAYEMEK;120,00;TRY;;8690000000001");
        sb.AppendLine("CLA001;Kola 330ml;;ADET;KDV20;;;YOK;ICECEK|SOGUK;35,50;TRY;MERKEZ;8690000000002");
        return sb.ToString();
    }

    /// <summary>
    /// Every lookup is keyed by normalized code. ToDictionary throws if two records normalize to
    /// the same key.
    /// </summary>
    private Dictionary<string, (int Id, string Name)> _units = new();
    private Dictionary<string, int> _taxes = new();
    private Dictionary<string, int> _currencies = new();
    private Dictionary<string, int> _categories = new();
    private Dictionary<string, int> _branches = new();
    private readonly ProductService _products = new();

    private void LoadLookups()
    {
        _units = new MainUnitService().GetAll(false).ToDictionary(u => Key(u.Code), u => (u.Id, u.Name));
        _taxes = new TaxGroupService().GetAll(false).ToDictionary(t => Key(t.Code), t => t.Id);
        _currencies = new CurrencyService().GetAll().ToDictionary(c => Key(c.Code), c => c.Id);
        _categories = new ProductCategoryService().GetAll(false).ToDictionary(c => Key(c.Code), c => c.Id);
        // Branches belong to the current company; with no company, id 0 is used.
        _branches = new BranchService().GetByCompany(Session.CurrentCompany?.Id ?? 0, false).ToDictionary(b => Key(b.Code), b => b.Id);
    }

    private static string Key(string? s) => CodeHelper.Normalize(s);

    /// <summary>Dosyayı okur, doğrular, önizleme listesi döner (DB'ye yazmaz).</summary>
    public List<CsvProductRow> ParseAndValidate(string filePath, CsvImportOptions opts)
    {
        LoadLookups();
        var text = File.ReadAllText(filePath, Encoding.UTF8);
        var delim = DetectDelimiter(text);
        var rows = SplitCsv(text, delim);
        var result = new List<CsvProductRow>();
        // An empty file yields an empty preview list.
        if (rows.Count == 0) return result;

        var header = rows[0];
        var map = new Dictionary<string, int>();
        for (var i = 0; i < header.Count; i++)
        {
            var k = Key(header[i]).ToLowerInvariant();
            // If a header name appears twice, the first column wins. Blank header cells are
            // ignored.
            if (k.Length > 0 && !map.ContainsKey(k)) map[k] = i;
        }

        // Returns null when the column is absent or the row is too short to reach it; otherwise it
        // returns the trimmed cell.
        string? Get(List<string> row, string key)
            => map.TryGetValue(key, out var idx) && idx < row.Count ? row[idx].Trim() : null;

        // Tracks codes across the whole file. The first occurrence of a code stays valid, and
        // later repeats are flagged.
        var seenCodes = new HashSet<string>();
        // Index 0 is the header, so RowNo 1 is the first data row. Skipped blank rows still
        // consume a number.
        for (var i = 1; i < rows.Count; i++)
        {
            var r = rows[i];
            if (r.All(string.IsNullOrWhiteSpace)) continue;
            var p = new CsvProductRow
            {
                RowNo = i,
                Code = CodeHelper.Normalize(Get(r, "kod") ?? ""),
                Name = (Get(r, "ad") ?? "").Trim(),
                Description = Get(r, "aciklama"),
                UnitCode = Get(r, "birimkodu"),
                SalesTaxCode = Get(r, "satisvergikodu"),
                PurchaseTaxCode = Get(r, "alisvergikodu"),
                ReturnTaxCode = Get(r, "iadevergikodu"),
                TrackingRaw = Get(r, "takip"),
                CategoryCodes = Get(r, "kategorikodlari"),
                PriceRaw = Get(r, "fiyat"),
                CurrencyCode = Get(r, "dovizkodu"),
                BranchCode = Get(r, "subekodu"),
                Barcode = Get(r, "barkod")
            };
            Validate(p, opts, seenCodes);
            result.Add(p);
        }
        return result;
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first one, and sets IsValid and Error only
    /// at the end.
    /// </summary>
    private void Validate(CsvProductRow row, CsvImportOptions opts, HashSet<string> seenCodes)
    {
        var errors = new List<string>();
        if (row.Code.Length == 0) errors.Add("Kod zorunlu");
        else if (!seenCodes.Add(row.Code)) errors.Add("Dosyada tekrar eden kod");

        if (string.IsNullOrWhiteSpace(row.Name)) errors.Add("Ad zorunlu");

        // For example, "ADET" resolves to its id, a blank code takes DefaultUnitId, and "XYZ" adds
        // "Birim kodu bulunamadı: XYZ" and leaves the unit null.
        row.UnitId = ResolveOrDefault(row.UnitCode, _units.TryGetValue(Key(row.UnitCode ?? ""), out var u) ? u.Id : null, opts.DefaultUnitId, "Birim kodu bulunamadı", errors);
        // If the unit id is not in the lookup, FirstOrDefault returns a default tuple whose Name
        // is null.
        row.UnitName = row.UnitId != null ? _units.Values.FirstOrDefault(x => x.Id == row.UnitId).Name : null;

        row.SalesTaxId = ResolveOrDefault(row.SalesTaxCode, Tax(row.SalesTaxCode), opts.DefaultSalesTaxId, "Satış vergi kodu bulunamadı", errors);
        row.PurchaseTaxId = ResolveOrDefault(row.PurchaseTaxCode, Tax(row.PurchaseTaxCode), opts.DefaultPurchaseTaxId, "Alış vergi kodu bulunamadı", errors);
        row.ReturnTaxId = ResolveOrDefault(row.ReturnTaxCode, Tax(row.ReturnTaxCode), opts.DefaultReturnTaxId, "İade vergi kodu bulunamadı", errors);

        row.TrackingType = ParseTracking(row.TrackingRaw, errors);

        if (!string.IsNullOrWhiteSpace(row.CategoryCodes))
        {
            foreach (var code in row.CategoryCodes.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (_categories.TryGetValue(Key(code), out var cid)) row.ResolvedCategoryIds.Add(cid);
                else errors.Add("Kategori kodu bulunamadı: " + code);
            }
        }

        if (!string.IsNullOrWhiteSpace(row.PriceRaw))
        {
            // Dots become commas before parsing with tr-TR, where the comma is the decimal
            // separator. Both "35.50" and "35,50" give 35.50. Negative prices are rejected.
            if (decimal.TryParse(row.PriceRaw.Replace('.', ','), NumberStyles.Any, Tr, out var p) && p >= 0)
            {
                row.Price = p;
                // Currency and branch are resolved only when a valid price is present. Otherwise
                // they stay unset.
                row.CurrencyId = ResolveOrDefault(row.CurrencyCode, Cur(row.CurrencyCode), opts.DefaultCurrencyId, "Döviz kodu bulunamadı", errors);
                if (row.CurrencyId == null) errors.Add("Fiyat için döviz gerekli");
                if (row.UnitId == null) errors.Add("Fiyat için birim gerekli");
                if (!string.IsNullOrWhiteSpace(row.BranchCode))
                {
                    if (_branches.TryGetValue(Key(row.BranchCode), out var bid)) row.BranchId = bid;
                    else errors.Add("Şube kodu bulunamadı: " + row.BranchCode);
                }
                else row.BranchId = opts.TargetBranchId;
            }
            else errors.Add("Fiyat sayısal olmalı");
        }

        if (!string.IsNullOrWhiteSpace(row.Barcode))
        {
            // A barcode is stored per unit in Import, so it needs a resolved unit.
            if (row.UnitId == null) errors.Add("Barkod için birim gerekli");
        }

        if (row.Code.Length > 0)
        {
            // This runs one database query per row. Its result later decides between update and
            // create.
            row.ExistsInDb = _products.CodeExists(row.Code, 0);
            if (row.ExistsInDb && !opts.UpdateExisting) errors.Add("Kod zaten var (güncelleme kapalı)");
        }

        row.IsValid = errors.Count == 0;
        row.Error = errors.Count == 0 ? null : string.Join("; ", errors);
    }

    /// <summary>
    /// These return null for a null or unknown code; ResolveOrDefault decides whether that counts
    /// as an error.
    /// </summary>
    private int? Tax(string? code) => code != null && _taxes.TryGetValue(Key(code), out var id) ? id : null;
    private int? Cur(string? code) => code != null && _currencies.TryGetValue(Key(code), out var id) ? id : null;

    /// <summary>
    /// A non-blank code yields its resolved id, or an error and null. A blank code yields the
    /// default, which may itself be null without any error.
    /// </summary>
    private static int? ResolveOrDefault(string? code, int? resolved, int? def, string notFoundMsg, List<string> errors)
    {
        if (!string.IsNullOrWhiteSpace(code))
        {
            if (resolved != null) return resolved;
            errors.Add(notFoundMsg + ": " + code);
            return null;
        }
        return def;
    }

    private static TrackingType ParseTracking(string? raw, List<string> errors)
    {
        // Blank input means no tracking. Each type is accepted either by name or by its digit.
        if (string.IsNullOrWhiteSpace(raw)) return TrackingType.Yok;
        return Key(raw) switch
        {
            "YOK" or "0" => TrackingType.Yok,
            "PARTI" or "1" => TrackingType.Parti,
            "PARTILOT" or "2" => TrackingType.PartiLot,
            "SERI" or "3" => TrackingType.Seri,
            "RENKBEDEN" or "4" => TrackingType.RenkBeden,
            _ => BadTracking(errors, raw)
        };
    }

    /// <summary>
    /// Records the error and returns Yok, so the row still has a value but is marked invalid.
    /// </summary>
    internal static TrackingType BadTracking(List<string> e, string r) { e.Add("Geçersiz takip: " + r); return TrackingType.Yok; }

    public CsvImportResult Import(IEnumerable<CsvProductRow> rows, int? userId)
    {
        var result = new CsvImportResult();
        // Invalid rows are skipped silently and are not counted as failed.
        foreach (var row in rows.Where(r => r.IsValid))
        {
            // Each row has its own try block, so one failure doesn't stop the remaining rows.
            try
            {
                // The product id is looked up by code again at import time.
                var existing = row.ExistsInDb ? _products.GetById(GetIdByCode(row.Code)) : null;
                var p = existing ?? new Product();
                p.Code = row.Code;
                p.Name = row.Name;
                p.Description = row.Description;
                p.MainUnitId = row.UnitId;
                p.SalesTaxGroupId = row.SalesTaxId;
                p.PurchaseTaxGroupId = row.PurchaseTaxId;
                p.ReturnTaxGroupId = row.ReturnTaxId;
                p.TrackingType = row.TrackingType;
                p.IsActive = true;

                var units = new List<ProductUnit>();
                var barcodes = new List<ProductBarcode>();
                var prices = new List<ProductPrice>();
                // Unit, barcode and price are added only when a unit was resolved. The unit is
                // saved as the main unit with both conversion factors set to 1.
                if (row.UnitId is int unitId)
                {
                    units.Add(new() { UnitId = unitId, IsMainUnit = true, ConversionFactor1 = 1, ConversionFactor2 = 1 });
                    if (!string.IsNullOrWhiteSpace(row.Barcode)) barcodes.Add(new() { UnitId = unitId, Barcode = row.Barcode! });
                    if (row.Price is decimal price) prices.Add(new() { UnitId = unitId, PriceType = Models.PriceType.Satis, Price = price, CurrencyId = row.CurrencyId, BranchId = row.BranchId });
                }

                _products.Save(p, row.ResolvedCategoryIds, Array.Empty<ProductImage>(), Array.Empty<ProductDescription>(),
                    units, barcodes, prices, Array.Empty<ProductRecipe>(), Array.Empty<ProductBranchConsume>(), userId);

                // A row counts as updated only if an existing product was actually loaded.
                if (existing == null) result.Created++; else result.Updated++;
            }
            catch (Exception ex)
            {
                result.Failed++;
                result.Errors.Add($"Satır {row.RowNo} ({row.Code}): {ex.Message}");
            }
        }
        return result;
    }

    private int GetIdByCode(string code)
    {
        using var conn = Data.Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TOP 1 Id FROM dbo.Products WHERE Code=@c AND IsDeleted=0;";
        cmd.Parameters.AddWithValue("@c", code);
        var idObj = cmd.ExecuteScalar();
        // Returns 0 when no non-deleted product has the code.
        return idObj is int idInt ? idInt : 0;
    }

    private static readonly CultureInfo Tr = new("tr-TR");

    /// <summary>
    /// Counts semicolons and commas in the first line. Ties, including a line with neither, go to
    /// ';'. The sample header has 12 semicolons, so it gives ';'.
    /// </summary>
    private static char DetectDelimiter(string content)
    {
        var firstLine = content.Contains('\n') ? content[..content.IndexOf('\n')] : content;
        return firstLine.Count(c => c == ';') >= firstLine.Count(c => c == ',') ? ';' : ',';
    }

    /// <summary>RFC4180 uyumlu basit ayrıştırıcı (tırnak içi ayracı ve çift tırnak kaçışını destekler).</summary>
    private static List<List<string>> SplitCsv(string text, char delim)
    {
        // A character-by-character state machine in which inQuotes decides whether delimiters and
        // newlines end a field.
        var rows = new List<List<string>>();
        var current = new List<string>();
        var cur = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // A doubled quote inside a quoted field gives one literal quote and skips the
                    // second one. A single quote closes the field.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                    else inQuotes = false;
                }
                else cur.Append(ch);
                continue;
            }
            // A quote outside a quoted field starts quoted mode wherever it appears. The quote
            // character itself is not kept.
            if (ch == '"') { inQuotes = true; continue; }
            if (ch == delim) { current.Add(cur.ToString()); cur.Clear(); continue; }
            // Carriage returns are dropped outside quotes, so CRLF files split the same as LF
            // files.
            if (ch == '\r') continue;
            if (ch == '\n') { current.Add(cur.ToString()); rows.Add(current); current = new(); cur.Clear(); continue; }
            cur.Append(ch);
        }
        // Flushes a last row that has no trailing newline. After a trailing newline both are
        // empty, so no extra row is added.
        if (cur.Length > 0 || current.Count > 0) { current.Add(cur.ToString()); rows.Add(current); }
        return rows;
    }
}
