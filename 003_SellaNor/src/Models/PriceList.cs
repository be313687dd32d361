/*
 * Price list definition; Display joins code and name with a middle dot.
 */
namespace SellaNor.Models;

public class PriceList : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string Display => $"{Code} · {Name}";
}
