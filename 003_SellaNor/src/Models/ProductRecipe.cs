/*
 * Links a menu product to one component product, with the quantity used, an optional unit and
 * display names.
 */
namespace SellaNor.Models;

public class ProductRecipe
{
    public int Id { get; set; }
    public string? ComponentName { get; set; }
    public int ComponentProductId { get; set; }
    public int MenuProductId { get; set; }
    public decimal Quantity { get; set; }
    public int? UnitId { get; set; }
    public string? UnitName { get; set; }
}
