/*
 * Builds the data for a printed account receipt of an order. It combines the current session's
 * company logos, the order's branch details, the cashier's name and the order's non-cancelled
 * lines, then adds a VAT breakdown by rate and a grand total. The breakdown and the total both use
 * only real menu lines, leaving out components and treats. Data is only read from OrderService,
 * CompanyService, BranchService and Session.
 */
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class ReceiptService
{
    private readonly OrderService _orders = new();
    private readonly CompanyService _companies = new();
    private readonly BranchService _branches = new();

    /// <summary>
    /// This overload passes false, so lines already settled to a fiche are left off the receipt.
    /// </summary>
    public ReceiptData BuildAccountReceipt(Order order)
        => BuildAccountReceipt(order, false);

    /// <summary>includeSettled=true → uzlaşmış satırlar da basılır.
    /// Tek parametreli çağrı uzlaşmış satırları atlar.</summary>
    public ReceiptData BuildAccountReceipt(Order order, bool includeSettled)
    {
        var co = Session.CurrentCompany;
        byte[]? logo = null, rotated = null;
        // Without a current company, both logos stay null and CompanyName becomes empty.
        if (co != null) (logo, rotated) = _companies.GetLogos(co.Id);
        var branch = _branches.GetById(order.BranchId);

        // BranchName falls back to the session branch and then to an empty string. BranchTax joins
        // only the non-blank tax office and number, so a missing part leaves no stray separator.
        // Date is the moment of printing, not the order time.
        var d = new ReceiptData
        {
            // Logo: önce döndürülmüş, yoksa düz.
            Logo = rotated ?? logo,
            CompanyName = co?.Name ?? "",
            BranchName = branch?.Name ?? Session.CurrentBranch?.Name ?? "",
            BranchAddress = branch?.Address,
            BranchTax = branch == null ? null
                : string.Join("  ", new[] { branch.TaxOffice, branch.TaxNumber }.Where(s => !string.IsNullOrWhiteSpace(s))),
            BranchPhone = branch?.Phone,
            OrderCode = order.Code,
            TableCodes = order.TableCodes,
            CashierName = Session.CurrentUser?.FullName ?? "",
            Date = DateTime.Now,
            Footer = "Bizi tercih ettiğiniz için teşekkürler."
        };

        // Cancelled (Iptal) lines are always dropped. Lines with a SettledClFicheId are kept only
        // when includeSettled is true.
        var lines = _orders.GetLines(order.Id).Where(l => l.LineStatus != OrderLineStatus.Iptal
                                                          && (includeSettled || l.SettledClFicheId == null)).ToList();
        foreach (var l in lines)
        {
            // Every kept line is printed with its LineTotal, including components and treats. The
            // VAT and total figures below recompute amounts as Qty × UnitPrice − DiscountAmount
            // instead.
            d.Items.Add(new ReceiptItem
            {
                Name = l.ProductName,
                Qty = l.Qty,
                Amount = l.LineTotal,
                IsComponent = l.IsComponent
            });
        }

        // KDV dökümü — sadece gerçek menü kalemleri (bileşen + ikram hariç)
        var taxable = lines.Where(l => !l.IsComponent && !l.IsTreat).GroupBy(l => l.TaxRate);
        foreach (var g in taxable)
        {
            decimal gross = g.Sum(x => x.Qty * x.UnitPrice - x.DiscountAmount);
            // Prices are treated as VAT-inclusive, so the base is gross ÷ (1 + rate/100), rounded
            // to 2 decimals, and the tax is the remainder. This makes base plus tax equal gross
            // exactly. Example: gross 100 at rate 10 gives 100/1.1 = 90.909 → 90.91 base and 9.09
            // tax.
            decimal matrah = Math.Round(gross / (1m + g.Key / 100m), 2);
            d.Kdv.Add(new ReceiptKdv { Rate = g.Key, Matrah = matrah, Tax = gross - matrah });
        }

        // Uses the same filter and formula as the VAT groups, so Total equals the sum of Matrah +
        // Tax over all Kdv entries.
        d.Total = lines.Where(l => !l.IsComponent && !l.IsTreat).Sum(l => l.Qty * l.UnitPrice - l.DiscountAmount);
        return d;
    }
}
