/*
 * One gift card movement with branch, type, amount, optional order and referenced fiche, note and
 * date.
 */
namespace SellaNor.Models;

/// <summary>Hediye çeki hareketi (yükleme/harcama/iade).</summary>
public class GiftCardMovement
{
    public int Id { get; set; }
    public int GiftCardId { get; set; }
    public int BranchId { get; set; }
    public GiftCardMovementType Type { get; set; }
    public decimal Amount { get; set; }
    public int? OrderId { get; set; }
    public int? RefClFicheId { get; set; }
    public string? Note { get; set; }
    public DateTime MoveDate { get; set; }
}
