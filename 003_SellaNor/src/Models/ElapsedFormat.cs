namespace SellaNor.Models;

/// <summary>Elapsed-time text for the screens, from a UTC start time ("45 dk", "1sa 35dk").</summary>
internal static class ElapsedFormat
{
    public static int Minutes(DateTime? startUtc)
        => startUtc == null ? 0 : Math.Max(0, (int)(DateTime.UtcNow - startUtc.Value).TotalMinutes);

    public static string Text(DateTime? startUtc)
    {
        if (startUtc == null) return "";
        var span = DateTime.UtcNow - startUtc.Value;
        // A start slightly ahead of this clock shows "0 dk" instead of a negative value.
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}sa {span.Minutes}dk" : $"{span.Minutes} dk";
    }
}
