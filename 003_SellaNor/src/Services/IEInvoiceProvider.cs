using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>
/// E-Fatura/e-Arşiv servis sağlayıcısı soyutlaması.
/// </summary>
public interface IEInvoiceProvider
{
    /// <summary>
    /// Send receives its settings on every call instead of holding them.
    /// </summary>
    string Name { get; }
    EInvoiceResult Send(EInvoiceRequest request, EInvoiceSettings settings);
}
