/*
 * Child item under a kitchen display line; QtyText drops trailing zeros, so 2.00 shows as 2x.
 */
namespace SellaNor.Models;

public class KdsChild
{
    public string? KitchenNote { get; set; }
    public string? ProductName { get; set; }
    public decimal Qty { get; set; }
    public bool HasNote => !string.IsNullOrWhiteSpace(KitchenNote);
    public string QtyText => $"{Qty:0.##}x";
}
