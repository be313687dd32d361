namespace SellaNor.Models;

public class TableBoardItem
{
    public decimal Amount { get; set; }
    public string Code { get; set; } = "";
    public string Display { get; set; } = "";
    public double Height { get; set; }
    public string? Name { get; set; }
    public DateTime OpenedAt { get; set; }
    public int OrderId { get; set; }
    public string? ReservationCustomer { get; set; }
    public DateTime? ReservationStart { get; set; }
    public int Seats { get; set; }
    public TableShape Shape { get; set; }
    public TableBoardStatus Status { get; set; }
    public int TableId { get; set; }
    public string? TagColor { get; set; }
    public string? WaiterName { get; set; }
    public double Width { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}
