/*
 * Daily figures for the main panel: sales total, ticket count and average, the sales split into
 * cash, card and other, cash and bank totals, receivables and payables, today's expense, gift card
 * and loyalty liabilities, and the top products.
 */
namespace SellaNor.Models;

/// <summary>Ana panelin günlük özet verisi.</summary>
public class DashboardData
{
    public decimal SalesTotal { get; set; }
    public int AdisyonCount { get; set; }
    public decimal Average { get; set; }
    public decimal Nakit { get; set; }
    public decimal Kart { get; set; }
    public decimal Diger { get; set; }
    public decimal KasaTotal { get; set; }
    public decimal BankTotal { get; set; }
    public decimal Receivable { get; set; }
    public decimal Payable { get; set; }
    public decimal TodayExpense { get; set; }
    public decimal GiftCardLiability { get; set; }
    public decimal LoyaltyLiability { get; set; }
    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    public List<TopProduct> TopProducts { get; set; } = new();
}

/// <summary>En çok satan ürün; Percent toplam içindeki payı (0-100).</summary>
public class TopProduct
{
    public string Name { get; set; } = "";
    public decimal Amount { get; set; }
    public string Color { get; set; } = "";
    /// <summary>
    /// Stored as a double, unlike the decimal Amount.
    /// </summary>
    public double Percent { get; set; }
}
