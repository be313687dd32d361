namespace SellaNor.Models;

/// <summary>Çek/senet kaydı (alınan ya da verilen).</summary>
public class CheckNote
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public CheckNoteKind Kind { get; set; }
    public CheckDirection Direction { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string? Serial { get; set; }
    public string? BankName { get; set; }
    public decimal Amount { get; set; }
    public int CurrencyId { get; set; }
    public DateTime IssueDate { get; set; }
    public DateTime DueDate { get; set; }
    public CheckStatus Status { get; set; }
    public string? Note { get; set; }
    public int? CariHareketId { get; set; }

    public string KindText => Kind.ToTr();
    public string DirectionText => Direction.ToTr();
    public string StatusText => Status.ToTr();
    public string DueText => DueDate.ToString("dd.MM.yyyy");

    public string AmountText => Amount.ToString("N2");
    /// <summary>Days from today to the due date; negative when overdue.</summary>
    public int DaysToDue => (DueDate.Date - DateTime.Today).Days;
    /// <summary>
    /// Out of the portfolio: collected, paid, endorsed or bounced. Portföyde and Tahsilde are
    /// still open.
    /// </summary>
    public bool IsClosed => Status is CheckStatus.Tahsil or CheckStatus.Odendi or CheckStatus.Ciro or CheckStatus.Karsiliksiz;
}
