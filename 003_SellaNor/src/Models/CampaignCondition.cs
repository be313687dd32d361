namespace SellaNor.Models;

/// <summary>Hediye kampanyasının tetikleyici koşulu: üründen en az MinQty adet.</summary>
public class CampaignCondition
{
    public int Id { get; set; }
    public int CampaignId { get; set; }
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public decimal MinQty { get; set; }
}
