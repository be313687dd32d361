namespace SellaNor.Models;

/// <summary>
/// Ticari evrak başlığı (sipariş, irsaliye, fatura, transfer, sayım, fire, gider). Totals are the
/// sums of the line values that DocumentLine.Recalc produces.
/// </summary>
public class Document
{
    public int Id { get; set; }
    public DocType DocType { get; set; }
    /// <summary>Sistem fiş numarası (kod serisinden).</summary>
    public string FisNo { get; set; } = "";
    /// <summary>Firmadan gelen ya da resmi belge numarası.</summary>
    public string? BelgeNo { get; set; }
    public DateTime DocDate { get; set; }
    public DateTime? BelgeTarihi { get; set; }
    public int BranchId { get; set; }
    public int? WarehouseId { get; set; }
    public int? TargetBranchId { get; set; }
    public int? TargetWarehouseId { get; set; }
    public int? ProjectId { get; set; }
    public string? ProjectCode { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public int? AddressId { get; set; }
    public int? PersonnelId { get; set; }
    public int? ExpenseTypeId { get; set; }
    public int CurrencyId { get; set; }
    /// <summary>Kayıt anındaki USD/EUR kuru (₺ karşılığı).</summary>
    public decimal? UsdRate { get; set; }
    public decimal? EurRate { get; set; }
    public DocStatus Status { get; set; }
    public string? Note { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }

    public string DateText => DocDate.ToString("dd.MM.yyyy HH:mm");
    public string DocTypeText => DocType.ToTr();
}
