/*
 * Carries one product's stock quantity in one warehouse, with optional unit names and a quantity
 * in the alternate unit. It holds data only.
 */
namespace SellaNor.Services;

public class StockBalance
{
    public int ProductId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    public decimal Qty { get; set; }
    public string? MainUnit { get; set; }
    public string? AltUnit { get; set; }
    public decimal? AltQty { get; set; }
}
