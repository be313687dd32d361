namespace SellaNor.Models;

public class KdsLine
{
    public string? AllergyNote { get; set; }
    public List<KdsChild> Children { get; set; } = new();
    public int CoverCount { get; set; }
    public bool IsSpicy { get; set; }
    public bool IsVip { get; set; }
    public string? KitchenNote { get; set; }
    public int LineId { get; set; }
    public OrderLineStatus LineStatus { get; set; }
    public string OrderCode { get; set; } = "";
    public int OrderId { get; set; }
    public string? OrderNote { get; set; }
    public OrderType OrderType { get; set; }
    public DeliveryPlatform Platform { get; set; }
    public int PrintCount { get; set; }
    public bool Priority { get; set; }
    public string? ProductName { get; set; }
    public decimal Qty { get; set; }
    public int? ReyonId { get; set; }
    public string? ReyonName { get; set; }
    public int SeatNo { get; set; }
    public DateTime? SentAt { get; set; }
    public StationType StationType { get; set; }
    public string? TableCodes { get; set; }
    public string? WaiterName { get; set; }
    public string? ZoneName { get; set; }
}
