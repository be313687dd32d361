/*
 * Header of a fiche tied to one customer and one order, holding its code, date, total and the
 * amount paid.
 */
namespace SellaNor.Models;

public class ClFiche
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public string Code { get; set; } = "";
    public int CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public DateTime FicheDate { get; set; }
    public int OrderId { get; set; }
    public decimal Paid { get; set; }
    public decimal Total { get; set; }
}
