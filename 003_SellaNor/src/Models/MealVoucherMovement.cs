/*
 * One movement on a meal voucher account with branch, currency, type, amount, optional referenced
 * fiche, note and date.
 */
namespace SellaNor.Models;

/// <summary>Yemek çeki hesabı hareketi.</summary>
public class MealVoucherMovement
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public int MealVoucherAccountId { get; set; }
    public int CurrencyId { get; set; }
    public MealVoucherMovementType Type { get; set; }
    public decimal Amount { get; set; }
    public int? RefClFicheId { get; set; }
    public string? Note { get; set; }
    public DateTime MoveDate { get; set; }
}
