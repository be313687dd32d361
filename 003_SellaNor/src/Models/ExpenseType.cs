namespace SellaNor.Models;

/// <summary>Gider tipi; IsSalary maaş giderlerini işaretler.</summary>
public class ExpenseType
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsSalary { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
}
