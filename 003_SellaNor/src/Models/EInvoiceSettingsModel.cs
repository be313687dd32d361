namespace SellaNor.Models;

/// <summary>
/// E-fatura entegrasyon ayarları (tek satır). The enums EInvoiceProvider and EInvoiceType live in
/// EInvoiceSettings.cs.
/// </summary>
public class EInvoiceSettings
{
    public int Id { get; set; }
    public EInvoiceProvider Provider { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool IsTest { get; set; }
    public bool IsEnabled { get; set; }
}
