namespace SellaNor.Models;

public class Country
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public bool IsDeleted { get; set; }
    public string Name { get; set; } = "";
}
