namespace SellaNor.Models;

/// <summary>Banka hesabı; döviz zorunlu.</summary>
public class BankAccount : AuditableEntity
{
    public int BankId { get; set; }
    public string? BankName { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Non-nullable because the account's currency is required.
    /// </summary>
    public int CurrencyId { get; set; }
    public string? CurrencyCode { get; set; }
    public bool IsActive { get; set; }

    /// <summary>
    /// Code and name, e.g. "B01 · Vadesiz".
    /// </summary>
    public string Display => $"{Code} · {Name}";
}
