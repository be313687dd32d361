namespace SellaNor.Models;

/// <summary>Banka tanımı.</summary>
public class Bank : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Inactive and deleted are separate states: an inactive bank is not deleted.
    /// </summary>
    public bool IsActive { get; set; }
}
