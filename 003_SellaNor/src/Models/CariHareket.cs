/*
 * One debit or credit row of an account ledger, holding both the ids and the names or codes shown
 * beside them. DocRefType and DocRefId may point at the record the row came from, and ProjectId is
 * optional too. Only RunningBalance is stored across rows; the other values describe this row
 * alone.
 */
namespace SellaNor.Models;

/// <summary>Cari hesap defteri satırı (borç/alacak).</summary>
public class CariHareket
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public DateTime TxnDate { get; set; }
    public CariDocType DocType { get; set; }
    public string? DocRefType { get; set; }
    public int? DocRefId { get; set; }
    public string? DocNo { get; set; }
    public string? Description { get; set; }
    public int CurrencyId { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal Debt { get; set; }
    public decimal Credit { get; set; }
    public int? ProjectId { get; set; }
    public string? ProjectCode { get; set; }
    /// <summary>Aynı dövizdeki yürüyen bakiye (borç - alacak).</summary>
    public decimal RunningBalance { get; set; }

    /// <summary>
    /// Signed effect of this row alone, unlike RunningBalance. For example, Debt 0 and Credit 75
    /// give -75.
    /// </summary>
    public decimal Net => Debt - Credit;
    public string DateText => TxnDate.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// Turkish label from EnumExtensions.ToTr; a value without a case shows its enum name.
    /// </summary>
    public string DocTypeText => DocType.ToTr();
}
