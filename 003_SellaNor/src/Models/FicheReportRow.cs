namespace SellaNor.Models;

/// <summary>Fiş raporu satırı; ödemeler tek metinde özetlenir.</summary>
public class FicheReportRow
{
    public string FicheCode { get; set; } = "";
    public string OrderCode { get; set; } = "";
    public DateTime Date { get; set; }
    public string BranchName { get; set; } = "";
    public string ZoneName { get; set; } = "";
    public string TableCodes { get; set; } = "";
    public string WaiterName { get; set; } = "";
    public string CashierName { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal Discount { get; set; }
    public decimal Treat { get; set; }
    /// <summary>Ödeme tipleri ve tutarları, örn. "Nakit 100 + Kredi Kartı 50".</summary>
    public string Payments { get; set; } = "";
    public decimal Total { get; set; }

    public string DateText => Date.ToString("dd.MM.yyyy HH:mm");
    /// <summary>Ödeme satırı olmayan fiş ödenmemiş sayılır.</summary>
    public string StatusText => string.IsNullOrEmpty(Payments) ? "Ödenmedi" : "Ödendi";
}
