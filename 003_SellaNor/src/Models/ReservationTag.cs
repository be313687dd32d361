namespace SellaNor.Models;

/// <summary>Rezervasyon etiketi (renkli).</summary>
public class ReservationTag
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
}
