namespace SellaNor.Models;

/// <summary>Paket servis kuryesi.</summary>
public class Courier
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
}
