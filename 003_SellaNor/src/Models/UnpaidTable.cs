namespace SellaNor.Models;

public class UnpaidTable
{
    public int CoverCount { get; set; }
    public bool HasBillRequest { get; set; }
    public DateTime OpenedAt { get; set; }
    public string OrderCode { get; set; } = "";
    public int OrderId { get; set; }
    public decimal Paid { get; set; }
    public string? TableCodes { get; set; }
    public decimal Total { get; set; }
    public string? WaiterName { get; set; }
    public string? ZoneName { get; set; }
}
