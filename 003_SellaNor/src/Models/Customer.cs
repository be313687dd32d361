/*
 * Account card that extends AuditableEntity, with code, name, group, price list, address ids, tax
 * details and phone. CustomerType marks a customer, a supplier or both, and EInvoiceType records
 * which e-invoice kind applies.
 */
namespace SellaNor.Models;

/// <summary>Cari (müşteri/tedarikçi) kartı.</summary>
public class Customer : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public CustomerType CustomerType { get; set; }
    public int? CustomerGroupId { get; set; }
    public string? CustomerGroupName { get; set; }
    public int? PriceListId { get; set; }
    public string? PriceListName { get; set; }
    public string? Address { get; set; }
    public int? CountryId { get; set; }
    public int? CityId { get; set; }
    public int? DistrictId { get; set; }
    public string? TaxOffice { get; set; }
    public string? TaxNumber { get; set; }
    public string? Phone { get; set; }
    public EInvoiceType EInvoiceType { get; set; }
    public bool IsActive { get; set; }
}
