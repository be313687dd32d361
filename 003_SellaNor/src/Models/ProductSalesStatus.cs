/*
 * Holds a product's code, name and whether its sales are stopped.
 */
namespace SellaNor.Models;

public class ProductSalesStatus
{
    public string Code { get; set; } = "";
    public bool IsSalesStopped { get; set; }
    public string Name { get; set; } = "";
    public int ProductId { get; set; }
}
