/*
 * One unit a product can be handled in. It carries two conversion factors, a main-unit flag and an
 * optional height, length, width and weight.
 */
namespace SellaNor.Models;

public class ProductUnit
{
    public int Id { get; set; }
    public decimal ConversionFactor1 { get; set; }
    public decimal ConversionFactor2 { get; set; }
    public decimal? Height { get; set; }
    public bool IsMainUnit { get; set; }
    public decimal? Length { get; set; }
    public int ProductId { get; set; }
    public int UnitId { get; set; }
    public string? UnitName { get; set; }
    public decimal? Weight { get; set; }
    public decimal? Width { get; set; }
}
