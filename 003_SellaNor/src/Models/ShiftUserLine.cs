/*
 * One user's amount within a shift report.
 */
namespace SellaNor.Models;

public class ShiftUserLine
{
    public decimal Amount { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = "";
}
