/*
 * A kiosk terminal in a branch, with its number, active flag and receipt printer name.
 */
namespace SellaNor.Models;

public class Kiosk : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public int BranchId { get; set; }
    public string? BranchName { get; set; }
    public int No { get; set; }
    public string? ReceiptPrinterName { get; set; }
}
