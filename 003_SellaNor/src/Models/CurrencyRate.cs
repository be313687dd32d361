/*
 * Rate of one currency code on a date: forex and banknote buying and selling prices, each
 * nullable, plus the name of the source.
 */
namespace SellaNor.Models;

public class CurrencyRate
{
    public decimal? BanknoteBuying { get; set; }
    public decimal? BanknoteSelling { get; set; }
    public string CurrencyCode { get; set; } = "";
    public decimal? ForexBuying { get; set; }
    public decimal? ForexSelling { get; set; }
    public DateTime RateDate { get; set; }
    public string Source { get; set; } = "";
}
