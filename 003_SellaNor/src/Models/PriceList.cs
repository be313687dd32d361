namespace SellaNor.Models;

public class PriceList
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public string Display => $"{Code} · {Name}";
}
