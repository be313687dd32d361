/*
 * One loyalty points movement for a customer, with type, points, money amount, optional order and
 * referenced fiche, note and date.
 */
namespace SellaNor.Models;

/// <summary>Sadakat puanı hareketi.</summary>
public class LoyaltyMovement
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public LoyaltyMovementType Type { get; set; }
    public decimal Points { get; set; }
    public decimal Amount { get; set; }
    public int? OrderId { get; set; }
    public int? RefClFicheId { get; set; }
    public string? Note { get; set; }
    public DateTime MoveDate { get; set; }
}
