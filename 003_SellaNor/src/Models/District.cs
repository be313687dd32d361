namespace SellaNor.Models;

public class District
{
    public int Id { get; set; }
    public int CityId { get; set; }
    public bool IsDeleted { get; set; }
    public string Name { get; set; } = "";
}
