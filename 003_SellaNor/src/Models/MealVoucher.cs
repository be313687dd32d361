namespace SellaNor.Models;

/// <summary>Yemek çeki/kart şirketi.</summary>
public class MealVoucher
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
}
