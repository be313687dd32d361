/*
 * Product category with optional image bytes, a HasImage flag and a code-name Display text.
 */
namespace SellaNor.Models;

public class ProductCategory : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public bool HasImage { get; set; }
    public byte[]? Image { get; set; }
    public string Display => $"{Code} · {Name}";
}
