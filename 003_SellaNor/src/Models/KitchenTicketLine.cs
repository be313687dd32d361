/*
 * One kitchen ticket line: name, quantity, seat number, optional note and whether it is a
 * component.
 */
namespace SellaNor.Models;

public class KitchenTicketLine
{
    public bool IsComponent { get; set; }
    public string Name { get; set; } = "";
    public string? Note { get; set; }
    public decimal Qty { get; set; }
    public int SeatNo { get; set; }
    public string QtyText => $"{Qty:0.##}x";
}
