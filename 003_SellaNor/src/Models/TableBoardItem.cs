/*
 * One table as drawn on the live table board. It has position, size, shape and seats, a status,
 * and details of the open order or upcoming reservation. Computed properties derive the label,
 * status text, color, elapsed time and reservation time from these fields.
 */
namespace SellaNor.Models;

public class TableBoardItem
{
    public decimal Amount { get; set; }
    public string Code { get; set; } = "";
    /// <summary>
    /// A null, empty or whitespace Name falls back to Code.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? Code : Name;
    public double Height { get; set; }
    public string? Name { get; set; }
    public DateTime? OpenedAt { get; set; }
    public int? OrderId { get; set; }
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
    /// <summary>
    /// Only the Empty status counts; reserved tables are not empty.
    /// </summary>
    public bool IsEmpty => Status == TableBoardStatus.Empty;
    /// <summary>
    /// Statuses other than Occupied and Reserved read as "Boş".
    /// </summary>
    public string StatusText => Status switch
    {
        TableBoardStatus.Occupied => "Dolu",
        TableBoardStatus.Reserved => "Rezerve",
        _ => "Boş"
    };
    /// <summary>
    /// A reserved table uses its tag color when one is set; the string is passed through unchecked,
    /// otherwise a fixed default is used.
    /// </summary>
    public string StatusColor => Status switch
    {
        TableBoardStatus.Occupied => "#E91E63",
        TableBoardStatus.Reserved => string.IsNullOrWhiteSpace(TagColor) ? "#E9A23B" : TagColor,
        _ => "#10B981"
    };
    /// <summary>
    /// OpenedAt may be null for tables with no open order, and it is passed as is.
    /// </summary>
    public string ElapsedText => ElapsedFormat.Text(OpenedAt);
    /// <summary>Start time of the reservation shown on the table.</summary>
    public string TimeText => ReservationStart?.ToString("HH:mm") ?? "";
}
