/*
 * A project with code, name and active flag, inheriting AuditableEntity.
 */
namespace SellaNor.Models;

public class Project : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
}
