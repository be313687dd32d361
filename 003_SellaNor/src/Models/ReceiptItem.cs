/*
 * One receipt line with quantity, amount, name and a flag for component rows, plus display
 * strings.
 */
namespace SellaNor.Models;

public class ReceiptItem
{
    public decimal Amount { get; set; }
    public bool IsComponent { get; set; }
    public string? Name { get; set; }
    public decimal Qty { get; set; }
    /// <summary>
    /// Trailing zeros are dropped, so a Qty of 2 shows as "2x" and 1.50 shows as "1.5x" in a
    /// culture that uses a dot.
    /// </summary>
    public string QtyText => $"{Qty:0.##}x";
    public string AmountText => $"{Amount:N2}";
}
