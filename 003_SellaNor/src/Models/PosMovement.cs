/*
 * One POS account movement with branch, currency, type, amount and date; customer, counter POS and
 * note are optional, and the type reuses the bank movement enum.
 */
namespace SellaNor.Models;

/// <summary>POS hareketi; türleri banka hareketiyle aynıdır.</summary>
public class PosMovement
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public int PosId { get; set; }
    public int CurrencyId { get; set; }
    public BankMovementType Type { get; set; }
    public decimal Amount { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public int? CounterPosId { get; set; }
    public string? Note { get; set; }
    public DateTime MoveDate { get; set; }
}
