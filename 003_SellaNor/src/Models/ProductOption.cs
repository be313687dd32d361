namespace SellaNor.Models;

public class ProductOption
{
    public int Id { get; set; }
    public string GroupName { get; set; } = "";
    public bool IsDefault { get; set; }
    public string Name { get; set; } = "";
    public decimal PriceDelta { get; set; }
    public int ProductId { get; set; }
    public int SortOrder { get; set; }
}
