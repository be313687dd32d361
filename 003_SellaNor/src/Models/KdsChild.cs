namespace SellaNor.Models;

public class KdsChild
{
    public string? KitchenNote { get; set; }
    public string? ProductName { get; set; }
    public decimal Qty { get; set; }
}
