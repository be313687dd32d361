namespace SellaNor.Models;

/// <summary>Banka tanımı.</summary>
public class Bank
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
}
