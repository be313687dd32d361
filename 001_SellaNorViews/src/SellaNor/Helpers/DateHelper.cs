using System.Globalization;

namespace SellaNor.Helpers;

/// <summary>Tarih kutuları için gg.aa.yyyy ve gg.aa.yyyy SS:dd biçimleri.</summary>
public static class DateHelper
{
    private const string DateFormat = "dd.MM.yyyy";
    private const string DateTimeFormat = "dd.MM.yyyy HH:mm";
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Tarih yoksa boş metin.</summary>
    public static string ToText(DateTime? d) => d?.ToString(DateFormat, Tr) ?? "";

    /// <summary>Tarih yoksa boş metin.</summary>
    public static string ToDateTimeText(DateTime? d) => d?.ToString(DateTimeFormat, Tr) ?? "";

    /// <summary>gg.aa.yyyy (tek haneli gün/ay ve '/' '-' ayırıcıları da kabul edilir).</summary>
    public static bool TryParse(string? text, out DateTime value) =>
        DateTime.TryParseExact(Clean(text), new[] { DateFormat, "d.M.yyyy" }, Tr, DateTimeStyles.None, out value);

    /// <summary>gg.aa.yyyy SS:dd; saat yazılmazsa 00:00 alınır.</summary>
    public static bool TryParseDateTime(string? text, out DateTime value) =>
        DateTime.TryParseExact(Clean(text), new[] { DateTimeFormat, "d.M.yyyy H:mm", DateFormat, "d.M.yyyy" },
            Tr, DateTimeStyles.None, out value);

    private static string Clean(string? text) =>
        string.Join(' ', (text ?? "").Trim().Replace('/', '.').Replace('-', '.')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
