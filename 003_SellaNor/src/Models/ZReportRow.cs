/*
 * One stored Z report: branch, report date, taking time, kiosk, sales total, FisCount and who took
 * it.
 */
namespace SellaNor.Models;

/// <summary>Alınmış bir Z raporu kaydı.</summary>
public class ZReportRow
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public string BranchName { get; set; } = "";
    public DateTime ReportDate { get; set; }
    /// <summary>Alınma zamanı (yerel saat).</summary>
    public DateTime TakenAt { get; set; }
    public int KioskNo { get; set; }
    public decimal SalesTotal { get; set; }
    public int FisCount { get; set; }
    public string TakenByName { get; set; } = "";

    public string DateText => ReportDate.ToString("dd.MM.yyyy");
    /// <summary>
    /// Kiosk 3 shows as "KIOSK #3".
    /// </summary>
    public string KioskText => $"KIOSK #{KioskNo}";
    public string TakenAtText => TakenAt.ToString("dd.MM.yyyy HH:mm");
}
