/*
 * One Kdv line on a receipt: rate, Matrah and tax, each with display text.
 */
namespace SellaNor.Models;

public class ReceiptKdv
{
    public decimal Matrah { get; set; }
    public decimal Rate { get; set; }
    public decimal Tax { get; set; }
    /// <summary>
    /// A rate of 20 shows as "KDV %20", and 8.50 shows as "KDV %8.5".
    /// </summary>
    public string RateText => $"KDV %{Rate:0.##}";
    public string MatrahText => $"{Matrah:N2}";
    public string TaxText => $"{Tax:N2}";
}
