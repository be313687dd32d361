/*
 * Holds one expense: branch, type, optional personnel and project, amount and currency, and
 * whether a cash box or bank account paid it, plus display texts for date and payment kind.
 */
namespace SellaNor.Models;

/// <summary>Gider kaydı; kasadan ya da bankadan ödenir.</summary>
public class Expense
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public int BranchId { get; set; }
    public int ExpenseTypeId { get; set; }
    public string? ExpenseTypeName { get; set; }
    public int? PersonnelId { get; set; }
    public string? PersonnelName { get; set; }
    public int? ProjectId { get; set; }
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    public ExpensePayKind PayKind { get; set; }
    /// <summary>Kasa ya da banka hesabının Id'si (PayKind'e göre).</summary>
    public int InstrumentId { get; set; }
    public DateTime ExpenseDate { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Day.month.four-digit year with 24-hour hours and minutes.
    /// </summary>
    public string DateText => ExpenseDate.ToString("dd.MM.yyyy HH:mm");
    public string PayText => PayKind.ToTr();
}
