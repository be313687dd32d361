namespace SellaNor.Models;

public class PosProduct
{
    public int Id { get; set; }
    public List<int> CategoryIds { get; set; } = new();
    public string Code { get; set; } = "";
    public string? Description { get; set; }
    public byte[]? Image { get; set; }
    public bool IsMenu { get; set; }
    public bool IsSalesStopped { get; set; }
    public string Name { get; set; } = "";
    public List<ProductOption> Options { get; set; } = new();
    public decimal Price { get; set; }
    public List<PosPrice> PriceCandidates { get; set; } = new();
    public decimal TaxRate { get; set; }

    /// <summary>
    /// Sets Price from PriceCandidates (loaded newest start first): only prices valid at the given
    /// moment whose branch and price list are empty or match count; a price-list price beats a
    /// branch price, which beats the general price. With no candidate the price is 0.
    /// </summary>
    public void ResolvePrice(int branchId, int? priceListId, DateTime at)
    {
        var best = PriceCandidates
            .Where(c => (c.Start == null || c.Start <= at) && (c.End == null || c.End >= at)
                        && (c.BranchId == null || c.BranchId == branchId)
                        && (c.PriceListId == null || c.PriceListId == priceListId))
            .OrderByDescending(c => (c.PriceListId != null ? 2 : 0) + (c.BranchId != null ? 1 : 0))
            .FirstOrDefault();
        Price = best?.Price ?? 0m;
    }

    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
    public bool HasOptions => Options.Count > 0;
}
