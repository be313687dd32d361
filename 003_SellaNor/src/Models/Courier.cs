/*
 * Delivery courier card with a code, name, optional phone and an active flag.
 */
namespace SellaNor.Models;

/// <summary>Paket servis kuryesi.</summary>
public class Courier : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public bool IsActive { get; set; }
}
