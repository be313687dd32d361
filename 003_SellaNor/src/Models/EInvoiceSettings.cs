namespace SellaNor.Models;

/// <summary>
/// Yok is 0, so an unset provider means no provider.
/// </summary>
public enum EInvoiceProvider
{
    Yok,
    EDM,       // EDM e-Dönüşüm SOAP/XML
    Uyumsoft   // Uyumsoft GIB e-Dönüşüm Web Services
}

/// <summary>
/// Yok is 0, so an unset invoice type means no e-invoice.
/// </summary>
public enum EInvoiceType
{
    Yok,
    EArsiv,    // e-arşiv fatura
    EFatura    // GIB e-fatura
}
