/*
 * A Reyon record with code, name and active flag. It has an optional printer name and a
 * StationType, and belongs to a zone (with display name) and an optional branch.
 */
namespace SellaNor.Models;

public class Reyon : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string? PrinterName { get; set; }
    public StationType StationType { get; set; }
    public int ZoneId { get; set; }
    public string? ZoneName { get; set; }
    public int? BranchId { get; set; }
}
