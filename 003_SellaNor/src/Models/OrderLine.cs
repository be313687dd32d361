namespace SellaNor.Models;

public class OrderLine
{
    public int Id { get; set; }
    public decimal DiscountAmount { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsTreat { get; set; }
    public string? KitchenNote { get; set; }
    public DateTime? LastPrintedAt { get; set; }
    public OrderLineStatus LineStatus { get; set; }
    public int OrderId { get; set; }
    public int? ParentLineId { get; set; }
    public int PrintCount { get; set; }
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public decimal Qty { get; set; }
    public decimal RefundedQty { get; set; }
    public int? ReyonId { get; set; }
    public string? ReyonName { get; set; }
    public int SeatNo { get; set; }
    public DateTime CreatedAt { get; set; }
    public int? SettledClFicheId { get; set; }
    public decimal TaxRate { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>A line under a parent line (a set-menu component).</summary>
    public bool IsComponent => ParentLineId.HasValue;
    /// <summary>Qty × UnitPrice − DiscountAmount; treats and components count 0, as in the order totals.</summary>
    public decimal LineTotal => IsTreat || IsComponent ? 0m : Qty * UnitPrice - DiscountAmount;
    /// <summary>Same as Qty (the customer display binds Quantity).</summary>
    public decimal Quantity => Qty;
    /// <summary>Quantity that can still be refunded.</summary>
    public decimal RefundableQty => Qty - RefundedQty;
    /// <summary>Seat group label; seat 0 (or less) is the shared "Ortak" group.</summary>
    public string SeatText => SeatNo > 0 ? $"{SeatNo}. Kişi" : "Ortak";
}
