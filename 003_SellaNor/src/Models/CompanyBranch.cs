/*
 * Company branch that extends AuditableEntity, with its own code, address parts, phone and tax
 * details. Location ids are nullable and paired with display names, and CompanyName sits beside
 * CompanyId.
 */
namespace SellaNor.Models;

public class CompanyBranch : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string? Address { get; set; }
    public int? CityId { get; set; }
    public int? CountryId { get; set; }
    public int? DistrictId { get; set; }
    public string? CityName { get; set; }
    public int CompanyId { get; set; }
    public string CompanyName { get; set; } = "";
    public string? CountryName { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? DistrictName { get; set; }
    public string? Phone { get; set; }
    public string? TaxNumber { get; set; }
    public string? TaxOffice { get; set; }
    /// <summary>
    /// Code and name joined by a spaced middle dot, e.g. "01 · Merkez".
    /// </summary>
    public string Display => $"{Code} · {Name}";
}
