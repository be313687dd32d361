/*
 * A role with name, description, active flag, CanUseAi switch and its own CreatedAt, inheriting
 * AuditableEntity.
 */
namespace SellaNor.Models;

public class Role : AuditableEntity
{
    public bool CanUseAi { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = "";
}
