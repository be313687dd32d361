/*
 * City record under a country, with an optional plate code.
 */
namespace SellaNor.Models;

public class City : AuditableEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; } = "";
    public string? PlateCode { get; set; }
}
