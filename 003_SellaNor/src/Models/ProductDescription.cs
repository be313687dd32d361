/*
 * One description text for a product, with active flag and sort order.
 */
namespace SellaNor.Models;

public class ProductDescription
{
    public int Id { get; set; }
    public string Description { get; set; } = "";
    public bool IsActive { get; set; }
    public int ProductId { get; set; }
    public int SortOrder { get; set; }
}
