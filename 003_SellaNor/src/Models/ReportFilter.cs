namespace SellaNor.Models;

/// <summary>Rapor ekranının filtre değerleri; null filtre yok demektir.</summary>
public class ReportFilter
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int? CustomerId { get; set; }
    public int? BranchId { get; set; }
    public int? WarehouseId { get; set; }
    public string? Search { get; set; }
}
