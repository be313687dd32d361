/*
 * A table placed in a zone: code, optional name, seat count, shape, active flag and floor position
 * and size stored as doubles.
 */
namespace SellaNor.Models;

public class Table
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public string Code { get; set; } = "";
    public double Height { get; set; }
    public bool IsActive { get; set; }
    public string? Name { get; set; }
    public int Seats { get; set; }
    public TableShape Shape { get; set; }
    public double Width { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public int ZoneId { get; set; }
}
