/*
 * Settings for an import: nullable fallback ids for currency, the three taxes and the unit, an
 * optional target branch, and whether existing records are updated.
 */
namespace SellaNor.Models;

public class CsvImportOptions
{
    public int? DefaultCurrencyId { get; set; }
    public int? DefaultPurchaseTaxId { get; set; }
    public int? DefaultReturnTaxId { get; set; }
    public int? DefaultSalesTaxId { get; set; }
    public int? DefaultUnitId { get; set; }
    public int? TargetBranchId { get; set; }
    public bool UpdateExisting { get; set; }
}
