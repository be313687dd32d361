/*
 * One price row for a product in a given unit. It holds the amount, an optional list price and
 * whether tax is included, plus an optional start and end time. It can also link to a branch,
 * currency, customer group, customer and price list, with display names kept next to the ids.
 */
namespace SellaNor.Models;

public class ProductPrice
{
    public int Id { get; set; }
    public int? BranchId { get; set; }
    public string? BranchName { get; set; }
    public string? CurrencyCode { get; set; }
    public int? CurrencyId { get; set; }
    public int? CustomerGroupId { get; set; }
    public int? CustomerId { get; set; }
    public DateTime? EndDateTime { get; set; }
    /// <summary>
    /// New instances start active and tax-inclusive unless the caller sets these flags.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsTaxIncluded { get; set; } = true;
    public decimal? ListPrice { get; set; }
    public decimal Price { get; set; }
    public int? PriceListId { get; set; }
    public string? PriceListName { get; set; }
    public PriceType PriceType { get; set; }
    public string ProductCode { get; set; } = "";
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public DateTime? StartDateTime { get; set; }
    public int UnitId { get; set; }
    public string? UnitName { get; set; }
}
