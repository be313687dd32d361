namespace SellaNor.Models;

/// <summary>
/// Evrak satırı. Disc1..Disc10 are percentages applied one after another to the gross amount;
/// UnitPrice excludes tax. Recalc fills LineGross, DiscountAmount, LineNet, LineTax and LineTotal.
/// </summary>
public class DocumentLine
{
    public int Id { get; set; }
    public int DocumentId { get; set; }
    public int LineNo { get; set; }
    public int ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public string? Description { get; set; }
    public decimal Qty { get; set; }
    public int? UnitId { get; set; }
    public string? UnitName { get; set; }
    public decimal UnitPrice { get; set; }
    public int LineCurrencyId { get; set; }
    public decimal Disc1 { get; set; }
    public decimal Disc2 { get; set; }
    public decimal Disc3 { get; set; }
    public decimal Disc4 { get; set; }
    public decimal Disc5 { get; set; }
    public decimal Disc6 { get; set; }
    public decimal Disc7 { get; set; }
    public decimal Disc8 { get; set; }
    public decimal Disc9 { get; set; }
    public decimal Disc10 { get; set; }
    public int? TaxGroupId { get; set; }
    public decimal TaxRate { get; set; }
    public decimal LineGross { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal LineNet { get; set; }
    public decimal LineTax { get; set; }
    public decimal LineTotal { get; set; }
    /// <summary>Depo transferinde hedef depoya teslim alınan miktar.</summary>
    public decimal ReceivedQty { get; set; }

    /// <summary>The ten discount percentages in order, Disc1 first.</summary>
    public decimal[] Discounts => new[] { Disc1, Disc2, Disc3, Disc4, Disc5, Disc6, Disc7, Disc8, Disc9, Disc10 };

    /// <summary>
    /// Recomputes the amounts: gross = qty × price, each discount takes its percentage of what the
    /// previous ones left, tax is on the net. Example: 10 × 100 with 10% and 5% gives net 855,
    /// discount 145, and with 20% tax 171 tax and 1026 total.
    /// </summary>
    public void Recalc()
    {
        LineGross = Math.Round(Qty * UnitPrice, 2);
        decimal net = LineGross;
        foreach (var d in Discounts)
            if (d != 0m) net -= net * d / 100m;
        LineNet = Math.Round(net, 2);
        DiscountAmount = LineGross - LineNet;
        LineTax = Math.Round(LineNet * TaxRate / 100m, 2);
        LineTotal = LineNet + LineTax;
    }
}
