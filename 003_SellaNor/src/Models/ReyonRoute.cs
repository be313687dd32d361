/*
 * Links a Reyon to an optional category, an optional product and an optional source zone. Display
 * names sit beside the ids. IsDeleted flags rows marked as deleted.
 */
namespace SellaNor.Models;

public class ReyonRoute
{
    public int Id { get; set; }
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public bool IsDeleted { get; set; }
    public int? ProductId { get; set; }
    public string? ProductName { get; set; }
    public int ReyonId { get; set; }
    public string? ReyonName { get; set; }
    public int? SourceZoneId { get; set; }
    public string? SourceZoneName { get; set; }
}
