/*
 * Gathers what a receipt needs: company and branch header lines, cashier, order and table codes,
 * optional logo bytes, item lines, Kdv lines and the total. It also exposes ready-made date and
 * total strings.
 */
namespace SellaNor.Models;

public class ReceiptData
{
    public string? BranchAddress { get; set; }
    public string BranchName { get; set; } = "";
    public string? BranchPhone { get; set; }
    public string? BranchTax { get; set; }
    public string CashierName { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public DateTime Date { get; set; }
    public string Footer { get; set; } = "";
    public List<ReceiptItem> Items { get; set; } = new();
    public List<ReceiptKdv> Kdv { get; set; } = new();
    public byte[]? Logo { get; set; }
    public string OrderCode { get; set; } = "";
    public string? TableCodes { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// The pattern is fixed rather than culture-driven: day.month.year, then hours:minutes on a
    /// 24-hour clock.
    /// </summary>
    public string DateText => Date.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// N2 follows the current culture's separators, and the lira sign always comes first.
    /// </summary>
    public string TotalText => $"₺{Total:N2}";
}
