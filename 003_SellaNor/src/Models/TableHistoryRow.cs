/*
 * One table's performance over a period. It holds identity fields, counts of adisyon, covers and
 * cancels, revenue and the last close time. Per-ticket and per-seat revenue are derived from
 * these.
 */
namespace SellaNor.Models;

/// <summary>Masa performansı: dönemdeki adisyon, ciro, kişi ve iptal sayıları.</summary>
public class TableHistoryRow
{
    public string TableCode { get; set; } = "";
    public string TableName { get; set; } = "";
    public string ZoneName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public int Seats { get; set; }
    public int AdisyonCount { get; set; }
    public decimal Revenue { get; set; }
    public int Covers { get; set; }
    public int CancelCount { get; set; }
    /// <summary>Son kapanan adisyonun zamanı (yerel saat).</summary>
    public DateTime? LastUsed { get; set; }

    /// <summary>
    /// Revenue 1,000 over 3 adisyon gives 333.33. A zero count returns 0 instead of dividing by
    /// zero. Math.Round here uses banker's rounding.
    /// </summary>
    public decimal AvgTicket => AdisyonCount > 0 ? Math.Round(Revenue / AdisyonCount, 2) : 0m;
    /// <summary>
    /// Revenue 1,000 over 4 seats gives 250.00; zero seats gives 0.
    /// </summary>
    public decimal RevenuePerSeat => Seats > 0 ? Math.Round(Revenue / Seats, 2) : 0m;
    public string LastUsedText => LastUsed?.ToString("dd.MM.yyyy HH:mm") ?? "";
}
