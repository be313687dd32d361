/*
 * Country record with an optional code and a name.
 */
namespace SellaNor.Models;

public class Country : AuditableEntity
{
    public string? Code { get; set; }
    public string Name { get; set; } = "";
}
