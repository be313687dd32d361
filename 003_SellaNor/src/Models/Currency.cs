/*
 * Currency definition with a code, a name, an optional symbol and an active flag.
 */
namespace SellaNor.Models;

public class Currency
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public bool IsActive { get; set; }
    public string Name { get; set; } = "";
    public string? Symbol { get; set; }
}
