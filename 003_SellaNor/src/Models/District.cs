/*
 * District record belonging to a city through CityId.
 */
namespace SellaNor.Models;

public class District : AuditableEntity
{
    public int CityId { get; set; }
    public string Name { get; set; } = "";
}
