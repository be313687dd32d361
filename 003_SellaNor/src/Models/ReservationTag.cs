/*
 * A reservation tag with code, name, optional color and active flag, inheriting AuditableEntity.
 */
namespace SellaNor.Models;

/// <summary>Rezervasyon etiketi (renkli).</summary>
public class ReservationTag : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public bool IsActive { get; set; }
}
