/*
 * Cash register definition that extends AuditableEntity. It is tied to a branch and one currency.
 * Scope places it at branch or kiosk level, and KioskId and KioskName are nullable.
 */
namespace SellaNor.Models;

/// <summary>Kasa; kapsamı şube ya da kiosk olabilir.</summary>
public class CashRegister : AuditableEntity
{
    public int BranchId { get; set; }
    public string? BranchName { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int CurrencyId { get; set; }
    public string? CurrencyCode { get; set; }
    public FinanceScope Scope { get; set; }
    public int? KioskId { get; set; }
    public string? KioskName { get; set; }
    public bool IsActive { get; set; }

    /// <summary>
    /// Şube or Kiosk as Turkish text through ToTr; any other value shows its enum name.
    /// </summary>
    public string ScopeText => Scope.ToTr();
}
