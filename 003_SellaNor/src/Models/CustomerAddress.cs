/*
 * Address belonging to one customer through CustomerId, with an optional title, location ids and
 * phone. IsDefault marks the default address.
 */
namespace SellaNor.Models;

/// <summary>Carinin teslimat/fatura adresi.</summary>
public class CustomerAddress
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string? Title { get; set; }
    public string? Address { get; set; }
    public int? CountryId { get; set; }
    public int? CityId { get; set; }
    public int? DistrictId { get; set; }
    public string? Phone { get; set; }
    public bool IsDefault { get; set; }
}
