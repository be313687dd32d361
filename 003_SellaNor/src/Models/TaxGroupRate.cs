/*
 * One rate of a tax group from StartDate, with an optional EndDate and a VatType.
 */
namespace SellaNor.Models;

public class TaxGroupRate
{
    public int Id { get; set; }
    public DateTime? EndDate { get; set; }
    public decimal Rate { get; set; }
    public DateTime StartDate { get; set; }
    public int TaxGroupId { get; set; }
    public VatType VatType { get; set; }
}
