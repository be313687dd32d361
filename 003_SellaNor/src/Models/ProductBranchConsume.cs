/*
 * Per-branch consume warehouse for a product; the warehouse may be unset.
 */
namespace SellaNor.Models;

public class ProductBranchConsume
{
    public int BranchId { get; set; }
    public string BranchName { get; set; } = "";
    public int? ConsumeWarehouseId { get; set; }
    public string? WarehouseName { get; set; }
}
