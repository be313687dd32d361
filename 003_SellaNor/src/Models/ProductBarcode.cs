/*
 * A barcode for a product in a given unit, with that unit's name.
 */
namespace SellaNor.Models;

public class ProductBarcode
{
    public int Id { get; set; }
    public string Barcode { get; set; } = "";
    public int ProductId { get; set; }
    public int UnitId { get; set; }
    public string? UnitName { get; set; }
}
