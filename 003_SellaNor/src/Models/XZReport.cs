/*
 * The daily X/Z report for one branch. It holds the sales total, FisCount, order count, payments
 * per kind, Kdv breakdown, FireQty and TreatTotal. It also carries balance lists for cash, bank,
 * POS and meal voucher accounts.
 */
namespace SellaNor.Models;

/// <summary>Günlük X/Z raporu: satış, ödeme ve KDV kırılımı, kasa/banka/POS/yemek çeki bakiyeleri.</summary>
public class XZReport
{
    public DateTime Date { get; set; }
    public string BranchName { get; set; } = "";
    public decimal SalesTotal { get; set; }
    public int FisCount { get; set; }
    public int OrderCount { get; set; }
    public List<ReportPay> Payments { get; set; } = new();
    public List<ReportKdv> Kdv { get; set; } = new();
    public decimal FireQty { get; set; }
    public decimal TreatTotal { get; set; }
    public List<CashBalance> CashBalances { get; set; } = new();
    public List<BankBalance> BankBalances { get; set; } = new();
    public List<PosBalance> PosBalances { get; set; } = new();
    public List<MealVoucherBalance> MealVoucherBalances { get; set; } = new();

    public string DateText => Date.ToString("dd.MM.yyyy");
    /// <summary>
    /// Here the lira sign comes after the N2 amount, while receipt and shift texts put it first.
    /// </summary>
    public string SalesText => $"{SalesTotal:N2} ₺";
    public string TreatText => $"{TreatTotal:N2} ₺";
}
