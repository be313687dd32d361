/*
 * Product master record with categories, spiciness, main unit, separate sales, purchase and return
 * tax groups, and tracking type.
 */
namespace SellaNor.Models;

public class Product : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public List<int> CategoryIds { get; set; } = new();
    /// <summary>
    /// CategoryNames is a single optional text beside the CategoryIds list.
    /// </summary>
    public string? CategoryNames { get; set; }
    public string? Description { get; set; }
    public bool IsSpicy { get; set; }
    public int? MainUnitId { get; set; }
    public string? MainUnitName { get; set; }
    public int? PurchaseTaxGroupId { get; set; }
    public int? ReturnTaxGroupId { get; set; }
    public int? SalesTaxGroupId { get; set; }
    /// <summary>
    /// Only the sales tax group carries a name beside its Id.
    /// </summary>
    public string? SalesTaxName { get; set; }
    public TrackingType TrackingType { get; set; }
}
