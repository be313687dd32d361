namespace SellaNor.Models;

/// <summary>Gider tipi; IsSalary maaş giderlerini işaretler.</summary>
public class ExpenseType : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsSalary { get; set; }
    public bool IsActive { get; set; }
}
