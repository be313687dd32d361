/*
 * One price candidate with optional branch, price list and validity window.
 */
namespace SellaNor.Models;

public class PosPrice
{
    public int? BranchId { get; set; }
    public DateTime? End { get; set; }
    public decimal Price { get; set; }
    public int? PriceListId { get; set; }
    public DateTime? Start { get; set; }
}
