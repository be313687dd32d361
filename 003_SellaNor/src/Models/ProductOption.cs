/*
 * A selectable product option within a named group, with default flag, sort order and price
 * difference.
 */
namespace SellaNor.Models;

public class ProductOption
{
    public int Id { get; set; }
    public string GroupName { get; set; } = "";
    public bool IsDefault { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A zero delta shows the bare name; a negative one keeps its own minus sign, since only
    /// positive values get a plus.
    /// </summary>
    public decimal PriceDelta { get; set; }
    public int ProductId { get; set; }
    public int SortOrder { get; set; }
    /// <summary>Name with the price difference, e.g. "Büyük (+5,00 ₺)".</summary>
    public string Display => PriceDelta == 0 ? Name : $"{Name} ({(PriceDelta > 0 ? "+" : "")}{PriceDelta:N2} ₺)";
}
