namespace SellaNor.Models;

/// <summary>Banka hareketi; giriş pozitif, çıkış negatif tutulur.</summary>
public class BankMovement
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public int BankAccountId { get; set; }
    public int CurrencyId { get; set; }
    public BankMovementType Type { get; set; }
    /// <summary>
    /// The sign carries the direction: inflows are positive and outflows negative.
    /// </summary>
    public decimal Amount { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public int? CounterBankAccountId { get; set; }
    public string? Note { get; set; }
    public DateTime MoveDate { get; set; }
}
