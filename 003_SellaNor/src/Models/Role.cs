namespace SellaNor.Models;

public class Role
{
    public int Id { get; set; }
    public bool CanUseAi { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public string Name { get; set; } = "";
}
