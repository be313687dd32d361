namespace SellaNor.Models;

/// <summary>Yönetim listelerinde silinip geri alınabilen (soft delete) kayıt.</summary>
public abstract class AuditableEntity
{
    public int Id { get; set; }
    public bool IsDeleted { get; set; }
}
