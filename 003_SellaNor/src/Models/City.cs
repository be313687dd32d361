namespace SellaNor.Models;

public class City
{
    public int Id { get; set; }
    public int CountryId { get; set; }
    public bool IsDeleted { get; set; }
    public string Name { get; set; } = "";
    public string? PlateCode { get; set; }
}
