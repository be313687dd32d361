/*
 * A zone in a branch with code, name, active flag and an optional receipt printer name.
 */
namespace SellaNor.Models;

public class Zone : AuditableEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public int BranchId { get; set; }
    public string? BranchName { get; set; }
    public string? ReceiptPrinterName { get; set; }
    public string Display => $"{Code} · {Name}";
}
