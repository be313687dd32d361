/*
 * Meal voucher company record with code, name and active flag.
 */
namespace SellaNor.Models;

/// <summary>Yemek çeki/kart şirketi.</summary>
public class MealVoucher : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
}
