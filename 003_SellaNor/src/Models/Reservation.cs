/*
 * A reservation links one customer to a branch and zone for a time window and a party size. It
 * carries a status, active flag, optional tag with name and color, and a note. TableIds holds
 * every reserved table, while TableCodes is kept as a separate display string.
 */
namespace SellaNor.Models;

/// <summary>Masa rezervasyonu; bir lokasyonda bir ya da birden çok masa tutar.</summary>
public class Reservation
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public int BranchId { get; set; }
    public int ZoneId { get; set; }
    public string? ZoneName { get; set; }
    public int CustomerId { get; set; }
    public string? CustomerName { get; set; }
    /// <summary>
    /// The tag is optional; the name and color are copied alongside the id for display.
    /// </summary>
    public int? TagId { get; set; }
    public string? TagName { get; set; }
    public string? TagColor { get; set; }
    public string? Note { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int PartySize { get; set; }
    public ReservationStatus Status { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Starts as an empty list, never null, so callers can add to it directly.
    /// </summary>
    public List<int> TableIds { get; set; } = new();
    public string? TableCodes { get; set; }
}
