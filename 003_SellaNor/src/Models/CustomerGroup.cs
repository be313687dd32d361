/*
 * Customer group with a code, a name and an active flag.
 */
namespace SellaNor.Models;

/// <summary>Cari grubu.</summary>
public class CustomerGroup : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }

    /// <summary>
    /// Code and name joined by a spaced middle dot, for lists.
    /// </summary>
    public string Display => $"{Code} · {Name}";
}
