/*
 * One parsed product row from a CSV file. Text read from the file sits beside the values resolved
 * from it: codes beside ids, PriceRaw beside Price, TrackingRaw beside TrackingType, and
 * CategoryCodes beside ResolvedCategoryIds. IsValid, Error and ExistsInDb hold the result of
 * checking the row, and RowNo numbers it.
 */
namespace SellaNor.Models;

public class CsvProductRow
{
    public string? Barcode { get; set; }
    public string? BranchCode { get; set; }
    public int? BranchId { get; set; }
    public string? CategoryCodes { get; set; }
    public string Code { get; set; } = "";
    public string? CurrencyCode { get; set; }
    public int? CurrencyId { get; set; }
    public string? Description { get; set; }
    public string? Error { get; set; }
    public bool ExistsInDb { get; set; }
    public bool IsValid { get; set; }
    public string Name { get; set; } = "";
    public decimal? Price { get; set; }
    public string? PriceRaw { get; set; }
    public string? PurchaseTaxCode { get; set; }
    public int? PurchaseTaxId { get; set; }
    /// <summary>
    /// Starts as an empty list, not null, so it can be added to straight away.
    /// </summary>
    public List<int> ResolvedCategoryIds { get; set; } = new();
    public string? ReturnTaxCode { get; set; }
    public int? ReturnTaxId { get; set; }
    public int RowNo { get; set; }
    public string? SalesTaxCode { get; set; }
    public int? SalesTaxId { get; set; }
    public string? TrackingRaw { get; set; }
    public TrackingType TrackingType { get; set; }
    public string? UnitCode { get; set; }
    public int? UnitId { get; set; }
    public string? UnitName { get; set; }
}
