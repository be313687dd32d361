/*
 * One cash register entry: an amount and currency, a CashMovementType, a date and a note, plus
 * optional links by id to a ClFiche record and to another cash register.
 */
namespace SellaNor.Models;

/// <summary>Kasa hareketi.</summary>
public class CashMovement
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public int CashRegisterId { get; set; }
    public int CurrencyId { get; set; }
    public CashMovementType Type { get; set; }
    public decimal Amount { get; set; }
    public int? RefClFicheId { get; set; }
    public int? CounterCashRegisterId { get; set; }
    public string? Note { get; set; }
    public DateTime MoveDate { get; set; }
}
