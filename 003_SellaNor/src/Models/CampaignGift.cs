/*
 * Holds one gift line of a campaign: the product, its name and the quantity handed out.
 */
namespace SellaNor.Models;

/// <summary>Hediye kampanyasında ikram edilen ürün.</summary>
public class CampaignGift
{
    public int Id { get; set; }
    public int CampaignId { get; set; }
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public decimal Qty { get; set; }
}
