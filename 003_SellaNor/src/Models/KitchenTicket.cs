/*
 * A kitchen ticket for one reyon of an order, with its lines, table codes, waiter and printer
 * name.
 */
namespace SellaNor.Models;

public class KitchenTicket
{
    public List<KitchenTicketLine> Lines { get; set; } = new();
    public string OrderCode { get; set; } = "";
    public string? PrinterName { get; set; }
    public int ReyonId { get; set; }
    public string ReyonName { get; set; } = "";
    public string TableCodes { get; set; } = "";
    public string? WaiterName { get; set; }
    /// <summary>
    /// A blank or whitespace-only name counts as no printer.
    /// </summary>
    public bool HasPrinter => !string.IsNullOrWhiteSpace(PrinterName);
}
