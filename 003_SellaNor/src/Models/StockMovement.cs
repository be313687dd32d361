/*
 * One stock movement: product, warehouse, branch, date, type and a decimal quantity, with display
 * strings.
 */
namespace SellaNor.Models;

public class StockMovement
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public DateTime MoveDate { get; set; }
    public StockMovementType MovementType { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Qty { get; set; }
    public int WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    public string DateText => MoveDate.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// The label comes from ToTr on the movement type.
    /// </summary>
    public string TypeText => MovementType.ToTr();
}
